// Stand-in for the claim server: an HttpListener on 127.0.0.1 at the port given on the command line.
// GET /api/health answers for real. The card check is a licence and purchase check, so this stand-in
// refuses every card: it holds no cards and issues no challenge or token. Anything else is 404.
using System;
using System.Net;
using System.Text;

namespace ClaimServerStandIn {
  internal static class Program {
    static void Main(string[] args) {
      var listener=new HttpListener();
      listener.Prefixes.Add("http://127.0.0.1:"+int.Parse(args[0])+"/");
      listener.Start();
      Console.WriteLine("listening");
      while(true) {
        HttpListenerContext context=listener.GetContext();
        string path=context.Request.Url.AbsolutePath, body="";
        context.Response.StatusCode=404;
        if(path=="/api/health" && context.Request.HttpMethod=="GET") {
          context.Response.StatusCode=200; body="{\"ok\":true}";
        } else if(path.StartsWith("/api/claimer/")) {
          context.Response.StatusCode=403; body="{\"error\":\"CARD_INVALID\",\"message\":\"卡密无效，请核对后重试。\"}";
        }
        byte[] payload=Encoding.UTF8.GetBytes(body);
        context.Response.ContentType="application/json; charset=utf-8";
        context.Response.ContentLength64=payload.Length;
        context.Response.OutputStream.Write(payload,0,payload.Length);
        context.Response.Close();
      }
    }
  }
}
