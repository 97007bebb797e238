/*
 * A row of incidents, with the name of its organisation.
 */
namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// One incident row joined with its organisation's name, as GetIncidentById fills it; the three
    /// media counts are plain ints, so their columns must never be NULL.
    /// </summary>
    public class IncidentDBO
    {
        public int? Id { get; set; }
        public int? OrganisationId { get; set; }
        public string IncidentUid { get; set; }
        public string IncidentDescription { get; set; }
        /// <summary>
        /// GetIncidentById gives null here for a NULL incident_status; otherwise the stored integer
        /// is cast, 0 to Open and 1 to Resolved.
        /// </summary>
        public IncidentStatus? IncidentStatus { get; set; }
        public string OrganisationName { get; set; }
        public int ImageCount { get; set; }
        public int VideoCount { get; set; }
        public int AudioCount { get; set; }
    }
}
