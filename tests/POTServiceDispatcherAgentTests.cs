// Tests of the agent as the dispatcher host creates and calls it, with stubs/ first on PATH and the
// stand-in database started (see README.md). One class, so that the tests run one at a time.

#region Using Directives

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Fenlalio.Communication.Library.DispatcherAgent;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.Helpers;
using Fenlalio.CommonLibrary.SOA;
using NextWay.Services.Community.Contracts.Vortalreceiver;
using Xunit;

#endregion

public class POTServiceDispatcherAgentTests
{
    /// <summary>
    /// The file names are appended straight onto these settings (for example magicBucket +
    /// "store.dat"), so each configured folder must end in a path separator.
    /// </summary>
    private readonly string magicBucket = ConfigurationManager.AppSettings["MagicBucket"];
    private readonly string repository = ConfigurationManager.AppSettings["Repository"];
    private readonly DispatcherAgentBase agent;

    /// <summary>
    /// xUnit builds a new instance for each test. Each test therefore gets a new agent, created
    /// from its type name as the host does, and both folders exist. The outbox and receipt store
    /// are static, so they are emptied here; otherwise items left by an earlier test would break
    /// the Assert.Single and Assert.Empty checks.
    /// </summary>
    public POTServiceDispatcherAgentTests()
    {
        Type agentType = Type.GetType("Fenlalio.Communication.Library.POTServiceDispatcherAgent.POTServiceDispatcherAgent, POTServiceDispatcherAgent", true);
        agent = (DispatcherAgentBase)Activator.CreateInstance(agentType);
        Directory.CreateDirectory(magicBucket);
        Directory.CreateDirectory(repository);
        CommonClientDispatcher.Outbox.Clear();
        VortalreceiverServiceClient.Receipts.Clear();
    }

    #region Helpers

    /// <summary>
    /// Builds one recipient whose only field is the operation's integer as text, such as "3" for 3,
    /// which is the same shape SendToPot gives its recipients.
    /// </summary>
    private List<DeliveryReport> Send(int operation, string fields)
    {
        CommunicationAddress recipient = new CommunicationAddress();
        recipient.Fields.Add(new CommunicationAddressField { Name = AddressFieldNameEnum.POTOperation, Value = operation.ToString() });
        return Send(new[] { recipient }, fields);
    }

    /// <summary>
    /// ToList makes the agent's SendItem sequence run at once and collects every report before the
    /// assertions look at them.
    /// </summary>
    private List<DeliveryReport> Send(CommunicationAddress[] recipients, string fields)
    {
        OutboxItem item = new OutboxItem { ContentData = String.Format("<DataFields>{0}</DataFields>", fields) };
        return agent.SendItem(item, recipients, false).ToList();
    }

    /// <summary>
    /// The timeout is passed through as source_timeout, which the failure test reads in
    /// milliseconds. A value of 0 there forces the export of BTLog to time out.
    /// </summary>
    private string ExportFields(string fileName, string table, int timeout)
    {
        return String.Format("<fileName>{0}</fileName><table>{1}</table><source_database_name>source</source_database_name><source_database_server>127.0.0.1,54329</source_database_server>"
            + "<source_database_credentials>-U postgres</source_database_credentials><start_date>2026-01-01</start_date><end_date>2026-02-01</end_date>"
            + "<source_magicbucket>{2}</source_magicbucket><source_timeout>{3}</source_timeout>", fileName, table, magicBucket, timeout);
    }

    /// <summary>
    /// Because of ON_ERROR_STOP=1, a failing statement makes psql exit with a nonzero code, and the
    /// assertion turns that into a test failure. Standard input is closed after writing, so a COPY
    /// FROM STDIN sees the end of its data. The sql is wrapped in double quotes, so it must contain
    /// none itself.
    /// </summary>
    private static string Psql(string database, string sql, string input)
    {
        ProcessStartInfo start = new ProcessStartInfo("psql", String.Format("-X -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p 54329 -U postgres -d {0} -c \"{1}\"", database, sql));
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;

        using (Process p = Process.Start(start))
        {
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }
    }

    /// <summary>
    /// Demands exactly one report, which must be a success with a regular acknowledgement. The
    /// report's message is passed in so it is shown when the check fails.
    /// </summary>
    private static void AssertAcknowledged(List<DeliveryReport> reports)
    {
        DeliveryReport report = Assert.Single(reports);
        Assert.True(report.Success, report.Message);
        Assert.Equal(AcknowledgeTypeEnum.RegularAcknowledge, report.AcknowledgeType);
    }

    /// <summary>
    /// Passes only when there is at least one report, every report is a failure, and some message
    /// contains the expected text as a substring.
    /// </summary>
    private static void AssertFailed(List<DeliveryReport> reports, string expected)
    {
        Assert.NotEmpty(reports);
        Assert.All(reports, report => Assert.False(report.Success));
        Assert.Contains(reports, report => report.Message.Contains(expected));
    }

    #endregion

    [Fact]
    public void DispatchErrorsAreReported()
    {
        // Operation 99 is not a member of POTOperationEnum. The expected text has nothing between
        // "operation" and "to" where the operation name would stand.
        AssertFailed(Send(new CommunicationAddress[0], ""), "No recipient specified.");
        AssertFailed(Send(new[] { new CommunicationAddress() }, ""), "POT operation was not specified.");
        AssertFailed(Send(99, "<fileName>a.dat</fileName>"), "Error storing the POT Backup on operation  to filename a.dat.");
    }

    [Fact]
    public void UnsafeTableNamesAreRefused()
    {
        // A semicolon in the table name must be refused by both the export and the import. Each
        // has its own message, so the two expected substrings differ.
        AssertFailed(Send(2, ExportFields("a.dat", "BT;Log", 60000)), "Invalid table name on export");
        AssertFailed(Send(3, "<fileName>a.dat</fileName><table>BT;Log</table>"), "Invalid table name.");
    }

    [Fact]
    public void StoreBackupZipsArchivesAndQueuesTheImport()
    {
        // After this store, the agent must have done four things. The repository holds
        // store.dat.zip with a single entry store.dat. The archive folder holds a byte-equal copy.
        // One receipt exists. Because the table is BTLog, an ImportBackup is queued carrying the
        // very same fields.
        File.WriteAllText(magicBucket + "store.dat", "backup rows");
        string fields = "<fileName>store.dat</fileName><table>BTLog</table><HashSha1>hash1</HashSha1>";

        AssertAcknowledged(Send(1, fields));

        using (ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(repository + "store.dat.zip"))
        using (StreamReader reader = new StreamReader(zip.GetEntry("store.dat").Open()))
        {
            Assert.Equal("backup rows", reader.ReadToEnd());
        }
        // The stub archive client copies Repository plus the name it is given, so this check shows
        // the agent archives under the zip's name.
        Assert.Equal(File.ReadAllBytes(repository + "store.dat.zip"), File.ReadAllBytes(ConfigurationManager.AppSettings["ArchiveFolder"] + "store.dat.zip"));
        Assert.Single(VortalreceiverServiceClient.Receipts);
        OutboxItem import = Assert.Single(CommonClientDispatcher.Outbox);
        Assert.Equal(((int)CommunicationsHelper.POTOperationEnum.ImportBackup).ToString(), import.Recipients.Single().Fields.Single().Value);
        Assert.Equal(String.Format("<DataFields>{0}</DataFields>", fields), import.ContentData);

        // the receipt exists already: stored again, and no second receipt
        AssertAcknowledged(Send(1, fields));
        // The receipt store is keyed by file name and hash, so repeating the same store must leave
        // its count at one.
        Assert.Single(VortalreceiverServiceClient.Receipts);
    }

    [Fact]
    public void StoreBackupQueuesNoImportForOtherTables()
    {
        // With Audit as the table instead of BTLog, the store must be acknowledged but must queue
        // no import.
        File.WriteAllText(magicBucket + "audit.dat", "audit rows");

        AssertAcknowledged(Send(1, "<fileName>audit.dat</fileName><table>Audit</table><HashSha1>hash2</HashSha1>"));
        Assert.Empty(CommonClientDispatcher.Outbox);
    }

    [Fact]
    public void StoreBackupOfAMissingFileFails()
    {
        // A file that is not in the magic bucket must give a failure that names the file, and no
        // import may be queued.
        AssertFailed(Send(1, "<fileName>missing.dat</fileName><table>BTLog</table><HashSha1>hash3</HashSha1>"), "missing.dat");
        Assert.Empty(CommonClientDispatcher.Outbox);
    }

    [Fact]
    public void ExportBackupWritesTheRowsInRangeAndQueuesTheStore()
    {
        // The table is truncated first so rows from earlier runs can't change the result.
        Psql("source", "TRUNCATE BTLog", "");
        // Row 2 falls one second before start_date and row 4 exactly on end_date, and both are
        // excluded. So the export range includes the start and excludes the end.
        Psql("source", "COPY BTLog FROM STDIN", "1\t2026-01-05 10:00:00\tinside\n2\t2025-12-31 23:59:59\tbefore\n3\t2026-01-31 23:00:00\tinside too\n4\t2026-02-01 00:00:00\tafter\n");

        AssertAcknowledged(Send(2, ExportFields("export.dat", "BTLog", 60000)));

        // The export file is expected in COPY text format, with tab-separated columns, one row per
        // line, in the order the rows were loaded.
        Assert.Equal("1\t2026-01-05 10:00:00\tinside\n3\t2026-01-31 23:00:00\tinside too\n", File.ReadAllText(magicBucket + "export.dat"));
        OutboxItem store = Assert.Single(CommonClientDispatcher.Outbox);
        Assert.Equal(((int)CommunicationsHelper.POTOperationEnum.StoreBackup).ToString(), store.Recipients.Single().Fields.Single().Value);
        XElement fields = XElement.Parse(store.ContentData);
        Assert.Equal("export.dat", (string)fields.Element("fileName"));
        Assert.Equal("BTLog", (string)fields.Element("table"));
        // HashSha1 must be the Base64 SHA-1 of the exported file's bytes, the same value the
        // stub's SignatureHelper.GenerateHashBase64 computes.
        Assert.Equal(Convert.ToBase64String(SHA1.HashData(File.ReadAllBytes(magicBucket + "export.dat"))), (string)fields.Element("HashSha1"));
    }

    [Fact]
    public void ImportBackupLoadsTheFileIntoThePotDatabase()
    {
        string rows = "7\t2026-01-05 10:00:00\timported\n8\t2026-01-06 11:00:00\timported too\n";
        Psql("pot", "TRUNCATE BTLog", "");
        File.WriteAllText(magicBucket + "import.dat", rows);

        AssertAcknowledged(Send(3, "<fileName>import.dat</fileName><table>BTLog</table>"));
        // Reading the rows back ordered by Id makes the comparison independent of the order in
        // which the table returns them.
        Assert.Equal(rows, Psql("pot", "COPY (SELECT * FROM BTLog ORDER BY Id) TO STDOUT", ""));
    }

    [Fact]
    public void BcpFailuresAreReported()
    {
        File.WriteAllText(magicBucket + "import.dat", "1\tx\n");
        // The expected text is PostgreSQL's own error, which shows the unquoted name Missing in
        // lower case. The import must pass that error through in its report.
        AssertFailed(Send(3, "<fileName>import.dat</fileName><table>Missing</table>"), "relation \"missing\" does not exist");

        // The expected text names a function missingexport, and the failed export must queue no
        // store.
        AssertFailed(Send(2, ExportFields("nofunction.dat", "Missing", 60000)), "function missingexport");
        Assert.Empty(CommonClientDispatcher.Outbox);

        // A timeout of 0 must produce the TIMEOUT report naming the table, rather than an export.
        AssertFailed(Send(2, ExportFields("slow.dat", "BTLog", 0)), "TIMEOUT (0)ms on Exported table <BTLog>");
    }
}
