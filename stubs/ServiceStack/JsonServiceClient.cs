// Stand-in for ServiceStack.Client's JsonServiceClient (not served here): real HTTP through
// HttpClient, JSON through ServiceStack.Text. A request DTO is sent to the path of its [Route].
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using ServiceStack.Text;

namespace ServiceStack
{
    public class JsonServiceClient : IDisposable
    {
        readonly HttpClient http = new HttpClient();

        public JsonServiceClient(string baseUri)
        {
            BaseUri = baseUri;
            Headers = new Dictionary<string, string>();
        }

        public string BaseUri { get; set; }
        public Dictionary<string, string> Headers { get; private set; }

        public T Get<T>(string relativeOrAbsoluteUrl)
        {
            return Send<T>(HttpMethod.Get, relativeOrAbsoluteUrl, null);
        }

        public T Post<T>(IReturn<T> request)
        {
            // A request type with no [Route] makes First() throw here, and the first route's path
            // is sent as written, with any {placeholders} unfilled and always as a POST.
            // ServiceStack instead picks the route that matches the request's verb and populated
            // properties, and falls back to /json/reply/{RequestType}.
            var route = request.GetType().GetCustomAttributes<RouteAttribute>().First();
            return Send<T>(HttpMethod.Post, route.Path, JsonSerializer.SerializeToString(request, request.GetType()));
        }

        T Send<T>(HttpMethod method, string url, string json)
        {
            var uri = url.StartsWith("http") ? url : BaseUri.TrimEnd('/') + "/" + url.TrimStart('/');
            using (var msg = new HttpRequestMessage(method, uri))
            {
                msg.Headers.Accept.ParseAdd("application/json");
                foreach (var h in Headers)
                    msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                if (json != null)
                    msg.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using (var res = http.Send(msg))
                {
                    var body = res.Content.ReadAsStringAsync().Result;
                    if (!res.IsSuccessStatusCode)
                        throw new WebServiceException(res.StatusCode, res.ReasonPhrase, body);
                    if (typeof(T) == typeof(string))
                        return (T)(object)body;
                    return body.FromJson<T>();
                }
            }
        }

        public void Dispose()
        {
            http.Dispose();
        }
    }

    public class WebServiceException : Exception
    {
        // As ServiceStack's: the message of the error response's ResponseStatus, else the status description
        public WebServiceException(HttpStatusCode status, string statusDescription, string body)
            : base(ErrorResponse.MessageOf(body) ?? statusDescription ?? status.ToString())
        {
            StatusCode = (int)status;
            StatusDescription = statusDescription;
            ResponseBody = body;
        }

        public int StatusCode { get; private set; }
        public string StatusDescription { get; private set; }
        public string ResponseBody { get; private set; }

        class ErrorResponse
        {
            public ErrorStatus ResponseStatus { get; set; }

            public static string MessageOf(string body)
            {
                try
                {
                    var status = body != null && body.TrimStart().StartsWith("{") ? body.FromJson<ErrorResponse>().ResponseStatus : null;
                    return status == null || string.IsNullOrEmpty(status.Message) ? null : status.Message;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        class ErrorStatus
        {
            public string ErrorCode { get; set; }
            public string Message { get; set; }
        }
    }
}
