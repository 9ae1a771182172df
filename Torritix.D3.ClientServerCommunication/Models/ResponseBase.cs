/*
 * Wraps an optional HTTP response; IsSuccess is true only when one is set and its status code is
 * 200 to 299.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Torritix.D3.ClientServerCommunication.Models
{
    public class ResponseBase
    {
        [Obsolete("ResponseBase should be an empty class", false)]
        public HttpResponseMessage HttpResponseMessage;

        [Obsolete("ResponseBase should be an empty class", false)]
        public bool IsSuccess
        {
            get { return HttpResponseMessage != null && HttpResponseMessage.IsSuccessStatusCode; }
        }
    }
}
