// The host's part, and no more: a stand-in for the communication dispatcher service. It creates the
// agent by its type name, puts the request on the POT outbox and delivers each POT outbox item to the
// agent's SendItem, printing each delivery report, until none is left.
// Usage: Example StoreBackup|ExportBackup|ImportBackup <DataFields XML file>

#region Using Directives

using System;
using System.IO;
using Fenlalio.Communication.Library.DispatcherAgent;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.Helpers;
using Fenlalio.CommonLibrary.SOA;

#endregion

Type agentType = Type.GetType("Fenlalio.Communication.Library.POTServiceDispatcherAgent.POTServiceDispatcherAgent, POTServiceDispatcherAgent", true);
DispatcherAgentBase agent = (DispatcherAgentBase)Activator.CreateInstance(agentType);
CommunicationsHelper.POTOperationEnum operation = Enum.Parse<CommunicationsHelper.POTOperationEnum>(args[0]);

new CommonClientDispatcher().SendToPot(CommonSettings.SystemCompanyCode, operation, File.ReadAllText(args[1]), true);

while (CommonClientDispatcher.Outbox.Count > 0)
{
    OutboxItem item = CommonClientDispatcher.Outbox.Dequeue();
    string name = ((CommunicationsHelper.POTOperationEnum)Int32.Parse(item.Recipients[0].Fields[0].Value)).ToString();

    foreach (DeliveryReport report in agent.SendItem(item, item.Recipients, false))
    {
        Console.WriteLine(report.Success
            ? String.Format("REPORT {0}: acknowledged ({1})", name, report.AcknowledgeType)
            : String.Format("REPORT {0}: error: {1}", name, report.Message));
    }
}
