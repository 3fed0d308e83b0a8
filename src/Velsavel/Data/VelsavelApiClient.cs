namespace Velsavel.Data
{
    using System;
    using System.Net;
    using System.Text;
    using System.Threading.Tasks;
    using ServiceStack.Text;

    /// <summary>
    /// Client class implementing calls to Velsavel API.
    /// </summary>
    public class VelsavelApiClient
    {
        /// <summary>
        /// Replaced on every Login call. Error responses are deserialized too, so this can hold an
        /// error reply.
        /// </summary>
        private VelsavelApiAuthResponse _authResponse;

        /// <summary>
        /// Runs the blocking Login on a pool thread. Exceptions and timeouts surface through the
        /// returned task.
        /// </summary>
        public Task<VelsavelApiAuthResponse> LoginAsync(string apiUrl, string username, string password)
        {
            return Task.Factory.StartNew(() =>
            {
                return this.Login(apiUrl, username, password);
            });
        }

        /// <summary>
        /// Read from the environment once per instance. Login replaces it only when given a
        /// non-empty URL.
        /// </summary>
        private string _apiUrl = Environment.GetEnvironmentVariable("VELSAVEL_API_URL") ?? "https://api.sample-backend.example";

        /// <summary>
        /// Sends the user's credentials to the API.
        /// </summary>
        public VelsavelApiAuthResponse Login(string apiUrl, string username, string password)
        {
            if (!string.IsNullOrEmpty(apiUrl))
            {
                this._apiUrl = apiUrl;
            }

            // Uses the generic overload so the reply body is deserialized as an auth response,
            // even when the status is an error.
            var result = this.SendRequest<VelsavelApiAuthResponse>("POST", "/auth/credentials", new VelsavelApiAuthRequest()
            {
                UserName = username,
                Password = password,
                RememberMe = true
            });

            VelsavelApiAuthResponse authResponse = result.Result;
            // The connection is closed right after Result is taken. The deserialized object
            // remains usable.
            result.Dispose();
            this._authResponse = authResponse;

            return authResponse;
        }

        /// <summary>
        /// Helper method that does a Http Request with the correct serialization and tokens
        /// </summary>
        /// <returns>Contains information about request and a response. Call resp.Dispose() when done to close the connection.</returns>
        public ApiResponse SendRequest(string method, string url, int timeout = 30000)
        {
            return this.SendRequest<object>(method, url, null, timeout);
        }

        /// <summary>
        /// Helper method that does a Http Request with the correct serialization and tokens 
        /// </summary>
        /// <returns>Contains information about request and a response. Call resp.Dispose() when done to close the connection.</returns>
        public ApiResponse SendRequest(string method, string url, object data, int timeout = 30000)
        {
            return this.SendRequest<object>(method, url, data, timeout);
        }

        /// <summary>
        /// Helper method that does a Http Request with the correct serialization and tokens
        /// </summary>
        /// <returns>Contains information about request and a response. Call resp.Dispose() when done to close the connection.</returns>
        public ApiResponse<T> SendRequest<T>(string method, string url, int timeout = 30000)
        {
            return this.SendRequest<T>(method, url, null, timeout);
        }

        /// <summary>
        /// Helper method that does a Http Request with the correct serialization and tokens 
        /// </summary>
        /// <returns>Contains information about request and a response. Call resp.Dispose() when done to close the connection.</returns>
        public ApiResponse<T> SendRequest<T>(string method, string url, object data, int timeout = 30000)
        {
            // Paths starting with "/" are appended to the base URL, so "/auth/credentials" becomes
            // the base followed by that path. Anything else must be absolute, or new Uri throws.
            var fullUrl = url.StartsWith("/") ? this._apiUrl + url : url;

            var uri = new Uri(fullUrl);
            WebResponse response = null;
            var httpReq = WebRequest.Create(uri) as HttpWebRequest;

            httpReq.Method = method;
            httpReq.ContentType = "application/json";
            httpReq.Headers["Accept"] = "application/json";

            if (data != null)
            {
                var outputData = Encoding.UTF8.GetBytes(ServiceStack.Text.JsonSerializer.SerializeToString(data));
                // The begin, wait, end pattern enforces a timeout in milliseconds, 30000 by
                // default. Begin requires a callback, hence the empty one.
                IAsyncResult outputResult = httpReq.BeginGetRequestStream(cb => {}, httpReq);

                if (!outputResult.AsyncWaitHandle.WaitOne(timeout))
                {
                    throw new TimeoutException("Web request timed out");
                }

                using (var outputStream = httpReq.EndGetRequestStream(outputResult))
                {
                    outputStream.Write(outputData, 0, outputData.Length);
                }
            }

            // Get the response asynchronously
            IAsyncResult result = httpReq.BeginGetResponse(cb => { }, httpReq);

            // The timeout applies separately to sending the body and to the response, so a call
            // with data can take up to twice the timeout.
            if (!result.AsyncWaitHandle.WaitOne(timeout))
            {
                throw new TimeoutException("Web response timed out");
            }

            try
            {
                response = httpReq.EndGetResponse(result);
            }
            catch (WebException ex)
            {
                // HTTP error statuses arrive as a WebException that carries a response. They are
                // treated as normal responses so their bodies are read. Only failures without any
                // response are rethrown.
                if (ex.Response == null)
                {
                    throw;
                }

                response = ex.Response;
            }

            T mod = default(T);

            // if response has content type application/json
            if (!string.IsNullOrWhiteSpace(response.ContentType))
            {
                // Deserialize, even if is an error.
                using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    var responseData = reader.ReadToEnd();

                    // only handle empty content type and json content type
                    if (string.IsNullOrWhiteSpace(response.ContentType))
                    {
                        // no deserializer
                    }
                    else if (response.ContentType.StartsWith("application/json"))
                    {
                        mod = ServiceStack.Text.JsonSerializer.DeserializeFromString<T>(responseData);
                    }
                    else if (response.ContentType.StartsWith("application/atom+xml"))
                    {
                        responseData = responseData.Replace("  \"$", "  \"");
                    }
                }
            }

            // The caller owns the open response and must dispose the ApiResponse. If a body was
            // read, its stream is already consumed.
            return new ApiResponse<T>(httpReq, response, mod);
        }

        /// <summary>
        /// Adds a cookie to the request's cookie container.
        /// </summary>
        private static bool TryAddCookie(WebRequest webRequest, Uri uri, System.Net.Cookie cookie)
        {
            HttpWebRequest httpWebRequest;

            if ((httpWebRequest = webRequest as HttpWebRequest) == null)
            {
                return false;
            }

            if (httpWebRequest.CookieContainer == null)
            {
                httpWebRequest.CookieContainer = new CookieContainer();
            }

            httpWebRequest.CookieContainer.Add(uri, cookie);

            return true;
        }

        public class ApiResponse<T> : ApiResponse
        {
            public T Result { get; private set; }
            public ApiResponse(WebRequest req, WebResponse res, T mod) : base(req, res)
            {
                this.Result = mod;
            }
        }

        /// <summary>
        /// Wraps the request and response pair. Dispose closes the response and does nothing when
        /// there is none.
        /// </summary>
        public class ApiResponse : IDisposable
        {
            public ApiResponse(WebRequest req, WebResponse res)
            {
                this.Request = req;
                this.Response = res;
            }

            public WebRequest Request { get; protected set; }
            public WebResponse Response { get; protected set; }

            public void Dispose()
            {
                if (this.Response != null)
                {
                    this.Response.Close();
                }
            }
        }
    }
}
