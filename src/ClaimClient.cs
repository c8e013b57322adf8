using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ClientClaimer {
  internal sealed class ClaimFailure : Exception {
    public readonly string Code;
    public ClaimFailure(string code, string message):base(message) { Code=code; }
  }

  internal sealed class ClaimProgress {
    public int Stage;
    public int Percent;
    public string Message;
    public ClaimProgress(int stage, int percent, string message) { Stage=stage; Percent=percent; Message=message; }
  }

  internal sealed class ClaimResult { public string Number; public string Path; }

  internal static class HardwareIdentity {
    internal static string Normalize(string value) {
      if(string.IsNullOrWhiteSpace(value)) return null;
      string text=Regex.Replace(value.Trim().ToUpperInvariant(), @"\s+", " ");
      string compact=Regex.Replace(text, "[^A-Z0-9]", "");
      string[] placeholders={"TOBEFILLEDBYOEM","DEFAULTSTRING","SYSTEMSERIALNUMBER","BASEBOARDSERIALNUMBER","UNKNOWN","NOTAPPLICABLE","NONE","NOTSPECIFIED","INVALID","OEM","SERIALNUMBER"};
      if(compact.Length < 5 || Array.Exists(placeholders, delegate(string item) { return item == compact; }) ||
         new HashSet<char>(compact).Count < 3 || compact=="123456789" || compact=="0123456789") return null;
      return text;
    }
    private static string ReadOne(string query, string property) {
      using(var searcher=new ManagementObjectSearcher(@"root\CIMV2", query)) {
        searcher.Options.Timeout=TimeSpan.FromSeconds(8);
        using(ManagementObjectCollection items=searcher.Get())
        foreach(ManagementObject item in items) using(item) {
          string value=Normalize(Convert.ToString(item[property]));
          if(value!=null) return value;
        }
      }
      return null;
    }
    public static Dictionary<string,string>[] Read() {
      try {
        string rawUuid=ReadOne("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
        Guid uuid;
        if(rawUuid==null || !Guid.TryParse(rawUuid, out uuid) || uuid==Guid.Empty)
          throw new ClaimFailure("DEVICE_UNAVAILABLE", "无法读取有效的电脑标识，请联系管理员核对；本次未登记设备。");
        var list=new List<Dictionary<string,string>>();
        Add(list, "uuid", uuid.ToString("D").ToUpperInvariant());
        string board=ReadOne("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
        string bios=ReadOne("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber");
        if(board!=null) Add(list, "board", board);
        if(bios!=null) Add(list, "bios", bios);
        if(list.Count<2) throw new ClaimFailure("DEVICE_UNAVAILABLE", "电脑返回的硬件标识不足，无法确认领取记录。请联系管理员，不要反复换卡尝试。");
        return list.ToArray();
      } catch(ClaimFailure) {
        throw;
      } catch {
        throw new ClaimFailure("DEVICE_UNAVAILABLE", "无法读取电脑设备信息，请确认 Windows 管理服务正常，或联系管理员。");
      }
    }
    private static void Add(List<Dictionary<string,string>> list, string kind, string value) {
      list.Add(new Dictionary<string,string>{{"kind",kind},{"digest",ClaimClient.HashBytes(Encoding.UTF8.GetBytes("portal-device-v1\0"+kind+"\0"+value))}});
    }
  }

  internal sealed class ClaimClient {
    public const string Website = "https://lanterel.com";
    public ClaimClient():this(Environment.GetEnvironmentVariable("CLAIMER_SERVER") ?? Website) {}
    private readonly string origin;
    private readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=32768};

    internal ClaimClient(string baseUrl) {
      Uri uri=new Uri(baseUrl);
      if(uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)) throw new ArgumentException("HTTPS required");
      origin=uri.GetLeftPart(UriPartial.Authority);
      ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
    }

    internal static string HashBytes(byte[] data) {
      using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }
    internal static string HashFile(string path) {
      using(FileStream stream=new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
      using(SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    private static string Str(Dictionary<string,object> data, string key) {
      object value;
      return data.TryGetValue(key, out value) ? value as string : null;
    }

    private HttpWebRequest Request(string path, string method, string scope, string token) {
      HttpWebRequest request=(HttpWebRequest)WebRequest.Create(origin + path);
      request.Method=method;
      request.AllowAutoRedirect=false;
      request.Timeout=35000;
      request.ReadWriteTimeout=35000;
      request.UserAgent="Client-Claimer/1.0";
      request.Headers["Origin"]=origin;
      if(scope!=null) request.Headers["X-Client-Instance"]=scope;
      if(token!=null) request.Headers["Authorization"]="Bearer " + token;
      return request;
    }
    internal bool CheckConnection(System.Threading.CancellationToken cancel) {
      HttpWebRequest request=Request("/api/health", "GET", null, null);
      request.Timeout=8000; request.ReadWriteTimeout=8000;
      request.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
      using(cancel.Register(request.Abort))
      try {
        cancel.ThrowIfCancellationRequested();
        using(var response=(HttpWebResponse)request.GetResponse()) {
          if(response.StatusCode != HttpStatusCode.OK) return false;
          using(Stream stream=response.GetResponseStream()) {
            var data=json.Deserialize<Dictionary<string,object>>(ReadBounded(stream));
            object ok;
            return data != null && data.TryGetValue("ok", out ok) && ok is bool && (bool)ok;
          }
        }
      } catch(OperationCanceledException) {
        throw;
      } catch {
        cancel.ThrowIfCancellationRequested();
        return false;
      }
    }

    private static string ReadBounded(Stream stream) {
      using(var memory=new MemoryStream()) {
        byte[] buffer=new byte[4096]; int count;
        while((count=stream.Read(buffer,0,buffer.Length))>0) {
          if(memory.Length+count > 32768) throw new ClaimFailure("SERVER_RESPONSE", "服务器返回内容异常，请稍后重试。");
          memory.Write(buffer,0,count);
        }
        return Encoding.UTF8.GetString(memory.ToArray());
      }
    }

    private ClaimFailure ServerError(WebException error) {
      using(var response=error.Response as HttpWebResponse) {
        if(response!=null) try {
          using(Stream stream=response.GetResponseStream()) {
            var data=json.Deserialize<Dictionary<string,object>>(ReadBounded(stream));
            string code=Str(data,"error"), message=Str(data,"message");
            if(!string.IsNullOrEmpty(code) && !string.IsNullOrEmpty(message)) return new ClaimFailure(code,message);
          }
        } catch {}
      }
      return new ClaimFailure("NETWORK", error.Status==WebExceptionStatus.Timeout ? "连接超时，请检查网络后重试。" : "网络连接失败或被中断，请检查网络后重试。");
    }

    private Dictionary<string,object> Post(string path, object body, string scope, string token, System.Threading.CancellationToken cancel) {
      HttpWebRequest request=Request(path, "POST", scope, token);
      request.ContentType="application/json; charset=utf-8";
      byte[] payload=Encoding.UTF8.GetBytes(json.Serialize(body));
      request.ContentLength=payload.Length;
      using(cancel.Register(request.Abort))
      try {
        cancel.ThrowIfCancellationRequested();
        using(Stream stream=request.GetRequestStream()) stream.Write(payload,0,payload.Length);
        using(var response=(HttpWebResponse)request.GetResponse()) {
          if(response.StatusCode!=HttpStatusCode.OK) throw new ClaimFailure("SERVER_RESPONSE", "服务器响应异常，请重试。");
          using(Stream stream=response.GetResponseStream()) return json.Deserialize<Dictionary<string,object>>(ReadBounded(stream));
        }
      } catch(WebException error) {
        cancel.ThrowIfCancellationRequested();
        throw ServerError(error);
      }
    }

    public ClaimResult Receive(string card, IProgress<ClaimProgress> progress, System.Threading.CancellationToken cancel) {
      if(!Regex.IsMatch(card, "^[A-Za-z0-9_-]{1,256}$")) throw new ClaimFailure("CARD_INPUT", "请输入正确的卡密。");
      progress.Report(new ClaimProgress(0, 3, "正在读取设备标识"));
      Dictionary<string,string>[] anchors=HardwareIdentity.Read();
      string desktop=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
      return ReceiveWithIdentity(card, anchors, desktop, progress, cancel);
    }
    internal ClaimResult ReceiveWithIdentity(string card, Dictionary<string,string>[] anchors, string desktop, IProgress<ClaimProgress> progress, System.Threading.CancellationToken cancel) {
      string partial=null;
      try {
        if(string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop)) throw new ClaimFailure("DESKTOP_MISSING", "桌面目录不存在或暂不可用，请检查系统桌面位置。");
        progress.Report(new ClaimProgress(0, 8, "正在核对卡密"));
        var challenge=Post("/api/claimer/challenge", new { card=card, anchors=anchors, protocol=1 }, null, null, cancel);
        string challengeValue=Str(challenge,"challenge"), scope=Str(challenge,"instanceId");
        if(challengeValue==null || !Regex.IsMatch(challengeValue,@"^[\w-]{43}$") || scope==null || !Regex.IsMatch(scope,"^[a-z0-9-]{3,64}$"))
          throw new ClaimFailure("SERVER_RESPONSE", "服务器领取凭据异常，请重试。");
        progress.Report(new ClaimProgress(1, 15, "正在核对本机领取记录"));
        var claim=Post("/api/claimer/claim", new { card=card, anchors=anchors, protocol=1, challenge=challengeValue }, scope, null, cancel);
        string token=Str(claim,"token"), number=Str(claim,"number");
        object fileValue;
        var file=claim.TryGetValue("file", out fileValue) ? fileValue as Dictionary<string,object> : null;
        if(file==null || token==null || !Regex.IsMatch(token,@"^[\w-]{43}$") || number==null || !Regex.IsMatch(number,"^[1-9][0-9]{5,24}$"))
          throw new ClaimFailure("SERVER_RESPONSE", "服务器文件登记异常，请联系管理员。");
        string name=Str(file,"name"), sha=Str(file,"sha256"); long size=file.ContainsKey("size") ? Convert.ToInt64(file["size"]) : 0;
        if(name==null || !Regex.IsMatch(name,@"^[A-Za-z0-9_-]{1,80}\.exe$") || sha==null || !Regex.IsMatch(sha,"^[a-f0-9]{64}$") || size<256 || size>33554432)
          throw new ClaimFailure("SERVER_RESPONSE", "服务器文件信息异常，请联系管理员。");
        string final=Path.Combine(desktop,name);
        if(File.Exists(final) && HashFile(final)!=sha) final=Path.Combine(desktop,Path.GetFileNameWithoutExtension(name)+"-"+number+"-"+sha.Substring(0,8)+".exe");
        if(File.Exists(final) && HashFile(final)!=sha) throw new ClaimFailure("FILE_EXISTS", "桌面已有同名的其他文件，请先自行移走该文件，再重试；领取器不会覆盖它。");
        if(!File.Exists(final)) {
          partial=Path.Combine(desktop,".client-"+Guid.NewGuid().ToString("N")+".partial");
          Download(scope,token,partial,size,sha,progress,cancel);
          cancel.ThrowIfCancellationRequested();
          File.Move(partial,final); partial=null;
        }
        progress.Report(new ClaimProgress(2, 97, "正在确认桌面文件完整性"));
        for(int attempt=0; attempt<5; attempt++) {
          cancel.ThrowIfCancellationRequested();
          System.Threading.Thread.Sleep(200);
          if(!File.Exists(final)) throw new ClaimFailure("FILE_MISSING", "文件保存后消失，可能被安全软件拦截、隔离或删除。请检查保护记录；未确认下载成功。");
        }
        if(new FileInfo(final).Length!=size || HashFile(final)!=sha)
          throw new ClaimFailure("DOWNLOAD_HASH", "桌面文件校验失败，请重新下载；若文件被修改，请联系管理员。");
        Post("/api/claimer/complete", new { sha256=sha }, scope, token, cancel);
        if(!File.Exists(final)) throw new ClaimFailure("FILE_MISSING", "桌面文件不存在，可能被隔离或删除，请检查安全软件保护记录。");
        progress.Report(new ClaimProgress(2, 100, "已下载到桌面"));
        return new ClaimResult{Number=number,Path=final};
      } catch(OperationCanceledException) {
        throw;
      } catch(ClaimFailure) {
        throw;
      } catch(UnauthorizedAccessException) {
        throw new ClaimFailure("DESKTOP_ACCESS", "无法写入或读取桌面文件，请检查桌面权限和安全软件的受控文件夹设置。");
      } catch(IOException error) {
        int code=error.HResult & 0xffff;
        if(code==225 || code==226) throw new ClaimFailure("FILE_BLOCKED", "Windows 报告文件被安全软件拦截。请查看 Windows 安全中心或杀毒软件的保护记录，并联系管理员核对文件。");
        if(code==2 || code==3) throw new ClaimFailure("FILE_MISSING", "下载文件不存在，可能被安全软件拦截、隔离或删除，请检查保护记录后重试。");
        throw new ClaimFailure("FILE_IO", "文件未能完整保存到桌面，请检查剩余空间、文件占用和访问权限后重试。");
      } catch(WebException error) {
        cancel.ThrowIfCancellationRequested();
        throw ServerError(error);
      } catch(Exception) {
        throw new ClaimFailure("DOWNLOAD_FAILED", "下载未完成，请稍后重试；重复失败请联系管理员。");
      } finally {
        if(partial!=null) try { File.Delete(partial); } catch {}
      }
    }

    private void Download(string scope, string secret, string temporary, long expectedSize, string expectedSha, IProgress<ClaimProgress> progress, System.Threading.CancellationToken cancel) {
      HttpWebRequest request=Request("/api/claimer/file", "GET", scope, secret);
      using(cancel.Register(request.Abort))
      try {
        using(var response=(HttpWebResponse)request.GetResponse()) {
          if(response.StatusCode!=HttpStatusCode.OK || response.ContentLength!=expectedSize) throw new ClaimFailure("DOWNLOAD_SIZE", "下载响应不完整，请重试。");
          using(Stream input=response.GetResponseStream())
          using(FileStream output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
            byte[] buffer=new byte[65536]; long received=0; int count, lastPercent=-1;
            while((count=input.Read(buffer,0,buffer.Length))>0) {
              cancel.ThrowIfCancellationRequested();
              received+=count;
              if(received>expectedSize) throw new ClaimFailure("DOWNLOAD_SIZE", "下载文件大小异常，请联系管理员。");
              output.Write(buffer,0,count);
              int percent=20+(int)(received*72/expectedSize);
              if(percent!=lastPercent) { progress.Report(new ClaimProgress(2,percent,"正在下载到桌面 · "+(received*100/expectedSize)+"%")); lastPercent=percent; }
            }
            if(received!=expectedSize) throw new ClaimFailure("DOWNLOAD_SIZE", "网络中断，文件未下载完整，请重试。");
            output.Flush(true);
          }
        }
        if(HashFile(temporary)!=expectedSha) throw new ClaimFailure("DOWNLOAD_HASH", "文件完整性校验失败，请重新下载。");
      } catch(WebException error) {
        cancel.ThrowIfCancellationRequested();
        throw ServerError(error);
      }
    }
  }
}
