// Stand-in for Velsavel's web API and update server: the command line that starts WebApiServer.
//   WebApi [--port 5080] [--users users.txt] [--user name:password]... [--store folder] [--updates folder]
// Users come from --users files (user:password a line, # comments) and --user pairs; with neither,
// users.txt beside the program. It stops on Ctrl+C or SIGTERM.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Velsavel.Stubs.WebApi
{
    static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5080;
            string store = "webapi-store";
            string updates = null;
            var users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool usersGiven = false;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    var value = i + 1 < args.Length ? args[i + 1] : null;
                    switch (args[i])
                    {
                        case "--port": port = int.Parse(value); i++; break;
                        case "--store": store = value; i++; break;
                        case "--updates": updates = value; i++; break;
                        case "--users": ReadUsers(File.ReadAllLines(value), users); usersGiven = true; i++; break;
                        case "--user": ReadUsers(new[] { value }, users); usersGiven = true; i++; break;
                        default: throw new ArgumentException("unknown argument " + args[i]);
                    }
                }
                if (!usersGiven)
                    ReadUsers(File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "users.txt")), users);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine("usage: WebApi [--port 5080] [--users file] [--user name:password]... [--store folder] [--updates folder]");
                return 2;
            }

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); }))
            using (var server = WebApiServer.Start(port, users, store, updates))
            {
                server.Log = Console.Out;
                Console.WriteLine("Velsavel web API stand-in listening on {0} (updates at {1}), {2} users, storing in {3}",
                    server.BaseUrl, server.UpdatesBaseUrl, users.Count, server.StoreFolder);
                stop.Wait();
            }
            Console.WriteLine("stopped");
            return 0;
        }

        static void ReadUsers(IEnumerable<string> lines, Dictionary<string, string> users)
        {
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                var colon = line.IndexOf(':');
                if (colon <= 0)
                    throw new FormatException("expected user:password, not " + line);
                users[line.Substring(0, colon)] = line.Substring(colon + 1);
            }
        }
    }
}
