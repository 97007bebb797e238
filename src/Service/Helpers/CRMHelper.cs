using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Web;

namespace IncidentReporter.DynamicsIntegration.Service.Helpers
{
    public class CRMHelper
    {
        public static IOrganizationService GetOrganizationService(ILogger logger, string crmUrl, string userName, string password)
        {
            // Connect to the CRM
            string connectionString = string.Format("Url={0}; Username={1}; Password={2}; authtype={3};requireNewInstance=True"
                                                   , crmUrl
                                                   , userName
                                                   , password
#if DEBUG
                                                   , "AD"
#else
                                                   , "Office365"
#endif
                                                );
#if !DEBUG
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
#endif
            CrmServiceClient _crmServiceClient = new CrmServiceClient(connectionString);

            IOrganizationService service = (_crmServiceClient.OrganizationWebProxyClient != null) ? _crmServiceClient.OrganizationWebProxyClient : (IOrganizationService)_crmServiceClient.OrganizationServiceProxy;

            if (service == null)
            {
                logger.Error(_crmServiceClient.LastCrmError);
                logger.Error(_crmServiceClient.LastCrmException);
            }

            return service;
        }

        public static Guid CreateCaseFromIR(IncidentDBO incidentDetails, IncidentsRepo incidentsRepo, IOrganizationService service)
        {
            Entity incident = new Entity("incident");
            incident.Attributes["title"] = incidentDetails.IncidentUid;
            incident.Attributes["description"] = incidentDetails.IncidentDescription;
            if (incidentDetails.IncidentStatus.Value.Equals(IncidentStatus.Open))
            {
                incident.Attributes["statecode"] = new OptionSetValue(0);
            }
            else
            if (incidentDetails.IncidentStatus.Value.Equals(IncidentStatus.Resolved))
            {
                incident.Attributes["statecode"] = new OptionSetValue(1);
            }

            Entity account = GetAccountDetails(incidentDetails.OrganisationId.ToString(), service);
            if (account != null)
            {
                incident.Attributes["customerid"] = new EntityReference(account.LogicalName, account.Id);
            }
            else
            {
                Entity accountDetails = new Entity("account");
                accountDetails.Attributes["name"] = incidentDetails.OrganisationName;
                accountDetails.Attributes["accountnumber"] = incidentDetails.OrganisationId.ToString();
                Guid accountId = service.Create(accountDetails);
                incident.Attributes["customerid"] = new EntityReference("account", accountId);
            }

            Guid caseId = service.Create(incident);

            if (incidentDetails.ImageCount > 0 || incidentDetails.VideoCount > 0 || incidentDetails.AudioCount > 0)
            {
                // Incident Upload file Start
                List<IncidentAttachmentDBO> incidentAttachMents = incidentsRepo.GetIncidentAttachments((int)incidentDetails.Id);

                AttachmentProperties objProperties = new AttachmentProperties();
                List<AttachmentProperties> lstAttachment = new List<AttachmentProperties>();

                for (int iCount = 0; iCount < incidentAttachMents.Count; iCount++)
                {
                    objProperties = new AttachmentProperties();
                    string attachmentDirectory = ConfigurationManager.AppSettings["ATTACHMENT_PATH"];
                    string filePath = Path.GetFullPath(attachmentDirectory + incidentAttachMents[iCount].MediaUrl);

                    byte[] bytes = System.IO.File.ReadAllBytes(filePath);
                    objProperties.fileName = Path.GetFileName(filePath);
                    objProperties.mimeType = MimeMapping.GetMimeMapping(objProperties.fileName);
                    objProperties.encodedData = Convert.ToBase64String(bytes);
                    lstAttachment.Add(objProperties);
                }
                CreateAttachmentForCase(lstAttachment, caseId, service);
            }
          
            return caseId;
        }

        private static void CreateAttachmentForCase(List<AttachmentProperties> incidentAttachment, Guid caseId, IOrganizationService service)
        {
            Entity annotation = new Entity("annotation");
            for (int iCount = 0; iCount < incidentAttachment.Count; iCount++)
            {
                annotation.Attributes["objectid"] = new EntityReference("incident",caseId);
                annotation.Attributes["objecttypecode"] = "incident";
                annotation.Attributes["subject"] = incidentAttachment[iCount].fileName;
                annotation.Attributes["documentbody"] = incidentAttachment[iCount].encodedData;
                annotation.Attributes["mimetype"] = incidentAttachment[iCount].mimeType;
                annotation.Attributes["filename"] = incidentAttachment[iCount].fileName;
                service.Create(annotation);
            }
        }

        private static Entity GetAccountDetails(string accountNumber, IOrganizationService service)
        {
            Entity account = null;
            string strFetch = string.Format(@"<fetch version='1.0' output-format='xml - platform' mapping='logical' distinct='false'>  
                                           <entity name='account'>
                                            <attribute name='name' />
                                            <attribute name='primarycontactid' />
                                            <attribute name='telephone1' />
                                            <attribute name='accountid' />
                                            <attribute name='accountnumber' />
                                            <order attribute='name' descending='false' />
                                            <filter type='and'>
                                              <condition attribute='accountnumber' operator='eq' value='{0}' />
                                              <condition attribute='statecode' operator='eq' value='0' />
                                            </filter>
                                          </entity>
                                            </fetch>", System.Security.SecurityElement.Escape(accountNumber));
            FetchExpression expression = new FetchExpression(strFetch);
            EntityCollection response = service.RetrieveMultiple(expression);
            if (response.Entities.Count > 0)
            {
                account = response.Entities[0];
            }
            return account;
            
        }

        public class AttachmentProperties
        {
            public string fileName { get; set; }
            public string mimeType { get; set; }
            public string encodedData { get; set; }
        }
    }
}
