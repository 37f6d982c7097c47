/*
 * Writes and reads a sync archive as a SQLite file with two tables: SyncInfo holds one row with
 * the creation time and the source instance, and SyncData holds one row per data type with that
 * part serialised to text. Sending builds the database in a uniquely named temp file and copies it
 * over the destination only once every row is written. Receiving opens the chosen file read-only
 * and rebuilds the archive from the rows whose type it recognises. Only playlist, shortlist,
 * filters and settings can be carried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using APICommon.Common;
using Mono.Data.Sqlite;

namespace Core.SyncLogic
{
    /// <summary>
    /// Carries the archive as a small SQLite database file the user picks: one row per data
    /// type, holding that part of the archive serialised.
    /// </summary>
    internal class DatabaseFileTransferMethod : TransferMethodBase
    {
        /// <summary>
        /// The temp location is handed to the base class, which keeps it for the temp database
        /// files built here.
        /// </summary>
        public DatabaseFileTransferMethod(string packageTempLocation)
            : base(packageTempLocation)
        {
        }

        public override string Label
        {
            get { return "Sync database file (.s3db)"; }
        }

        public override SyncTransferMethod Type
        {
            get { return SyncTransferMethod.DatabaseFile; }
        }

        /// <summary>
        /// The database is built in the temp location and copied over the destination when
        /// complete, so a failed send leaves no half-written file behind.
        /// </summary>
        public override bool SendSynchArchive(SynchArchive synchArchive)
        {
            // The 32-digit GUID name keeps concurrent or repeated sends from sharing a temp file.
            var tempFile = Path.Combine(_packageTempLocation, Guid.NewGuid().ToString("N") + ".s3db");
            try
            {
                SqliteConnection.CreateFile(tempFile);
                using (var connection = new SqliteConnection("Data Source=" + tempFile + ";Version=3;"))
                {
                    connection.Open();
                    Execute(connection, "CREATE TABLE SyncInfo (Created TEXT, SourceApplicationInstanceId TEXT)");
                    // DataType is the primary key, so a second row with the same type makes the
                    // insert throw and the send return false.
                    Execute(connection, "CREATE TABLE SyncData (DataType TEXT PRIMARY KEY, Data TEXT)");
                    // Created is written in round-trip format, which ReceiveSynchArchive parses
                    // back with RoundtripKind so the DateTime kind is kept.
                    Execute(connection, "INSERT INTO SyncInfo (Created, SourceApplicationInstanceId) VALUES (@created, @instanceId)",
                        new KeyValuePair<string, object>("@created", synchArchive.Created.ToString("o")),
                        new KeyValuePair<string, object>("@instanceId", synchArchive.SourceApplicationInstanceId));

                    // Progress leaves room for the final 100: with three data types the rows
                    // report 25, 50 and 75 (integer division of 100 × step by 4), then the
                    // finished copy reports 100.
                    var step = 0;
                    foreach (var dataType in synchArchive.DataTypes)
                    {
                        step++;
                        RaiseProgress(100 * step / (synchArchive.DataTypes.Count + 1), "Writing " + dataType + "..");
                        Execute(connection, "INSERT INTO SyncData (DataType, Data) VALUES (@dataType, @data)",
                            new KeyValuePair<string, object>("@dataType", dataType.ToString()),
                            new KeyValuePair<string, object>("@data", SerializerHelper.SerializeToString(GetData(synchArchive, dataType))));
                    }
                }

                // Runs only after the connection is disposed, so the copied database is complete;
                // an existing destination is overwritten.
                File.Copy(tempFile, _destination, true);
                RaiseProgress(100, "Sync database written");
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed writing sync database [" + _destination + "]"));
                return false;
            }
            finally
            {
                // Releases pooled SQLite connections before the temp file is deleted, so no pooled
                // handle keeps it open; this also runs after a successful return.
                SqliteConnection.ClearAllPools();
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }

        public override SynchArchive ReceiveSynchArchive()
        {
            try
            {
                var archive = new SynchArchive();
                // Read Only keeps the picked file unchanged and FailIfMissing makes a missing file
                // throw, which ends in a null return instead of an empty new database.
                using (var connection = new SqliteConnection("Data Source=" + _source + ";Version=3;Read Only=True;FailIfMissing=True;"))
                {
                    connection.Open();
                    using (var command = new SqliteCommand("SELECT Created, SourceApplicationInstanceId FROM SyncInfo", connection))
                    using (var reader = command.ExecuteReader())
                    {
                        // Without a SyncInfo row the archive keeps its default Created and source
                        // instance values.
                        if (reader.Read())
                        {
                            archive.Created = DateTime.Parse(reader.GetString(0), null, System.Globalization.DateTimeStyles.RoundtripKind);
                            archive.SourceApplicationInstanceId = reader.IsDBNull(1) ? null : reader.GetString(1);
                        }
                    }

                    using (var command = new SqliteCommand("SELECT DataType, Data FROM SyncData", connection))
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            SyncDataType dataType;
                            // Rows whose DataType text doesn't parse as a SyncDataType are
                            // skipped; a parsed type outside SetData's four cases is still listed
                            // in DataTypes, without data.
                            if (Enum.TryParse(reader.GetString(0), out dataType))
                            {
                                // Every row reports 50, so reading shows one middle step however
                                // many rows there are.
                                RaiseProgress(50, "Reading " + dataType + "..");
                                SetData(archive, dataType, reader.GetString(1));
                                archive.DataTypes.Add(dataType);
                            }
                        }
                    }
                }
                RaiseProgress(100, "Sync database read");
                return archive;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed reading sync database [" + _source + "]"));
                return null;
            }
            finally
            {
                SqliteConnection.ClearAllPools();
            }
        }

        /// <summary>
        /// A data type outside these four throws, which SendSynchArchive catches and turns into
        /// false.
        /// </summary>
        private static object GetData(SynchArchive archive, SyncDataType dataType)
        {
            switch (dataType)
            {
                case SyncDataType.Playlist:
                    return archive.Playlist;
                case SyncDataType.Shortlist:
                    return archive.Shortlist;
                case SyncDataType.Filters:
                    return archive.Filters;
                case SyncDataType.Settings:
                    // Settings travels as one array of three parts in this order; SetData casts
                    // the parts back by the same positions.
                    return new object[] { archive.Settings, archive.DatasourceSettings, archive.SuppressedGenres };
                default:
                    throw new ArgumentException("Data type [" + dataType + "] can't be sent as a database file");
            }
        }

        private static void SetData(SynchArchive archive, SyncDataType dataType, string data)
        {
            switch (dataType)
            {
                case SyncDataType.Playlist:
                    archive.Playlist = SerializerHelper.DeserializeFromString<List<DLL_Track>>(data);
                    break;
                case SyncDataType.Shortlist:
                    archive.Shortlist = SerializerHelper.DeserializeFromString<List<DLL_Track>>(data);
                    break;
                case SyncDataType.Filters:
                    archive.Filters = SerializerHelper.DeserializeFromString<List<TrackFilter>>(data);
                    break;
                case SyncDataType.Settings:
                    // Element 0 must be the settings, 1 the datasource settings and 2 the
                    // suppressed genres, matching GetData.
                    var settings = SerializerHelper.DeserializeFromString<object[]>(data);
                    archive.Settings = (DLL_Settings)settings[0];
                    archive.DatasourceSettings = (SerializableDictionary<string, SerializableDictionary<string, bool>>)settings[1];
                    archive.SuppressedGenres = (SerializableDictionary<string, SerializableDictionary<string, bool>>)settings[2];
                    break;
            }
        }

        private static void Execute(SqliteConnection connection, string sql, params KeyValuePair<string, object>[] parameters)
        {
            using (var command = new SqliteCommand(sql, connection))
            {
                foreach (var parameter in parameters)
                {
                    // Null values are passed as DBNull so the command stores SQL NULL, as with a
                    // missing source instance id.
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                }
                command.ExecuteNonQuery();
            }
        }
    }
}
