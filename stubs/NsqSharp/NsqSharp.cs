/*
 * Stand-in for the NsqSharp client, which no registry serves: only the members the service calls.
 * The consumer polls the queue stand-in (stubs/nsqd) over HTTP for the next message of its topic
 * and hands it to its handler. Channels are not modelled: every consumer of a topic shares one
 * queue. A handler that throws gets the message again, up to MaxAttempts times; then the message
 * goes to LogFailedMessage and is finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace NsqSharp
{
    public interface IMessage
    {
        byte[] Body { get; }
        void Finish();
    }

    public interface IHandler
    {
        void HandleMessage(IMessage message);
        void LogFailedMessage(IMessage message);
    }

    class Message : IMessage
    {
        public Message(byte[] body)
        {
            Body = body;
        }

        public byte[] Body { get; }
        public bool Finished { get; private set; }

        public void Finish()
        {
            Finished = true;
        }
    }

    public class Consumer
    {
        const int MaxAttempts = 5;
        const int PollMilliseconds = 100;

        readonly string _topic;
        readonly List<Thread> _threads = new List<Thread>();
        IHandler _handler;
        int _threadCount;
        volatile bool _stopping;

        public Consumer(string topic, string channel)
        {
            _topic = topic;
        }

        public void AddHandler(IHandler handler, int threads = 1)
        {
            _handler = handler;
            _threadCount = threads;
        }

        /// <summary>
        /// Starts the handler's threads against each address (host:port of the queue stand-in).
        /// </summary>
        public void ConnectToNsqLookupd(params string[] addresses)
        {
            foreach (string address in addresses)
            {
                for (int i = 0; i < _threadCount; i++)
                {
                    string url = "http://" + address + "/next?topic=" + Uri.EscapeDataString(_topic);
                    Thread thread = new Thread(() => Fetch(url)) { IsBackground = true };
                    _threads.Add(thread);
                    thread.Start();
                }
            }
        }

        /// <summary>
        /// Stops fetching and waits until the messages in hand are done.
        /// </summary>
        public void Stop()
        {
            _stopping = true;
            _threads.ForEach(thread => thread.Join());
        }

        void Fetch(string url)
        {
            while (!_stopping)
            {
                byte[] body = null;
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.ContentLength = 0;
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (MemoryStream stream = new MemoryStream())
                    {
                        response.GetResponseStream().CopyTo(stream);
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            body = stream.ToArray();
                        }
                    }
                }
                catch (WebException ex)
                {
                    Console.Error.WriteLine("nsq: " + url + ": " + ex.Message);
                }

                if (body == null)
                {
                    Thread.Sleep(PollMilliseconds);
                }
                else
                {
                    Handle(new Message(body));
                }
            }
        }

        void Handle(Message message)
        {
            for (int attempt = 1; !message.Finished; attempt++)
            {
                try
                {
                    _handler.HandleMessage(message);
                    message.Finish();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("nsq: attempt " + attempt + " failed: " + ex.Message);
                    if (attempt >= MaxAttempts)
                    {
                        _handler.LogFailedMessage(message);
                        message.Finish();
                    }
                }
            }
        }
    }
}
