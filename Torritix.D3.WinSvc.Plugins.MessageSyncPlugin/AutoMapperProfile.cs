/*
 * Maps server-side communication models onto the core client models: a ServerMessage becomes a
 * Message, along with its nested metadata rules and manifest items. The constructor registers all
 * three maps. The two nested maps let AutoMapper convert the Rules and ManifestItems collections
 * while it maps a message. Destination members with no server counterpart are marked as ignored,
 * so they count as configured and are left at the defaults of a new Message.
 */
using AutoMapper;
using Torritix.D3.Core.Models;
using Torritix.D3.ClientServerCommunication.Models;

namespace Torritix.D3.WinSvc.Plugins.MessageSyncPlugin
{
    public class AutoMapperProfile : Profile
    {

        public AutoMapperProfile()
        {
            MapServerMessageToClient();
            MapServerMetadataRuleModelToClient();
            MapServerManifestItemToClient();
        }

        private void MapServerMessageToClient()
        {
            // Server names differ from client names, so each member is mapped explicitly.
            // StartDate and EndDate each fill two members: a StartDate is copied into both
            // MessageStartDate and EnvelopeStartDate. Envelope id and priority, message priority,
            // status, viewed date and the behaviour flags are not set here.
            CreateMap<ServerMessage, Message>()
                .ForMember(x => x.MessageId, y => y.MapFrom(z => z.MessageId))
                .ForMember(x => x.MessageName, y => y.MapFrom(z => z.Name))
                .ForMember(x => x.MessageTemplate, y => y.MapFrom(z => z.Template))
                .ForMember(x => x.HideFromMessageHistory, y => y.MapFrom(z => z.HideFromMessageHistory))
                .ForMember(x => x.HideNavigation, y => y.MapFrom(z => z.HideNavigation))
                .ForMember(x => x.RequiresClickToProceed, y => y.MapFrom(z => z.RequiresClickToProceed))
                .ForMember(x => x.MessageStartDate, y => y.MapFrom(z => z.StartDate))
                .ForMember(x => x.MessageExpireDate, y => y.MapFrom(z => z.EndDate))
                .ForMember(x => x.MessageRules, y => y.MapFrom(z => z.Rules))
                .ForMember(x => x.ManifestItems, y => y.MapFrom(z => z.ManifestItems))
                .ForMember(x => x.Properties, y => y.MapFrom(z => z.Properties))

                .ForMember(x => x.EnvelopeId, y => y.Ignore())
                .ForMember(x => x.EnvelopePriority, y => y.Ignore())
                .ForMember(x => x.EnvelopeStartDate, y => y.MapFrom(z => z.StartDate))
                .ForMember(x => x.EnvelopeExpireDate, y => y.MapFrom(z => z.EndDate))

                .ForMember(x => x.CannotBeFilteredOutByDisablingAdvertisementMessagePlugin, y => y.Ignore())
                .ForMember(x => x.CanNavigateBackwards, y => y.Ignore())
                .ForMember(x => x.BlocksLowerPriorityMessagesFromExecuting, y => y.Ignore())
                .ForMember(x => x.MessagePriority, y => y.Ignore())
                .ForMember(x => x.MessageStatus, y => y.Ignore())
                .ForMember(x => x.ViewedOnDate, y => y.Ignore())
                ;
        }

        private void MapServerMetadataRuleModelToClient()
        {
            // The type names are fully qualified because both imported namespaces define a
            // MetaDataRuleModel, so a short name would be ambiguous.
            CreateMap<ClientServerCommunication.Models.MetaDataRuleModel, Core.Models.MetaDataRuleModel>()
                .ForMember(x => x.Name, y => y.MapFrom(z => z.Name))
                .ForMember(x => x.Operator, y => y.MapFrom(z => z.Operator))
                .ForMember(x => x.MetadataType, y => y.MapFrom(z => z.MetadataType))
                .ForMember(x => x.Value, y => y.MapFrom(z => z.Value))
                ;
        }

        private void MapServerManifestItemToClient()
        {
            // The names are qualified for the same reason, since both namespaces also define a
            // ManifestItem; its Name and Value are copied across one to one.
            CreateMap<ClientServerCommunication.Models.ManifestItem, Core.Models.ManifestItem>()
                .ForMember(x => x.Name, y => y.MapFrom(z => z.Name))
                .ForMember(x => x.Value, y => y.MapFrom(z => z.Value))
                ;
        }

    }

}
