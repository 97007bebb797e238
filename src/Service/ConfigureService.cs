/*
 * Builds the Topshelf host that runs Service as a Windows service under the LocalSystem account.
 * It creates one instance and calls its Start and Stop as the host starts and stops. The service
 * name, display name and description all come from app settings.
 */
using System.Configuration;
using Topshelf;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models;
using IncidentReporter.DynamicsIntegration.Service.Helpers;
using System.Web;

namespace IncidentReporter.DynamicsIntegration.Service
{
    public class ConfigureService
    {
        internal static void Configure()
        {
            HostFactory.Run(configure =>
            {
                configure.Service<Service>(service =>
                {
                    // Topshelf creates the instance itself, so Service needs a parameterless
                    // constructor.
                    service.ConstructUsing(s => new Service());
                    service.WhenStarted(s => s.Start());
                    service.WhenStopped(s => s.Stop());
                });
                //Setup Account that window service use to run.
                configure.RunAsLocalSystem();
                configure.SetServiceName(ConfigurationManager.AppSettings["SERVICE_NAME"]);
                configure.SetDisplayName(ConfigurationManager.AppSettings["SERVICE_DISPLAY_NAME"]);
                configure.SetDescription(ConfigurationManager.AppSettings["SERVICE_DESCRIPTION"]);
            });
        }
    }
}
