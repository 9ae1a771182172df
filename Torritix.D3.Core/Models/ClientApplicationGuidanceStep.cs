/*
 * One text step of guidance, linked back to the step group that holds it.
 */
using System;

namespace Torritix.D3.Core.Models
{
    [Serializable]
    public class ClientApplicationGuidanceStep : Entity
    {
        ClientApplicationGuidanceStepGroup ClientApplicationGuidanceStepGroup { get; set; }
        public string Text { get; set; }

    }
}
