/*
 * Stand-in for the NSQ server, which can't be had here: an in-memory queue a topic over HTTP on
 * localhost. POST /pub?topic=T queues the request body for topic T; POST /next?topic=T takes the
 * next message of T, 200 with its body, or 204 when there is none. The port is the first argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Nsqd
{
    public class Program
    {
        public static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "4161";
            Dictionary<string, Queue<byte[]>> topics = new Dictionary<string, Queue<byte[]>>();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("Queue stand-in listening on localhost:" + port);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerResponse response = context.Response;
                string topic = context.Request.QueryString["topic"] ?? string.Empty;
                if (!topics.ContainsKey(topic))
                {
                    topics[topic] = new Queue<byte[]>();
                }

                byte[] body = new byte[0];
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/pub":
                        using (MemoryStream stream = new MemoryStream())
                        {
                            context.Request.InputStream.CopyTo(stream);
                            topics[topic].Enqueue(stream.ToArray());
                        }
                        body = System.Text.Encoding.UTF8.GetBytes("OK");
                        break;
                    case "/next":
                        if (topics[topic].Count > 0)
                        {
                            body = topics[topic].Dequeue();
                        }
                        else
                        {
                            response.StatusCode = (int)HttpStatusCode.NoContent;
                        }
                        break;
                    default:
                        response.StatusCode = (int)HttpStatusCode.NotFound;
                        break;
                }
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
        }
    }
}
