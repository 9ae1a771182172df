/*
 * Adds a PostAsJsonAsync extension for HttpClient that serializes a value with Json.NET and posts
 * it as UTF-8 application/json.
 */
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Torritix.Pla.P1.MessageClient
{
    internal static class HttpClientExtension
    {
        public static async Task<HttpResponseMessage> PostAsJsonAsync<T>(this HttpClient client,
            string uri, T value)
        {
            var content = new StringContent(JsonConvert.SerializeObject(value),
                Encoding.UTF8, "application/json");
            // ConfigureAwait(false) lets the continuation run without returning to the caller's
            // synchronization context.
            return await client.PostAsync(uri, content).ConfigureAwait(false);
        }
    }
}
