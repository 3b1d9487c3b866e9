// Stand-in for the framework library Fenlalio.CommonLibrary, which can't be had here: the
// communication entities, the helpers, the common settings, business transactions and the client of
// the dispatcher service. Only the members that the agent and its host call.

#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.Helpers;

#endregion

namespace Fenlalio.CommonLibrary.Entities.Communications
{
    public enum AddressFieldNameEnum
    {
        POTOperation
    }

    public enum AcknowledgeTypeEnum
    {
        RegularAcknowledge
    }

    public class CommunicationAddressField
    {
        public AddressFieldNameEnum Name { get; set; }
        public string Value { get; set; }
    }

    public class CommunicationAddress
    {
        public List<CommunicationAddressField> Fields { get; set; } = new List<CommunicationAddressField>();
    }

    public class OutboxItem
    {
        public string ContentData { get; set; }
        public List<CommunicationAddress> Recipients { get; set; } = new List<CommunicationAddress>();
    }

    public class DeliveryReport
    {
        public CommunicationAddress Address { get; set; }
        public bool Success { get; set; }
        public AcknowledgeTypeEnum? AcknowledgeType { get; set; }
        public string Message { get; set; }
    }
}

namespace Fenlalio.CommonLibrary.EntitiesBase.Helpers
{
    public static class SignatureHelper
    {
        public enum HashType
        {
            SHA1
        }

        public static string GenerateHashBase64(string path, HashType hashType)
        {
            return Convert.ToBase64String(SHA1.HashData(File.ReadAllBytes(path)));
        }
    }
}

namespace Fenlalio.CommonLibrary.Helpers
{
    public static class CommunicationsHelper
    {
        public enum POTOperationEnum
        {
            StoreBackup = 1,
            ExportBackup = 2,
            ImportBackup = 3
        }
    }

    public class LogHelper
    {
        public static readonly LogHelper Instance = new LogHelper();

        public void Info(string message)
        {
            Console.WriteLine(String.Format("INFO  {0}", message));
        }

        public void Error(string message)
        {
            Console.WriteLine(String.Format("ERROR {0}", message));
        }
    }
}

namespace Fenlalio.CommonLibrary.Common
{
    public class ApplicationInfo
    {
        public static readonly ApplicationInfo DefaultInstance = new ApplicationInfo();
    }

    public class SessionInfo
    {
        public static readonly SessionInfo DefaultInstance = new SessionInfo();
    }

    public static class CommonSettings
    {
        public const string SystemCompanyCode = "SYSTEM";
    }
}

namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    public class ProcessInfo
    {
    }

    public class BusinessTransaction : IDisposable
    {
        [ThreadStatic]
        private static BusinessTransaction current;

        private readonly BusinessTransaction outer;

        public BusinessTransaction(string name, ApplicationInfo application, SessionInfo session, ProcessInfo process, bool isolated)
        {
            outer = current;
            current = this;
        }

        public static BusinessTransaction CurrentContext
        {
            get { return current; }
        }

        public void Dispose()
        {
            current = outer;
        }
    }
}

namespace Fenlalio.CommonLibrary.SOA
{
    public class CommonClientDispatcher
    {
        // The POT outbox items waiting for the dispatcher service (the host) to deliver them.
        public static readonly Queue<OutboxItem> Outbox = new Queue<OutboxItem>();

        public bool SendToPot(string companyCode, CommunicationsHelper.POTOperationEnum operation, string content, bool isAsyncCall)
        {
            CommunicationAddress recipient = new CommunicationAddress();
            recipient.Fields.Add(new CommunicationAddressField { Name = AddressFieldNameEnum.POTOperation, Value = ((int)operation).ToString() });

            OutboxItem item = new OutboxItem { ContentData = content };
            item.Recipients.Add(recipient);
            Outbox.Enqueue(item);

            return true;
        }
    }
}
