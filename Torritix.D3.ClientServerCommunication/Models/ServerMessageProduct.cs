/*
 * Plain product record with a numeric id and text fields for names, descriptions and links; it
 * holds no logic.
 */
namespace Torritix.D3.ClientServerCommunication.Models
{
    public class ServerMessageProduct
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string OsVersion { get; set; }
        public string Language { get; set; }
        public string ProductLink { get; set; }
        /// <summary>
        /// Spelled as it stands; serializers key on the property name, so renaming it changes the
        /// data shape.
        /// </summary>
        public string ShortDescrition { get; set; }
        public string ShortDescrtionAction { get; set; }
        public string LongDescription { get; set; }
        public string LongDescriptionAction { get; set; }
        public string ThumbnailUrl { get; set; }
        public string VideoUrl { get; set; }
    }
}
