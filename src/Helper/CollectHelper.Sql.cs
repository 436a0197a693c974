using System;
using System.Dynamic;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;

using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Runtime.InteropServices;

using Npgsql;
using Nest;
using Newtonsoft.Json;
using Elasticsearch.Net;

using System.Linq;
using System.Linq.Expressions;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        /// <summary>
        /// Runs a query on the local PostgreSQL and stores all rows as one document. Only column 0
        /// of each row is read, so with select_json false the query itself must return one JSON
        /// text column.
        /// </summary>
        public static void IndexSqlAsJson(string query_name, string db, string sql, bool select_json = true)
        {

            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing psql query (" + query_name + ") as json report...");

            // Connection
            var cs_host = "localhost";
            var cs_user = "postgres";
            var cs_password = "";
            if (select_json)
            {
                // "select 1 as a" becomes "select row_to_json(t) from(select 1 as a) t" and
                // returns {"a":1}. The query is embedded as a subquery, so it cannot end in a
                // semicolon.
                sql = "select row_to_json(t) from(" + sql + ") t";
            }

            var cs = string.Format("Server={0};Port=5432;User Id={1};Password={2};Database={3}",cs_host, cs_user, cs_password, db);

            using (var connection = new NpgsqlConnection(cs))
            {
                connection.Open();
                var command = new NpgsqlCommand(sql, connection);

                // The watch stops when ExecuteReader returns, so execution_time does not include
                // reading the rows.
                var sw = Stopwatch.StartNew();
                var reader = command.ExecuteReader();
                sw.Stop();

                var output = new List<ExpandoObject>();
                while (reader.Read())
                {
                    var json = reader[0].ToString();
                    dynamic data = JsonConvert.DeserializeObject<ExpandoObject>(json);
                    output.Add(data);
                }

                // No rows means nothing is indexed, and the previous document for this query name
                // remains.
                if(output.Count > 0)
                {
                    dynamic mydata = new ExpandoObject();

                    mydata.content = JsonConvert.SerializeObject(output);
                    mydata.asset_tag = asset_tag;
                    mydata.type = query_name;
                    mydata.timestamp = _date;
                    mydata.execution_time = sw.ElapsedMilliseconds;

                    var index_response = _elk.Index<object>((object)mydata, i => i.Index("ueb-reports").Id(asset_tag + "_" + query_name));

                    if(!index_response.IsValid)
                    {
                        DebugConsole(index_response, mydata, MethodBase.GetCurrentMethod().Name);
                    }
                }
                          
                
                reader.Close();
                connection.Close();
            }
        }
        /// <summary>
        /// Indexes each row from QuerySql as its own document in the monthly metrics index, all in
        /// one bulk request. Every row must have asset_tag, replication.backup_no and
        /// replication.done_epoch, or building the id throws.
        /// </summary>
        public static void IndexSqlAsDoc(string query_name, string db, string sql, bool select_json = true)
        {

            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing psql query (" + query_name + ") as document...");

            var output = QuerySql(query_name, db, sql, select_json);

            if(output.Count > 0)
            {
                var bulk_request = new BulkDescriptor();
                var index = "ueb-metrics-" + _date.ToString("yyyy.MM");
                foreach(dynamic item in output) {
                    
                    // The id is built only from row data, so rows fetched again by overlapping
                    // runs overwrite their earlier copies instead of duplicating them.
                    string id = item.asset_tag + "_" + item.replication.backup_no + "_" + item.replication.done_epoch;
                    // The copy to object gives the lambda a statically typed capture; a lambda
                    // cannot be an argument to a dynamically dispatched call.
                    object document = item;
                    bulk_request.Index<object>(i => i.Document(document).Index(index).Id(id));

                }
                var bulk_response = _elk.Bulk(bulk_request);

                // One failed item makes the whole bulk response invalid, and it is reported once
                // for the batch.
                if(!bulk_response.IsValid)
                {
                    DebugConsole(bulk_response, MethodBase.GetCurrentMethod().Name);
                }

            }

        }
    }
}
