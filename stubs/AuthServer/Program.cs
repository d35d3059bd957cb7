/*
 * Stand-in for the RalnoDex sign-in server, and a small file server for the update downloads, for
 * runs and tests on this machine. It listens on 127.0.0.1 only:
 *     mono AuthServer.exe PORT FOLDER
 * GET .../authenticate checks the Basic credentials "initials@agency:password" that UpdaterApi
 * sends against the lines "agency initials password" of FOLDER/users.txt: the right password gets
 * a token and the update URL (status 0), a wrong one status 3, no or unknown credentials 401.
 * GET .../signout forgets the Bearer token. Any other GET serves the file of that name in FOLDER.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace AuthServer
{
    public static class Program
    {
        static void Main(string[] args)
        {
            Serve(int.Parse(args[0]), args[1]);
            Console.WriteLine($"Serving {args[1]} on http://127.0.0.1:{args[0]}/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts listening, then answers the requests on a background thread.</summary>
        public static void Serve(int port, string folder)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();

            var tokens = new HashSet<string>();
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    try
                    {
                        Answer(context, port, folder, tokens);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex);
                        context.Response.StatusCode = 500;
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        static void Answer(HttpListenerContext context, int port, string folder, HashSet<string> tokens)
        {
            var path = context.Request.Url.AbsolutePath;
            var authorization = context.Request.Headers["Authorization"] ?? "";
            var response = context.Response;

            if (path.EndsWith("/authenticate"))
            {
                var credentials = authorization.StartsWith("Basic ")
                    ? Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6)))
                    : "";
                var colon = credentials.IndexOf(':');
                var user = colon < 0 ? "" : credentials.Substring(0, colon);
                var account = File.ReadAllLines(Path.Combine(folder, "users.txt"))
                    .Select(line => line.Split(' '))
                    .FirstOrDefault(fields => fields.Length == 3 && user == fields[1] + "@" + fields[0]);

                if (account == null)
                {
                    response.StatusCode = 401;
                }
                else if (credentials.Substring(colon + 1) != account[2])
                {
                    WriteJson(response, "{\"status\":3}");
                }
                else
                {
                    var token = Guid.NewGuid().ToString("N");
                    tokens.Add(token);
                    WriteJson(response, $"{{\"status\":0,\"token\":\"{token}\",\"version\":{{\"url\":\"http://127.0.0.1:{port}/ralnodex.zip\"}}}}");
                }
            }
            else if (path.EndsWith("/signout"))
            {
                if (authorization.StartsWith("Bearer "))
                {
                    tokens.Remove(authorization.Substring(7));
                }
            }
            else
            {
                var file = Path.Combine(folder, Path.GetFileName(path));
                if (!File.Exists(file))
                {
                    response.StatusCode = 404;
                    return;
                }
                var bytes = File.ReadAllBytes(file);
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }

        static void WriteJson(HttpListenerResponse response, string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
