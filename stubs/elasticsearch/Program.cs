// Stand-in for the Elasticsearch cluster that elkcollect indexes into (the real one cannot be had here).
// Plain HTTP on 127.0.0.1:8443, basic authentication, and the few document calls NEST 7.17 makes:
// cluster info, index one document, bulk index, get one document. Documents are kept as files <folder>/<index>/<id>.json.
// Usage: elasticsearch <folder> <user> <password>
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Serves one request at a time, checking basic credentials from the arguments and routing by path
// and method to cluster info, single or bulk indexing, or a document read, with each document kept
// as a JSON file under the given folder.
var folder = args[0];
var credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1] + ":" + args[2]));
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:8443/");
listener.Start();
Console.WriteLine("elasticsearch stand-in on http://127.0.0.1:8443/, documents in " + folder);

while (true)
{
    var context = listener.GetContext();
    try
    {
        Handle(context);
    }
    catch (Exception ex)
    {
        Console.WriteLine(ex);
        Answer(context, 500, new JsonObject { ["error"] = ex.Message, ["status"] = 500 });
    }
}

void Handle(HttpListenerContext context)
{
    var request = context.Request;
    var segments = request.Url.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
    string body = new StreamReader(request.InputStream).ReadToEnd();
    Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);

    if (request.Headers["Authorization"] != credentials)
    {
        context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"security\"");
        Answer(context, 401, new JsonObject { ["error"] = Error("security_exception", "unable to authenticate user"), ["status"] = 401 });
    }
    else if (segments.Length == 0)
    {
        Answer(context, 200, new JsonObject
        {
            ["name"] = "stand-in",
            ["cluster_name"] = "elasticsearch",
            ["cluster_uuid"] = "stand-in",
            ["version"] = new JsonObject { ["number"] = "7.17.5", ["build_flavor"] = "default", ["build_type"] = "tar", ["lucene_version"] = "8.11.1", ["minimum_wire_compatibility_version"] = "6.8.0", ["minimum_index_compatibility_version"] = "6.0.0-beta1" },
            ["tagline"] = "You Know, for Search"
        });
    }
    else if (segments.Length == 1 && segments[0] == "_bulk" && request.HttpMethod == "POST")
    {
        var items = new JsonArray();
        var lines = body.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        for (int n = 0; n + 1 < lines.Length; n += 2)
        {
            // Only index actions are read; a bulk line holding create, update or delete ends in a
            // 500 here, while Elasticsearch accepts all four.
            var action = JsonNode.Parse(lines[n])["index"];
            var (status, result) = Store((string)action["_index"], (string)action["_id"], lines[n + 1]);
            result["status"] = status;
            items.Add(new JsonObject { ["index"] = result });
        }
        Answer(context, 200, new JsonObject { ["took"] = 1, ["errors"] = items.Any(i => (int)i["index"]["status"] >= 300), ["items"] = items });
    }
    else if (segments.Length == 3 && segments[1] == "_doc" && (request.HttpMethod == "PUT" || request.HttpMethod == "POST"))
    {
        var (status, result) = Store(segments[0], segments[2], body);
        Answer(context, status, result);
    }
    else if (segments.Length == 3 && segments[1] == "_doc" && request.HttpMethod == "GET")
    {
        var path = DocumentPath(segments[0], segments[2]);
        bool found = File.Exists(path);
        var result = new JsonObject { ["_index"] = segments[0], ["_type"] = "_doc", ["_id"] = segments[2], ["found"] = found };
        if (found)
        {
            result["_version"] = 1;
            result["_source"] = JsonNode.Parse(File.ReadAllText(path));
        }
        Answer(context, found ? 200 : 404, result);
    }
    else
    {
        Answer(context, 400, new JsonObject { ["error"] = Error("illegal_argument_exception", "no handler for " + request.HttpMethod + " " + request.Url.AbsolutePath), ["status"] = 400 });
    }
}

(int, JsonObject) Store(string index, string id, string document)
{
    var result = new JsonObject { ["_index"] = index, ["_type"] = "_doc", ["_id"] = id };
    int id_bytes = Encoding.UTF8.GetByteCount(id);
    if (id_bytes > 512)
    {
        result["error"] = Error("illegal_argument_exception", "id [" + id + "] is too long, must be no longer than 512 bytes but was: " + id_bytes);
        return (400, result);
    }
    // Malformed JSON throws and becomes a 500, where Elasticsearch answers 400.
    JsonNode.Parse(document);
    var path = DocumentPath(index, id);
    bool exists = File.Exists(path);
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    File.WriteAllText(path, document);
    // Version and sequence number stay fixed on every write, where Elasticsearch raises them.
    result["_version"] = 1;
    result["result"] = exists ? "updated" : "created";
    result["_shards"] = new JsonObject { ["total"] = 1, ["successful"] = 1, ["failed"] = 0 };
    result["_seq_no"] = 0;
    result["_primary_term"] = 1;
    return (exists ? 200 : 201, result);
}

string DocumentPath(string index, string id)
{
    return Path.Combine(folder, index, Uri.EscapeDataString(id) + ".json");
}

JsonObject Error(string type, string reason)
{
    var cause = new JsonObject { ["type"] = type, ["reason"] = reason };
    return new JsonObject { ["root_cause"] = new JsonArray(cause), ["type"] = type, ["reason"] = reason };
}

void Answer(HttpListenerContext context, int status, JsonNode json)
{
    var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=UTF-8";
    context.Response.AddHeader("X-elastic-product", "Elasticsearch");
    if (context.Request.HttpMethod != "HEAD")
    {
        context.Response.OutputStream.Write(bytes);
    }
    context.Response.Close();
}
