using System.IO;
using Xunit;

namespace ClientClaimer.Tests {
  public class EnvironmentCheckTests {
    [Fact]
    public void EnvironmentCheckWritesTheProbesReport() {
      string file=Path.Combine(ProgramTests.Temporary(),"env.txt");
      // Exit code 0 means the report file was written.
      Assert.Equal(0, ProgramTests.Run("--environment-check", file));
      string report=File.ReadAllText(file);
      Assert.Contains("安全启动：", report);
      Assert.Contains("ACE 汇总：", report);
    }

    [Theory]
    [InlineData("enabled", "已开启", true)]
    [InlineData("disabled", "未开启", true)]
    [InlineData("unknown", "无法确认", false)]
    public void SecureBootStates(string state, string shown, bool known) {
      // The secureError text reaches Details only when the state is unknown.
      var report=EnvironmentCheck.Parse("{\"secure\":\""+state+"\",\"secureError\":\"no firmware answer\",\"serviceScanOk\":true,\"fileScanOk\":true,\"drivers\":[]}");
      Assert.Equal(shown, report.SecureBoot);
      Assert.Equal(known, report.SecureKnown);
      Assert.Equal(!known, report.Details.Contains("no firmware answer"));
    }

    [Theory]
    [InlineData("{\"recognized\":true,\"service\":true,\"state\":\"Running\"}", true, true, "已加载（系统报告）")]
    [InlineData("{\"recognized\":true,\"service\":true,\"state\":\"Stopped\"}", true, true, "已安装，未加载")]
    [InlineData("{\"recognized\":true,\"service\":false,\"state\":\"NoService\"}", true, true, "文件存在，未发现服务")]
    [InlineData("{\"recognized\":false,\"service\":true,\"state\":\"Running\"}", true, true, "发现候选项，待核对")]
    [InlineData("", false, true, "无法确认驱动状态")]
    [InlineData("", true, false, "部分位置无法读取")]
    [InlineData("", true, true, "未检测到")]
    public void AceSummary(string driver, bool serviceScanOk, bool fileScanOk, string summary) {
      // With no drivers found, a failed service scan gives "无法确认驱动状态" even if the file scan
      // succeeded. A failed file scan alone gives "部分位置无法读取".
      var report=EnvironmentCheck.Parse("{\"secure\":\"enabled\",\"serviceScanOk\":"+(serviceScanOk?"true":"false")+",\"fileScanOk\":"+(fileScanOk?"true":"false")+",\"drivers\":["+driver+"]}");
      Assert.Equal(summary, report.Ace);
      // Only a recognized service reported as Running counts as confirmed.
      Assert.Equal(summary=="已加载（系统报告）", report.AceConfirmed);
      Assert.Contains("ACE 汇总："+summary, report.Details);
    }
  }
}
