// Stand-in for the usage monitor server: accepts the plug-in's usage events on 127.0.0.1 and logs each one.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace UsageMonitor
{
    /// <summary>
    /// Usage: UsageMonitor.exe PORT [LOG-FILE] [API-KEY]. Listens on http://127.0.0.1:PORT/ until
    /// killed, accepts POST /plugin-analytics with the JSON body ApiClient.UsageClient sends
    /// (licenseKey, event and rt required), requires X-Api-Key when started with a key, answers
    /// 201 with {"id", "receivedAtUtc"} and writes one line per event to stdout and the log file.
    /// </summary>
    internal static class Program
    {
        private static readonly DataContractJsonSerializer EventSerializer = new DataContractJsonSerializer(typeof(UsageEvent));

        private static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out int port))
            {
                Console.Error.WriteLine("usage: UsageMonitor.exe PORT [LOG-FILE] [API-KEY]");
                return 2;
            }

            string logFile = args.Length > 1 && args[1].Length > 0 ? args[1] : null;
            string apiKey = args.Length > 2 && args[2].Length > 0 ? args[2] : null;
            string prefix = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/";

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                Console.Error.WriteLine("usage monitor listening on " + prefix + (apiKey is null ? string.Empty : " (X-Api-Key required)"));
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    try
                    {
                        Handle(context, apiKey, logFile);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("request failed: " + ex.Message);
                    }

                    try
                    {
                        context.Response.Close();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
        }

        private static void Handle(HttpListenerContext context, string apiKey, string logFile)
        {
            HttpListenerRequest request = context.Request;
            if (request.Url.AbsolutePath.TrimEnd('/') != "/plugin-analytics")
            {
                Reject(context, 404, "unknown path " + request.Url.AbsolutePath);
                return;
            }

            if (request.HttpMethod != "POST")
            {
                Reject(context, 405, "method " + request.HttpMethod + " not allowed");
                return;
            }

            if (apiKey != null && request.Headers["X-Api-Key"] != apiKey)
            {
                Reject(context, 401, "missing or wrong X-Api-Key");
                return;
            }

            if (request.ContentType == null || !request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
            {
                Reject(context, 415, "content type must be application/json");
                return;
            }

            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            UsageEvent usage;
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(body)))
                {
                    usage = (UsageEvent)EventSerializer.ReadObject(stream);
                }
            }
            catch (SerializationException ex)
            {
                Reject(context, 400, "body is not the expected JSON object: " + ex.Message);
                return;
            }

            string missing = usage == null ? "body" :
                string.IsNullOrWhiteSpace(usage.LicenseKey) ? "licenseKey" :
                string.IsNullOrWhiteSpace(usage.Event) ? "event" :
                string.IsNullOrWhiteSpace(usage.Rt) ? "rt" : null;
            if (missing != null)
            {
                Reject(context, 422, "required member missing or blank: " + missing);
                return;
            }

            string id = Guid.NewGuid().ToString("N");
            string receivedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            string line = receivedAtUtc + " " + id + " " + body.Replace("\r", " ").Replace("\n", " ");
            Console.WriteLine(line);
            if (logFile != null)
            {
                File.AppendAllText(logFile, line + Environment.NewLine, new UTF8Encoding(false));
            }

            Respond(context, 201, "{\"id\":\"" + id + "\",\"receivedAtUtc\":\"" + receivedAtUtc + "\"}");
        }

        private static void Reject(HttpListenerContext context, int status, string reason)
        {
            Console.Error.WriteLine("rejected " + context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + ": " + status.ToString(CultureInfo.InvariantCulture) + " " + reason);
            Respond(context, status, "{\"error\":\"" + reason.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}");
        }

        private static void Respond(HttpListenerContext context, int status, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The members UsageClient writes that are checked; the others are ignored (the log keeps the raw body).
        /// </summary>
        [DataContract]
        private sealed class UsageEvent
        {
            [DataMember(Name = "licenseKey")]
            public string LicenseKey { get; set; }

            [DataMember(Name = "event")]
            public string Event { get; set; }

            [DataMember(Name = "rt")]
            public string Rt { get; set; }
        }
    }
}
