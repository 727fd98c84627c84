// Stand-in for the licence API that CrestronLicensing's CloudLicenseClient calls. It is not the
// real licence server: it serves POST /api/license/check on loopback and always refuses.
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

int port = args.Length > 0 ? int.Parse(args[0]) : 5081;
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
listener.Start();
Console.WriteLine("Licence API stand-in on http://127.0.0.1:" + port + " (always refuses)");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    string answer;
    if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/api/license/check")
    {
        string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
        JObject request = JObject.Parse(body);
        string message = "No licence for driver " + request.Value<string>("driverId")
            + " on processor " + request.Value<string>("mac") + ".";
        Console.WriteLine("check: " + body + " -> " + message);
        answer = JsonConvert.SerializeObject(new { licensed = false, message });
    }
    else
    {
        context.Response.StatusCode = 404;
        answer = "{}";
    }
    byte[] data = Encoding.UTF8.GetBytes(answer);
    context.Response.ContentType = "application/json";
    context.Response.ContentLength64 = data.Length;
    context.Response.OutputStream.Write(data, 0, data.Length);
    context.Response.Close();
}
