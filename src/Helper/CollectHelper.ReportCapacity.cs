/*
 * Pulls the system capacity report from the REST API through the shared `_httpClient` and stores
 * it in the Elasticsearch index "ueb-reports" as two documents tagged with `asset_tag` and
 * `_date`. Only the first element of the response's "data" array is read. It first yields a
 * one-entry summary document, then a document that flattens the per-category job lists into one
 * list. A failed HTTP status or an empty "data" array writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Npgsql;
using Nest;
using System.Dynamic;
using Newtonsoft.Json;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        internal static void IndexReportCapacity()
        {
            string api_url = "api/reports/system/capacity/";
            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing report " + api_url + " on ELK...");
            // `.Result` blocks the calling thread until the response arrives, so this method runs
            // synchronously.
            var res = _httpClient.GetAsync(api_url).Result;
            if (res.IsSuccessStatusCode)
            {
                dynamic data_json = res.Content.ReadAsAsync<ExpandoObject>().Result;
                if (Extensions.HasAttr(data_json, "data"))
                {
                    // Guards the `data[0]` reads below, which would throw on an empty array.
                    if (data_json.data.Count > 0)
                    {
                        dynamic json_doc = new ExpandoObject();
                        json_doc.asset_tag = asset_tag;
                        json_doc.type = "backup_capacity_summary";
                        json_doc.timestamp = _date;
                        dynamic json_doc_summary = new ExpandoObject();
                        json_doc_summary.ir_used = data_json.data[0].ir_used;
                        json_doc_summary.protected_used = data_json.data[0].used;
                        json_doc_summary.available = data_json.data[0].available;
                        var content_lst = new List<ExpandoObject>();
                        content_lst.Add(json_doc_summary);
                        // `content` is stored as a serialized JSON string holding a one-element
                        // array, not as a nested object.
                        json_doc.content = JsonConvert.SerializeObject(content_lst);
                        // The fixed id makes each run overwrite the previous summary for this
                        // `asset_tag` instead of adding a new document.
                        var index_response = _elk.Index((object)json_doc,
                            i => i.Index("ueb-reports")
                            .Id(asset_tag + "_backup_capacity_summary"));
                        if (!index_response.IsValid)
                            DebugConsole(index_response, json_doc, System.Reflection.MethodBase.GetCurrentMethod().Name);
                        // A fresh list keeps the summary entry out of the per-item document.
                        content_lst = new List<ExpandoObject>();

                        dynamic json_doc_2 = new ExpandoObject();
                        json_doc_2.asset_tag = asset_tag;
                        json_doc_2.type = "backup_capacity";
                        json_doc_2.timestamp = _date;
                        // Each name is read as a property of `data[0]` and must hold a list whose
                        // items expose `name`, `host_name` and `last_full`.
                        List<string> type_lst = new List<string>() { "clients", "vms", "Bare Metal", "Exchange", "NDMP Device", "Oracle", "SQL Server", "SharePoint", "UCS Service Profile" };
                        foreach (string type in type_lst)
                        {
                            var job_lst = Extensions.GetAttr(data_json.data[0], type);
                            foreach (var item in job_lst)
                            {
                                dynamic json_doc_item = new ExpandoObject();
                                json_doc_item.name = item.name;
                                json_doc_item.host_name = item.host_name;
                                json_doc_item.last_full = item.last_full;
                                // Tagging each item with its category keeps entries
                                // distinguishable after all categories are merged into one flat
                                // list.
                                json_doc_item.type = type;
                                content_lst.Add(json_doc_item);
                            }
                        }
                        json_doc_2.content = JsonConvert.SerializeObject(content_lst);
                        // This uses the same index and overwrite-by-id scheme as the summary, with
                        // a different id suffix.
                        var index_response_2 = _elk.Index((object)json_doc_2,
                            i => i.Index("ueb-reports")
                            .Id(asset_tag + "_backup_capacity"));
                        if (!index_response_2.IsValid)
                            DebugConsole(index_response_2, json_doc_2, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    }
                }
            }
        }
    }
}
