/*
 * Runs one collection pass that reads appliance state and sends it to an Elasticsearch server
 * through CollectHelper. Main first answers a "version" request, then registers an
 * unhandled-exception handler, initialises the helper and applies the optional debug and
 * random-delay flags. An Elasticsearch login must succeed before any indexing, or the process
 * exits. After a login to the local API, one of three modes runs: "level1" indexes capacity
 * metrics and backups, "trigger" indexes one event described by a JSON argument, and anything else
 * runs the full scheduled set of reports, commands, files and database queries.
 */
using System;
using System.IO;
using System.Dynamic;
using System.Linq;
using System.Threading;
using Nest;
using Newtonsoft.Json;
using System.Reflection;
using Elasticsearch.Net;
using elkcollect.Helper;
using Npgsql;
using System.Security.Cryptography;

namespace elkcollect
{
    class Program
    {
        /// <summary>
        /// Mode words are searched for anywhere in args, but "version" is honoured only as the
        /// first argument and the trigger JSON is always read from args[1].
        /// </summary>
        static void Main(string[] args)
        {
            // Names the thread after the last path segment of the first command-line element, so a
            // path such as "/opt/bin/tool" gives "tool".
            Thread.CurrentThread.Name = Path.GetFileName(Environment.GetCommandLineArgs()[0]);

            // Checked before the handler, Init and any login, so asking for the version prints it
            // and returns without collecting anything.
            if (args.Length > 0 && args[0].Equals("version"))
            {
                System.Version version = Assembly.GetEntryAssembly().GetName().Version;
                Console.WriteLine(version.ToString());
                return;
            }

            // From here on, an exception that escapes Main is passed to
            // CollectHelper.IndexException instead of only ending the process.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Init runs before the flags are read, so the debug flag is not yet set while Init
            // executes; its returned time is shown in the opening banner.
            DateTime scantime = CollectHelper.Init();
            Console.WriteLine("===[ " + scantime.ToString() + " ]========================================");

            if (Array.IndexOf(args, "debug") > -1)
            {
                CollectHelper.debug = true;
            }

            if (Array.IndexOf(args, "delay") > -1)
            {
                var random = new Random();
                // Random.Next excludes its upper bound, so the wait is 0 to 1799 seconds; a draw
                // of 600 sleeps ten minutes before any login.
                int delay = random.Next(0, 1800);
                Console.WriteLine("[*] Waiting "+delay+" seconds...");
                Thread.Sleep(delay * 1000);
            }

            // es must be available before we can do any indexing
            string elk_url = Environment.GetEnvironmentVariable("ELK_URL") ?? "https://es.telemetry.example";
            // Read from the environment with no default, so an unset variable passes null to every
            // login attempt.
            string elk_password = Environment.GetEnvironmentVariable("ELK_PASSWORD");
            // The && chain short-circuits: port 443 is tried first, then 8443, then 80, stopping
            // at the first login that returns true. The port is appended to the URL text, so a
            // default run tries the default host with ":443" added.
            if (!CollectHelper.ElkLogin(elk_url + ":443", "zenmerio", elk_password) &&
             !CollectHelper.ElkLogin(elk_url + ":8443", "zenmerio", elk_password) &&
             !CollectHelper.ElkLogin(elk_url + ":80", "zenmerio", elk_password)
            )
            {
                Console.WriteLine("ERROR: cant connect to elk server");
                // Uses -2, unlike the exit code 2 used for bad trigger arguments, so callers can
                // tell a connection failure from an input error.
                Environment.Exit(-2);
            }

            // The result is not checked, so the run goes on to the mode handling whether or not
            // this login succeeds.
            CollectHelper.UebLogin("localhost", "root", "<ueb-password>");

            // level1 is tested first, so when both "level1" and "trigger" appear, only the level1
            // work runs.
            if (Array.IndexOf(args, "level1") > -1)
            {

                CollectHelper.IndexMetricCapacity();

                CollectHelper.IndexBackups();
            }
            else if (Array.IndexOf(args, "trigger") > -1)
            {
                // The JSON is always taken from args[1], so a trigger call expects "trigger" as
                // args[0] and the event text as the next argument.
                if (args.Length >= 2)
                {
                    dynamic data = null;
                    try 
                    {
                        // Deserialising into an ExpandoObject lets the fields below be read by
                        // name through dynamic, whatever keys the JSON carries.
                        data = JsonConvert.DeserializeObject<ExpandoObject>(args[1]);
                    } catch {
                        Console.WriteLine("ERRROR: invalid json string format for trigger. valid format:");
                        Console.WriteLine(@"{""trigger"":""job"",""sys_id"":1,""backup_id"":290,""type"":""archive"",""start_time"":1491403099,""instance_id"":2,""log_file"":""/usr/bp/logs.dir/uarchive-17.log""}");
                        Console.WriteLine(@"{""trigger"":""alert"",""created"": 1492796348,""id"": 135,""message"": ""External Storage: NAS - DR is Online"",""resolved"": true,""severity"": ""notice"",""source_name"": ""Disk"",""updated"": ""Apr 20, 2017 4:40 am""}");
                        // Any parse failure prints the two accepted shapes and exits with code 2
                        // before a field is read.
                        Environment.Exit(2);
                    }

                    if(data.trigger == "alert") 
                    {
                        Console.WriteLine("Alert trigger");
                        CollectHelper.IndexAlertTrigger(data);
                    }
                    else if(data.trigger == "job") 
                    {
                        Console.WriteLine("Backup trigger");

                        // Each field is turned into a string first, so a numeric start_time of
                        // 1491403099 reaches the helper as the text "1491403099".
                        CollectHelper.IndexBackupTrigger(Convert.ToString(data.sys_id), Convert.ToString(data.backup_id), Convert.ToString(data.type), Convert.ToString(data.start_time), Convert.ToString(data.instance_id), Convert.ToString(data.log_file));
                    }
                    else if(data.trigger == "rdr_session") 
                    {
                        Console.WriteLine("RDR session trigger");
                        // The file field is passed as the dynamic value parsed from the JSON,
                        // without conversion.
                        CollectHelper.IndexRdrTrigger( data.file);
                    }
                    else if(data.trigger == "rdr_exception") 
                    {
                        Console.WriteLine("RDR exception trigger");
                        CollectHelper.IndexRdrException(data.file);
                    }
                    else
                    {
                        // Valid JSON with an unrecognised trigger value is reported the same way
                        // as unparseable JSON and also exits with code 2.
                        Console.WriteLine("ERRROR: invalid json string format for trigger. valid format:");
                        Console.WriteLine(@"{""trigger"":""job"",""sys_id"":1,""backup_id"":290,""type"":""archive"",""start_time"":1491403099,""instance_id"":2,""log_file"":""/usr/bp/logs.dir/uarchive-17.log""}");
                        Console.WriteLine(@"{""trigger"":""alert"",""created"": 1492796348,""id"": 135,""message"": ""External Storage: NAS - DR is Online"",""resolved"": true,""severity"": ""notice"",""source_name"": ""Disk"",""updated"": ""Apr 20, 2017 4:40 am""}");
                        Environment.Exit(2);                        
                    }

                }
                else
                {
                    // Reached when "trigger" is given with no second argument.
                    Console.WriteLine("invalid number of args for trigger. ex:");
                    Console.WriteLine(@"{""trigger"":""job"",""sys_id"":1,""backup_id"":290,""type"":""archive"",""start_time"":1491403099,""instance_id"":2,""log_file"":""/usr/bp/logs.dir/uarchive-17.log""}");
                    Console.WriteLine(@"{""trigger"":""alert"",""created"": 1492796348,""id"": 135,""message"": ""External Storage: NAS - DR is Online"",""resolved"": true,""severity"": ""notice"",""source_name"": ""Disk"",""updated"": ""Apr 20, 2017 4:40 am""}");
                    Environment.Exit(2);                                        
                }
            }
            else 
            {
                // index basic system level information.  this is the stuff that is done on schedule. 

                CollectHelper.IndexAppliance();
                CollectHelper.IndexReportCapacity();

                // The second argument of IndexReport is the name the report is stored under.
                CollectHelper.IndexReport("/api/reports/replication/capacity", "backupcopy_capacity");

                // The start date is one month before now, formatted month/day/two-digit year; a
                // run on the 15th of a month asks for data from the 15th of the previous month.
                CollectHelper.IndexReport(String.Format("/api/reports/storage/data_reduction/?start_date={0}&sid=1", DateTime.Now.AddMonths(-1).ToString("MM/dd/yy")), "data_reduction");

                CollectHelper.IndexBackups();
                CollectHelper.IndexAlerts();
                CollectHelper.IndexAssets();

                // IndexCommand takes the executable, its argument string (empty for last) and the
                // stored name.
                CollectHelper.IndexCommand("/usr/bin/last", "", "last_cmd");
                CollectHelper.IndexCommand("/usr/bin/ipmiutil", "sel", "ipmiutil_cmd");

                // IndexFile takes a file path and the name its contents are stored under.
                CollectHelper.IndexFile("/usr/bp/bpinit/master.ini", "master.ini");
                CollectHelper.IndexFile("/var/tmp/disk_mon.out", "disk_mon.out");
                CollectHelper.IndexFile("/var/opt/zenmerio/cmc_optimize.stats", "cmc_optimize.stats");
                CollectHelper.IndexFile("/var/log/install-rr.log", "install_rr");

                CollectHelper.IndexFile("/var/log/dmesg", "dmesg");

                CollectHelper.IndexFile("/var/log/sar_to_json.py.log", "sar");
                CollectHelper.IndexFile("/var/log/alert_snmptrap_sender.py.log", "alert_snmptrap_sender");

                CollectHelper.IndexFile("/var/log/monitoring_system/master_ini.history", "master_ini.history");
                CollectHelper.IndexFile("/var/opt/zenmerio/platform_capabilities", "platform_capabilities");
                CollectHelper.IndexFile("/var/log/db_reload.sh.log", "db_dump_reload_log");

                CollectHelper.IndexSqlAsJson("db_maintenance_status", "bpdb", CollectHelperQueries.db_maintenance_status, false);
                CollectHelper.IndexSqlAsJson("db_maintenance_detail", "bpdb", CollectHelperQueries.db_maintenance_detail, false);
                CollectHelper.IndexSqlAsJson("db_overall_size", "bpdb", CollectHelperQueries.db_overall_size, false);

                // Returns the ten ordinary tables whose relfrozenxid age is greatest, with each
                // table's size in megabytes.
                CollectHelper.IndexSqlAsJson("db_oldest_xid", "bpdb", "select relname, age(relfrozenxid) as xid_age, pg_table_size(oid)/1024/1024 as table_size_mb FROM pg_class WHERE relkind = 'r' ORDER BY 2 desc limit 10", true);
                // Estimates bloat by comparing each table's page-based size with the size expected
                // from its row count and data width, then reports the wasted megabytes, total
                // database size and their ratio as a percentage.
                CollectHelper.IndexSqlAsJson("db_size", "bpdb", "select round((round((((sum(a.current_size_kb)-sum(a.expected_size_kb))/1024)))/round((pg_database_size('bpdb')/1024/1024::float)::numeric))*100)  as bloat_pct,round((pg_database_size('bpdb')/1024/1024::float)::numeric) total_db_size_mb,                                                                                                                                                                                                                                             round((((sum(a.current_size_kb)-sum(a.expected_size_kb))/1024))) as wasted_size_mb from (SELECT bdw.relname,cc.reltuples::bigint as rows,(cc.relpages::bigint)*8 as current_size_kb,(ceil(cc.reltuples*bdw.datawidth/current_setting('block_size')::NUMERIC)::bigint)*8 AS expected_size_kb,db_info.db_size FROM (SELECT pg_size_pretty(pg_database_size(pg_database.datname)) AS db_size FROM pg_database where datname= 'bpdb') db_info,bp.bloat_datawidth_bpdb bdw JOIN pg_class cc ON cc.oid = bdw.relid AND (bdw.datawidth IS NOT NULL or bdw.datawidth > 0)) a group by a.db_size order by wasted_size_mb desc limit 10", true);

                CollectHelper.IndexSqlAsJson("db_catalog_size", "bpdb", "select relname,pg_total_relation_size(relname::text) from pg_class where relname like 'pg_%' and relkind = 'r' order by 2 desc", true);
                CollectHelper.IndexSqlAsJson("db_active_queries", "bpdb", "select * from pg_stat_activity where state <> 'idle'", true);
                CollectHelper.IndexSqlAsJson("db_blocked_queries", "bpdb", "select * from pg_locks join pg_stat_activity using (pid) where not granted", true);

                CollectHelper.IndexDatabaseMaintenance();

                // Takes only the last day of sds_stats rows, exposing stat_time again as
                // start_time ahead of all the other columns.
                CollectHelper.IndexSqlAsDoc("replication", "bpdb", "select stat_time as start_time,* from bp.sds_stats where stat_time >= NOW() - '1 day'::INTERVAL", true);

                CollectHelper.IndexMetricBackupCopyTargets();
                CollectHelper.IndexMetricConfigurableArchiveMedia();
                CollectHelper.IndexMetricStorage();
            }

            // Closing banner with the finish time, paired with the opening banner printed after
            // Init.
            Console.WriteLine("---[ " + DateTime.Now.ToString() + " ]----------------------------------------");
        }

        /// <summary>
        /// Handler registered in Main; it casts the exception object to Exception and passes it on
        /// for indexing.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            CollectHelper.IndexException((Exception)e.ExceptionObject);
        }
    }
}
