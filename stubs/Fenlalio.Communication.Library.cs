// Stand-in for the communication dispatcher's library (Fenlalio.Communication.Library), which can't
// be had here: the base class that the dispatcher service's agents derive from.

#region Using Directives

using System.Collections.Generic;
using Fenlalio.CommonLibrary.Entities.Communications;

#endregion

namespace Fenlalio.Communication.Library.DispatcherAgent
{
    public abstract class DispatcherAgentBase
    {
        public abstract IEnumerable<DeliveryReport> SendItem(OutboxItem item, IEnumerable<CommunicationAddress> targetRecipients, bool isAsyncCall);

        protected void AddErrorsToDeliveryReportList(List<DeliveryReport> reports, CommunicationAddress address, string message)
        {
            reports.Add(new DeliveryReport { Address = address, Success = false, Message = message });
        }

        protected void AddSuccessToDeliveryReportList(List<DeliveryReport> reports, CommunicationAddress address, AcknowledgeTypeEnum acknowledgeType)
        {
            reports.Add(new DeliveryReport { Address = address, Success = true, AcknowledgeType = acknowledgeType });
        }
    }
}
