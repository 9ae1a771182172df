using System;
using System.Net;
using System.Threading.Tasks;

namespace Torritix.D3.Core.Helpers
{
    /// <summary>
    /// Downloads a file over HTTP(S) to a local path (the guidance icons, SAPlugin's RepositoryUpdate).
    /// </summary>
    public class WebClientHelper : IDisposable
    {
        private readonly WebClient _client = new WebClient();

        public Task DownloadFileTaskAsync(string url, string path)
        {
            return _client.DownloadFileTaskAsync(new Uri(url), path);
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
