using System;
using System.Collections.Generic;

namespace Torritix.D3.Core.Models
{
    /// <summary>
    /// Help page shown for an application message, linked by MessageId. Each PlatinumEventSent flag
    /// records that its event was sent, so the event is not sent twice.
    /// </summary>
    [Serializable]
    public class ClientApplicationGuidance : Entity
    {
        public Guid MessageId { get; set; }
        public string PageTitle { get; set; }
        public string HelpStepsListTitle { get; set; }
        public string LinkUrl { get; set; }        

        /// <summary>
        /// Boolean value to indicate that Guidance Action Platinum Event ie Guidance Help URL Launched.
        /// True represents that the event is sent
        /// </summary>
        public bool GuidanceActionPlatinumEventSent { get; set; }

        /// <summary>
        /// Boolean value to indicate that Guidance Viewed Platinum Event.
        /// True represents that the event is sent
        /// </summary>
        public bool GuidanceViewedPlatinumEventSent { get; set; }

        /// <summary>
        /// Groups of help steps. Each group points back through ClientApplicationGuidance.
        /// </summary>
        public ICollection<ClientApplicationGuidanceStepGroup> ClientApplicationGuidanceStepGroups { get; set; }
    }
}
