/*
 * Enumerations stored as integers in the database, and the key names of an integration's settings.
 */
namespace IncidentReporter.DAL.Models
{
    public enum RecordStatus
    {
        Active,
        Inactive
    }

    public enum SyncStatus
    {
        NotStarted,
        Successful
    }

    public enum IncidentStatus
    {
        Open,
        Resolved
    }

    public enum IntegrationKeys
    {
        Url,
        Username,
        Password
    }
}
