// Runs the built elkcollect as a user does, against the stand-ins that stubs/start started (with its settings
// in the environment), and reads what it indexed back from the Elasticsearch stand-in's folder.
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Tests run one at a time, as the assembly attribute requires, because every test clears and reads
/// the same es-data folder.
/// </summary>
public class ElkcollectTests
{
    const string Stubs = "/tmp/elkcollect-stubs";
    /// <summary>
    /// LOG is a placeholder that tests replace with the path of a log file they write.
    /// </summary>
    const string UsageExampleJob = @"{""trigger"":""job"",""sys_id"":1,""backup_id"":290,""type"":""archive"",""start_time"":1491403099,""instance_id"":2,""log_file"":""LOG""}";
    /// <summary>
    /// TriggerWithoutValidJsonPrintsUsage expects the usage text to contain exactly this string.
    /// </summary>
    const string UsageExampleAlert = @"{""trigger"":""alert"",""created"": 1492796348,""id"": 135,""message"": ""External Storage: NAS - DR is Online"",""resolved"": true,""severity"": ""notice"",""source_name"": ""Disk"",""updated"": ""Apr 20, 2017 4:40 am""}";
    /// <summary>
    /// The path climbs from the test output folder to the project's Debug build, so elkcollect must
    /// be built before the tests run.
    /// </summary>
    static readonly string Elkcollect = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net10.0/elkcollect"));
    /// <summary>
    /// One scratch folder is shared by all tests in the process for files they write and for
    /// master.ini while it is moved away.
    /// </summary>
    static readonly string Scratch = Directory.CreateTempSubdirectory("elkcollect-tests").FullName;

    /// <summary>
    /// xUnit builds a new instance for each test, so each index folder is deleted before every test
    /// and Documents sees only that test's runs.
    /// </summary>
    public ElkcollectTests()
    {
        foreach (var index in Directory.GetDirectories(Stubs + "/es-data"))
        {
            Directory.Delete(index, true);
        }
    }

    /// <summary>
    /// Each argument becomes its own argv entry, so JSON needs no shell quoting; settings are added
    /// to the inherited environment.
    /// </summary>
    static (int, string) Run(Dictionary<string, string> settings, params string[] args)
    {
        var start = new ProcessStartInfo(Elkcollect) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        // A null settings map is replaced by an empty one, so only the inherited environment
        // applies.
        foreach (var setting in settings ?? new Dictionary<string, string>())
        {
            start.Environment[setting.Key] = setting.Value;
        }
        using var process = Process.Start(start);
        // Stderr is read in the background while stdout is read to the end, so neither pipe can
        // fill and stall the child; the output is stdout followed by stderr.
        var stderr = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd() + stderr.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    static (int, string) Run(params string[] args) => Run(null, args);

    static List<JsonNode> Documents(string index)
    {
        // Folders match by prefix, so ueb-rdrjob- and ueb-rdrjob find the same index. Files are
        // sorted by path so that documents come back in a stable order, and each file is parsed as
        // one document.
        return Directory.GetDirectories(Stubs + "/es-data", index + "*")
            .SelectMany(Directory.GetFiles).Order()
            .Select(file => JsonNode.Parse(File.ReadAllText(file))).ToList();
    }

    /// <summary>
    /// Single fails if a report type is missing or stored twice, which also checks that the fixed
    /// report id replaces the old copy.
    /// </summary>
    static JsonNode Report(string type) => Documents("ueb-reports").Single(d => (string)d["type"] == type);

    static string WriteFile(string name, string content)
    {
        var path = Path.Combine(Scratch, name);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void VersionPrintsTheAssemblyVersionOnly()
    {
        var (code, output) = Run("version");

        Assert.Equal(0, code);
        Assert.Equal("1.0.0.0", output.Trim());
        // The version command must not index anything.
        Assert.Empty(Directory.GetDirectories(Stubs + "/es-data"));
    }

    [Fact]
    public void ScheduledRunIndexesEveryReport()
    {
        // With no arguments elkcollect makes a full scheduled run.
        var (code, output) = Run();
        Assert.True(code == 0, output);

        var appliance = Documents("ueb-appliance").Single();
        Assert.Equal("UEB4711", (string)appliance["asset_tag"]);
        Assert.Equal("Enterprise", (string)appliance["license"]["class"]);
        Assert.Equal(2, (int)appliance["jobs"]["backup"]);
        Assert.Equal(1, (int)appliance["backups"]["error"]);
        Assert.Equal("Support tunnel active on port 4443", (string)appliance["support_tunnel"]);
        Assert.Equal("gold", (string)appliance["salesforce"]["support_level"]);
        Assert.Equal("47.37,8.54", (string)appliance["location"]);
        Assert.Equal("nt", (string)appliance["dedup"]);

        // Report content is stored as a JSON string, so it is parsed a second time before its
        // fields are read.
        Assert.Equal(300, (int)JsonNode.Parse((string)Report("backup_capacity_summary")["content"])[0]["ir_used"]);
        Assert.Equal(18, JsonNode.Parse((string)Report("backup_capacity")["content"]).AsArray().Count);
        Assert.Contains("cloud-vault", (string)Report("backupcopy_capacity")["content"]);
        Assert.Contains("22.5:1", (string)Report("data_reduction")["content"]);
        Assert.Contains("\"current_database\":\"bpdb\"", (string)Report("db_overall_size")["content"]);
        Assert.Contains("MetadataGeneration=1", (string)Report("master.ini")["content"]);
        Assert.Contains("wtmp begins", (string)Report("last_cmd")["content"]);

        var failed = Documents("ueb-backups").Single(d => (string)d["status"] == "Error");
        Assert.Equal("bpserver: backup 290 of fileserver01 started\nbpserver: writing /data/share\nbpserver: ERROR: cannot read /data/share/locked.db: Permission denied\nbpserver: backup 290 failed", (string)failed["bpserver_log"]);
        Assert.Equal(3, Documents("ueb-backups").Count);
        Assert.Equal("2026-12-10T04:40:00", (string)Documents("ueb-alerts")[0]["timestamp"]);
        Assert.Equal(new[] { "ESXi 8.0", "Linux" }, Documents("ueb-assets").Select(d => (string)d["os_family"]).Order());

        var metrics = Documents("ueb-metrics").ToLookup(d => (string)d["type"]);
        Assert.Equal(new[] { "internal", "nas-dr" }, metrics["storage"].Select(d => (string)d["storage"]["name"]));
        Assert.Equal(60.0, (double)metrics["storage"].First()["storage"]["percent_used"]);
        Assert.Equal(2, metrics["backup_copy_target"].Count());
        Assert.Equal(2, metrics["backup_copy_media"].Count());
        Assert.Equal(new[] { 290, 291 }, metrics["replication"].Select(d => (int)d["replication"]["backup_no"]).Order());
        Assert.Equal(new[] { true, false }, metrics["db_maintenance_status"].Select(d => (bool)d["db_maintenance_status"]["status"]));
    }

    [Fact]
    public void ScheduledRunWithoutMasterIniIndexesTheApplianceWithoutDedup()
    {
        // The move is undone in finally, so later tests see master.ini even if an assertion fails;
        // the test needs write access to /usr/bp/bpinit.
        File.Move("/usr/bp/bpinit/master.ini", Scratch + "/master.ini");
        try
        {
            var (code, output) = Run();
            Assert.True(code == 0, output);
            Assert.Null(Documents("ueb-appliance").Single()["dedup"]);
        }
        finally
        {
            File.Move(Scratch + "/master.ini", "/usr/bp/bpinit/master.ini");
        }
    }

    [Fact]
    public void Level1IndexesCapacityMetricAndJobs()
    {
        var (code, output) = Run("level1");
        Assert.True(code == 0, output);

        // level1 must give exactly one metric, of type capacity, and no appliance document.
        var capacity = Documents("ueb-metrics").Single();
        Assert.Equal("capacity", (string)capacity["type"]);
        Assert.Equal(30, (int)capacity["capacity"]["percent_used"]);
        Assert.Equal(3, Documents("ueb-backups").Count);
        Assert.Empty(Documents("ueb-appliance"));
    }

    [Fact]
    public void AlertTriggerIndexesTheAlert()
    {
        var (code, output) = Run("trigger", UsageExampleAlert);
        Assert.True(code == 0, output);

        var alert = Documents("ueb-alerts").Single();
        Assert.Equal(135, (int)alert["id"]);
        // The stored trigger is a boolean, not the "alert" string that was sent in.
        Assert.True((bool)alert["trigger"]);
        Assert.Equal("Apr 20, 2017 4:40 am", (string)alert["updated"]);
        // created is sent as the epoch 1492796348 and must come back as text containing 2017.
        Assert.Contains("2017", (string)alert["created"]);
    }

    [Fact]
    public void JobTriggerIndexesTheJobWithItsLog()
    {
        var log = WriteFile("uarchive-17.log", "bpserver: archive 290 started\nbpserver: archive 290 failed\n");

        var (code, output) = Run("trigger", UsageExampleJob.Replace("LOG", log));
        Assert.True(code == 0, output);

        var job = Documents("ueb-backups").Single();
        Assert.Equal("UEB4711", (string)job["asset_tag"]);
        // start_time from the input must appear as sort_start_time.
        Assert.Equal(1491403099, (int)job["sort_start_time"]);
        // The trailing newline of the log file is not kept.
        Assert.Equal("bpserver: archive 290 started\nbpserver: archive 290 failed", (string)job["bpserver_log"]);
    }

    [Theory]
    [InlineData("rdr_session", "ueb-rdrjob-")]
    [InlineData("rdr_exception", "ueb-rdr_exception-")]
    public void RdrTriggerIndexesTheFileAndRemovesIt(string trigger, string index)
    {
        var file = WriteFile(trigger + ".json", "{\"id\": \"rdr-42\", \"vm\": \"web01\", \"status\": \"passed\"}");

        // The path is joined into the JSON without escaping, so the scratch path must not contain
        // quotes or backslashes.
        var (code, output) = Run("trigger", "{\"trigger\":\"" + trigger + "\",\"file\":\"" + file + "\"}");
        Assert.True(code == 0, output);

        var document = Documents(index).Single();
        Assert.Equal("web01", (string)document["vm"]);
        Assert.Equal("UEB4711", (string)document["asset_tag"]);
        // The trigger must delete its input file once it is indexed.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void ApplianceBefore9IndexesReplicationJobsOnlyAndNoAlerts()
    {
        // The API stub answers from the first of its folders that has the file, so this 8.4.0
        // reply must be in a folder it checks before the default one.
        var details = Stubs + "/ueb-overlay/api/systems/details.json";
        Directory.CreateDirectory(Path.GetDirectoryName(details));
        File.WriteAllText(details, "{\"appliance\": {\"asset_tag\": \"UEB4711\", \"version\": \"8.4.0\"}}");
        try
        {
            var (code, output) = Run("level1");
            Assert.True(code == 0, output);
            Assert.Contains("Skip backup jobs and index replication only", output);
            Assert.Equal("replication", (string)Documents("ueb-backups").Single()["type"]);

            (code, output) = Run();
            Assert.True(code == 0, output);
            Assert.Contains("Skip alerts", output);
            Assert.Empty(Documents("ueb-alerts"));
        }
        finally
        {
            // Deleting the file restores the default details reply for later tests.
            File.Delete(details);
        }
    }

    [Fact]
    public void BpserverLogDropsNoiseAndIsCutAbove600Lines()
    {
        // 700 numbered lines each come with two noise lines, 2100 lines in all, and the noise
        // lines must be dropped.
        var lines = Enumerable.Range(1, 700).SelectMany(n => new[] { "line " + n, "smgr_reserve: 42 MB", "hashValues.c:4495: lookup" });
        var log = WriteFile("long.log", string.Join("\n", lines));

        var (code, output) = Run("trigger", UsageExampleJob.Replace("LOG", log));
        Assert.True(code == 0, output);

        // The cut log is joined with the platform newline, so it is split the same way.
        var kept = ((string)Documents("ueb-backups").Single()["bpserver_log"]).Split(Environment.NewLine);
        Assert.Equal("*** FIRST 100 lines - LOG CUT BY ELK *********************", kept[0]);
        Assert.Equal("line 100", kept[101]);
        Assert.Equal("*** LAST 500 lines - LOG CUT BY ELK *********************", kept[103]);
        Assert.Equal("line 201", kept[105]);
        Assert.Equal("line 700", kept.Last());
        Assert.Equal(605, kept.Length);
    }

    [Theory]
    [InlineData]
    [InlineData("{not json")]
    [InlineData("{\"trigger\":\"backup\"}")]
    public void TriggerWithoutValidJsonPrintsUsage(params string[] json)
    {
        // The empty InlineData gives an empty params array, so "trigger" is passed alone. The
        // other two cases are broken JSON and a trigger value the program does not accept.
        var (code, output) = Run(new[] { "trigger" }.Concat(json).ToArray());

        // Bad trigger input must end with code 2 and the usage text, with nothing indexed.
        Assert.Equal(2, code);
        Assert.Contains(UsageExampleAlert, output);
        Assert.Empty(Directory.GetDirectories(Stubs + "/es-data"));
    }

    [Theory]
    [InlineData("ELK_URL", "http://127.0.0.2")]
    [InlineData("ELK_PASSWORD", "wrong")]
    public void NoElasticsearchEndsTheRun(string setting, string value)
    {
        var (code, output) = Run(new Dictionary<string, string> { [setting] = value });

        Assert.Equal(254, code);
        Assert.Contains("ERROR: cant connect to elk server", output);
        Assert.DoesNotContain("Indexing", output);
    }

    [Fact]
    public void UnhandledExceptionIsIndexed()
    {
        // A missing input file makes the trigger throw, and the exception must reach the
        // elkcollect index.
        var (code, output) = Run("trigger", "{\"trigger\":\"rdr_session\",\"file\":\"" + Scratch + "/missing.json\"}");

        Assert.NotEqual(0, code);
        var exception = Documents("elkcollect").Single();
        Assert.Equal("exception", (string)exception["type"]);
        Assert.Contains("FileNotFoundException", (string)exception["exception"]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RefusedIndexCallIsReportedAndRecorded(bool debug)
    {
        // The test expects Elasticsearch to refuse this 600-character id with
        // illegal_argument_exception.
        var file = WriteFile("long-id.json", "{\"id\": \"" + new string('x', 600) + "\"}");

        // Without debug an empty string is still passed as the third argument.
        var (code, output) = Run("trigger", "{\"trigger\":\"rdr_session\",\"file\":\"" + file + "\"}", debug ? "debug" : "");
        Assert.True(code == 0, output);

        Assert.Contains("IndexRdrTrigger failed on ELK", output);
        Assert.Contains("illegal_argument_exception", output);
        // Only debug mode prints the audit trail and the serialized document, while the server
        // error is printed in both modes.
        Assert.Equal(debug, output.Contains("# Audit trail of this API call"));
        Assert.Equal(debug, output.Contains("{\"id\":\"xxx"));
        // A refused call leaves no document in the target index, yet the run still exits with 0.
        Assert.Empty(Documents("ueb-rdrjob"));
        // The refusal itself is recorded as an index_response document in the elkcollect index.
        Assert.Equal("index_response", (string)Documents("elkcollect").Single()["type"]);
    }
}
