/*
 * Runs parameterised SQL against PostgreSQL, one connection a call.
 */
using Npgsql;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Repositories
{
    public abstract class BaseRepo
    {
        readonly string _connectionString;

        protected BaseRepo(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Returns one item a row; a statement that returns no rows gives an empty list.
        /// </summary>
        protected List<T> Query<T>(string sql, Func<NpgsqlDataReader, T> read, params NpgsqlParameter[] parameters)
        {
            List<T> result = new List<T>();
            using (NpgsqlConnection connection = new NpgsqlConnection(_connectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                command.Parameters.AddRange(parameters);
                connection.Open();
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(read(reader));
                    }
                }
            }
            return result;
        }

        protected void Execute(string sql, params NpgsqlParameter[] parameters)
        {
            Query<object>(sql, reader => null, parameters);
        }
    }
}
