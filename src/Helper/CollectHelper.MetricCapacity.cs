/*
 * Fetches a capacity report over the shared HTTP client and stores one summary document in a
 * monthly Elasticsearch metrics index, using only the first entry of the response's data array.
 * The document carries the shared asset tag and run timestamp, which also build its id. A failed
 * request, or a response without data entries, skips indexing; a rejected index call is passed to
 * DebugConsole.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Dynamic;
using System.Net.Http.Headers;
using System.Timers;
using Newtonsoft.Json;
using Nest;
using Npgsql;
using Elasticsearch.Net;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {

                #region Metric
                internal static void IndexMetricCapacity()
                {
                    string url = "api/reports/system/capacity/?sid=1";
                    Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing capacity " + url + " on ELK...");
                    HttpResponseMessage response = _httpClient.GetAsync(url).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        dynamic results = response.Content.ReadAsAsync<ExpandoObject>().Result;
                        if(Extensions.HasAttr(results, "data"))
                        {
                            if(results.data.Count > 0)
                            {
                                dynamic doc = new ExpandoObject();
                                doc.type = "capacity";
                                doc.asset_tag = asset_tag;
                                doc.timestamp = _date;
                                doc.capacity = new ExpandoObject();
                                try
                                {
                                    // ir_used is optional. If the first entry lacks it, the
                                    // dynamic access throws and the field is left off the
                                    // document.
                                    doc.capacity.ir_used = results.data[0].ir_used;
                                }
                                catch (Exception) { }
                                doc.capacity.used = results.data[0].used;
                                doc.capacity.available = results.data[0].available;
                                try
                                {
                                    // For example, used 30, ir_used 10 and available 200 give 100
                                    // * 40 / 200 = 20. If ir_used was never set, this throws and
                                    // percent_used is omitted.
                                    doc.capacity.percent_used = 100 * (doc.capacity.used + doc.capacity.ir_used) / doc.capacity.available;
                                }
                                catch (Exception) { }
                                // The id is cut at the minute, so a rerun within the same minute
                                // replaces the earlier document rather than adding a second.
                                IndexResponse index_response = _elk.Index<object>((object)doc, i => i.Index("ueb-metrics-" + _date.ToString("yyyy.MM")).Id(asset_tag + "_capacity_" + _date.ToString("yyyy.MM.dd_HH.mm")));
                                if (!index_response.IsValid)
                                {
                                    DebugConsole(typeof(CollectHelper), index_response, doc, System.Reflection.MethodBase.GetCurrentMethod().Name);
                                }
                            }
                        }
                    }
                }
                #endregion

    }
}
