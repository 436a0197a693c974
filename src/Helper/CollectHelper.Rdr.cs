/*
 * Turns RDR exception and trigger JSON files into Elasticsearch documents. Each method reads a
 * file, stamps it with the shared asset_tag and _date fields, deletes the file, and indexes it
 * into a monthly index. The methods differ in their target index and in how the document id is
 * built.
 */
using System;
using System.Data.Common;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Npgsql;
using Nest;
using Elasticsearch.Net;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        internal static void IndexRdrException(dynamic file)
        {
            dynamic data = JsonConvert.DeserializeObject<ExpandoObject>(File.ReadAllText(file));
            data.asset_tag = asset_tag;
            data.timestamp = _date;
            // The file is deleted before indexing, so after a failed index call its content is
            // left only in the DebugConsole output.
            File.Delete(file);

            // The index month comes from the local clock at indexing time, not from _date.
            string date = DateTime.Now.ToString("yyyy.MM");

            // A fresh Guid in the id makes every call add a new document.
            var responseIndex = _elk.Index((object)data, i => i.Index("ueb-rdr_exception-" + date).Id($"{asset_tag}_{Guid.NewGuid()}"));
            if (!responseIndex.IsValid)
            {
                DebugConsole(typeof(CollectHelper), responseIndex, data, MethodBase.GetCurrentMethod().Name);
            }
        }

        internal static void IndexRdrTrigger(dynamic file)
        {
            dynamic data = JsonConvert.DeserializeObject<ExpandoObject>(File.ReadAllText(file));
            data.asset_tag = asset_tag;
            data.timestamp = _date;
            File.Delete(file);

            string date = DateTime.Now.ToString("yyyy.MM");

            // The id comes from the file's own id field, so a trigger with a repeated id replaces
            // the earlier document in that month's index.
            var response = _elk.Index((object)data, i => i.Index("ueb-rdrjob-" + date).Id(asset_tag + "_" + data.id));
            if (!response.IsValid)
            {
                DebugConsole(typeof(CollectHelper), response, data, MethodBase.GetCurrentMethod().Name);
            }
        }
    }
}
