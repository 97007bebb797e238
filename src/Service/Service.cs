/*
 * Owns the NSQ consumer that feeds incident messages to BLL.EventHandler. Start builds the
 * consumer from app settings and finds producers through nsqlookupd, and Stop shuts it down. The
 * consumer field is the only state the two calls share.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Tooling.Connector;
using NLog;
using NsqSharp;
using System;
using System.Configuration;
using System.Web;

namespace IncidentReporter.DynamicsIntegration.Service
{
    public class Service
    {
        Consumer _objConsumer = null;
        public void Start()
        {
            var logger = NLog.LogManager.GetCurrentClassLogger();
            logger.Debug("Starting the service.");
            //create consumer
            string strTopic = ConfigurationManager.AppSettings["TOPIC_NAME"];
            // ToString on a missing CHANNEL_NAME or HOST_ADDRESS setting throws
            // NullReferenceException, so Start fails.
            string strChannel = ConfigurationManager.AppSettings["CHANNEL_NAME"].ToString();
            string strAddress = ConfigurationManager.AppSettings["HOST_ADDRESS"].ToString();

            _objConsumer = new Consumer(strTopic, strChannel);
            // One handler instance with a concurrency of 1, so this consumer handles one message
            // at a time.
            _objConsumer.AddHandler(new BLL.EventHandler(), 1);
            _objConsumer.ConnectToNsqLookupd(new string[] { strAddress });

            logger.Debug("Starting started.");
        }

        public void Stop()
        {
            var logger = NLog.LogManager.GetCurrentClassLogger();
            logger.Debug("Stopping the service.");

            // Null when Stop runs without a successful Start.
            if (_objConsumer != null)
            {
                _objConsumer.Stop();
            }

            logger.Debug("Service stopped.");
        }
    }
}
