/*
 * EventHandler as the queue consumer drives it: an empty body it finishes, and a message whose
 * handling keeps failing.
 */
using NLog;
using NLog.Targets;
using NsqSharp;
using System;
using System.Configuration;
using System.Text;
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

        [Fact]
        public void EmptyBodyIsFinished()
        {
            // A body of one space; the test expects HandleMessage to treat it as empty and call
            // Finish.
            TestMessage empty = new TestMessage { Body = Encoding.UTF8.GetBytes(" ") };
            new BLL.EventHandler().HandleMessage(empty);
            Assert.True(empty.Finished);
        }

        [Fact]
        public void MessageThatKeepsFailingEndsInLogFailedMessage()
        {
            MemoryTarget memory = new MemoryTarget { Layout = "${level}|${logger}|${message}" };
            // Replaces NLog's configuration with an in-memory target that keeps only Error and
            // above.
            NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(memory, LogLevel.Error);
            string topic = "failing-" + Guid.NewGuid();
            // Message does not override ToString, so logging the message object renders as its
            // type name, NsqSharp.Message.
            string failed = "Error|IncidentReporter.DynamicsIntegration.BLL.EventHandler|NsqSharp.Message";
            Consumer consumer = new Consumer(topic, "test");
            consumer.AddHandler(new BLL.EventHandler(), 1);
            consumer.ConnectToNsqLookupd(ConfigurationManager.AppSettings["HOST_ADDRESS"]);
            // The test expects "not json" to make every attempt throw, so after five attempts the
            // consumer calls LogFailedMessage.
            Database.Publish(topic, "not json");

            Database.WaitFor(() => memory.Logs.Contains(failed));
            consumer.Stop();
            // WaitFor does not fail on a timeout, so this assertion is what detects a missing log
            // line.
            Assert.Contains(failed, memory.Logs);
        }
    }
}
