using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ClientClaimer.Tests {
  public class ProgramTests : IClassFixture<ClaimServer> {
    // The modes that check the connection reach the claim-server stand-in, as under stubs/start.
    public ProgramTests(ClaimServer server) { Environment.SetEnvironmentVariable("CLAIMER_SERVER", server.Address); }

    // Runs the program as its start command does: the exe under Mono, from stubs/windows.
    internal static int Run(params string[] args) {
      string exe=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ClientClaimer.exe");
      // The exe sits four folders below the repository root, which holds stubs.
      string root=Path.GetFullPath(Path.Combine(Path.GetDirectoryName(exe),"..","..","..",".."));
      var start=new ProcessStartInfo("mono", "\""+exe+"\" "+string.Join(" ", args)){UseShellExecute=false, WorkingDirectory=Path.Combine(root,"stubs","windows")};
      using(var process=Process.Start(start)) { process.WaitForExit(); return process.ExitCode; }
    }
    internal static string Temporary() {
      // Each call makes a new GUID-named folder, so tests never share files.
      string path=Path.Combine(Path.GetTempPath(), "claimer-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path;
    }

    [Theory]
    [InlineData("--render")]
    [InlineData("--render-environment")]
    public void RenderWritesOnePictureForEachOutcome(string mode) {
      string directory=Path.Combine(Temporary(),"render");
      Assert.Equal(0, Run(mode, directory));
      // Each of the six outcomes must produce a non-empty picture. The name is the assertion
      // message, so a failure names the missing outcome.
      foreach(string name in new[]{"ready","complete","bound","expired","invalid","working"})
        Assert.True(new FileInfo(Path.Combine(directory,name+".png")).Length>0, name);
    }
  }
}
