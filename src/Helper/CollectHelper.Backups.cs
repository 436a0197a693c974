/*
 * Pulls the job history from an HTTP API starting at _date and indexes each job into a monthly
 * Elasticsearch index. Each job record gets the asset tag, the license edition, a start timestamp
 * and, when it has a backup id, that backup's output plus a log message for failed jobs. The
 * method relies on shared static state (version, _date, _httpClient, _elk, asset_tag,
 * license_edition) and blocks on every call through .Result.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using Nest;
using System.Net.Http;
using System.Net.Http.Headers;

namespace elkcollect.Helper {
    public static partial class CollectHelper {
        public static void IndexBackups() {
            bool replication_only = false;
            // For any version not starting with "9.", only jobs of type "replication" pass the
            // filter further down.
            if (!version.StartsWith("9.")) {
                Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Skip backup jobs and index replication only...");
                replication_only = true;
            }

            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing jobs history on ELK...");
            string date = _date.ToString("MM/dd/yy");
            HttpResponseMessage response = _httpClient.GetAsync("api/jobs/history/?sid=1&showFlat=true&start_date=" + date).Result;
            if (response.IsSuccessStatusCode) {
                dynamic respObject = response.Content.ReadAsAsync<ExpandoObject>().Result;
                if (Extensions.HasAttr(respObject, "data")) {
                    foreach (dynamic dic in respObject.data) {
                        if (!(replication_only && dic.type != "replication")) {
                            dic.asset_tag = asset_tag;
                            dic.license_edition = license_edition;

                            // The value -1 marks a job without a usable backup id, which skips the
                            // backup lookup below.
                            long backup_id = -1;
                            // The original id is captured here because the catch block overwrites
                            // dic.id before the document id is built.
                            var job_id = dic.id;

                            try {
                                backup_id = dic.backup_id;
                            } catch {
                                // Reading a member the record lacks throws, so id and backup_id
                                // are both set to -1 instead.
                                dic.id = -1;
                                dic.backup_id = -1;
                            }

                            try {
                                // If the field is missing or is not a string, the cast throws and
                                // the name falls back to "unknown".
                                dic.asset_name = (String)dic.asset_name;
                            } catch {
                                dic.asset_name = "unknown";
                            }

                            try {
                                // job start time
                                var origin = DateTime.UnixEpoch;
                                // sort_start_time counts seconds from the Unix epoch, so 86400
                                // becomes one day after the epoch.
                                dic.timestamp = origin.AddSeconds(dic.sort_start_time);
                            } catch { }

                            if (backup_id > -1) {
                                response = _httpClient.GetAsync("api/backups/?sid=1&bid=" + backup_id).Result;
                                if (response.IsSuccessStatusCode) {
                                    dynamic respBackup = response.Content.ReadAsAsync<ExpandoObject>().Result;
                                    if (Extensions.HasAttr(respBackup, "BackupStatus")) {
                                        // Only the first BackupStatus entry's output is kept.
                                        dic.output = respBackup.BackupStatus[0].output;
                                        if (dic.status == "Error") {
                                            dynamic logMessage = GetBpBackupLog(dic.output);
                                            if (!String.IsNullOrEmpty(logMessage)) {
                                                dic.bpserver_log = logMessage;
                                            }
                                        }
                                    }
                                }
                            }

                            var index = "ueb-backups-" + _date.ToString("yyyy.MM");
                            // The id is built from the asset tag, asset name, start time and job
                            // id, so reindexing the same job overwrites its document.
                            var id = (string)(asset_tag + "_" + dic.asset_name + "_" + dic.sort_start_time + "_" + job_id);

                            var js = _elk.Index<dynamic>((object)dic, i => {
                                return i.Index(index).Id(id);
                            });

                            // A failed index call is only logged, and the loop moves on to the
                            // next job.
                            if (!js.IsValid) {
                                DebugConsole(js, dic, MethodBase.GetCurrentMethod().Name);
                            }

                        }
                    }
                }
            }
        }
    }
}
