// Stand-in for the NextWay archive client and the receipt service's contracts, which can't be had
// here. The receipt store is kept in memory; the archive is a folder of its own (the appSetting
// ArchiveFolder, ending in a separator).

#region Using Directives

using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Fenlalio.CommonLibrary.BusinessTransactions;
using NextWay.Services.Community.Contracts.Vortalreceiver;

#endregion

namespace NextWay.Services.Community.Contracts.Vortalreceiver
{
    public class FenlalioReceiptByDocumentSearchRequestMessage
    {
        public FenlalioReceiptByDocumentSearchRequestMessage(BusinessTransaction context)
        {
        }

        public string DocumentDescription { get; set; }
        public string DocumentReference { get; set; }
        public string HashData { get; set; }
    }

    public class FenlalioReceiptByDocumentSearchResponseMessage
    {
        public DateTime? CreateDate { get; set; }
    }

    public class VortalreceiverServiceClient : IDisposable
    {
        // The receipts made, by file name and hash, with the time each was made.
        public static readonly Dictionary<Tuple<string, string>, DateTime> Receipts = new Dictionary<Tuple<string, string>, DateTime>();

        public FenlalioReceiptByDocumentSearchResponseMessage FenlalioReceiptByDocumentSearch(FenlalioReceiptByDocumentSearchRequestMessage request)
        {
            FenlalioReceiptByDocumentSearchResponseMessage response = new FenlalioReceiptByDocumentSearchResponseMessage();
            DateTime createDate;

            if (Receipts.TryGetValue(Tuple.Create(request.DocumentReference, request.HashData), out createDate))
            {
                response.CreateDate = createDate;
            }

            return response;
        }

        public void Dispose()
        {
        }
    }
}

namespace NextWay.Archive.Client
{
    public class ClientArchive
    {
        public bool StoreBackupCreateTimestamp(string fileName, string table, string hash)
        {
            VortalreceiverServiceClient.Receipts[Tuple.Create(fileName, hash)] = DateTime.Now;
            return true;
        }
    }

    public class ArchiveServiceClient : IDisposable
    {
        public bool StoreBackup(string fileName)
        {
            string source = ConfigurationManager.AppSettings["Repository"] + fileName;
            string archive = ConfigurationManager.AppSettings["ArchiveFolder"];

            if (!File.Exists(source))
            {
                return false;
            }

            Directory.CreateDirectory(archive);
            File.Copy(source, archive + fileName, true);
            return true;
        }

        public void Dispose()
        {
        }
    }
}
