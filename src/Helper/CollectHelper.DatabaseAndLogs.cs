/*
 * Pulls database maintenance status rows from a local PostgreSQL database and bulk-indexes them
 * into a monthly Elasticsearch index, and separately extracts and trims a backup log file named in
 * command output. QuerySql turns each result row into a document carrying the row under the query
 * name, plus asset_tag, type and timestamp fields. IndexDatabaseMaintenance then keys each
 * document on those fields. GetBpBackupLog finds the log path in output text and hands it to
 * ReadLogFile, which drops noisy lines and shortens long logs.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Diagnostics;
using System.Linq;

using Nest;
using Npgsql;
using Newtonsoft.Json;
using System.Reflection;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        internal static void IndexDatabaseMaintenance()
        {
            // Returns without querying or indexing anything when the version string starts with
            // "9.1".
            if (version.StartsWith("9.1"))
                return;

            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing database maintenance as document...");

            // Passes false, so the stored query must already return one JSON object in the first
            // column of each row.
            List<ExpandoObject> all_db = QuerySql("db_maintenance_status", "bpdb", CollectHelperQueries.db_maintenance_status_kibana, false);
            
            if (all_db.Count > 0)
            {
                var bulkAll = new BulkDescriptor();
                // Builds one index per month from _date's year and month.
                string index = "ueb-metrics-" + _date.ToString("yyyy.MM");

                // The id joins asset_tag and timestamp, so indexing the same report again
                // overwrites its document rather than duplicating it.
                foreach (object doc in all_db)
                {
                    // unique doc id: asset tag + timestamp(creation of db report)
                    string id = ((dynamic)doc).asset_tag + "_" + ((dynamic)doc).timestamp;

                    // add document in bulk index
                    bulkAll.Index<object>(i => i.Document(doc).Index(index).Id(id));
                }

                // All documents go in a single bulk request; a failed response is only written to
                // the debug console.
                var bulk_response = _elk.Bulk(bulkAll);
                if (!bulk_response.IsValid)
                    CollectHelper.DebugConsole(bulk_response, MethodBase.GetCurrentMethod().Name);
            }
        }
        
        static List<ExpandoObject> QuerySql (string query_name, string db, string sql, bool select_json)
        {
            List<ExpandoObject> resultList = new List<ExpandoObject>();

            string db_host = @"localhost";
            string db_user = @"postgres";
            string db_user_password = @"";
            string create_json_query = sql;

            // Wrapping the query in row_to_json makes each row come back as a single JSON column,
            // which the read loop expects.
            if (select_json)
            {
                create_json_query = "select row_to_json(t) from(" + sql + ") t";
            }

            using (var conn = new NpgsqlConnection(string.Format(@"Server={0};Port=5432;User Id={1};Password={2};Database={3}", db_host, db_user, db_user_password, db))) 
            {
                conn.Open(); 
                NpgsqlCommand command = new NpgsqlCommand(create_json_query, conn); 
                Stopwatch sw = Stopwatch.StartNew();
                NpgsqlDataReader dr = command.ExecuteReader();
                sw.Stop();

                while (dr.Read())
                {
                    var output = dr[0].ToString();
                    // DateParseHandling.None keeps date values as plain strings, which the Replace
                    // call on start_time below depends on.
                    dynamic result_sql_json = JsonConvert.DeserializeObject<ExpandoObject>(output, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

                    // add more meta informations to json object
                    dynamic elk_doc_item = new ExpandoObject();
                    ((IDictionary<String, Object>)elk_doc_item)[query_name] = result_sql_json;
                    elk_doc_item.asset_tag = asset_tag;
                    elk_doc_item.type = query_name;
                    // Every row must carry start_time, or the dynamic member access throws; the
                    // space between date and time becomes "T".
                    elk_doc_item.timestamp = result_sql_json.start_time.Replace(" ", "T");

                    // Send to elk 
                    resultList.Add(elk_doc_item);
                }
                
                dr.Close();
                conn.Close();
            }

            return resultList;
        }

        /// <summary>
        /// Returns null when no line contains the marker phrase or when the named file does not
        /// exist.
        /// </summary>
        static string GetBpBackupLog(string output)
        {
            string searchStr = "Check logfile in ";

            string log_text = null;
            // Splitting on both CRLF and LF handles output with either line ending.
            foreach (var v in output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                if (v.Contains(searchStr))
                {
                    // Removing empty entries makes element 0 the text after the phrase only when
                    // the phrase starts the line.
                    var lines = v.Split(new string[] { searchStr }, StringSplitOptions.RemoveEmptyEntries);
                    var filePath = lines[0]; // [0]: path
                    if (File.Exists(filePath))
                    {
                        log_text = ReadLogFile(filePath);
                    }
                    // Stops at the first matching line even when its file is missing.
                    break;
                }
            }

            return log_text;
        }

        static string ReadLogFile (string path)
        {
            string[] lines = File.ReadAllLines(path);
            List<string> newList = new List<string>();

            // exlude stuff
            List<string> excludeList = new List<string> {
                @"Checking disconnect: Channel=Data Status=-1 errno=0",
                @"GetInfoMessages: no mesg",
               @"UpdateJobComment: percent_done",  
            @"UpdateJobComment: about to call isopen",  
            @"UpdateJobComment: isopen() returned 0",
           @"inlineDedup.c:461: starting hash thread",  
            @"inlineDedup.c:2118: New block started",  
            @"inlineDedup.c:480: Work found on todo list", 
          @"inlineDedup.c:3218: write file called", 
            @"inlineDedup.c:3241: reservation starts at: ",  
            @"SIS.c:3704: writeSISmultiBlock,  compress data, length", 
            @"SIScompLZ4.c:129: SIScompressBlock", 
            @"SIScompLZ4.c:152: SIScompressBlock", 
            @"SIS.c:3572: write compressed block",  
        @"SIS.c:3475: compressSubfileBuffer",  
        @"smgr_avail: ", 
        @"smgr_reserve: ", 
        @"sem_accquire: ", 
        @"inlineDedup.c:1616:",  
        @"attach_reservations: ",  
        @"release_dev_entry_sem: ",  
        @"sem_release: ", 
        @"smgr_confirm: ", 
        @"attach_devices: devices shm_id", 
        @"hashValues.c:3054:" ,  
        @"hashValues.c:2484:",  
        @"hashValues.c:4560:" , 
        @"inlineDedup.c:3241: reservation starts at: ", 
        @"key_to_index: ",  
        @"device_to_index: ",  
        @"accquire_dev_entry_sem: ",
        @"archive.c:1231: Remaining stream data", 
        @"hashValues.c:4495:"  };

            foreach (string line in lines)
            {
                // A line is dropped if it contains any exclusion string as a case-sensitive
                // substring.
                if (!excludeList.Any(line.Contains))
                    newList.Add(line);
            }

            // cut
            var newListFull = string.Join(Environment.NewLine, newList.ToArray());
            if (newList.Count > 600)
            {
                var first100 = string.Join(Environment.NewLine, newList.Take(100).ToList());
                var last500 = string.Join(Environment.NewLine, newList.Skip(newList.Count - 500).ToList());
                return "*** FIRST 100 lines - LOG CUT BY ELK *********************" + Environment.NewLine + Environment.NewLine +
                    first100 + Environment.NewLine + Environment.NewLine +
                    "*** LAST 500 lines - LOG CUT BY ELK *********************" + Environment.NewLine + Environment.NewLine +
                    last500;
            }
            else
            {
                return newListFull;
            }
        }
    }
}
