/*
 * Runs the web API clients against an in-process stub server started once for the class. A static
 * constructor lays out one update package in a temp folder, starts the server with one user and
 * points the clients' environment variables at it. The tests check that a wrong password fails,
 * that an authorised upload lands as a JSON file in the store folder, that the API client's login
 * returns a session cookie, and that the update manager sees the stored version as newer and
 * downloads its bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Velsavel.Data;
using Velsavel.Data.Types;
using Velsavel.Stubs.WebApi;
using Velsavel.WebAPI.Version1;
using Xunit;

namespace Velsavel.Tests.WebApi
{
    // The clients read their base URLs from process-wide environment variables: keep these tests in one collection
    [CollectionDefinition("WebApi", DisableParallelization = true)]
    public class WebApiCollection
    {
    }

    [Collection("WebApi")]
    public class WebApiTests
    {
        const string App = "AquaflexApp";
        static readonly WebApiServer Server;
        static readonly byte[] UpdateFile = { 0x50, 0x4B, 3, 4, 1, 2, 3 };

        // before any test touches UpdateManager, whose base URL is read in a static field initializer
        static WebApiTests()
        {
            var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Packages are laid out as updates/app/version/app.apk. The update test expects this
            // 2.1.0 folder to be reported as version 2.01.
            var version = Path.Combine(root, "updates", App, "2.1.0");
            Directory.CreateDirectory(version);
            File.WriteAllBytes(Path.Combine(version, App + ".apk"), UpdateFile);
            Server = WebApiServer.Start(0, new Dictionary<string, string> { { "farmer", "secret" } }, Path.Combine(root, "store"), Path.Combine(root, "updates"));
            Environment.SetEnvironmentVariable("VELSAVEL_WEBAPI_URL", Server.BaseUrl + "/");
            Environment.SetEnvironmentVariable("VELSAVEL_API_URL", Server.BaseUrl);
            Environment.SetEnvironmentVariable("VELSAVEL_UPDATE_URL", Server.UpdatesBaseUrl);
        }

        [Fact]
        public void UploadLogsInAndStoresTheRecords()
        {
            // A wrong password must throw. The right one returns a non-empty session string, which
            // then authorises the upload client.
            Assert.ThrowsAny<Exception>(() => new WebApiServiceClient().VelsavelAuth("farmer", "wrong"));
            var session = new WebApiServiceClient().VelsavelAuth("farmer", "secret");
            Assert.False(string.IsNullOrEmpty(session));

            var profile = new SensorProfile { Uid = "AF100101", Name = "Paddock", DataType = typeof(AquaflexData).FullName };
            // Each record is a Unix time in seconds followed by two values; the stored file must
            // hold the same arrays in the same order.
            var records = new List<double[]> { new[] { 1709272800.0, 13.52, 12.5 }, new[] { 1709276400.0, 14.1, 13.5 } };
            using (var client = new WebApiServiceClient(session))
                client.uploadPartialData(profile, records);

            // Single requires exactly one stored send-data file for this Uid, and it fails if
            // there are none or several.
            var stored = Directory.GetFiles(Server.StoreFolder, "*-senddata-*.json").Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement)
                .Single(e => Property(e, "Uid").GetString() == "AF100101");
            Assert.Equal(records, Property(stored, "Data").EnumerateArray().Select(r => r.EnumerateArray().Select(v => v.GetDouble()).ToArray()));
        }

        static JsonElement Property(JsonElement e, string name)
        {
            // Matches property names case-insensitively, so the check doesn't depend on how the
            // server cases its JSON names. First throws if the property is missing.
            return e.EnumerateObject().First(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        [Fact]
        public void VelsavelApiClientLoginReturnsTheSession()
        {
            // Logs in with a null first argument and the same credentials. Success must come with
            // a cookie named ss-id.
            var response = new VelsavelApiClient().Login(null, "farmer", "secret");

            Assert.True(response.Success);
            Assert.Contains(response.Cookies, c => c.StartsWith("ss-id="));
        }

        [Fact]
        public void UpdateManagerFindsANewerVersionAndDownloadsIt()
        {
            // The stored 2.1.0 package must compare as newer than the version read through the
            // test assembly passed here.
            var manager = new UpdateManager(App, typeof(WebApiTests).Assembly);

            // .Result blocks on the async calls, which is how these synchronous facts wait for
            // them to finish.
            Assert.True(manager.CheckForUpdateAsync().Result);
            Assert.Equal(2.01, manager.LatestVersionInfo.Version, 6);

            var download = new MemoryStream();
            Assert.True(manager.DownloadUpdateAsync(download).Result);
            Assert.Equal(UpdateFile, download.ToArray());
        }
    }
}
