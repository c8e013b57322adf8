using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ClientClaimer.Tests {
  // The claim-server stand-in, started as stubs/start starts it.
  public sealed class ClaimServer : IDisposable {
    public readonly string Address;
    private readonly Process process;
    public ClaimServer() {
      Address="http://127.0.0.1:"+FreePort();
      string exe=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ClaimServer.exe");
      process=Process.Start(new ProcessStartInfo("mono", "\""+exe+"\" "+new Uri(Address).Port){UseShellExecute=false, RedirectStandardOutput=true});
      process.StandardOutput.ReadLine();
    }
    /// <summary>
    /// Asks for an unused loopback port and releases it at once; with nothing started there, the
    /// address refuses connections.
    /// </summary>
    internal static int FreePort() {
      var listener=new TcpListener(IPAddress.Loopback, 0); listener.Start();
      int port=((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port;
    }
    public void Dispose() { process.Kill(); process.Dispose(); }
  }

  public class ClaimClientTests : IClassFixture<ClaimServer> {
    private sealed class Reports : List<string>, IProgress<ClaimProgress> { public void Report(ClaimProgress p) { Add(p.Message); } }
    private readonly ClaimServer server;
    public ClaimClientTests(ClaimServer server) { this.server=server; }

    [Fact]
    public void ClaimReadsTheDeviceAndShowsTheServersRefusal() {
      Environment.SetEnvironmentVariable("CLAIMER_SERVER", server.Address);
      Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", ProgramTests.Temporary());
      var reports=new Reports();
      var failure=Assert.Throws<ClaimFailure>(() => new ClaimClient().Receive("ABCD-1234", reports, CancellationToken.None));
      Assert.Equal("CARD_INVALID", failure.Code);
      Assert.Equal("卡密无效，请核对后重试。", failure.Message);
      Assert.Equal(new[]{"正在读取设备标识","正在核对卡密"}, reports);
    }

    [Fact]
    public void ClaimFailsBeforeTheServerOnItsOwnErrors() {
      var closed=new ClaimClient("http://127.0.0.1:"+ClaimServer.FreePort());
      var anchors=HardwareIdentity.Read();
      // The port has nothing listening, so only local checks can produce these codes. A card with
      // a space fails as CARD_INPUT. A missing desktop fails before any request is made.
      Assert.Equal("CARD_INPUT", Assert.Throws<ClaimFailure>(() => closed.Receive("卡 密", new Reports(), CancellationToken.None)).Code);
      Assert.Equal("DESKTOP_MISSING", Assert.Throws<ClaimFailure>(() => closed.ReceiveWithIdentity("ABCD", anchors, Path.Combine(ProgramTests.Temporary(),"none"), new Reports(), CancellationToken.None)).Code);
      Assert.Equal("NETWORK", Assert.Throws<ClaimFailure>(() => closed.ReceiveWithIdentity("ABCD", anchors, ProgramTests.Temporary(), new Reports(), CancellationToken.None)).Code);
    }

    [Fact]
    public void ConnectionIsCheckedAgainstTheServersHealth() {
      Assert.True(new ClaimClient(server.Address).CheckConnection(CancellationToken.None));
      Assert.False(new ClaimClient("http://127.0.0.1:"+ClaimServer.FreePort()).CheckConnection(CancellationToken.None));
    }
  }
}
