/*
 * A row of incident_sync_history: the outcome of one sync of an incident, with the CRM case id.
 */
namespace IncidentReporter.DAL.Models
{
    public class IncidentSyncHistoryDBO
    {
        public int? IntegrationId { get; set; }
        public int IncidentId { get; set; }
        public SyncStatus SyncStatus { get; set; }
        public string ExternalId { get; set; }
    }
}
