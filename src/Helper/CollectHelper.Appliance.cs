using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nest;
using System.Dynamic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using elkcollect.Helper;
using System.Reflection;
using Newtonsoft.Json;
using Npgsql;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
	{
        /// <summary>
        /// Builds one appliance document from API calls, local files and process checks, and
        /// indexes it under asset_tag. Each optional section is added only when its request
        /// succeeds or its file exists. If the first request fails, nothing is indexed.
        /// </summary>
        public static void IndexAppliance()
        {
            Console.WriteLine($"[*][ {DateTime.Now} ] Indexing UEB appliance details on ELK...");

            HttpResponseMessage response = _httpClient.GetAsync("api/systems/details").Result;
            if (response.IsSuccessStatusCode)
            {
                // Use content.ReadAsAsync to parse JSON encoded content (required .NET 4.5)
                dynamic result = response.Content.ReadAsAsync<ExpandoObject>().Result;
                dynamic appliance = result.appliance;

                appliance.timestamp = _date;

                // A missing or unparseable install_date leaves install_date_dt unset instead of
                // failing the whole document.
                try
                {
                    string date = appliance.install_date;
                    // Keeps the text up to and including the last space, dropping the final token.
                    // The kept trailing space is why the format below ends in a space, e.g. "Mon 3
                    // Jun 2019 10:15:22 AM ".
                    date = date.Remove(date.LastIndexOf(' ') + 1);
                    var installdate = DateTime.ParseExact(date, "ddd d MMM yyyy hh:mm:ss tt ", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.AllowWhiteSpaces);
                    appliance.install_date_dt = installdate;
                }
                catch (Exception) { }                

                // Just adding dummy ssp.
                dynamic support_command = new ExpandoObject();
                support_command.name = "Active Support Tunnel";

                // The command's data is stored on the document and also in the class-level
                // support_tunnel field.
                response = _httpClient.PostAsJsonAsync("api/commands/?sid=1", (object)support_command).Result;
                if (response.IsSuccessStatusCode)
                {
                    dynamic support = response.Content.ReadAsAsync<ExpandoObject>().Result;
                    support_tunnel = support.data;
                    appliance.support_tunnel = support_tunnel;
                }

                // Get the last ip...also gives us an ip for our own geo ip
                response = _httpClient.GetAsync(Environment.GetEnvironmentVariable("GEOIP_URL") ?? "http://freegeoip.net/json/").Result;
                if (response.IsSuccessStatusCode)
                {
                    result = response.Content.ReadAsAsync<ExpandoObject>().Result;
                    // Stored as a "lat,lon" string, e.g. latitude 40.7 and longitude -74.0 give
                    // "40.7,-74".
                    appliance.location = string.Format("{0},{1}", result.latitude, result.longitude);
                    appliance.geoip = result;
                }

                // Get UI access date.  We actually cannot pull this from the application...apparently nobody thot it was important 
                // for debuggin?  We are doing this by detecting odd usage and logging a date indicating this usage. 
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    string ssl_access_logtext = "";
                    string access_logtext = "";
                    if (File.Exists("/var/log/httpd/ssl_access_log"))
                        ssl_access_logtext = File.ReadAllText("/var/log/httpd/ssl_access_log");
                    if (File.Exists("/var/log/httpd/access_log"))
                        access_logtext = File.ReadAllText("/var/log/httpd/access_log");

                    // Both dates start as today. If a marker URL appears in either log, today's
                    // date is written to a /tmp marker file. Otherwise the date in an earlier
                    // marker is reused, and with no marker the field becomes null. The marker text
                    // is written and parsed with the current culture, so both runs must use the
                    // same culture.
                    DateTime? ui_legacy = DateTime.Now.Date;
                    DateTime? ui_satori = DateTime.Now.Date;
                    if (ssl_access_logtext.Contains("/recoveryconsole/bpl/cmcini.php") || access_logtext.Contains("/recoveryconsole/bpl/cmcini.php"))
                        File.WriteAllText("/tmp/elk_legacy_ui_access", ui_legacy.ToString());
                    else if (File.Exists("/tmp/elk_legacy_ui_access"))
                    {
                        string sdate = File.ReadAllText("/tmp/elk_legacy_ui_access");
                        ui_legacy = DateTime.Parse(sdate);
                    }
                    else
                        ui_legacy = null;
                    // New url to watch out for on satori
                    if (ssl_access_logtext.Contains("/ui/app/dynamic-dashboard/assets/data/defaultWidgetPreference.json") || 
                        access_logtext.Contains("/ui/app/dynamic-dashboard/assets/data/defaultWidgetPreference.json"))
                        File.WriteAllText("/tmp/elk_satori_ui_access", ui_satori.ToString());
                    else if (File.Exists("/tmp/elk_satori_ui_access"))
                    {
                        string sdate = File.ReadAllText("/tmp/elk_satori_ui_access");
                        ui_satori = DateTime.Parse(sdate);
                    }
                    else
                        ui_satori = null;

                    appliance.ui_legacy_access = ui_legacy;
                    appliance.ui_satori_access = ui_satori;
                }

                // Get UI default....the only thing we can check is for satori?
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // ui_default is set only when the capabilities file exists. Satori is checked
                    // before rrc, so a file listing both reports "satori".
                    string capabilities = "";
                    string ui_default = "";
                    if (File.Exists("/var/opt/zenmerio/platform_capabilities"))
                    {
                        capabilities = File.ReadAllText("/var/opt/zenmerio/platform_capabilities");
 
                        if (capabilities.Contains("ui:satori"))
                            ui_default = "satori";
                        else if (capabilities.Contains("ui:rrc"))
                            ui_default = "rrc";
                        else
                            ui_default = "unknown"; // not support any UI capabilities
                        appliance.ui_default = ui_default;
                    }
                }
                
                // License
                response = _httpClient.GetAsync("api/license/?sid=1").Result;
                if (response.IsSuccessStatusCode)
                {
                    result = response.Content.ReadAsAsync<ExpandoObject>().Result;

                    try
                    {
                        // This install_date uses a different layout from the appliance one:
                        // 24-hour clock with the year last, e.g. "Mon Jun 3 14:05:09 2019".
                        DateTime date = DateTime.ParseExact(result.install_date, "ddd MMM d HH:mm:ss yyyy", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.AllowWhiteSpaces);
                        result.install_date_dt = date;
                    }
                    catch (Exception) { }                    
                    appliance.license = result;
                }

                // License Edition
                try
                {
                    // Falls back to "-" when the license request failed or has no class. The
                    // backup indexers copy license_edition into every job document.
                    license_edition = appliance.license.@class;
                }
                catch
                {
                    license_edition = "-";
                }


                // Jobs - we need to make some assumptions here.  Right now we have no way to determine
                // what appliance specific jobs the user has defined.  When we add, we add with our own standard
                // formats of naming the job, which we can use to our advantage to determine if the jobs 
                // are setup and happening as expected.  We will add an assert exist followed by a seperate job_stat check
                response = _httpClient.GetAsync("/api/joborders/?sid=1").Result;
                if (response.IsSuccessStatusCode)
                {
                    result = response.Content.ReadAsAsync<ExpandoObject>().Result;
                    dynamic joborders_stats = new ExpandoObject();

                    // Verify that we have the proper formated jobs and how many.  These are sensitive to changes by the user.
                    // Its not really part of stats, but very important to know for management
                    if (Extensions.HasAttr(result, "data"))
                    {                        
                        // Types are matched exactly and case-sensitively. "certification" is
                        // counted as rdr and "Backup Copy" as archive.
                        joborders_stats.backup = ((IEnumerable<dynamic>)result.data).Count(x => x.type == "backup");
                        joborders_stats.rdr = ((IEnumerable<dynamic>)result.data).Count(x => x.type == "certification");
                        joborders_stats.replication = ((IEnumerable<dynamic>)result.data).Count(x => x.type == "replication");
                        joborders_stats.archive = ((IEnumerable<dynamic>)result.data).Count(x => x.type == "Backup Copy");
                        appliance.jobs = joborders_stats;
                    }
                                        
                }

                // First collect the jobs
                var datetime = _date.AddMonths(-1);
                var stringdatetime = datetime.ToString("MM/dd/yy");

                response = _httpClient.GetAsync($"api/jobs/history/?sid=1&showFlat=true&start_date={stringdatetime}").Result;
                if (response.IsSuccessStatusCode)
                {
                    result = response.Content.ReadAsAsync<ExpandoObject>().Result;
                    dynamic backup_stats = new ExpandoObject();

                    if (Extensions.HasAttr(result, "data"))  // Its possible we don't have any jobs we failed recovery or something.  Could index something like Job stats not available
                    {
                        // This is good for initial deployment especially when we start filtered on jobstat from applince
                        backup_stats.error = ((IEnumerable<dynamic>)result.data).Count(x => x.status == "Error");
                        backup_stats.ok = ((IEnumerable<dynamic>)result.data).Count(x => x.status == "Success");
                        backup_stats.warning = ((IEnumerable<dynamic>)result.data).Count(x => x.status == "Warning");
                        
                        appliance.backups = backup_stats;                        
                    }
                }

                // Data Reduction Stats.  For now, there will be missing data from the date of the appliance datapull
                // to midnight of this day.
                response = _httpClient.GetAsync($"/api/reports/storage/data_reduction/?start_date={DateTime.Now.AddDays(-1).ToString("MM/dd/yy")}&sid=1").Result;
                if (response.IsSuccessStatusCode)
                {
                    result = response.Content.ReadAsAsync<ExpandoObject>().Result;

                    // Only the first row is used.
                    if (Extensions.HasAttr(result, "data") && result.data.Count > 0)  // Still have an isse with no results for at least one day of history.
                    {
                        dynamic backup = result.data[0];
                        dynamic dedup = new ExpandoObject();
                        dedup.dedup = backup.dedup;
                        dedup.compressed = backup.compressed;
                        dedup.data_reduction = backup.data_reduction;
                        appliance.data_reduction = dedup;
                    }
                }

                // Salesforce data - this is actually for legacy only where we have a service that tracks its own data (intask)
                var client = new HttpClient();

                try
                {
                    client.BaseAddress = new Uri(Environment.GetEnvironmentVariable("TELEMETRY_URL") ?? "http://api.telemetry.vendor.example/");

                    response = client.GetAsync("api/asset/data/" + asset_tag).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        result = response.Content.ReadAsAsync<ExpandoObject>().Result;
                        // result.data holds JSON text, so it is deserialized a second time.
                        dynamic sf = JsonConvert.DeserializeObject<ExpandoObject>(result.data);
                        appliance.salesforce = sf;
                    }
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }

                // Deployment date - Not sure any other way for that information.  Pretty good at detecting
                // last use of the appliance
                DateTime time_stamp;
                // On Unix the creation time of /etc/localtime stands in for the deploy date.
                // Elsewhere it falls back to _date.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    time_stamp = File.GetCreationTimeUtc("/etc/localtime");  // hack.  Supposedly there isn't a way to get file birthtime in c#
                else
                    time_stamp = _date;

                appliance.deploy_date = time_stamp;

                // dedup type
                if (Environment.OSVersion.Platform == PlatformID.Unix && File.Exists("/var/opt/zenmerio/platform_capabilities") && File.Exists("/usr/bp/bpinit/master.ini"))
                {
                    string capabilities = File.ReadAllText("/var/opt/zenmerio/platform_capabilities");
                    string ini = File.ReadAllText("/usr/bp/bpinit/master.ini");
                    // Stays "db" unless the capabilities contain "dedupnt" and master.ini contains
                    // "metadatageneration=1". Both files are compared in lowercase.
                    string deduptype = "db";
                    if (capabilities.ToLower().Contains("dedupnt") &&
                        ini.ToLower().Contains("metadatageneration=1"))
                    {
                        deduptype = "nt";
                    }
                    appliance.dedup = deduptype;
                }

                // Beats info
                dynamic beats = new ExpandoObject();

                if (CommonHelper.FindProcess("filebeat"))
                    beats.filebeat = true;
                else
                    beats.filebeat = false;

                if (CommonHelper.FindProcess("metricbeat"))
                    beats.metricbeat = true;
                else
                    beats.metricbeat = false;

                // Version of the entry assembly, i.e. this collector.
                beats.elkcollect = Assembly.GetEntryAssembly().GetName().Version.ToString();
                appliance.elk = beats;                

                // The id is just asset_tag, so each run overwrites the single document for this
                // appliance.
                var indexResponse = _elk.Index<object>((object)appliance, i => i
                    .Index("ueb-appliance")
                    .Id(asset_tag));

                if (!indexResponse.IsValid)
                {
                    DebugConsole(indexResponse, appliance, MethodBase.GetCurrentMethod().Name);
                }
            }
        }
    }
}
