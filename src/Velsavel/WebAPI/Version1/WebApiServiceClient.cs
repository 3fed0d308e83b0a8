/*
 * Wraps a ServiceStack JSON client for a web API: it signs in with credentials to get a session
 * id, then posts sensor data batches and chart definitions under that session. The base URL comes
 * from an environment variable, with a fixed fallback. The upload methods require sessionID to be
 * set, and only the constructor that takes an id also sends it as session headers. Dispose
 * releases the underlying client.
 */
using System;


using System.Collections.Generic;
using ServiceStack;

using ServiceStack.Text;
// official data model
using Velsavel.Data.Types;
namespace Velsavel.WebAPI.Version1
{
    public class WebApiServiceClient : IDisposable
    {
        /// <summary>
        /// Read when each instance is created; if the variable is unset, the fixed URL is used.
        /// </summary>
        readonly string url = Environment.GetEnvironmentVariable("VELSAVEL_WEBAPI_URL") ?? "https://api.sensorhub.example/";
        ServiceStack.JsonServiceClient client;
        public string sessionID;

        public WebApiServiceClient()
        {
            client = new ServiceStack.JsonServiceClient(url);
        }

        public WebApiServiceClient(string sID)
        {
            sessionID = sID;
            client = new ServiceStack.JsonServiceClient(url);
            // Every later request carries the stored session id in ServiceStack's
            // permanent-session headers.
            client.Headers["X-ss-pid"] = sessionID;
            client.Headers["X-ss-opt"] = "perm";
        }

        public string VelsavelAuth(string username, string password)
        {
            string r = null;

            // url encode username and password
            string wsQuery = "/auth/credentials?username=" + System.Net.WebUtility.UrlEncode(username) + "&password=" + System.Net.WebUtility.UrlEncode(password) + "&rememberme=true";


            // The reply is read as a raw string and parsed loosely below.
            string jresult = client.Get<string>(wsQuery);

            // This is a global ServiceStack.Text setting that makes FromJson<object> return a
            // dictionary, so the cast below works; it stays in effect for the whole process.
            JsConfig.ConvertObjectTypesIntoStringDictionary = true;
            Dictionary<string, object> o = (Dictionary<string, object>)jresult.FromJson<object>();
            if (o != null)
            {
                // Throws KeyNotFoundException if the reply has no sessionId key.
                r = (string)o["sessionId"];
            }
            return r;
        }


        public string uploadPartialData(SensorProfile profile, List<double[]> dataList)
        {
            ItemChangedResponse response = null;

            // Only checks that an id is present; the server is not asked whether it is still
            // valid.
            if (String.IsNullOrEmpty(sessionID))
            {
                throw new Exception("Empty Auth String.");
            }


            MobileAppSendData o = new MobileAppSendData()
            {
                Uid = profile.Uid,
                DataType = profile.DataType,
                DataTypeTag = profile.DataTypeTag,
                Name = profile.Name,
                ProductCode = profile.ProductCode,
                Preferences = profile.Preferences,
                Data = dataList
            };

            response = client.Post<ItemChangedResponse>(o);

           

            // A failure reported by the server becomes an exception with its message; on success
            // the response is serialized back to JSON.
            if (response.Success == false)
            {
                throw new Exception(response.Message);
            }
            return response.ToJson();

        }

        public string uploadchart( string chartTitle, List<ChartProfileTrace> sensorSeries, List<ChartProfileStaticTrace> staticSeries)
        {
            ItemChangedResponse response = null;

            if (String.IsNullOrEmpty(sessionID))
            {
                throw new Exception("Empty Auth String.");
            }

            MobileAppSendChart o = new MobileAppSendChart()
            {
                Title = chartTitle,
                SensorSeries = sensorSeries,
                StaticSeries = staticSeries
            };
            // Null series are replaced with empty lists, so the posted chart always carries both
            // collections.
            if (o.SensorSeries == null)
            {
                o.SensorSeries = new List<ChartProfileTrace>();

            }
            if (o.StaticSeries == null)
            {
                o.StaticSeries = new List<ChartProfileStaticTrace>();
            }

            response = client.Post<ItemChangedResponse>(o);

            if (response.Success == false)
            {
                throw new Exception(response.Message);
            }

            return response.ToJson();

        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
