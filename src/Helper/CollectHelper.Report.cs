/*
 * Pulls a report from an HTTP API and, when its JSON body has a non-empty data member, stores that
 * member as a JSON string in the ueb-reports Elasticsearch index. It uses the class's shared HTTP
 * client, Elasticsearch client and asset tag, and blocks on each call.
 */
namespace elkcollect.Helper
{
    using Newtonsoft.Json;
    using Nest;
    using System;
    using System.Dynamic;
    using System.Net.Http;
    using System.Reflection;
    using Microsoft.CSharp.RuntimeBinder;

    public static partial class CollectHelper
    {
        /// <summary>
        /// Set once when the class initializes, so all reports indexed in one run carry the same
        /// timestamp.
        /// </summary>
        private static DateTime _date = DateTime.Now;
        private static string license_edition = "unknown";

        public static void IndexReport(string api,string report_name)
        {
            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing report " + api + " on ELK...");
            HttpResponseMessage response = _httpClient.GetAsync(api).Result;
            if (response.IsSuccessStatusCode)
            {
                dynamic data = response.Content.ReadAsAsync<ExpandoObject>().Result;
                // HasAttr checks the dynamic member first, so a body without data is skipped
                // instead of throwing.
                if (Extensions.HasAttr(data, "data") && (data.data.Count > 0)) 
                {
                    dynamic doc = new ExpandoObject();
                    doc.asset_tag = asset_tag;
                    doc.type = report_name;
                    doc.timestamp = _date;
                    doc.content = JsonConvert.SerializeObject(data.data);
                    // The id asset_tag_reportname means indexing the same report for the same
                    // asset again overwrites its document.
                    var index_response = _elk.Index((object) doc, i => i.Index("ueb-reports").Id(asset_tag + "_" + report_name));
                    if (!index_response.IsValid)
                    {
                        DebugConsole(index_response, doc, MethodBase.GetCurrentMethod().Name);
                    }
                }
            }
        }

        public static bool debug = false;
    }
}
