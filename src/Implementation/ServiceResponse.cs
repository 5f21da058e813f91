/*
 * Pairs an HTTP response message with its body read as text.
 */
using System.Net.Http;

namespace EPiServer.AvataxConnector.Implementation
{
    public class ServiceResponse
    {
        public HttpResponseMessage Message { get; set; }
        public string Content { get; set; }
    }
}
