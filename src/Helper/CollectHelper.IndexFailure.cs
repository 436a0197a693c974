/*
 * Writes a failed Elasticsearch single or bulk write back into the "elkcollect" index as its own
 * document, tagged with the shared asset_tag and support_tunnel values.
 */
using Elasticsearch.Net;
using Nest;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        public static void IndexFailure(IndexResponse response)
        {
            // An ExpandoObject holds the document and its nested response object, and is cast to
            // object when indexed so the generic Index call gets a fixed type instead of runtime
            // binding.
            dynamic e = new System.Dynamic.ExpandoObject();
            e.timestamp = DateTime.Now;
            e.type = "index_response";
            e.asset_tag = asset_tag;
            e.support_tunnel = support_tunnel;
            e.response = new System.Dynamic.ExpandoObject();
            e.response.ServerError = response.ServerError;
            e.response.DebugInformation = response.DebugInformation;
            // Appending a fresh GUID to asset_tag gives each failure a new document id, so a later
            // failure doesn't overwrite an earlier one.
            _elk.Index((object)e,
            i =>
                    i.Index("elkcollect")
                        .Id(asset_tag + "_" + Guid.NewGuid().ToString())
            );
        }

        public static void IndexFailure(BulkResponse response)
        {
            dynamic e = new System.Dynamic.ExpandoObject();
            e.timestamp = DateTime.Now;
            // Bulk failures keep the "index_response" type, so both overloads store documents of
            // the same shape.
            e.type = "index_response";
            e.asset_tag = asset_tag;
            e.support_tunnel = support_tunnel;
            e.response = new System.Dynamic.ExpandoObject();
            e.response.ServerError = response.ServerError;
            e.response.DebugInformation = response.DebugInformation;
            _elk.Index((object)e,
            i =>
                    i.Index("elkcollect")
                        .Id(asset_tag + "_" + Guid.NewGuid().ToString())
            );
        }
    }
}
