/*
 * EventHandler as the queue consumer drives it: bodies it finishes or passes over, and a message
 * whose handling keeps failing.
 */
using NLog;
using NLog.Targets;
using NsqSharp;
using System;
using System.Configuration;
using System.Text;
using System.Threading;
using Xunit;

namespace IncidentReporter.DynamicsIntegration.Tests
{
    public class EventHandlerTests
    {
        class TestMessage : IMessage
        {
            public byte[] Body { get; set; }
            public bool Finished;
            public void Finish() { Finished = true; }
        }

        class FailingHandler : IHandler
        {
            public int Attempts;
            public readonly ManualResetEvent Failed = new ManualResetEvent(false);

            public void HandleMessage(IMessage message)
            {
                Attempts++;
                throw new InvalidOperationException();
            }

            public void LogFailedMessage(IMessage message)
            {
                new BLL.EventHandler().LogFailedMessage(message);
                Failed.Set();
            }
        }

        [Fact]
        public void EmptyBodyIsFinishedAndABodyThatIsNotJsonIsPassedOver()
        {
            TestMessage empty = new TestMessage { Body = Encoding.UTF8.GetBytes(" ") };
            TestMessage notJson = new TestMessage { Body = Encoding.UTF8.GetBytes("not json") };
            new BLL.EventHandler().HandleMessage(empty);
            new BLL.EventHandler().HandleMessage(notJson);
            Assert.True(empty.Finished);
            Assert.False(notJson.Finished);
        }

        [Fact]
        public void MessageThatKeepsFailingEndsInLogFailedMessage()
        {
            MemoryTarget memory = new MemoryTarget { Layout = "${level}|${logger}|${message}" };
            NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(memory, LogLevel.Error);
            string topic = "failing-" + Guid.NewGuid();
            FailingHandler handler = new FailingHandler();
            Consumer consumer = new Consumer(topic, "test");
            consumer.AddHandler(handler, 1);
            consumer.ConnectToNsqLookupd(ConfigurationManager.AppSettings["HOST_ADDRESS"]);
            Database.Publish(topic, "{}");

            Assert.True(handler.Failed.WaitOne(TimeSpan.FromSeconds(20)));
            consumer.Stop();
            Assert.Equal(5, handler.Attempts);
            Assert.Contains("Error|IncidentReporter.DynamicsIntegration.BLL.EventHandler|NsqSharp.Message", memory.Logs);
        }
    }
}
