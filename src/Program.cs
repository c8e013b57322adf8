using System;
using System.Windows.Forms;

namespace ClientClaimer {
  internal static class Program {
    [STAThread]
    static void Main(string[] args) {
      if(args.Length == 2 && args[0] == "--environment-check") {
        var report=EnvironmentCheck.Read(System.Threading.CancellationToken.None);
        System.IO.File.WriteAllText(args[1], report.Details, System.Text.Encoding.UTF8);
        return;
      }
      if(args.Length == 2 && args[0] == "--hardware-check") {
        try {
          var hardware=HardwareIdentity.Read();
          System.IO.File.WriteAllText(args[1], "Hardware identifiers available: " + hardware.Length + "; raw identifiers not logged.", System.Text.Encoding.UTF8);
        } catch(Exception error) {
          System.IO.File.WriteAllText(args[1], error.Message, System.Text.Encoding.UTF8);
          Environment.ExitCode=1;
        }
        return;
      }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      using(var form=new MainWindow()) {
        if(args.Length == 2 && args[0] == "--render") {
          form.SuppressEnvironmentScan=true;
          form.RenderStates(args[1]); return;
        }
        if(args.Length == 2 && args[0] == "--render-environment") { form.RenderEnvironment(args[1]); return; }
        Application.Run(form);
      }
    }
  }
}
