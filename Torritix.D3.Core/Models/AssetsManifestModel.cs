/*
 * One manifest asset given by name and value, with its download flag, local path, file format and
 * base64 content.
 */
namespace Torritix.D3.Core.Models
{
    public class AssetsManifestModel
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool IsDownloaded { get; set; }
        public string LocalLocation { get; set; }
        public string AssetBase64String { get; set; }
        public string FileFormat { get; set; }
    }
}
