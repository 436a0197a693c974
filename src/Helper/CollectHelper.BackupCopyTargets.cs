/*
 * Fetches backup copy targets from the HTTP API and indexes each one as its own document in a
 * monthly Elasticsearch metrics index. It relies on the shared static fields _httpClient, _elk,
 * asset_tag and _date of the partial class, and blocks on each async call.
 */
using Nest;
using Newtonsoft.Json;
using Npgsql;
using System;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Reflection;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        internal static void IndexMetricBackupCopyTargets()
        {
            String requestUri = "api/backup-copy/targets";

            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing backup copy targets on ELK...");

            var response = _httpClient.GetAsync(requestUri).Result;
            // A non-success status skips indexing without logging anything.
            if (response.IsSuccessStatusCode)
            {
                dynamic data = response.Content.ReadAsAsync<ExpandoObject>().Result;

                // Only the first element of the data array is read.
                if (Extensions.HasAttr(data, "data"))
                    foreach (var obj in data.data[0].targets)
                    {
                        dynamic col = new ExpandoObject();

                        col.type = "backup_copy_target";
                        col.asset_tag = asset_tag;
                        col.timestamp = _date;
                        col.target = obj;

                        // The ID joins asset tag, target ID and _date to the minute, so
                        // re-indexing with the same _date overwrites instead of duplicating.
                        var indexResponse = _elk.Index<object>((object)col, i => i.Index($"ueb-metrics-{_date.ToString("yyyy.MM")}").Id(asset_tag + "_backup_copy_target_" + col.target.id + "_" + _date.ToString("yyyy.MM.dd_HH.mm")));

                        // A failed index call is logged, and the loop goes on with the next
                        // target.
                        if (!indexResponse.IsValid)
                        {
                            DebugConsole(indexResponse, col, MethodBase.GetCurrentMethod().Name);
                        }
                    }
            }
        }
    }
}
