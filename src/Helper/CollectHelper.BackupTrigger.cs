/*
 * Fetches one job's status from the local HTTP API by its ID, enriches the first returned job with
 * the asset tag, edition, trigger flag and timestamps, and indexes it into a monthly Elasticsearch
 * index. When the job carries a backup ID, a second request adds the backup output, and for Error
 * or Failure jobs the given log file's text is attached. It relies on _httpClient and asset_tag
 * being set by UebLogin, so that must run first.
 */
using Nest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Dynamic;
using System.IO;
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
        /// `api/jobs/status-from-ID/?job_type=backup&id=2119` 
        /// </summary>
        internal static void IndexBackupTrigger(string sys_id, string backup_id, string type, string start_time, string instance_id, string log_file)
        {
            // All five arguments become query parameters; type selects the job kind, as in the
            // backup example above.
            string url = $"api/jobs/status-from-ID/?job_type={type}&id={backup_id}&sid={sys_id}&job_start_time={start_time}&instance_id={instance_id}";
            // Result blocks until the response arrives; a non-success status ends the method
            // without any output.
            var response = _httpClient.GetAsync(url).Result;
            if (response.IsSuccessStatusCode)
            {
                dynamic result = response.Content.ReadAsAsync<ExpandoObject>().Result;
                Console.WriteLine(url);
                Console.WriteLine(JObject.FromObject(result).ToString());
                // A missing jobs member and an empty list both stop here after the payload is
                // printed; only the first job is used.
                if (!Extensions.HasAttr(result, "jobs"))
                {
                    Console.WriteLine("ERRROR: No jobs info found!");
                    return;
                }
                if (result.jobs.Count == 0)
                {
                    Console.WriteLine("ERRROR: No jobs info found!");
                    return;
                }
                dynamic job = result.jobs[0];
                job.asset_tag = asset_tag;
                job.license_edition = license_edition;
                job.trigger = true;

                long backupId = -1;
                // The job's own id is captured before the catch below can overwrite it, so the
                // document ID keeps the original value.
                dynamic docid = job.id;
                try
                {
                    // Assigning to a long throws at runtime if backup_id is absent or not
                    // convertible; both id fields then become -1 and the backup lookup is skipped.
                    backupId = job.backup_id;
                }
                catch
                {
                    job.id = -1;
                    job.backup_id = -1;
                }
                // Reading asset_name only tests that it exists; a missing one is replaced so the
                // document ID still has a name part.
                try { string assetName = job.asset_name; } catch { job.asset_name = "unknown"; }
                job.timestamp = DateTime.Now;
                try
                {
                    // sort_start_time is set only when start_time parses as an int; otherwise the
                    // job has no such field.
                    job.sort_start_time = int.Parse(start_time);
                }
                catch { }

                if (backupId > -1)
                {
                    response = _httpClient.GetAsync($"api/backups/?sid=1&bid={backupId}").Result;
                    if (response.IsSuccessStatusCode)
                    {
                        dynamic _backup = response.Content.ReadAsAsync<ExpandoObject>().Result;
                        if (Extensions.HasAttr(_backup, "BackupStatus"))
                        {
                            job.output = _backup.BackupStatus[0].output;
                            // The log is attached only for Error or Failure jobs, and only when
                            // the file exists and its text is non-empty.
                            if (job.status == "Error" || job.status == "Failure")
                            {
                                if (File.Exists(log_file))
                                {
                                    string logstr = ReadLogFile(log_file);
                                    if (!string.IsNullOrEmpty(logstr))
                                    {
                                        job.bpserver_log = logstr;
                                    }
                                }
                            }
                        }
                    }
                }

                // The index name follows _date in yyyy.MM form, and the ID joins asset tag, asset
                // name, start time and original id, so asset A1, name srv, start 100, id 7 gives
                // A1_srv_100_7 and a repeat overwrites it.
                var r = _elk.Index<dynamic>((object)job, i => i.Index("ueb-backups-" + _date.ToString("yyyy.MM")).Id(asset_tag + "_" + job.asset_name + "_" + start_time + "_" + docid));
                if (!r.IsValid)
                {
                    DebugConsole(r, job, MethodBase.GetCurrentMethod().Name);
                }
            }
        }

    }
}
