// Stands in for the Agent Smith release server: serves the given folder, zipped, with its manifest.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

var zip = new MemoryStream();
ZipFile.CreateFromDirectory(args[0], zip);
var package = zip.ToArray();
var manifest = Encoding.UTF8.GetBytes($"{{\"url\":\"AgentSmith.zip\",\"sha256\":\"{Convert.ToHexString(SHA256.HashData(package))}\"}}");
var listener = new HttpListener();
listener.Prefixes.Add(args.Length > 1 ? args[1] : "http://127.0.0.1:8080/");
listener.Start();
while (true)
{
    var context = listener.GetContext();
    var body = context.Request.Url.AbsolutePath switch
    {
        "/release.json" => manifest,
        "/AgentSmith.zip" => package,
        _ => null,
    };
    context.Response.StatusCode = body == null ? 404 : 200;
    if (body != null)
    {
        context.Response.OutputStream.Write(body);
    }

    context.Response.Close();
}
