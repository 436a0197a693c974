/*
 * Pulls the configurable archive media list from an HTTP API and indexes each entry into
 * Elasticsearch as a "backup_copy_media" document, tagged with asset_tag and _date. It also starts
 * a shell pipeline that lists CPU and memory use for selected services. Both methods rely on
 * static state shared across the partial class (_httpClient, _elk, _date, asset_tag).
 */
using Nest;
using Npgsql;
using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Dynamic;
using System.Diagnostics;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        internal static void IndexMetricConfigurableArchiveMedia()
        {
            string uri = "api/archive/media/configurable";
            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing backup copy targets configurable media on ELK...");

            // .Result blocks until the request finishes; on a non-success status nothing is
            // indexed.
            HttpResponseMessage response = _httpClient.GetAsync(uri).Result;

            if (response.IsSuccessStatusCode)
            {
                dynamic data = response.Content.ReadAsAsync<ExpandoObject>().Result;

                // Only a response with a "data" member is iterated, and each element becomes one
                // document.
                if (Extensions.HasAttr(data, "data"))
                {
                    foreach (var row in data.data)
                    {
                        dynamic obj = new ExpandoObject();
                        obj.type = "backup_copy_media";
                        obj.asset_tag = asset_tag;
                        obj.timestamp = _date;
                        obj.target = row;

                        // The index name rolls over monthly from _date, and the Id combines
                        // asset_tag with the media serial, so indexing the same media again in a
                        // month overwrites its document instead of adding one.
                        IndexResponse res = _elk.Index<dynamic>((object)obj, i => i
                        .Index("ueb-metrics-" + _date.ToString("yyyy.MM"))
                        .Id(asset_tag + "_backup_copy_media" + obj.target.serial)
                        );


                        // A rejected index call is passed to DebugConsole together with the
                        // document and this method's name.
                        if (!res.IsValid)
                            CollectHelper.DebugConsole(typeof(CollectHelper), res, obj, MethodInfo.GetCurrentMethod().Name);
                    }
                }

            }


        }

        internal static void IndexMetricProcesses()
        {
            // ps prints %cpu, %mem and the command name for all processes, egrep keeps the listed
            // services, and tr squeezes repeated spaces.
            string cmd = "ps axco %cpu,%mem,cmd | egrep 'tasker|httpd|autosynth|postgres|rdr|devmonitor' | tr -s ' '";
            Process.Start("/bin/sh", new[] { "-c", cmd });
        }

       
    }
}
