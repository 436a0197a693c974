/*
 * Fetches the asset list from the HTTP API and indexes each entry into Elasticsearch as a flat
 * document. The request blocks on .Result, and a failure status or a missing data property means
 * nothing is indexed. Each document carries the shared _date and asset_tag, which also set the
 * monthly index name and the document id.
 */
using System;
using System.Linq;
using System.Dynamic;

using Nest;
using System.Reflection;
using Microsoft.CSharp.RuntimeBinder;
using System.Net.Http;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        public static void IndexAssets()
        {
            var response = _httpClient.GetAsync("api/assets/?sid=1").Result;

            if (response.IsSuccessStatusCode){
                dynamic items = response.Content.ReadAsAsync<ExpandoObject>().Result;

                // Checking first avoids the RuntimeBinderException thrown when reading a missing
                // member of an ExpandoObject.
                if (Extensions.HasAttr(items, "data"))
                {
                    foreach(var item in items.data){

                        dynamic asset = new ExpandoObject();

        
                        asset.timestamp = _date;
                        asset.asset_tag = asset_tag;
                        asset.asset_type = item.asset_type;
                        asset.instance_id = item.id.ToString();
                        asset.name = item.name;

                        if (item.asset_type == "physical")
                        {
                            asset.os_family = item.os_family;
                            asset.os_type = item.os_type;

                            // Retention fields are added only when a policy exists, so other
                            // documents lack them.
                            if (item.min_max_policy != null){
                                asset.retention_max = item.min_max_policy.retention_max;
                                asset.retention_min = item.min_max_policy.retention_min;
                            }
                        }
                        else if (item.asset_type == "VMware Host")
                        {
                            asset.os_family = item.type;
                            asset.os_type = item.type;
                        }


                        // A fixed id means a rerun in the same month overwrites instead of
                        // duplicating; tag x and id 42 give x_42.
                        var info = _elk.Index<dynamic>((object)asset, i => i
                                        .Index("ueb-assets-" + _date.ToString("yyyy.MM"))
                                        .Id(asset_tag + "_" + asset.instance_id));


                        // A failed index call is reported, and the loop goes on to the next item.
                        if (!info.IsValid) {
                         DebugConsole(info, asset, MethodBase.GetCurrentMethod().Name);
                        }

                    }

                }

            }
        }

    }
}
