/*
 * The sync of an incident: through the service and its queue, through IncidentSynchronizer, and
 * its error paths.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DynamicsIntegration.BLL;
using IncidentReporter.DynamicsIntegration.Service.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using NLog;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace IncidentReporter.DynamicsIntegration.Tests
{
    public class SyncTests
    {
        const string Url = "https://crm.example.test";
        readonly IncidentSynchronizer _synchronizer = new IncidentSynchronizer(Database.ConnectionString, LogManager.GetCurrentClassLogger());

        static DataCollection<Entity> Fetch(string entity, string attribute, object value)
        {
            IOrganizationService service = CRMHelper.GetOrganizationService(LogManager.GetCurrentClassLogger(), Url, "user", "secret");
            return service.RetrieveMultiple(new FetchExpression(string.Format(
                "<fetch><entity name='{0}'><filter><condition attribute='{1}' operator='eq' value='{2}' /></filter></entity></fetch>", entity, attribute, value))).Entities;
        }

        static object Remarks(int integrationId)
        {
            return Database.Scalar("SELECT remarks FROM integrations WHERE id = @p0", integrationId);
        }

        [Fact]
        public void ServiceSyncsAPublishedIncident()
        {
            string uid = Guid.NewGuid().ToString();
            // A Guid uid makes the title unique, so each Fetch by title returns exactly one case.
            var seed = Database.Seed(uid, RecordStatus.Active, Url);
            Service.Service service = new Service.Service();
            service.Start();
            // TOPIC_NAME must be the topic the service consumes; the body is an Event with its
            // IncidentID.
            Database.Publish(ConfigurationManager.AppSettings["TOPIC_NAME"], "{\"EventName\":\"IncidentCreated\",\"EventArgs\":[{\"Key\":\"IncidentID\",\"Value\":" + seed.IncidentId + "}]}");
            // On a timeout, Single below throws instead, because no case was created.
            Database.WaitFor(() => Database.HistoryCount(seed.IncidentId, SyncStatus.Successful) > 0);
            service.Stop();

            // The stored external_id is expected to be the created case's Dynamics id as text;
            // sync_status 1 is Successful.
            Assert.Equal(Fetch("incident", "title", uid).Single().Id.ToString(),
                Database.Scalar("SELECT external_id FROM incident_sync_history WHERE incident_id = @p0 AND sync_status = 1", seed.IncidentId));
        }

        [Fact]
        public void SyncCreatesTheCaseWithItsAccountAndNotes()
        {
            string uid = Guid.NewGuid().ToString();
            var seed = Database.Seed(uid, RecordStatus.Active, Url, imageCount: 2);
            string[] files = { uid + ".png", uid + ".txt" };
            foreach (string file in files)
            {
                // ATTACHMENT_PATH is joined by plain concatenation, so it must end with a
                // separator. Only the bare file name goes into media_url.
                string path = Path.GetFullPath(ConfigurationManager.AppSettings["ATTACHMENT_PATH"] + file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each file contains its own name, so a note's documentbody should be the Base64
                // of its filename.
                File.WriteAllText(path, file);
                Database.Scalar("INSERT INTO incident_attachments (incident_id, media_url) VALUES (@p0, @p1)", seed.IncidentId, file);
            }

            _synchronizer.SyncIncidentToDynamics(seed.IncidentId);

            Entity incident = Fetch("incident", "title", uid).Single();
            object organisationId = Database.Scalar("SELECT organisation_id FROM incidents WHERE id = @p0", seed.IncidentId);
            Entity account = Fetch("account", "accountnumber", organisationId).Single();
            Assert.Equal("Description " + uid, incident["description"]);
            Assert.Equal(1, ((OptionSetValue)incident["statecode"]).Value);
            Assert.Equal("Org " + uid, account["name"]);
            Assert.Equal(account.Id, ((EntityReference)incident["customerid"]).Id);
            // Sorting by filename puts .png before .txt, the order the MIME types are listed in.
            var notes = Fetch("annotation", "objectid", incident.Id).OrderBy(n => n["filename"]).ToList();
            Assert.Equal(new[] { "image/png", "text/plain" }, notes.Select(n => n["mimetype"]));
            Assert.All(notes, n => Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes((string)n["filename"])), n["documentbody"]));

            // Another incident of the organisation finds the account by its number and creates no other.
            object other = Database.Scalar(@"INSERT INTO incidents (organisation_id, incident_uid, incident_status)
                                             VALUES (@p0, @p1, 0) RETURNING id", organisationId, "other " + uid);
            _synchronizer.SyncIncidentToDynamics((int)other);
            // Both cases now point at the single account.
            Assert.Equal(2, Fetch("incident", "customerid", account.Id).Count);
            Assert.Single(Fetch("account", "accountnumber", organisationId));
        }

        [Fact]
        public void SyncStopsOrRecordsTheFailureOnEachErrorPath()
        {
            // No incident has id -1; the test expects the call to return without throwing.
            _synchronizer.SyncIncidentToDynamics(-1);
            // An inactive integration and one with no Password row are each expected to stop
            // before any history row is written.
            foreach (var seed in new[] { Database.Seed("inactive", RecordStatus.Inactive, Url), Database.Seed("no password", RecordStatus.Active, Url, null) })
            {
                _synchronizer.SyncIncidentToDynamics(seed.IncidentId);
                Assert.Equal(0L, Database.Scalar("SELECT count(*) FROM incident_sync_history WHERE incident_id = @p0", seed.IncidentId));
            }

            var refused = Database.Seed("refused", RecordStatus.Active, "not a url");
            _synchronizer.SyncIncidentToDynamics(refused.IncidentId);
            Assert.Equal("Invalid dynamics credentials.", Remarks(refused.IntegrationId));
            Assert.Equal(1, Database.HistoryCount(refused.IncidentId, SyncStatus.NotStarted));

            // After a valid URL is set, the same incident is expected to sync, clear the remarks
            // to an empty string and record one Successful row.
            Database.Scalar("UPDATE integration_settings SET key_value = @p0 WHERE integration_id = @p1 AND key_name = 'URL'", Url, refused.IntegrationId);
            _synchronizer.SyncIncidentToDynamics(refused.IncidentId);
            Assert.Equal("", Remarks(refused.IntegrationId));
            Assert.Equal(1, Database.HistoryCount(refused.IncidentId, SyncStatus.Successful));
        }
    }
}
