/*
 * Describes one application release, built either from a loaded assembly or from a JSON record
 * returned by the update service, and downloads that release's file. Versions are single doubles
 * derived from major, minor and build numbers so they can be compared with >. A download counts as
 * successful only if the number of bytes received equals the advertised size.
 */
using System;
using System.Reflection;
using System.Globalization;
using System.Threading.Tasks;
using System.IO;
using System.Net;
using ServiceStack.Text;

namespace Velsavel
{
    public class VersionInfo
    {
        public string Name { get; private set; }
        public string File { get; private set; }
        public double Size { get; private set; }
        public double Version { get; private set; }

        internal VersionInfo(Assembly assembly)
        {
            var asmName  = assembly.GetName();
            Name         = asmName.FullName;
            File         = asmName.Name;
            Version      = GetAssemblyVersion(assembly);
        }

        internal VersionInfo(string appInfoJson)
        {
            // Keys missing from the record leave their property at its default (null or 0).
            // Numbers are parsed with the invariant culture so a decimal point reads the same in
            // every locale.
            var ai       = appInfoJson.JsonAsDictionary();
            if (ai.ContainsKey("Name")) Name = Convert.ToString(ai["Name"]);
            if (ai.ContainsKey("DownloadFile")) File = Convert.ToString(ai["DownloadFile"]);
            if (ai.ContainsKey("DownloadSize")) Size = Convert.ToDouble(ai["DownloadSize"], CultureInfo.InvariantCulture);
            if (ai.ContainsKey("VersionNumber")) Version = Convert.ToDouble(ai["VersionNumber"], CultureInfo.InvariantCulture);
        }

        public Task<bool> DownloadUpdateAsync(Stream destStream)
        {
            return Task.Run(() => { return DownloadUpdate(destStream, null); });
        }

        public Task<bool> DownloadUpdateAsync(Stream destStream, Action<VersionInfo, int> progressCallback)
        {
            return Task.Run(() => { return DownloadUpdate(destStream, progressCallback); });
        }


        private bool DownloadUpdate(Stream destStream, Action<VersionInfo, int> progressCallback)
        {
            // The file sits under the application name and version, for example the base address
            // followed by /Name/1.5/File.
            var url = UpdateManager.MakeAppUrl(Name, Version.ToString(CultureInfo.InvariantCulture))+@"/"+File;
            var uri = new Uri(url);
            var request = WebRequest.Create(uri);
            request.Method = "GET";
            var succeeded = false;

            var cb = request.BeginGetResponse((cb2) => { }, request);

            // Waits up to 300000 ms (five minutes) for the response before giving up with
            // TimeoutException.
            if (!cb.AsyncWaitHandle.WaitOne(300000))
            {
                throw new TimeoutException("Update download timeout waiting for response");
            }

            var intervalCheckpoint = 0;
            var bytesReceived = 0;
            var progressCur = 0;
            var progress = 0;

            var buffer = new byte[4096];
            using (var response = request.EndGetResponse(cb))
            {
                using (var stream = response.GetResponseStream())
                {
                    var bytesRead = stream.Read(buffer, 0, buffer.Length);
                    while (bytesRead > 0)
                    {
                        destStream.Write(buffer, 0, bytesRead);
                        bytesReceived += bytesRead;

                        bytesRead = stream.Read(buffer, 0, buffer.Length);

                        // Flushes the destination after roughly each megabyte written.
                        if (bytesReceived - intervalCheckpoint > 1000024)
                        {
                            destStream.Flush();
                            intervalCheckpoint = bytesReceived;
                        }

                        // Progress is a percentage of Size and is reported only when it rises.
                        // Example: Size 10000 reports 40 after 4096 bytes, 81 after 8192 and 100
                        // after 10000. With Size 0 no progress is reported.
                        if ((Size > 0) && (progressCallback != null))
                        {
                            progress = (int)(100.0 * bytesReceived / Size);
                            if (progress > progressCur)
                            {
                                progressCur = progress;
                                progressCallback?.Invoke(this, progressCur);
                            }
                        }
                    }
                }
            }
            // An instance built from an assembly has Size 0, so its download succeeds only if
            // nothing was received.
            succeeded = bytesReceived == Size;
            return succeeded;
        }

            
        public static VersionInfo GetAssemblyVersionInfo(Assembly entryAsm)
        {
            return new VersionInfo(entryAsm);
        }

        /// <summary>
        /// Maps major.minor.build onto one double. Minor is divided by 100 and then by 10 until it
        /// is at most 1; build is divided by 10000 and then by 10 until it is at most 0.01.
        /// Example: 2.5.123 gives 2 + 0.05 + 0.00123 = 2.05123.
        /// </summary>
        public static double GetAssemblyVersion(Assembly asm, bool includeBuild = true)
        {
            var asmName = asm.GetName();
            double major = asmName.Version.Major;
            double minor = asmName.Version.Minor / 100.0;
            double build = asmName.Version.Build / 10000.0;
            while (minor > 1) { minor = minor / 10.0; }
            while (build > 0.01) { build = build / 10.0; }
            return major + minor + (includeBuild ? build : 0);
        }
    }
}
