namespace elkcollect.Helper
{
    using Newtonsoft.Json;
    using Nest;
    using System;
    using System.Dynamic;
    using System.Net.Http;
    using System.Reflection;
    using Microsoft.CSharp.RuntimeBinder;
    using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

    public static partial class CollectHelper
    {
        private static DateTime _date = DateTime.Now;
        private static string license_edition = "unknown";

        public static void IndexReport(string api,string report_name)
        {
            Console.Out.WriteLine(("[*][ " + DateTime.Now.ToString() + " ] Indexing report " + api + " on ELK..."));
            HttpResponseMessage response = _httpClient.GetAsync(api).Result;
            if (response.IsSuccessStatusCode)
            {
                dynamic data = response.Content.ReadAsAsync<ExpandoObject>().Result;
                if (Extensions.HasAttr(data, "data") && (data.data.Count > 0)) 
                {
                    dynamic response2 = new ExpandoObject();
                    response2.asset_tag = asset_tag;
                    response2.type = report_name;
                    response2.timestamp = _date;
                    response2.content = Newtonsoft.Json.JsonConvert.SerializeObject(data.data);
                    var response3 = _elk.Index((object) response2, i => i.Index("ueb-reports").Id(asset_tag + "_" + report_name));
                    if (!response3.IsValid)
                    {
                        DebugConsole(response3, response2, MethodBase.GetCurrentMethod().Name);
                    }
                }
            }
        }

        public static bool debug = false;
    }
}
