/*
 * Fetches alerts from the reporting API for the day in _date and bulk-indexes them into a monthly
 * Elasticsearch index, only when version starts with "9.". It relies on shared static state
 * (version, _date, _httpClient, _elk, asset_tag) being set before it is called.
 */
using System;
using System.Linq;
using System.Net.Http;
using Nest;
using System.Dynamic;
using System.Globalization;
using Npgsql;
using System.Reflection;
using System.Net.Http.Headers;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        public static void IndexAlerts()
        {
           
            if (!version.StartsWith("9."))
            {
                Console.WriteLine("[*][ " + DateTime.Now + " ] Skip alerts...");
                return;
            }

            // Indexing Alerts
            Console.WriteLine("[*][ " + DateTime.Now + " ] Indexing alerts on ELK...");
            string _dtalerts = _date.ToString("MM/dd/yy");
            var rawresult = _httpClient.GetAsync("api/reports/system/alerts/?start_date=" + _dtalerts + "&sid=1").Result;
            if (rawresult.IsSuccessStatusCode)
            {
               dynamic result = rawresult.Content.ReadAsAsync<ExpandoObject>().Result;
                var descriptor = new BulkDescriptor();															
                // The index name is derived from _date's month, so every alert from one run lands
                // in the same monthly index.
                var index = $"ueb-alerts-{_date.ToString("yyyy.MM")}";
                if (Extensions.HasAttr(result, "data"))
                {
                    foreach (var a in result.data)
                    {
                        // Commas are removed because the ParseExact format has none; a created
                        // value in any other shape makes ParseExact throw.
                        var created = a.created.Replace(",", "");
                        a.timestamp = DateTime.ParseExact(created, "MMM d yyyy h:mm tt", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
                        a.asset_tag = asset_tag;
                    
                    // Prefixing with asset_tag keeps ids distinct per asset, and re-indexing the
                    // same alert overwrites its document.
                    string id = asset_tag + "_" + a.id;
                    object document = a;
                    descriptor.Index<object>(i => i.Document(document).Index(index).Id(id));
                    }
                    var response = _elk.Bulk(descriptor);
                    // An invalid bulk response is only logged.
                    if (!response.IsValid)
                    {
                        DebugConsole(response, MethodBase.GetCurrentMethod().Name);
                    }                 
                } 
            }
        }
    }
}
