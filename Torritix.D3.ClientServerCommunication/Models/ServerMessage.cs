/*
 * Describes one message: its template, manifest items, properties, rules, priority, product and a
 * start and end date.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Torritix.D3.Core.Models;

namespace Torritix.D3.ClientServerCommunication.Models
{
    public class ServerMessage
    {
        public Guid MessageId { get; set; }
        /// <summary>
        /// Creates the three lists empty so callers can add to them without null checks; MessageId
        /// stays Guid.Empty, and Template, Product and Name stay null.
        /// </summary>
        public ServerMessage()
        {
            ManifestItems = new List<Torritix.D3.Core.Models.ManifestItem>();
            Properties = new List<Torritix.D3.Core.Models.NeonField>();
            Rules = new List<MetaDataRuleModel>();
        }
        public string Name { get; set; }
        public MessageTemplate Template { get; set; }
        /// <summary>
        /// A public field, not a property, which Json.NET still serializes by default.
        /// </summary>
        public List<Torritix.D3.Core.Models.ManifestItem> ManifestItems;
        public bool HideFromMessageHistory { get; set; }        
        public bool HideNavigation { get; set; }
        public bool RequiresClickToProceed { get; set; }
        public List<NeonField> Properties;

        public List<MetaDataRuleModel> Rules;        
        public Int64 MessagePriority { get; set; }
        public ServerMessageProduct Product { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }
}
