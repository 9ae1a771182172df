using System;

namespace Torritix.D3.Core.Models
{
    /// <summary>
    /// DisplayedOn is null until the notification is first shown. NextDisplayTime is the time it
    /// may be shown again.
    /// </summary>
    [Serializable]
    public class Notification : Entity
    {
        public Guid MessageId { get; set; }

        /// <summary>
        /// If the null, never dispalyed.  Set each time an even tis fired.
        /// </summary>
        public DateTime? DisplayedOn { get; set; }

        public DateTime? NextDisplayTime { get; set; }

        public string Title { get; set; }

        public string Text { get; set; }

        public string AppTitle { get; set; }

        public string Icon { get; set; }
    }
}
