// Plain stand-in for the backup appliance's REST API (a host program that cannot be had here), and for the two
// outside web services of IndexAppliance (geoip, vendor telemetry) under paths of their own.
// On http://localhost:80/ it answers GET and POST with the file <folder>/<path of the URL>/<query>.json, else
// <folder>/<path of the URL>.json, from the first folder that has it, or 404.
// Usage: ueb <folder> [<folder> ...]
using System.Net;
using System.Text;

var listener = new HttpListener();
listener.Prefixes.Add("http://localhost:80/");
listener.Start();
Console.WriteLine("appliance API stand-in on http://localhost:80/, answers from " + string.Join(", ", args));

while (true)
{
    var context = listener.GetContext();
    context.Request.InputStream.CopyTo(Stream.Null);
    var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Trim('/');
    var query = Uri.UnescapeDataString(context.Request.Url.Query.TrimStart('?'));
    var file = new[] { path + "/" + query + ".json", path + ".json" }.SelectMany(name => args.Select(folder => Path.Combine(folder, name))).FirstOrDefault(File.Exists);
    Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " -> " + (file ?? "404"));

    context.Response.StatusCode = file == null ? 404 : 200;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(file == null ? Encoding.UTF8.GetBytes("{\"error\":\"not found\"}") : File.ReadAllBytes(file));
    context.Response.Close();
}
