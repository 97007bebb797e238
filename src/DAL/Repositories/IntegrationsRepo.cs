/*
 * Reads organisations' integrations and their settings, saves integration remarks and records
 * each sync of an incident.
 */
using IncidentReporter.DAL.Models;
using Npgsql;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Repositories
{
    public class IntegrationsRepo : BaseRepo
    {
        public IntegrationsRepo(string connectionString) : base(connectionString)
        { }

        public List<IntegrationsDBO> GetIntegrations(List<int> organisationIds)
        {
            // The list is sent as one integer array, so a single query serves several
            // organisations through ANY; an empty list matches no row and gives an empty list. The
            // status integer is cast straight to RecordStatus, 0 to Active and 1 to Inactive.
            return Query("SELECT id, status, remarks FROM integrations WHERE organisation_id = ANY(@ids) ORDER BY id",
                reader => new IntegrationsDBO
                {
                    Id = reader.GetInt32(0),
                    Status = (RecordStatus)reader.GetInt32(1),
                    Remarks = reader[2] as string
                },
                new NpgsqlParameter("ids", organisationIds.ToArray()));
        }

        public List<IntegrationSettingsDBO> GetIntegrationSettings(int integrationId)
        {
            // Key names come back exactly as stored, with no change of case, in the order of the
            // settings' ids.
            return Query("SELECT key_name, key_value FROM integration_settings WHERE integration_id = @id ORDER BY id",
                reader => new IntegrationSettingsDBO { KeyName = reader[0] as string, KeyValue = reader[1] as string },
                new NpgsqlParameter("id", integrationId));
        }

        /// <summary>
        /// Runs one UPDATE per integration, each on its own connection and outside any transaction,
        /// so a failure partway leaves the earlier rows already written. Id.Value throws when an
        /// integration has no Id. A null Remarks is written as SQL NULL.
        /// </summary>
        public void UpdateIntegrationRemarks(List<IntegrationsDBO> integrations)
        {
            foreach (IntegrationsDBO integration in integrations)
            {
                Execute("UPDATE integrations SET remarks = @remarks WHERE id = @id",
                    new NpgsqlParameter("remarks", (object)integration.Remarks ?? DBNull.Value),
                    new NpgsqlParameter("id", integration.Id.Value));
            }
        }

        public void CreateIncidentSyncHistory(IncidentSyncHistoryDBO history)
        {
            // The status is stored as its integer (NotStarted 0, Successful 1). A null
            // IntegrationId or ExternalId is sent as DBNull, so the row gets NULL.
            Execute(@"INSERT INTO incident_sync_history (integration_id, incident_id, sync_status, external_id)
                      VALUES (@integrationId, @incidentId, @syncStatus, @externalId)",
                new NpgsqlParameter("integrationId", (object)history.IntegrationId ?? DBNull.Value),
                new NpgsqlParameter("incidentId", history.IncidentId),
                new NpgsqlParameter("syncStatus", (int)history.SyncStatus),
                new NpgsqlParameter("externalId", (object)history.ExternalId ?? DBNull.Value));
        }
    }
}
