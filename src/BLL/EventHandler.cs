/*
 * Turns each queue message into a CRM sync. EventHandler decodes the JSON body, reads IncidentID
 * and passes it to a new IncidentSynchronizer. SyncIncidentToDynamics loads the incident, then the
 * organisation's first integration and its Url, Username and Password settings, stopping with a
 * logged error if any is missing or the integration is not Active. It then connects through
 * CRMHelper, stores the connection outcome in the integration's remarks, creates the case and
 * saves a sync history record with the case id and status.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DynamicsIntegration.Models;
using Microsoft.Xrm.Sdk;
using NLog;
using NsqSharp;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Text;

namespace IncidentReporter.DynamicsIntegration.BLL
{
    public class EventHandler : IHandler
    {
        /// <summary>
        /// Logger.
        /// </summary>
        private Logger _objLogger = NLog.LogManager.GetCurrentClassLogger();

        //Constructor
        public EventHandler()
        { }

        //Process Incoming Message
        public void HandleMessage(IMessage message) 
        {
            object lockObject = new object();

            lock (lockObject)
            {
                //Read the message body
                _objLogger.Info("### Start Event Execution ###");
                string strMsgBody = System.Text.Encoding.UTF8.GetString(message.Body) ;
                // Empty or whitespace bodies are finished straight away and never deserialised.
                if (string.IsNullOrWhiteSpace(strMsgBody))
                {
                    message.Finish();
                    return;
                }
                _objLogger.Info(string.Format("Message : {0}", strMsgBody));

                try
                {
                    Models.Event eventArgs = JsonConvert.DeserializeObject<Models.Event>(strMsgBody);
                    // A missing IncidentID gives null, which Convert.ToInt32 turns into 0. A JSON
                    // integer stored as object arrives as a long, which Convert handles.
                    int incidentId = Convert.ToInt32(eventArgs["IncidentID"]);

                    string connectionString = ConfigurationManager.AppSettings["CONNECTION_STRING"];

                    IncidentSynchronizer incidentSynchronizer = new IncidentSynchronizer(connectionString, _objLogger);
                    incidentSynchronizer.SyncIncidentToDynamics(incidentId);
                }
                catch (Exception ex)
                {
                    // The exception is logged and rethrown, so the queue hands the message over
                    // again and, once its attempts run out, to LogFailedMessage.
                    _objLogger.Error(ex);
                    _objLogger.Info("### End Event Execution ###");
                    throw;
                }
            }
        }
        
        /// <summary>
        /// Required by IHandler; the message is only logged at error level.
        /// </summary>
        public void LogFailedMessage(IMessage message)
        {
            _objLogger.Error(message);
        }
    }

    public class IncidentSynchronizer
    {
        #region "Variables"
        string _connectionString = null;

        NLog.ILogger _logger = null;

        #endregion
        #region "Constructors"
        public IncidentSynchronizer(string connectionString, NLog.ILogger logger)
        {
            _connectionString = connectionString;
            _logger = logger;
        }
        #endregion

        #region "Methods"

        /// <summary>
        /// Each early return before the try block ends the sync without writing any sync history.
        /// </summary>
        public void SyncIncidentToDynamics(int incidentId )
        {

            _logger.Debug("Obtaining incident details.");

            IncidentsRepo incidentsRepo = new IncidentsRepo(_connectionString);
            IntegrationsRepo integrationsRepo = new IntegrationsRepo(_connectionString);
            IncidentDBO incidentDetails = incidentsRepo.GetIncidentById(incidentId);

            if (incidentDetails == null)
            {
                _logger.Error("Incident not found with given id.");
                return;
            }

            _logger.Debug("Obtaining dynamics credentials.");

            List<IntegrationsDBO> integrations = integrationsRepo.GetIntegrations(new List<int> { incidentDetails.OrganisationId.Value });
            // Only the first integration returned for the organisation is used, and it must be
            // Active.
            if(integrations == null || integrations.Count == 0 || integrations[0].Status != RecordStatus.Active)
            {
                _logger.Error("Integration not found or turned off.");
                return;
            }

            List<IntegrationSettingsDBO> settings = integrationsRepo.GetIntegrationSettings(integrations[0].Id.Value);
            // A null list stops here, but an empty list passes and fails at the credential check
            // below.
            if (settings == null)
            {
                _logger.Error("Integration not found or turned off.");
                return;
            }

            // Missing keys come back as empty strings, which the check below rejects.
            string url = GetKeyValue(settings, IntegrationKeys.Url.ToString());
            string userName = GetKeyValue(settings, IntegrationKeys.Username.ToString());
            string password = GetKeyValue(settings, IntegrationKeys.Password.ToString());

            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
            {
                _logger.Error("Credentials not found.");
                return;
            }

            // Built before the try block so the finally block can record it. It stays NotStarted
            // unless case creation completes.
            IncidentSyncHistoryDBO objIncidentSyncHistory = new IncidentSyncHistoryDBO();
            objIncidentSyncHistory.IntegrationId = integrations[0].Id;
            objIncidentSyncHistory.IncidentId = (int)incidentDetails.Id;
            objIncidentSyncHistory.SyncStatus = SyncStatus.NotStarted;
            try
            {
                _logger.Debug("Connecting to dynamics.");

                Microsoft.Xrm.Sdk.IOrganizationService service = Service.Helpers.CRMHelper.GetOrganizationService(_logger, url, userName, password);

                // Returning here still runs the finally block, so a failed connection is recorded
                // as NotStarted, and the failure text is saved as the integration's remark.
                if (service == null)
                {
                    _logger.Error("Invalid dynamics credentials.");
                    integrations[0].Remarks = "Invalid dynamics credentials.";
                    integrationsRepo.UpdateIntegrationRemarks(integrations);
                    return;
                }
                else
                {
                    // Clears a remark left by an earlier failed connection, writing only when
                    // there is one.
                    if (!string.IsNullOrWhiteSpace(integrations[0].Remarks))
                    {
                        integrations[0].Remarks = string.Empty;
                        integrationsRepo.UpdateIntegrationRemarks(integrations);
                    }
                }

                _logger.Debug("Creating case in CRM.");

                // ExternalId holds the Guid of the new CRM case. If CreateCaseFromIR throws, the
                // status stays NotStarted and ExternalId is not set.
                objIncidentSyncHistory.ExternalId = Service.Helpers.CRMHelper.CreateCaseFromIR(incidentDetails, incidentsRepo, service).ToString();
                objIncidentSyncHistory.SyncStatus = SyncStatus.Successful;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                // Runs after success, after a caught exception and after the invalid-credentials
                // return.
                integrationsRepo.CreateIncidentSyncHistory(objIncidentSyncHistory);
            }
        }

        /// <summary>
        /// Case-insensitive lookup: the key "Url" is lowered to "url" and matches a KeyName of
        /// "URL". Entries with a null KeyName are skipped, and no match returns an empty string.
        /// </summary>
        string GetKeyValue(List<IntegrationSettingsDBO> settings, string key)
        {
            key = key.ToLower();
            var result = settings.Find(x => x.KeyName != null && x.KeyName.ToLower().Equals(key));
            if (result != null)
            {
                return result.KeyValue;
            }

            return string.Empty;
        }
        #endregion
    }
}
