// Stand-in for the service's web server, for the one call that runs here: PelsaZo's
// POST /api/ip_update. Listens on 127.0.0.1 at the port given as the only argument.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;

namespace IpUpdateServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            var addresses = new Dictionary<string, string>();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/api/ip_update")
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    string body;
                    using (var reader = new StreamReader(request.InputStream))
                    {
                        body = reader.ReadToEnd();
                    }
                    string key = HttpUtility.ParseQueryString(body)["key"];
                    if (string.IsNullOrEmpty(key))
                    {
                        context.Response.StatusCode = 400;
                    }
                    else
                    {
                        addresses[key] = request.RemoteEndPoint.Address.ToString();
                        Console.WriteLine("ip_update key=" + key + " from " + addresses[key]);
                    }
                }
                context.Response.Close();
            }
        }
    }
}
