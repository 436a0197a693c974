/*
 * Fetches storage statistics from the api/storage endpoint through the shared HTTP client and
 * indexes one Elasticsearch document per entry in the response's storage list. Each document
 * merges the entry's fields with the shared asset_tag and _date values and adds computed used
 * size, percent and dedup numbers. Failed index calls go to DebugConsole.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Net.Http;
using System.Net.Http.Headers;
using Nest;
using System.Security.Cryptography;
using System.Dynamic;
using Elasticsearch.Net;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        /*
        * Index metric about storage
        */
        internal static void IndexMetricStorage()
        {
            string apiUrl = "api/storage";
            Console.WriteLine("[*][ " + DateTime.Now.ToString() +" ] Indexing storages on ELK...");
            // Blocks on the request, so the caller waits for the HTTP round trip; a non-success
            // status skips indexing silently.
            var response = _httpClient.GetAsync(apiUrl).Result;
            if (response.IsSuccessStatusCode)
            {
                dynamic data = response.Content.ReadAsAsync<ExpandoObject>().Result;
                if (Extensions.HasAttr(data, "storage"))
                {
                    foreach (var storage in data.storage)
                    {
                        dynamic doc = new ExpandoObject();
                        doc.type = "storage";
                        doc.asset_tag = asset_tag;
                        doc.timestamp = _date;
                        doc.storage = new ExpandoObject();
                        doc.storage.name = storage.name;
                        doc.storage.usage = storage.usage;
                        doc.storage.mb_free = storage.mb_free;
                        doc.storage.mb_size = storage.mb_size;
                        // Used size is derived rather than read, e.g. mb_size 1000 and mb_free 250
                        // give 750.
                        doc.storage.mb_used = storage.mb_size - storage.mb_free;
                        doc.storage.mb_to_purge = storage.mb_to_purge;
                        // Strips the percent sign so "75%" is stored as the number 75.
                        doc.storage.percent_used = double.Parse(storage.percent_used.Replace("%",""));
                        doc.storage.type = storage.type;
                        try
                        {
                            // Keeps the part before the colon, so "2.5:1" becomes 2.5; any parse
                            // failure leaves dedup unset instead of dropping the document.
                            doc.storage.dedup = double.Parse(storage.dedup.Trim().Split(':')[0]);
                        }
                        catch { }
                        // Monthly index name plus a minute-level id means a rerun within the same
                        // minute replaces that storage's document rather than adding a duplicate.
                        var responses = _elk.Index<object>((object)doc, i => i
                            .Index("ueb-metrics-" + _date.ToString("yyyy.MM"))
                            .Id(asset_tag + "_storage_" + storage.name + "_" + _date.ToString("yyyy.MM.dd_HH.mm"))
                        );
                        if(!responses.IsValid)
                        {
                            DebugConsole(responses, doc, MethodBase.GetCurrentMethod().Name);
                        }
                    }
                }
            }
        }
    }
}
