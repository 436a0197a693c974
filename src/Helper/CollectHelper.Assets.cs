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
            var time = _httpClient.GetAsync(string.Format("api/assets/?sid=1")).Result;

            if (time.IsSuccessStatusCode){
                dynamic items = time.Content.ReadAsAsync<ExpandoObject>().Result;

                if (Extensions.HasAttr(items, "data"))
                {
                    foreach(var item in items.data){

                        dynamic  Item = new ExpandoObject();

        
                        Item.timestamp = _date;
                        Item.asset_tag = asset_tag;
                        Item.asset_type = item.asset_type;
                        Item.instance_id = item.id.ToString();
                        Item.name = item.name;

                        if (item.asset_type == "physical")
                        {
                            Item.os_family = item.os_family;
                            Item.os_type = item.os_type;

                            if (item.min_max_policy != null){
                                Item.retention_max = item.min_max_policy.retention_max;
                                Item.retention_min = item.min_max_policy.retention_min;
                            }
                        }
                        else if (item.asset_type == "VMware Host")
                        {
                            Item.os_family = item.type;
                            Item.os_type = item.type;
                        }


                        var info = _elk.Index<dynamic>((object)Item, i => i
                                        .Index("ueb-assets-" + _date.ToString("yyyy.MM"))
                                        .Id(asset_tag + "_" + Item.instance_id));


                        if (!info.IsValid) {
                         DebugConsole(info, Item, System.Reflection.MethodBase.GetCurrentMethod().Name);
                        }

                    }//foreach

                }//if_container_has_data

            }//http_response
        }//Index_Assets

    }//Class
}
