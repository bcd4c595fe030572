/*
 * Stores JSON documents as text in one SQLite table keyed by a text entry ID, with add, delete,
 * modify, list, filtered list and get. Only the connection string is kept. Each method opens and
 * disposes its own connection, so calls share no connection or transaction. The constructor
 * creates the directory and the table only when the database file does not exist yet, so it must
 * run before any other call on a new path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Data.Sqlite;

namespace dbmng
{
    /// <summary>
    /// Implements a db with text entries and json data. namespace dbmng
    /// </summary>
    public class dbAccess
    {
        /// <summary>
        /// Built once from the path, for example Data Source=/data/items.db.
        /// </summary>
        private string _connectionString;

        /// <summary>
        /// constructor.  Creates the directory and the database with its table if the db does not exist.
        /// </summary>
        /// <param name="dbPath"></param>
        public dbAccess(string dbPath)
        {
            _connectionString = $"Data Source={dbPath}";


            // Ensure the database and directory exist
            if (!File.Exists(dbPath))
            {
                // For a bare file name such as items.db the directory part is empty, so
                // CreateDirectory throws and the error is printed. The database is still created,
                // relative to the working directory.
                string directoryPath = Path.GetDirectoryName(dbPath);
                try
                {
                    Directory.CreateDirectory(directoryPath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating directory: " + ex.Message);
                }
                // Opening the connection creates the file before CREATE TABLE runs. A file that
                // already exists is not checked for the table.
                InitializeDatabase();
            }


        }
        private void InitializeDatabase()
        {
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // There is no IF NOT EXISTS here, so this must only run on a new file; a
                    // second run fails because the table already exists.
                    command.CommandText = "CREATE TABLE YourTable (EntryID TEXT PRIMARY KEY, JsonData TEXT)";
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// EntryID is the primary key, so inserting an ID that already exists throws a
        /// SqliteException to the caller. Values are bound as parameters, so the JSON text is
        /// stored exactly as given.
        /// </summary>
        public void AddEntry(string entryId, string jsonData)
        {
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "INSERT INTO YourTable (EntryID, JsonData) VALUES (@EntryID, @JsonData)";
                    command.Parameters.AddWithValue("@EntryID", entryId);
                    command.Parameters.AddWithValue("@JsonData", jsonData);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deleting an ID that has no row changes nothing and raises no error.
        /// </summary>
        public void DeleteEntry(string entryId)
        {
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "DELETE FROM YourTable WHERE EntryID = @EntryID";
                    command.Parameters.AddWithValue("@EntryID", entryId);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the number of entries changed: 0 when no entry has this ID.
        /// </summary>
        public int ModifyEntry(string entryId, string newJsonData)
        {
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "UPDATE YourTable SET JsonData = @JsonData WHERE EntryID = @EntryID";
                    command.Parameters.AddWithValue("@JsonData", newJsonData);
                    command.Parameters.AddWithValue("@EntryID", entryId);
                    return command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns every ID in whatever order SQLite yields them, since there is no ORDER BY. An
        /// empty table gives an empty list.
        /// </summary>
        public List<string> ListEntryIDs()
        {
            List<string> entryIDs = new List<string>();
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT EntryID FROM YourTable";
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            entryIDs.Add(reader.GetString(0));
                        }
                    }
                }
            }
            return entryIDs;
        }
        /// <summary>
        /// Matches entries whose JSON field equals the value. Key "status" becomes path $.status,
        /// so value "open" finds {"status":"open"}, and a dotted key such as "a.b" reaches a nested
        /// field. A null value is bound as an empty string.
        /// </summary>
        public List<string> ListEntryIDsFiltered(string key, string value)
        {
            List<string> entryIDs = new List<string>();
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {

                    string query = "SELECT * FROM YourTable WHERE JSON_EXTRACT(JsonData, @JsonPath) = @FilterValue";
                    command.CommandText = query;
                    command.Parameters.AddWithValue("@JsonPath", "$." + key);
                    command.Parameters.AddWithValue("@FilterValue", value ?? "");
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // SELECT * still puts EntryID in column 0, because it is the table's
                            // first column.
                            entryIDs.Add(reader.GetString(0));
                        }
                    }
                }
            }
            return entryIDs;
        }
        /// <summary>
        /// Returns the stored JSON text, or null when no row has this ID. EntryID is the primary
        /// key, so at most one row can match.
        /// </summary>
        public string GetEntry(string entryId)
        {
            string jsonData = null;
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT JsonData FROM YourTable WHERE EntryID = @EntryID";
                    command.Parameters.AddWithValue("@EntryID", entryId);
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            jsonData = reader.GetString(0);
                        }
                    }
                }
            }
            return jsonData;
        }
    }
}
