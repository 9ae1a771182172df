/*
 * Groups messages under one id, with rules, plugin rules, a name, a note and a date window.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;

namespace Torritix.D3.ClientServerCommunication.Models
{
    public class ServerMessageEnvelope
    {
        public List<PluginDataRuleModel> PluginRules;
        /// <summary>
        /// The only constructor; it starts all three lists empty, and Json.NET fills id from the
        /// matching property name.
        /// </summary>
        public ServerMessageEnvelope(Guid id)
        {
            Id = id;           
            Rules = new List<MetaDataRuleModel>();
            PluginRules = new List<PluginDataRuleModel>();
            Messages = new List<ServerMessage>();
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Note { get; set; }
        public List<MetaDataRuleModel> Rules { get; set; }
        public List<ServerMessage> Messages { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        
    }
}
