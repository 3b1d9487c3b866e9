/*
 * Handles POT dispatch items for three operations, chosen by the recipient's POTOperation field,
 * with their parameters read from a DataFields XML body. An export runs bcp queryout against a
 * per-table export procedure in a source database, hashes the file and queues a StoreBackup item
 * carrying fileName, table and HashSha1. The store step ensures a timestamp receipt exists, zips
 * the file from the magic bucket into the repository and hands the zip to the archive service; for
 * the listed import tables it then queues an ImportBackup item. The import step loads the file
 * into the target database with bcp in. Once the body has parsed, each outcome is returned as
 * DeliveryReport entries rather than thrown, and directories, target database, batch size and
 * import timeout come from application settings read when the agent is created.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Configuration;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Fenlalio.Communication.Library.DispatcherAgent;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.EntitiesBase.Helpers;
using Fenlalio.CommonLibrary.Helpers;
using Fenlalio.CommonLibrary.Common;
using NextWay.Archive.Client;
using NextWay.Services.Community.Contracts.Vortalreceiver;
using Fenlalio.CommonLibrary.SOA;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Ionic.Zip;

#endregion

namespace Fenlalio.Communication.Library.POTServiceDispatcherAgent
{
    /// <summary>
    /// SendItem is the override that drives the work. The private helpers build and run bcp command
    /// lines and append their own failures to the caller's report list, so a single item can yield
    /// several error reports.
    /// </summary>
    class POTServiceDispatcherAgent : DispatcherAgentBase
    {
        /// <summary>
        /// Repository is where zips are written and MagicBucket where exported files are read from.
        /// Both are joined to file names by plain concatenation, so each must already end with a
        /// path separator.
        /// </summary>
        private string repository = ConfigurationManager.AppSettings["Repository"];
        private string magicBucket = ConfigurationManager.AppSettings["MagicBucket"];
        private string importFormatFileDirectory = ConfigurationManager.AppSettings["ImportFormatFileDirectory"];
        /// <summary>
        /// Passed unchanged as the bcp -b batch size on import.
        /// </summary>
        private string numberOfRowsPerBatch = ConfigurationManager.AppSettings["NumberOfRowsPerBatch"];
        private string targetDatabaseName = ConfigurationManager.AppSettings["TargetDatabaseName"];
        private string targetDatabaseServer = ConfigurationManager.AppSettings["TargetDatabaseServer"];
        /// <summary>
        /// Inserted verbatim into the import bcp command line, so it must already hold the login
        /// switches in bcp syntax.
        /// </summary>
        private string targetDatabaseCredentials = ConfigurationManager.AppSettings["TargetDatabaseCredentials"];
        /// <summary>
        /// Parsed when the agent is constructed, so a missing or non-numeric setting throws there.
        /// The value is in milliseconds, since it goes to WaitForExit and WaitOne.
        /// </summary>
        private int bcpImportTimeout = Int32.Parse(ConfigurationManager.AppSettings["BCPImportTimeout"]);

        /// <summary>
        /// Tables whose stored backups are also queued for import. They are matched by exact,
        /// case-sensitive equality, so "btlog" would be archived but not imported.
        /// </summary>
        private string[] POT_ImportTables = { "BTLog", "InboxItem", "OutboxItem" };

        /// <summary>
        /// Number of trailing pieces Tail keeps from bcp output for error messages.
        /// </summary>
        private const int NUMBER_OF_LINES = 10;
        private const int POTAGENT_ERROR_CODE = 1008;

        private const string NEW_EXCEPTION_MARK = "####################################################################################################";

        /// <summary>
        /// Validates the recipient and operation, parses the DataFields body, then runs one
        /// operation branch. It returns the collected reports: one success report, or one or more
        /// error reports.
        /// </summary>
        public override IEnumerable<DeliveryReport> SendItem(OutboxItem item, IEnumerable<CommunicationAddress> targetRecipients, bool isAsyncCall)
        {
            List<DeliveryReport> lstSent = new List<DeliveryReport>();
            CommunicationAddress firstRecipient = targetRecipients.FirstOrDefault();

            // Content not starting with '<' has exactly one leading character dropped. This, the
            // XML parsing and the number parsing below all run outside the try block. A null or
            // empty ContentData, a body without a DataFields root, or a non-numeric operation or
            // source_timeout therefore throws out of SendItem instead of producing a report.
            if (!item.ContentData.StartsWith("<"))
            {
                item.ContentData = item.ContentData.Remove(0, 1);
            }

            // verify if there is any target recipient
            if (firstRecipient == null)
            {
                string strErrorMessage = "No recipient specified.";
                // firstRecipient is null here, so the error report is built with no recipient.
                AddErrorsToDeliveryReportList(lstSent, firstRecipient, strErrorMessage);

                return lstSent;
            }

            // check if POT operation filed exists
            CommunicationAddressField currentField = firstRecipient.Fields.FirstOrDefault(field => field.Name == AddressFieldNameEnum.POTOperation);
            if (currentField == null)
            {
                string strErrorMessage = "POT operation was not specified.";
                AddErrorsToDeliveryReportList(lstSent, firstRecipient, strErrorMessage);

                return lstSent;
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(item.ContentData);

            // Each value comes from a direct child of DataFields, and an absent child gives null.
            // InnerXml returns markup, so a file name written with InnerText as "a&b" is read back
            // here as "a&amp;b".
            string strFilename = doc["DataFields"]["fileName"] != null ? doc["DataFields"]["fileName"].InnerXml : null;
            string strTable = doc["DataFields"]["table"] != null ? doc["DataFields"]["table"].InnerXml : null;
            string strHash = doc["DataFields"]["HashSha1"] != null ? doc["DataFields"]["HashSha1"].InnerXml : null;
            string strSourceDatabaseName = doc["DataFields"]["source_database_name"] != null ? doc["DataFields"]["source_database_name"].InnerXml : null;
            string strSourceDatabaseServer = doc["DataFields"]["source_database_server"] != null ? doc["DataFields"]["source_database_server"].InnerXml : null;
            string strSourceDatabaseCredentials = doc["DataFields"]["source_database_credentials"] != null ? doc["DataFields"]["source_database_credentials"].InnerXml : null;
            string strStartDate = doc["DataFields"]["start_date"] != null ? doc["DataFields"]["start_date"].InnerXml : null;
            string strEndDate = doc["DataFields"]["end_date"] != null ? doc["DataFields"]["end_date"].InnerXml : null;
            string strSourceMagicbucket = doc["DataFields"]["source_magicbucket"] != null ? doc["DataFields"]["source_magicbucket"].InnerXml : null;
            // A missing source_timeout gives 0. ExportBackup passes that to WaitForExit, so unless
            // bcp has already exited, the export is reported as a timeout.
            int iSourceTimeout = doc["DataFields"]["source_timeout"] != null ? Int32.Parse(doc["DataFields"]["source_timeout"].InnerXml) : 0;

            ClientArchive objClientArchive = new ClientArchive();
            CommonClientDispatcher objDispatcher = new CommonClientDispatcher();

            // A number matching none of the three branches leaves result_ok false and yields only
            // the generic error report below.
            int iOperation = Int32.Parse(currentField.Value);
            bool result_ok = false;
            String filename_new = strFilename;


            try
            {
                #region store

                // The receipt check, zip, archive copy and import queueing run in that order. Each
                // later step runs only while result_ok is still true.
                if (iOperation == (int)CommunicationsHelper.POTOperationEnum.StoreBackup)
                {
                    #region GetBackupTimestamp

                    // A receipt is looked up by file name and hash so that a repeated StoreBackup
                    // does not create a second timestamp. Only a receipt with a CreateDate counts
                    // as already timestamped.
                    FenlalioReceiptByDocumentSearchResponseMessage found_fenlalio_receipt = null;
        
                    using (var client = new VortalreceiverServiceClient())
                    {
                        FenlalioReceiptByDocumentSearchRequestMessage message = new FenlalioReceiptByDocumentSearchRequestMessage(BusinessTransaction.CurrentContext);
        
                        message.DocumentDescription = "Export File";
                        message.DocumentReference = strFilename;
                        message.HashData = strHash;
        
                        found_fenlalio_receipt = client.FenlalioReceiptByDocumentSearch(message);
                    }

                    if (found_fenlalio_receipt == null || found_fenlalio_receipt.CreateDate == null) {
                        result_ok = objClientArchive.StoreBackupCreateTimestamp(strFilename, strTable, strHash);  
                    }
                    else {
                        LogHelper.Instance.Info(String.Format("FenlalioReceipt already exists to hash <{0}> and filename <{1}>.", strHash, strFilename));
                        result_ok = true;
                    }
        
                    #endregion




                    if (result_ok)
                    {
                        StringBuilder zipErrorMessages = new StringBuilder();

                        LogHelper.Instance.Info(String.Format("Zipping file <{0}>", strFilename));
                        // ZipFile always sets result_ok to true, and zip failures reach the outer
                        // catch as exceptions. The archive call then overwrites result_ok with its
                        // own outcome. filename_new now ends in .zip, e.g. "x.dat" becomes
                        // "x.dat.zip".
                        filename_new = this.ZipFile(strFilename, zipErrorMessages, out result_ok);
                        LogHelper.Instance.Info(String.Format("Zipped with success: file <{0}>. Storing backup...", filename_new));

                        // call NextArchive service
                        using (var archiveServiceClient = new ArchiveServiceClient())
                        {
                            result_ok = archiveServiceClient.StoreBackup(filename_new);
                        }
                        LogHelper.Instance.Info(String.Format("Passed copy to archive method: file <{0}>.", filename_new));

                        // A failed archive copy adds this report, and the generic error at the end
                        // adds a second one for the same item.
                        if (!result_ok)
                        {
                            String message = String.Format("<br/>Couldn't send the backup {0} to archive.", filename_new);
                            LogHelper.Instance.Error(message);
                            AddErrorsToDeliveryReportList(lstSent, firstRecipient, message);
                        }
                        else
                        {
                            LogHelper.Instance.Info(String.Format("Archive zipped and sent to archive <{0}> as backup file", filename_new));
                        }
                    }

                    if (result_ok)
                    {
                        // store reference on FenlalioReceipt
                        doc = new XmlDocument();

                        // Rebuilds a body holding only fileName, table and HashSha1. It uses the
                        // original unzipped file name, which the ImportBackup branch later reads
                        // back as its file to load.
                        XmlElement root = doc.CreateElement("DataFields");

                        XmlElement nodeFileName = doc.CreateElement("fileName");
                        nodeFileName.InnerText = strFilename;

                        XmlElement nodeTable = doc.CreateElement("table");
                        nodeTable.InnerText = strTable;

                        XmlElement nodeHash = doc.CreateElement("HashSha1");
                        nodeHash.InnerText = strHash;

                        root.AppendChild(nodeFileName);
                        root.AppendChild(nodeTable);
                        root.AppendChild(nodeHash);

                        doc.AppendChild(root);

                        // if beeing a table to be imported store or update information on success import
                        if (Array.Exists(POT_ImportTables, t => t.Equals(strTable)))
                        {
                            // Tables outside POT_ImportTables finish the branch with result_ok
                            // still true. For listed tables, the ImportBackup item is queued
                            // inside a BusinessTransaction that is disposed once SendToPot
                            // returns.
                            using (BusinessTransaction trans = new BusinessTransaction("POTAgentSendToPOTImportBackup", ApplicationInfo.DefaultInstance, SessionInfo.DefaultInstance, new ProcessInfo(), false))
                            {
                                result_ok = objDispatcher.SendToPot(CommonSettings.SystemCompanyCode,
                                                                     CommunicationsHelper.POTOperationEnum.ImportBackup,
                                                                     doc.InnerXml, true);

                                if (result_ok)
                                {
                                    LogHelper.Instance.Info(String.Format("Archive send to be imported <{0}> to POT database.", strFilename));
                                }
                                else
                                {
                                    String message = String.Format("Couldn't send to be imported the archive {0}.", strFilename);
                                    LogHelper.Instance.Error(message);
                                    AddErrorsToDeliveryReportList(lstSent, firstRecipient, message);
                                    result_ok = false;
                                }
                            }
                        }
                    }
                }
                else if (iOperation == (int)CommunicationsHelper.POTOperationEnum.ExportBackup)
                {
                    // ExportBackup and ImportBackup add their own detailed reports on failure, so
                    // a failed run also receives the generic error below.
                    result_ok = ExportBackup(strFilename, strTable, strSourceDatabaseName, strSourceDatabaseServer, strSourceDatabaseCredentials, strStartDate, strEndDate, strSourceMagicbucket, iSourceTimeout, lstSent, firstRecipient);
                }
                else if (iOperation == (int)CommunicationsHelper.POTOperationEnum.ImportBackup)
                {
                    result_ok = ImportBackup(strFilename, strTable, lstSent, firstRecipient);
                }
                #endregion

                #region return result

                // Enum.GetName returns null for an unknown operation number, so the error message
                // then shows an empty operation name.
                if (result_ok)
                {
                    AddSuccessToDeliveryReportList(lstSent, firstRecipient, AcknowledgeTypeEnum.RegularAcknowledge);
                }
                else
                {
                    AddErrorsToDeliveryReportList(lstSent, firstRecipient, String.Format("Error storing the POT Backup on operation {0} to filename {1}.", Enum.GetName(typeof(CommunicationsHelper.POTOperationEnum), iOperation), filename_new));
                }

                #endregion
            }
            catch (Exception e)
            {
                // Any exception inside the try is reported as the full exception text rather than
                // rethrown. This includes a failed service call, a bcp start failure or a zip
                // error.
                AddErrorsToDeliveryReportList(lstSent, firstRecipient, e.ToString());
            }

            return lstSent;
        }

        /// <summary>
        /// Loads magicBucket plus filename into the named table of the configured target database
        /// with bcp in, appending its own error reports. Success means bcp completed within
        /// bcpImportTimeout and wrote nothing to standard error.
        /// </summary>
        private bool ImportBackup(String filename, String table, List<DeliveryReport> reports, CommunicationAddress recipient)
        {
            String formatOption = null;
            String formatFilePath = null;
            
            //generic
            formatOption = "-N";

            //new format
            if (!String.IsNullOrEmpty(importFormatFileDirectory)) {
                // With a format directory configured, a file such as BTLog-new-format.xml replaces
                // native -N with -f and that path. If the file is absent, native format stays.
                formatFilePath = String.Format("{0}\\{1}-new-format.xml", importFormatFileDirectory, table);
                if (File.Exists(formatFilePath)) { formatOption = String.Format("-f {0}", formatFilePath); }
            }
            
            // Only null settings are rejected here. An empty server or database name passes on to
            // bcp.
            if (targetDatabaseServer == null || targetDatabaseName == null) {
                AddErrorsToDeliveryReportList(reports, recipient, String.Format("Error storing the POT Backup on import to filename {0}. Error: {1}", filename, "No existing import database configurations."));
                return false;
            }

            // Null or empty table names also pass this check.
            if (!IsSafeObjectName(table)) {
                AddErrorsToDeliveryReportList(reports, recipient, String.Format("Error storing the POT Backup on import to filename {0}. Error: {1}", filename, "Invalid table name."));
                return false;
            }

            //Example: bcp <table> in <Filename> -S <server> -d <database> -U username> -P <password> -f <formatFile> -k -q -b 10000
            String arguments = String.Format(" -S {0} -d {1} {2} -k -q {3} -b {4}", targetDatabaseServer, targetDatabaseName, targetDatabaseCredentials, formatOption, numberOfRowsPerBatch);
            StringBuilder output = new StringBuilder();
            StringBuilder error = new StringBuilder();

            using (Process p = new Process())
            {
                LogHelper.Instance.Info(String.Format("Starting import file {0}.", filename));

                p.StartInfo.FileName = "bcp";
                // The data file path goes through QuoteArgument so spaces survive, while the
                // table, credentials and batch size are inserted unquoted.
                p.StartInfo.Arguments = String.Format("{0} in {1} {2}", table, QuoteArgument(magicBucket + filename), arguments);
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                
                // Each handle is set when its stream delivers the null Data that marks end of
                // stream. Waiting on both after exit ensures every captured line is in output and
                // error before they are read.
                using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false))
                {
                    DataReceivedEventHandler outputHandler = (sender, e) =>
                    {
                        if (e.Data == null)
                        {
                            outputWaitHandle.Set();
                        }
                        else
                        {
                            output.AppendLine(e.Data);
                        }
                    };

                    DataReceivedEventHandler errorHandler = (sender, e) =>
                    {
                        if (e.Data == null)
                        {
                            errorWaitHandle.Set();
                        }
                        else
                        {
                            error.AppendLine(e.Data);
                        }
                    };

                    p.OutputDataReceived += outputHandler;
                    p.ErrorDataReceived += errorHandler;

                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // Short-circuit order: if bcp has not exited in time, the stream handles are
                    // not waited on. Each wait may take the full timeout, so the total can reach
                    // three times bcpImportTimeout.
                    bool completed = p.WaitForExit(bcpImportTimeout) && outputWaitHandle.WaitOne(bcpImportTimeout) && errorWaitHandle.WaitOne(bcpImportTimeout);

                    // Reads are stopped and handlers detached in both outcomes, before the process
                    // may be killed.
                    p.CancelOutputRead();
                    p.CancelErrorRead();

                    p.OutputDataReceived -= outputHandler;
                    p.ErrorDataReceived -= errorHandler;

                    if (completed)
                    {
                        LogHelper.Instance.Info(String.Format("Success storing the POT Backup on import from filename {0}.", filename));
                    }
                    else
                    {
                        // On timeout, only the tail of standard error is reported, and then bcp is
                        // killed.
                        AddErrorsToDeliveryReportList(reports, recipient, String.Format("TIMEOUT ({0}) on Error storing the POT Backup on import from filename {1}. Erro: {2}", bcpImportTimeout, filename, Tail(error.ToString())));
                        p.Kill();
                        return false;
                    }
                }
            }

            // After a completed run, any standard error text counts as failure.
            if (!String.IsNullOrEmpty(error.ToString())) {
                String log = String.Format("Error storing the POT Backup on import from filename {0}. Erro: {1}", filename, Tail(error.ToString()));
                LogHelper.Instance.Error(log);
                AddErrorsToDeliveryReportList(reports, recipient, log);

                return false;
            }

            LogHelper.Instance.Info(String.Format("Success storing the POT Backup on import from filename {0}", filename));
            return true;
        }

        /// <summary>
        /// Returns true only for an existing file with content. A missing file gives false, and an
        /// existing zero-length file is deleted as a side effect and also gives false.
        /// </summary>
        public static Boolean FileExistsFromPath(String path)
        {
            Boolean result = false;

            FileInfo f = new FileInfo(path);

            if (f.Exists)
            {
                if (f.Length > 0)
                {
                    result = true;
                }
                else
                {
                    f.Delete();
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps the last NUMBER_OF_LINES pieces of text split on '\n' and joins them with no
        /// separator, so only any '\r' remains between them. Text built with AppendLine ends in a
        /// newline, making the final piece empty: 15 appended lines split into 16 pieces, indices 6
        /// to 15 are kept, and that gives 9 lines of text. Text with 10 or fewer pieces is returned
        /// whole.
        /// </summary>
        private StringBuilder Tail(String text)
        {
            StringBuilder result = new StringBuilder();

            string[] lines = text.Split("\n".ToCharArray());

            if (lines.Length > NUMBER_OF_LINES)
            {
                for (int i = lines.Length - NUMBER_OF_LINES; i < lines.Length; i++)
                {
                    result.Append(lines[i]);
                }    
            }
            else
            {
                result.Append(text);
            }
            
            return result;
        }

        /// <summary>
        /// Accepts null or empty, or a name made only of word characters and dots, such as
        /// dbo.BTLog; "BTLog;x" or a name with spaces fails. \w is .NET's Unicode word class, so
        /// non-ASCII letters also pass.
        /// </summary>
        private static bool IsSafeObjectName(String name)
        {
            return String.IsNullOrEmpty(name) || Regex.IsMatch(name, @"^[\w\.]+$");
        }

        /// <summary>
        /// Doubles single quotes and drops double quotes so a value can sit inside the
        /// single-quoted exec arguments: it's becomes it''s. Null stays null, which String.Format
        /// renders as empty, giving ''.
        /// </summary>
        private static String EscapeSqlLiteral(String value)
        {
            return value == null ? null : value.Replace("'", "''").Replace("\"", String.Empty);
        }

        /// <summary>
        /// Wraps a value in double quotes using the Microsoft C runtime command-line rules, where
        /// backslashes are literal unless they precede a quote. A run of n backslashes before a
        /// quote becomes 2n+1 before it, so a"b becomes "a\"b". Trailing backslashes are doubled
        /// before the closing quote, so C:\dir\ becomes "C:\dir\\", and null yields "".
        /// </summary>
        private static String QuoteArgument(String value)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;

            foreach (char c in value ?? String.Empty)
            {
                // Backslashes are counted rather than written at once, since how many to emit
                // depends on the character that follows them.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }

                sb.Append(c);
                backslashes = 0;
            }

            // Trailing backslashes are doubled so the last one cannot escape the closing quote.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');

            return sb.ToString();
        }

        /// <summary>
        /// Runs bcp queryout on the table's export procedure, writing to source_magicbucket plus
        /// filename. It then hashes the file with SHA1 and queues a StoreBackup item with fileName,
        /// table and the base64 hash. It returns true only when bcp completed in time with exit
        /// code 0 and no standard error, and the item was queued.
        /// </summary>
        private bool ExportBackup(String filename, String table, String source_database_name, String source_database_server, String source_database_credentials, String start_date, String end_date, String source_magicbucket, Int32 source_database_timeout, List<DeliveryReport> reports, CommunicationAddress recipient)
        {
            if (!IsSafeObjectName(table))
            {
                AddErrorsToDeliveryReportList(reports, recipient, String.Format("Invalid table name on export to file <{0}>", filename));
                return false;
            }

            // For table BTLog and file f.dat this becomes: exec BTLogExport 'f.dat', then the
            // start and end values. The table is spliced in unquoted, which is why it must pass
            // IsSafeObjectName first, and a null or empty table yields exec Export.
            String filenameFull = String.Format("exec {0}Export '{1}', '{2}', '{3}'", table, EscapeSqlLiteral(filename), EscapeSqlLiteral(start_date), EscapeSqlLiteral(end_date));
            // Server and database are quoted, but the credentials are inserted as given.
            String arguments = String.Format(" -N -S {0} -d {1} {2} -k", QuoteArgument(source_database_server), QuoteArgument(source_database_name), source_database_credentials);
            StringBuilder output = new StringBuilder();
            StringBuilder error = new StringBuilder();

            using (Process p = new Process())
            {
                p.StartInfo.FileName = "bcp";
                // The whole exec text is quoted as one argument, so bcp receives it as a single
                // query.
                p.StartInfo.Arguments = String.Format("{0} queryout {1} {2}", QuoteArgument(filenameFull), QuoteArgument(source_magicbucket + filename), arguments);
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;

                using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false))
                {
                    DataReceivedEventHandler outputHandler = (sender, e) =>
                    {
                        if (e.Data == null)
                        {
                            outputWaitHandle.Set();
                        }
                        else
                        {
                            output.AppendLine(e.Data);
                        }
                    };

                    DataReceivedEventHandler errorHandler = (sender, e) =>
                    {
                        if (e.Data == null)
                        {
                            errorWaitHandle.Set();
                        }
                        else
                        {
                            error.AppendLine(e.Data);
                        }
                    };

                    p.OutputDataReceived += outputHandler;
                    p.ErrorDataReceived += errorHandler;

                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // Same waiting scheme as ImportBackup, bounded by source_database_timeout for
                    // each of the three waits.
                    bool completed = p.WaitForExit(source_database_timeout) && outputWaitHandle.WaitOne(source_database_timeout) && errorWaitHandle.WaitOne(source_database_timeout);

                    p.CancelOutputRead();
                    p.CancelErrorRead();

                    p.OutputDataReceived -= outputHandler;
                    p.ErrorDataReceived -= errorHandler;
                    
                    if (completed)
                    {
                        // Here both a non-zero exit code and any standard error text count as
                        // failure.
                        if (p.ExitCode != 0 || !String.IsNullOrEmpty(error.ToString()))
                        {
                            String message = String.Format("Error (exit code {0}) on Exported table <{1}> in database <{2}> to file <{3}>. Error: {4}", p.ExitCode, table, source_database_name, filename, Tail(error.ToString()));
                            AddErrorsToDeliveryReportList(reports, recipient, message);
                            LogHelper.Instance.Error(message);
                            return false;
                        }

                        LogHelper.Instance.Info(String.Format("Exported table <{0}> in database <{1}> to file <{2}>", table, source_database_name, filename));

                        //get file hash
                        String hash = SignatureHelper.GenerateHashBase64(source_magicbucket + filename, SignatureHelper.HashType.SHA1);

                        //client dispatcher to store information
                        CommonClientDispatcher objResponseDispatcher = new CommonClientDispatcher();

                        // The hash is computed from the exported file on disk. This body is what
                        // SendItem parses for StoreBackup, which uses the hash to find or create
                        // the timestamp receipt.
                        XmlDocument doc = new XmlDocument();

                        XmlElement root = doc.CreateElement("DataFields");

                        XmlElement nodeFileName = doc.CreateElement("fileName");
                        nodeFileName.InnerText = filename;

                        XmlElement nodeTable = doc.CreateElement("table");
                        nodeTable.InnerText = table;

                        XmlElement nodeHash = doc.CreateElement("HashSha1");
                        nodeHash.InnerText = hash;

                        root.AppendChild(nodeFileName);
                        root.AppendChild(nodeTable);
                        root.AppendChild(nodeHash);

                        doc.AppendChild(root);

                        //send to POT
                        bool result = false;

                        using (BusinessTransaction trans = new BusinessTransaction("POTAgentSendToPOTStoreTimestamp", ApplicationInfo.DefaultInstance, SessionInfo.DefaultInstance, new ProcessInfo(), false))
                        {
                            result = objResponseDispatcher.SendToPot(CommonSettings.SystemCompanyCode,
                                                                 CommunicationsHelper.POTOperationEnum.StoreBackup,
                                                                 doc.InnerXml, true);
                        }

                        if (!result)
                        {
                            String message = String.Format("Couldn't create dispatchet to store the timestamp {0} to the Archive.", filename);
                            AddErrorsToDeliveryReportList(reports, recipient, message);
                            LogHelper.Instance.Error(message);
                            return false;
                        }
                        else
                        {
                            LogHelper.Instance.Info(String.Format("Created dispatchet to store the timestamp {0} to the Archive.", filename));
                            return true;
                        }
                    }
                    else
                    {
                        // On timeout, up to three reports are added before bcp is killed: the
                        // timeout itself, then the tail of captured output and of standard error
                        // when either is non-empty.
                        AddErrorsToDeliveryReportList(reports, recipient, String.Format("TIMEOUT ({0})ms on Exported table <{1}> in database <{2}> to file <{3}>", source_database_timeout, table, source_database_name, filename));

                        if (!String.IsNullOrEmpty(output.ToString()))
                        {
                            AddErrorsToDeliveryReportList(reports, recipient, String.Format("TIMEOUT ({0})ms on Export output was:{1}", source_database_timeout, Tail(output.ToString())));
                        }

                        if (!String.IsNullOrEmpty(error.ToString()))
                        {
                            AddErrorsToDeliveryReportList(reports, recipient, String.Format("TIMEOUT ({0})ms on Export error was:{1}", source_database_timeout, Tail(error.ToString())));
                        }

                        p.Kill();

                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Zips magicBucket plus filename into repository plus filename plus ".zip", storing the
        /// entry at the archive root, and returns the name with ".zip" appended. Zip64 is used only
        /// when size requires it. result_ok is always set true and errorMessages is not written, so
        /// failures surface only as exceptions from the zip library.
        /// </summary>
        private string ZipFile(string filename, StringBuilder errorMessages, out bool result_ok)
        {
            string filename_new = filename;
            string source_file = magicBucket + filename;
            string zipped_filename = repository + filename;

            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
            {
                zip.UseZip64WhenSaving = Ionic.Zip.Zip64Option.AsNecessary;
                zip.AddFile(source_file, string.Empty);
                zip.Save(zipped_filename + ".zip");

                filename_new = filename_new + ".zip";
            }

            result_ok = true;

            return filename_new;
        }
    }
}
