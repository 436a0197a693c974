/*
 * Holds CollectHelper's shared state: the appliance asset tag and version, the HTTP client and the
 * Elasticsearch client. UebLogin builds the HTTP client against localhost and reads the asset tag,
 * which the trigger methods stamp on every indexed document, so it must run before them.
 * IndexAlertTrigger turns Unix-second alert times into local time strings and indexes the alert
 * into a monthly index.
 */
using elkcollect.Helper;
using Nest;
using Newtonsoft.Json.Linq;
using System;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Reflection;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        /// <summary>
        /// asset_tag and version are filled by UebLogin; asset_tag prefixes every document ID.
        /// </summary>
        static string asset_tag, version, support_tunnel;

        static HttpClient _httpClient;
        static ElasticClient _elk;


        

        public static DateTime Init()
        {
            return _date;

        }

        public static void UebLogin(string server, string user, string password)
        {
            // Requests through this client resolve against localhost, since the trigger methods
            // pass relative URLs.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(5),
                BaseAddress = new Uri("http://localhost")
            };

            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            Console.Write("[*][ " + DateTime.Now.ToString() + " ] Gettting asset number... ");
            var response = _httpClient.GetAsync("/api/systems/details").Result;
            if (response.IsSuccessStatusCode)
            {
                dynamic json = response.Content.ReadAsAsync<ExpandoObject>().Result;

                // If appliance or its fields are missing, the dynamic access throws and is
                // rethrown with the raw JSON as inner exception.
                try
                {
                    asset_tag = json.appliance.asset_tag;
                    version = json.appliance.version;

                }
                catch (Exception ex)
                {
                    throw new Exception("invalid_asset_tag -> " + ex.Message, new Exception(JObject.FromObject(json).ToString()));
                }
            }

            // A failed request also ends here unless an earlier call already set asset_tag; the
            // response is serialized into the inner exception.
            if (string.IsNullOrEmpty(asset_tag))
                throw new Exception("ueblogin_invalid_api_response", new Exception(JObject.FromObject(response).ToString()));

            Console.WriteLine(asset_tag);


        }


        internal static void IndexAlertTrigger(dynamic json)
        {
        
            DateTime time = DateTime.UnixEpoch;
            // created is read as seconds since the Unix epoch, so 60 becomes 00:01:00 UTC before
            // local conversion, then is replaced by a string.
            time = time.AddSeconds(json.created);
            time = time.ToLocalTime();

            json.created = time.ToString();

            // updated is converted only when it is not already a string, so a value already
            // formatted is kept as is.
            if (!(json.updated is string))
            {
                time = DateTime.UnixEpoch;
                time = time.AddSeconds(json.updated);
                time = time.ToLocalTime();
                json.updated = time.ToString();
            }

            json.timestamp = DateTime.Now;
            json.asset_tag = asset_tag;
            json.trigger = true;
            // Keying on the alert id makes repeated triggers for one alert overwrite a single
            // document within each monthly index.
            string id = asset_tag + "_" + json.id;
            string index = "ueb-alerts-" + _date.ToString("yyyy.MM");

            var indexResponse = _elk.Index<dynamic>((object)json,
                 i => i.Index(index).Id(id));


            if (!indexResponse.IsValid)
            {
                CollectHelper.DebugConsole(typeof(CollectHelper), indexResponse, json, MethodBase.GetCurrentMethod().Name);
            }


        }


    }
}
