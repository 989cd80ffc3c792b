/*
 * Provides test support. LocalServer answers HTTP on a free loopback port through a
 * caller-supplied function, and can also serve a folder. TestFeed writes full packages and their
 * RELEASES lines, the feed format the updater reads. ListSink collects Serilog events so tests can
 * inspect what was logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Threading.Tasks;
using Serilog.Core;
using Serilog.Events;

namespace DorvaNor.Update.Tests
{
    /// <summary>
    /// HTTP on 127.0.0.1 for the tests: answers each path with respond(path), 404 where it gives null.
    /// </summary>
    sealed class LocalServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();

        public LocalServer(Func<string, byte[]> respond)
        {
            Url = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Requests are handled one at a time on a background task until the listener stops.
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // The leading slash is dropped, so a request for /feed/RELEASES gives
                    // feed/RELEASES.
                    var body = respond(context.Request.Url.AbsolutePath.TrimStart('/'));
                    if (body == null)
                        context.Response.StatusCode = 404;
                    else
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    // Closing the response sends it, a 404 with no body included.
                    context.Response.Close();
                }
            });
        }

        public static LocalServer ServeFolder(string folder)
        {
            // Maps the request path to a file under the folder; a missing file gives 404.
            return new LocalServer(path => File.Exists(Path.Combine(folder, path)) ? File.ReadAllBytes(Path.Combine(folder, path)) : null);
        }

        public string Url { get; }

        public static int FreePort()
        {
            // Binding port 0 makes the system pick a free port, which is read and released at
            // once.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    static class TestFeed
    {
        /// <summary>
        /// A feed folder: UpdaterExample-{version}-full.nupkg holding files under lib/net48/, and RELEASES.
        /// </summary>
        public static void Make(string feed, IDictionary<string, string> files, params string[] versions)
        {
            Directory.CreateDirectory(feed);
            foreach (var version in versions)
            {
                var name = $"UpdaterExample-{version}-full.nupkg";
                var package = Path.Combine(feed, name);
                using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
                {
                    foreach (var file in files)
                        zip.CreateEntryFromFile(file.Value, "lib/net48/" + file.Key);
                }
                string sha1;
                using (var stream = File.OpenRead(package))
                    sha1 = string.Concat(SHA1.Create().ComputeHash(stream).Select(b => b.ToString("x2")));
                // Lines end with LF, in the form SHA1, file name, size.
                File.AppendAllText(Path.Combine(feed, "RELEASES"), $"{sha1} {name} {new FileInfo(package).Length}\n");
            }
        }
    }

    class ListSink : ILogEventSink
    {
        public List<LogEvent> Events { get; } = new List<LogEvent>();

        public void Emit(LogEvent logEvent)
        {
            // Events may arrive from different threads, so adding is locked.
            lock (Events)
                Events.Add(logEvent);
        }
    }
}
