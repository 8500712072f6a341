// A stand-in for the Community records server, for running and testing the program here. It keeps
// the records it is sent in memory for its run and answers the two requests that the program makes:
//   PUT /api/values/{key}?ver=..&user=..&reqh=..  stores the body as the record's text
//   GET /api/values/{since}?ver=..&user=..&reqh=  answers the records stored since then
// Usage: mono RecordsServer.exe PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace RecordsServer
{
    static class Program
    {
        private static readonly Dictionary<string, KeyValuePair<long, string>> Records = new Dictionary<string, KeyValuePair<long, string>>();

        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/api/values/", args[0]));
            listener.Start();
            Console.WriteLine("Records server listening on port {0}", args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                string path = request.RawUrl.Split('?')[0];
                string key = Uri.UnescapeDataString(path.Substring(path.LastIndexOf('/') + 1));
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                long since;

                if ("PUT" == request.HttpMethod)
                {
                    using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        Records[key] = new KeyValuePair<long, string>(now, reader.ReadToEnd());
                    }
                    Console.WriteLine("Stored {0}", key);
                }
                else if ("GET" == request.HttpMethod && long.TryParse(key, out since))
                {
                    // The answer is one JSON string: the server's time stamp, then each record's key
                    // and text, every one followed by CR LF. Stamps are whole seconds, so a record
                    // stored in the second of {since} counts as stored after it.
                    StringBuilder text = new StringBuilder(now + "\r\n");
                    foreach (KeyValuePair<string, KeyValuePair<long, string>> record in Records)
                    {
                        if (record.Value.Key >= since) text.Append(record.Key + "\r\n" + record.Value.Value + "\r\n");
                    }
                    byte[] body = Encoding.UTF8.GetBytes(JsonConvert.ToString(text.ToString()));
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }
    }
}
