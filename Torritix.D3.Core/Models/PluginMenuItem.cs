namespace Torritix.D3.Core.Models
{
    /// <summary>
    /// Entry in a plugin menu. ToString returns Title, so list controls show the title.
    /// </summary>
    public class PluginMenuItem
    {
        /// <summary>
        /// Only these five values are set here. Name, Content, Version, the version numbers,
        /// TypeName and Icon stay unset.
        /// </summary>
        public PluginMenuItem(string uniqueId, string title, string subtitle, string iconPath, string description)
        {
            UniqueId = uniqueId;
            Title = title;
            Subtitle = subtitle;
            Description = description;
            IconPath = iconPath;
        }

        public string Name { get; set; }
        public string Content { get; set; }
        public string Version { get; set; }
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public string TypeName { get; set; }

        /// <summary>
        /// A unique identifier for this menu item. Used by the core presenter
        /// to track which item was selected.
        /// </summary>
        public string UniqueId { get; set; }

        /// <summary>
        /// The title of the menu item. This will be the main name
        /// that the user sees
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// The sub-title of the menu item. This is typically a version,
        /// status or other additional info that the user may want to know.
        /// </summary>
        public string Subtitle { get; set; }

        public string Icon { get; set; }

        /// <summary>
        /// The full path to an optional icon. (Can be relative when obtaining from the service)
        /// </summary>
        public string IconPath { get; set; }

        /// <summary>
        /// A description of the meny item.
        /// </summary>
        public string Description { get; set; }

        public override string ToString()
        {
            return Title;
        }
    }
}
