/*
 * Groups guidance steps under a description, linking up to its ClientApplicationGuidance and down
 * to its steps, so the chain runs guidance, then groups, then steps.
 */
using System;
using System.Collections.Generic;

namespace Torritix.D3.Core.Models
{
    [Serializable]
    public class ClientApplicationGuidanceStepGroup : Entity
    {
        public string Description { get; set; }

        public ClientApplicationGuidance ClientApplicationGuidance { get; set; }

        public ICollection<ClientApplicationGuidanceStep> ClientApplicationGuidanceSteps { get; set; }
    }
}
