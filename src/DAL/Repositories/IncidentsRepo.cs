/*
 * Reads incidents, with their organisation's name, and their attachments.
 */
using IncidentReporter.DAL.Models;
using Npgsql;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Repositories
{
    public class IncidentsRepo : BaseRepo
    {
        public IncidentsRepo(string connectionString) : base(connectionString)
        { }

        /// <summary>
        /// Null when no incident has the id.
        /// </summary>
        public IncidentDBO GetIncidentById(int incidentId)
        {
            // The inner join drops an incident whose organisation_id matches no organisation, so
            // such an id also gives null. Columns are read by position, so the SELECT order must
            // match reader indexes 0 to 8. The ids and the three counts use GetInt32, so those
            // columns must hold a value.
            List<IncidentDBO> incidents = Query(@"SELECT i.id, i.organisation_id, i.incident_uid, i.incident_description, i.incident_status,
                                                         o.name, i.image_count, i.video_count, i.audio_count
                                                  FROM incidents i JOIN organisations o ON o.id = i.organisation_id
                                                  WHERE i.id = @id",
                reader => new IncidentDBO
                {
                    Id = reader.GetInt32(0),
                    OrganisationId = reader.GetInt32(1),
                    IncidentUid = reader[2] as string,
                    IncidentDescription = reader[3] as string,
                    IncidentStatus = (IncidentStatus?)(reader[4] as int?),
                    OrganisationName = reader[5] as string,
                    ImageCount = reader.GetInt32(6),
                    VideoCount = reader.GetInt32(7),
                    AudioCount = reader.GetInt32(8)
                },
                new NpgsqlParameter("id", incidentId));
            // Only the first row is used; the method gives null when the query finds no row.
            return incidents.Count > 0 ? incidents[0] : null;
        }

        public List<IncidentAttachmentDBO> GetIncidentAttachments(int incidentId)
        {
            // ORDER BY id returns the attachments in the order of their ids. GetString needs
            // media_url to hold a value; the path comes back relative, as stored.
            return Query("SELECT media_url FROM incident_attachments WHERE incident_id = @id ORDER BY id",
                reader => new IncidentAttachmentDBO { MediaUrl = reader.GetString(0) },
                new NpgsqlParameter("id", incidentId));
        }
    }
}
