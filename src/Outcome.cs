namespace ClientClaimer {
  internal enum Outcome { Ready, Working, Complete, Bound, Expired, Invalid }
}
