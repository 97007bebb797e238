/*
 * Seeds and reads the database that App.config names, and runs the queue stand-in in-process.
 */
using IncidentReporter.DAL.Models;
using Npgsql;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Threading;

namespace IncidentReporter.DynamicsIntegration.Tests
{
    static class Database
    {
        /// <summary>
        /// Read from App.config's appSettings, as is HostAddress.
        /// </summary>
        public static readonly string ConnectionString = ConfigurationManager.AppSettings["CONNECTION_STRING"];
        static readonly string HostAddress = ConfigurationManager.AppSettings["HOST_ADDRESS"];

        static Database()
        {
            new Thread(() => Nsqd.Program.Main(new[] { HostAddress.Split(':')[1] })) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs sql with values as @p0, @p1, ... and returns the first column of the first row.
        /// </summary>
        public static object Scalar(string sql, params object[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // The values are bound in order as p0, p1 and so on. AddWithValue infers each
                    // type from the value, so a DBNull gets no type, which is why Seed casts @p2
                    // to text.
                    command.Parameters.AddWithValue("p" + i, values[i]);
                }
                connection.Open();
                // Returns null when there is no row and DBNull for a NULL value.
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// An organisation with one Resolved incident and one integration; a null password is left out.
        /// </summary>
        public static (int IncidentId, int IntegrationId) Seed(string uid, RecordStatus status, string url, string password = "secret", int imageCount = 0)
        {
            // RETURNING id makes Scalar hand back the new id. The name "Org " plus uid is what
            // SyncTests expects as the account name.
            object organisationId = Scalar("INSERT INTO organisations (name) VALUES (@p0) RETURNING id", "Org " + uid);
            // The literal 1 stores the incident as Resolved.
            int incidentId = (int)Scalar(@"INSERT INTO incidents (organisation_id, incident_uid, incident_description, incident_status, image_count)
                                           VALUES (@p0, @p1, @p2, 1, @p3) RETURNING id", organisationId, uid, "Description " + uid, imageCount);
            int integrationId = (int)Scalar("INSERT INTO integrations (organisation_id, status) VALUES (@p0, @p1) RETURNING id", organisationId, (int)status);
            // UNION ALL joins three SELECTs, and the WHERE belongs only to the last one. So a null
            // password omits just the Password row, while the URL and username rows are still
            // inserted.
            Scalar(@"INSERT INTO integration_settings (integration_id, key_name, key_value)
                     SELECT @p0, 'URL', @p1 UNION ALL SELECT @p0, 'username', 'sync@example.test' UNION ALL SELECT @p0, 'Password', @p2::text WHERE @p2::text IS NOT NULL",
                integrationId, url, (object)password ?? DBNull.Value);
            return (incidentId, integrationId);
        }

        public static long HistoryCount(int incidentId, SyncStatus status)
        {
            // count(*) comes back as a PostgreSQL bigint, hence the cast to long.
            return (long)Scalar("SELECT count(*) FROM incident_sync_history WHERE incident_id = @p0 AND sync_status = @p1", incidentId, (int)status);
        }

        /// <summary>
        /// Retried until the queue stand-in listens.
        /// </summary>
        public static void Publish(string topic, string body)
        {
            // A WebException covers a refused connection while the listener is still starting, so
            // the POST is retried through WaitFor.
            WaitFor(() =>
            {
                try
                {
                    new WebClient().UploadString("http://" + HostAddress + "/pub?topic=" + topic, body);
                    return true;
                }
                catch (WebException)
                {
                    return false;
                }
            });
        }

        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked at least once, then every 100 ms, for up to 20 seconds. The
            // method gives up silently on timeout, so callers must assert afterwards.
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Thread.Sleep(100);
            }
        }
    }
}
