using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ClientClaimer {
  internal sealed class EnvironmentReport {
    public string SecureBoot, Ace, Details;
    public bool SecureKnown, AceConfirmed;
  }

  internal static class EnvironmentCheck {
    private static string Text(Dictionary<string,object> d, string k) {
      object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
    }
    private static bool Flag(Dictionary<string,object> d, string k) { object v; return d.TryGetValue(k, out v) && v is bool && (bool)v; }

    public static EnvironmentReport Unavailable(string reason) {
      return new EnvironmentReport{SecureBoot="无法确认", Ace="无法确认", Details=reason+"\r\n可尝试重新检测，或以管理员身份运行后核对。"};
    }

    internal static EnvironmentReport Parse(string json) {
      var data=new JavaScriptSerializer{MaxJsonLength=1048576}.Deserialize<Dictionary<string,object>>(json);
      string secureState=Text(data,"secure");
      var report=new EnvironmentReport{
        SecureBoot=secureState=="enabled"?"已开启":secureState=="disabled"?"未开启":"无法确认",
        SecureKnown=secureState=="enabled" || secureState=="disabled"
      };
      var details=new StringBuilder();
      details.AppendLine("检测时间："+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
      details.AppendLine("安全启动："+report.SecureBoot+"；来源："+Text(data,"secureSource"));
      if(!report.SecureKnown) details.AppendLine(Text(data,"secureError"));
      int loaded=0, installed=0, filesOnly=0, other=0;
      object driversValue;
      if(data.TryGetValue("drivers", out driversValue) && driversValue is IEnumerable) {
        foreach(object item in (IEnumerable)driversValue) {
          var d=item as Dictionary<string,object>; if(d==null) continue;
          bool recognized=Flag(d,"recognized");
          bool serviceFound=Flag(d,"service");
          string state=Text(d,"state");
          if(recognized && serviceFound && state=="Running") loaded++;
          else if(recognized && serviceFound && state=="Stopped") installed++;
          else if(recognized && !serviceFound) filesOnly++;
          else other++;
          details.AppendLine();
          details.AppendLine(Text(d,"name")+"："+(state=="Running"?"运行中（系统报告）":state=="Stopped"?"已停止":state=="NoService"?"仅发现文件":state));
          details.AppendLine("文件："+(Flag(d,"exists")?"存在":"未确认存在")+"；签名："+Text(d,"signature")+"；ACE 身份："+(recognized?"签名与产品信息匹配":"未确认"));
          details.AppendLine("路径："+Text(d,"path")); details.AppendLine("发布者："+Text(d,"publisher"));
          if(Text(d,"problem")!="") details.AppendLine("读取提示："+Text(d,"problem"));
        }
      }
      if(loaded>0) { report.Ace="已加载（系统报告）"; report.AceConfirmed=true; }
      else if(!Flag(data,"serviceScanOk")) report.Ace="无法确认驱动状态";
      else if(other>0) report.Ace="发现候选项，待核对";
      else if(!Flag(data,"fileScanOk")) report.Ace="部分位置无法读取";
      else if(installed>0) report.Ace="已安装，未加载";
      else if(filesOnly>0) report.Ace="文件存在，未发现服务";
      else report.Ace="未检测到";
      if(!Flag(data,"serviceScanOk")) details.AppendLine("服务枚举未完成："+Text(data,"scanError"));
      if(!Flag(data,"fileScanOk")) details.AppendLine("部分常见安装位置无法读取。");
      details.AppendLine(); details.AppendLine("ACE 汇总："+report.Ace);
      details.AppendLine("按驱动服务名/路径、有效签名和 ACE 产品信息识别，支持腾讯签名及微软硬件兼容签名。未知版本可能无法识别。未检测到不等于确认未安装。");
      details.AppendLine("已加载表示 Windows 报告匹配的驱动服务处于运行状态，不证明 ACE 全部保护功能正常，也不是防篡改认证。");
      details.AppendLine("检测只读取状态，不启动、停止、安装或删除驱动；不向领取服务器上传检测结果。");
      report.Details=details.ToString();
      return report;
    }

    public static EnvironmentReport Read(System.Threading.CancellationToken cancellation) {
      try {
        string script;
        using(Stream stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ClientClaimer.EnvironmentProbe.ps1"))
        using(var reader=new StreamReader(stream, Encoding.UTF8)) script=reader.ReadToEnd();
        string windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string processDirectory=(Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess) ? "Sysnative" : "System32";
        string powershell=Path.Combine(windows,processDirectory,"WindowsPowerShell","v1.0","powershell.exe");
        var start=new ProcessStartInfo(powershell, "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "+Convert.ToBase64String(Encoding.Unicode.GetBytes(script))){
          UseShellExecute=false, CreateNoWindow=true, WindowStyle=ProcessWindowStyle.Hidden,
          RedirectStandardOutput=true, RedirectStandardError=true,
          StandardOutputEncoding=Encoding.UTF8, StandardErrorEncoding=Encoding.UTF8
        };
        start.EnvironmentVariables["PSModulePath"]=Path.Combine(windows,"System32","WindowsPowerShell","v1.0","Modules");
        using(var process=Process.Start(start)) {
          Task<string> output=process.StandardOutput.ReadToEndAsync();
          process.StandardError.ReadToEndAsync();
          var timer=Stopwatch.StartNew();
          while(!process.WaitForExit(100)) {
            if(cancellation.IsCancellationRequested || timer.ElapsedMilliseconds>30000) {
              try { process.Kill(); } catch {}
              cancellation.ThrowIfCancellationRequested();
              return Unavailable("检测超过 30 秒，未能确认结果。");
            }
          }
          cancellation.ThrowIfCancellationRequested();
          if(process.ExitCode!=0) return Unavailable("系统查询未完成；系统策略、权限或 PowerShell 组件可能限制了读取。");
          return Parse(output.GetAwaiter().GetResult().Trim().TrimStart('\uFEFF'));
        }
      } catch(OperationCanceledException) {
        throw;
      } catch {
        return Unavailable("环境检测无法完成。");
      }
    }
  }
}
