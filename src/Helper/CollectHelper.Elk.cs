/*
 * Connects to Elasticsearch through the NEST client and indexes command output, file text and
 * exceptions for the appliance named by asset_tag. ElkLogin must run first, because it creates the
 * client kept in the shared static _elk that every indexing method uses. IndexCommand and
 * IndexFile each gather text and pass it to IndexContent, which wraps it in a report document.
 * When an index call is refused, DebugConsole prints the server error, adds the raw exchange and
 * the document when debug is set, and then calls IndexFailure.
 */
using Nest;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Reflection;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        public static bool ElkLogin(string url, string user, string password)
        {
            // DisableDirectStreaming(debug) buffers request and response bodies only in debug
            // mode, so that DebugInformation printed later can show them.
            var settings = new ConnectionSettings(new Uri(url)).BasicAuthentication(user, password).DisableDirectStreaming(debug);
            _elk = new ElasticClient(settings);

            // The result is whether the ping succeeded; an unreachable server and refused
            // credentials both give false.
            return _elk.Ping().IsValid;
        }

        public static void DebugConsole(IndexResponse response, object document, string method)
        {
            // Both overloads fix the type to CollectHelper; the bulk one has no document, so its
            // debug output shows the JSON null.
            DebugConsole(typeof(CollectHelper), response, document, method);
        }

        public static void DebugConsole(BulkResponse response, string method)
        {
            DebugConsole(typeof(CollectHelper), response, null, method);
        }

        public static void DebugConsole(Type type, ResponseBase response, object document, string method)
        {
            Console.WriteLine("[!][ " + DateTime.Now.ToString() + " ] " + type.Name + "." + method + " failed on ELK: " + response.ServerError);
            if (debug)
            {
                Console.WriteLine(response.DebugInformation);
                Console.WriteLine(JsonConvert.SerializeObject(document));
            }
            // The dynamic cast binds this call at run time to the IndexFailure overload for the
            // response's actual type.
            IndexFailure((dynamic)response);
        }

        public static void IndexCommand(string cmd, string args, string name)
        {
            // File.Exists checks the literal path and does not search PATH, so cmd must be a full
            // path to the executable.
            if (!File.Exists(cmd))
            {
                Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Skip command " + cmd + ", not found...");
                return;
            }

            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing command " + cmd + " " + args + " on ELK...");
            string output;
            // UseShellExecute must be false to redirect output; reading to the end before
            // WaitForExit keeps a full pipe from blocking the child.
            using (var process = Process.Start(new ProcessStartInfo(cmd, args) { RedirectStandardOutput = true, UseShellExecute = false }))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }

            // The calling method's name, here IndexCommand, is what a failure message reports.
            IndexContent(name, output, MethodBase.GetCurrentMethod().Name);
        }

        public static void IndexFile(string path, string name)
        {
            if (!File.Exists(path))
            {
                Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Skip file " + path + ", not found...");
                return;
            }

            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing file " + path + " on ELK...");
            IndexContent(name, File.ReadAllText(path), MethodBase.GetCurrentMethod().Name);
        }

        static void IndexContent(string name, string content, string method)
        {
            dynamic doc = new ExpandoObject();
            doc.asset_tag = asset_tag;
            doc.type = name;
            doc.timestamp = _date;
            doc.content = content;

            // The cast to object keeps the call statically bound, which the lambda argument
            // requires. The id, for example UEB4711_last_cmd, is the same on every run, so each
            // re-run replaces that report instead of adding another.
            var index_response = _elk.Index((object)doc, i => i.Index("ueb-reports").Id(asset_tag + "_" + name));
            if (!index_response.IsValid)
            {
                DebugConsole(index_response, doc, method);
            }
        }

        public static void IndexException(Exception ex)
        {
            Console.WriteLine("[!][ " + DateTime.Now.ToString() + " ] " + ex.ToString());

            dynamic e = new ExpandoObject();
            // This uses the local time of the failure, not the _date shared by the reports.
            e.timestamp = DateTime.Now;
            e.type = "exception";
            e.asset_tag = asset_tag;
            e.support_tunnel = support_tunnel;
            e.message = ex.Message;
            e.exception = ex.ToString();
            // A fresh GUID in the id makes each exception a separate document; the response is not
            // checked.
            _elk.Index((object)e, i => i.Index("elkcollect").Id(asset_tag + "_" + Guid.NewGuid().ToString()));
        }
    }
}
