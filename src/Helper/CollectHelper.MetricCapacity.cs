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
                    string _url = "api/reports/system/capacity/?sid=1";
                    Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing capacity " + _url + " on ELK...");
                    HttpResponseMessage _response = _httpClient.GetAsync(_url).Result;
                    if (_response.IsSuccessStatusCode)
                    {
                        dynamic _results = _response.Content.ReadAsAsync<ExpandoObject>().Result;
                        if(Extensions.HasAttr(_results, "data"))
                        {
                            if(_results.data.Count > 0)
                            {
                                dynamic _data = new ExpandoObject();
                                _data.type = "capacity";
                                _data.asset_tag = asset_tag;
                                _data.timestamp = _date;
                                _data.capacity = new ExpandoObject();
                                try
                                {
                                    _data.capacity.ir_used = _results.data[0].ir_used;
                                }
                                catch (Exception _ex) { }
                                _data.capacity.used = _results.data[0].used;
                                _data.capacity.available = _results.data[0].available;
                                try
                                {
                                    _data.capacity.percent_used = 100 * (_data.capacity.used + _data.capacity.ir_used) / _data.capacity.available;
                                }
                                catch (Exception _ex) { }
                                IndexResponse _idx = _elk.Index<object>(_data, (Func<IndexDescriptor<object>, IIndexRequest<object>>)(i => i.Index("ueb-metrics-" + _date.ToString("yyyy.MM")).Id(asset_tag + "_capacity_" + _date.ToString("yyyy.MM.dd_HH.mm"))));
                                if (!_idx.IsValid)
                                {
                                    DebugConsole(typeof(CollectHelper), _idx, _data, System.Reflection.MethodBase.GetCurrentMethod().Name);
                                }
                            }
                        }
                    }
                }
                #endregion

    }
}
