/*
 * Entry point: logs startup and hands control to ConfigureService, whose Topshelf host runs the
 * service and returns only when the host stops.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using NLog;
using System.Web;
using Topshelf;

namespace IncidentReporter.DynamicsIntegration.Service
{
    class Program
    {
        static void Main(string[] args)
        {
            var logger = NLog.LogManager.GetCurrentClassLogger();
            logger.Debug("Starting the program.");

            // Service implementation.
            ConfigureService.Configure();
        }
    }
}
