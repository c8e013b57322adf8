using System.Windows.Forms;
using System.Security.Cryptography;

namespace ClientClaimer {
  internal enum Outcome { Ready, Working, Complete, Bound, Expired, Invalid }
}
