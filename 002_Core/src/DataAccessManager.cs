/*
 * Keeps the program's stored state in one SQLite file through SqliteDatabaseManager. Named
 * settings, filters, datasource configurations and keyed objects are stored as JSON rows; both
 * track lists share one table keyed by list name and a normalised track key; the listening history
 * holds one row per track; and actions are stored with their concrete type so they can be rebuilt.
 * The constructor opens the file and runs the CREATE IF NOT EXISTS schema, using an in-memory
 * database when the open fails for a reason other than corruption, and ResetToNewDatabase moves a
 * broken file aside and starts again. Multi-row writes go through RunInTransaction, which holds
 * the database lock from start to commit, so calls from other threads wait. SaveAction can be
 * switched to an in-memory queue with StartBatchQueue and flushed by PurgeBatchQueue.
 */
namespace Core
{
    using APICommon.ActionTracking;
    using APICommon.Common;
    using APICommon.TrackDatasourceConfig;
    using Core.DataAccess;
    using log4net;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using Action = APICommon.ActionTracking.Action;

    /// <summary>
    /// Everything the program keeps between runs, in one SQLite file: settings, the playlist and
    /// shortlist with their listened state, listening history, filters, datasource configurations,
    /// settings, suppressed genres and last fetch times, recorded actions, the Facebook state and
    /// keyed (optionally encrypted) objects. Objects are kept as JSON text; all values go in as
    /// parameters. The schema is created when the file is first opened.
    /// </summary>
    public class DataAccessManager : IDataAccessManager, IDataStorageService
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The values stored in the tracklist.list column. Both ListName overloads map their input
        /// to one of these two.
        /// </summary>
        private const string PlaylistName = "Playlist";
        private const string ShortlistName = "Shortlist";
        /// <summary>
        /// The number of tracks in each TracksLoadedToTracklistEvent call from LoadTrackList; for
        /// example, 1200 tracks give chunks of 500, 500 and 200.
        /// </summary>
        private const int TrackLoadChunkSize = 500;
        /// <summary>
        /// The number of tracks per transaction in WriteTracks, so a long update releases the
        /// database lock between chunks and a failure rolls back only one chunk.
        /// </summary>
        private const int BulkOperationChunkSize = 100;

        /// <summary>
        /// Names of rows in the settings table; each row's value is the JSON of one object.
        /// </summary>
        private const string SettingApplicationSettings = "ApplicationSettings";
        private const string SettingLastFetchTimes = "LastFetchTimes";
        private const string SettingSupressedGenres = "SupressedGenres";
        private const string SettingDatasourceSettings = "DatasourceSettings";
        /// <summary>
        /// Key of the Facebook state in the objectstore table; it is stored without a phrase.
        /// </summary>
        private const string ObjectFacebookState = "FacebookState";

        /// <summary>
        /// Codes of the device-to-device sync actions, marked consumed together by MarkSyncActionsConsumed.
        /// </summary>
        private static readonly ActionCode[] SyncActionCodes =
        {
            ActionCode.ActionSyncAddMultipleToPlaylist, ActionCode.ActionSyncUpdateMultipleToPlaylist,
            ActionCode.ActionSyncUpdateMultipleToShortlist, ActionCode.ActionSyncAddToShortlist,
            ActionCode.ActionSyncRemoveFromPlaylist, ActionCode.ActionSyncRemoveFromShortlist,
            ActionCode.ActionSyncRemoveMultipleFromPlaylist, ActionCode.ActionSyncRemoveMultipleFromShortlist,
            ActionCode.ActionSyncMarkListened, ActionCode.ActionSyncMarkNotListened, ActionCode.ActionSyncAddHistory,
            ActionCode.ActionSyncChangeSources, ActionCode.ActionSyncLastFetchTimesChanged,
            ActionCode.ActionSyncCustomEvent, ActionCode.ActionSyncMultiMarkListened, ActionCode.ActionSyncUpdateFilters
        };

        /// <summary>
        /// CreateSchema runs these in order on every open. IF NOT EXISTS makes them no-ops on an
        /// existing file and leaves existing tables unchanged. UNIQUE (list, trackkey) allows one
        /// row per track per list, trackhistory allows one row per track key, and every time is
        /// stored as DateTime ticks.
        /// </summary>
        private static readonly string[] Schema =
        {
            "CREATE TABLE IF NOT EXISTS settings (name TEXT PRIMARY KEY, value TEXT)",
            "CREATE TABLE IF NOT EXISTS tracklist (id INTEGER PRIMARY KEY AUTOINCREMENT, list TEXT NOT NULL, trackkey TEXT NOT NULL, position INTEGER NOT NULL, added INTEGER NOT NULL, listened INTEGER NOT NULL DEFAULT 0, data TEXT, UNIQUE (list, trackkey))",
            "CREATE TABLE IF NOT EXISTS trackhistory (id INTEGER PRIMARY KEY AUTOINCREMENT, trackkey TEXT NOT NULL UNIQUE, artist TEXT, title TEXT, remixer TEXT, datelistened INTEGER NOT NULL)",
            "CREATE INDEX IF NOT EXISTS trackhistory_date ON trackhistory (datelistened)",
            "CREATE TABLE IF NOT EXISTS filters (id INTEGER PRIMARY KEY AUTOINCREMENT, data TEXT)",
            "CREATE TABLE IF NOT EXISTS datasourceconfig (name TEXT PRIMARY KEY, version INTEGER, data TEXT)",
            "CREATE TABLE IF NOT EXISTS actions (id INTEGER PRIMARY KEY AUTOINCREMENT, code INTEGER NOT NULL, status INTEGER NOT NULL, date INTEGER NOT NULL, eventname TEXT, type TEXT NOT NULL, data TEXT)",
            "CREATE INDEX IF NOT EXISTS actions_code_status ON actions (code, status)",
            "CREATE TABLE IF NOT EXISTS objectstore (key TEXT PRIMARY KEY, value TEXT)"
        };

        /// <summary>
        /// Replace makes deserialised collections and objects overwrite values set by constructors
        /// and field initialisers instead of being merged into them, and reference loops are
        /// skipped instead of failing serialisation.
        /// </summary>
        private static readonly JsonSerializerSettings DataJsonSettings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        /// <summary>
        /// Actions keep their payload in an object-typed Data property, so its type is written too.
        /// </summary>
        private static readonly JsonSerializerSettings ActionJsonSettings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            TypeNameHandling = TypeNameHandling.Auto,
            SerializationBinder = new ProgramTypesBinder()
        };

        /// <summary>
        /// The file this manager opens, moves aside and reopens; _name only labels log lines.
        /// </summary>
        private readonly string _dbPath;
        private readonly string _name;
        /// <summary>
        /// May be null after a failed open or reset. Only GetSetting reopens the database in that
        /// case; the other methods need it set.
        /// </summary>
        private SqliteDatabaseManager _database;

        /// <summary>
        /// _batchLock guards only _batchQueue, separately from the database lock, so queuing an
        /// action never waits for a transaction. _batchQueue is null when batching is off.
        /// </summary>
        private readonly object _batchLock = new object();
        private List<Action> _batchQueue;

        // *****************************************************
        // Events
        // *****************************************************

        public delegate void TracksLoadedToTracklistEventHandler(List<DLL_Track> tracksLoaded, TrackListType listType);
        /// <summary>
        /// Raised by LoadTrackList for every chunk of tracks read from the database.
        /// </summary>
        public event TracksLoadedToTracklistEventHandler TracksLoadedToTracklistEvent;

        /// <summary>
        /// ReadTrackRows uses this to report skipped rows; RaiseShowMessageEvent ignores the
        /// returned MessageResult.
        /// </summary>
        public delegate MessageResult ShowMessageEventHandler(string title, string message, MessageType messageType, MessageButtons messageButtons);
        public event ShowMessageEventHandler ShowMessageEvent;

        public delegate void BulkOperationProgressEventHandler(int numberOfTracksDone, string message);
        /// <summary>
        /// Raised by MarkTracksListened and UpdateTracksInList for every chunk written.
        /// </summary>
        public event BulkOperationProgressEventHandler BulkOperationProgressEvent;

        // *****************************************************
        // Setup
        // *****************************************************

        /// <summary>
        /// True once a database has been opened and its schema is in place.
        /// </summary>
        public static bool IsInitialised { get; private set; }

        /// <summary>
        /// True after ResetToNewDatabase moved a broken database aside; DatabaseResetPath is where it went.
        /// </summary>
        public bool DatabaseWasReset { get; private set; }

        /// <summary>
        /// Set only when ResetToNewDatabase found a file to move.
        /// </summary>
        public string DatabaseResetPath { get; private set; }

        public DataAccessManager(string dbPath, string name)
        {
            _dbPath = dbPath;
            _name = name;
            LogWriter.Debug("Setting up data access manager [" + _name + "] Path[" + _dbPath + "]");

            // Open failures are caught rather than thrown, so the object is always constructed;
            // IsInitialised and whether _database is set show which path was taken.
            try
            {
                OpenDatabase();
            }
            catch (Mono.Data.Sqlite.SqliteException ex) when (ex.ErrorCode == Mono.Data.Sqlite.SQLiteErrorCode.Corrupt)
            {
                // A corrupt file surfaces again on the first load, where the caller decides to reset
                LogWriter.Error("[" + _name + "] Failed opening database [" + _dbPath + "]", ex);
            }
            catch (Exception ex)
            {
                // Any other failure leaves the program without its stored data: IsInitialised stays
                // false, so the window reports it and offers Apply fix, while calls go to an empty
                // database in memory.
                LogWriter.Error("[" + _name + "] Failed opening database [" + _dbPath + "], using an empty one in memory", ex);
                // An in-memory database keeps the other methods working for this run, but nothing
                // written to it survives.
                _database = new SqliteDatabaseManager(":memory:");
                CreateSchema();
                // This must follow CreateSchema, which sets the flag to true; here the flag has to
                // report that the real file is not in use.
                IsInitialised = false;
            }
        }

        private void OpenDatabase()
        {
            // Creates the file's folder when it is missing, because SQLite creates the file but
            // not its folder.
            var directory = Path.GetDirectoryName(_dbPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            _database = new SqliteDatabaseManager(_dbPath);
            // If this throws, _database is already set but not marked initialised, so only calls
            // that pass the override flag run on it.
            CreateSchema();
        }

        private void CreateSchema()
        {
            foreach (var statement in Schema)
            {
                // The override flag is needed because the manager is marked initialised only after
                // every statement has run.
                _database.ExecuteNonQuery(statement, true);
            }
            _database.MarkInitialised();
            // IsInitialised is static, so it reflects the most recent open or reset by any
            // instance.
            IsInitialised = true;
        }

        /// <summary>
        /// Moves the current database file aside (its new path is kept in DatabaseResetPath) and
        /// starts an empty one.
        /// </summary>
        public void ResetToNewDatabase()
        {
            LogWriter.Warn("[" + _name + "] Resetting database [" + _dbPath + "]");
            // Cleared first, so the static flag stays false if anything below throws.
            IsInitialised = false;
            if (_database != null)
            {
                // Closing the connection first releases the file so File.Move can rename it.
                _database.Dispose();
                _database = null;
            }

            if (File.Exists(_dbPath))
            {
                // The moved file keeps the original path with the local time, formatted as
                // yyyyMMddHHmmss, and ".reset" appended.
                var resetPath = _dbPath + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".reset";
                File.Move(_dbPath, resetPath);
                DatabaseResetPath = resetPath;
            }
            // This is set even when no file existed, in which case DatabaseResetPath keeps its
            // previous value.
            DatabaseWasReset = true;

            OpenDatabase();
        }

        /// <summary>
        /// Rebuilds the file to reclaim space and refreshes the query planner statistics.
        /// </summary>
        public void OptimiseDatabase()
        {
            try
            {
                // VACUUM rebuilds the whole file and cannot run inside a transaction. Both calls
                // omit the override flag, so on an uninitialised database they throw and the error
                // is only logged.
                _database.ExecuteNonQuery("VACUUM");
                _database.ExecuteNonQuery("ANALYZE");
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + _name + "] Failed optimising database", ex);
            }
        }

        // *****************************************************
        // Settings
        // *****************************************************

        /// <summary>
        /// Returns fresh settings when none are stored. SQLite errors (such as a corrupt file) are
        /// passed to the caller.
        /// </summary>
        public DLL_Settings LoadApplicationSettings()
        {
            // The override flag lets settings be read after a partial open, so a corrupt-file
            // error reaches the caller instead of the not-initialised error; neither the query nor
            // the deserialisation below is wrapped in a try.
            var json = GetSetting(SettingApplicationSettings, true);
            if (json == null)
            {
                return new DLL_Settings();
            }
            // Fields missing from older stored JSON keep their initialiser values.
            // ValidateSettings is not called here.
            return JsonConvert.DeserializeObject<DLL_Settings>(json, DataJsonSettings) ?? new DLL_Settings();
        }

        public bool SaveApplicationSettings(DLL_Settings settings)
        {
            // Returns false instead of throwing when the write fails.
            return SaveSetting(SettingApplicationSettings, settings);
        }

        public SerializableDictionary<string, DateTime> LoadLastFetchTimes()
        {
            // A missing or unreadable row gives an empty dictionary, so damaged stored data is
            // treated as no data.
            return LoadSetting<SerializableDictionary<string, DateTime>>(SettingLastFetchTimes) ?? new SerializableDictionary<string, DateTime>();
        }

        public void SaveLastFetchTimes(SerializableDictionary<string, DateTime> oLastFetchTimesToSave)
        {
            SaveSetting(SettingLastFetchTimes, oLastFetchTimesToSave);
        }

        public SerializableDictionary<string, SerializableDictionary<string, bool>> LoadSupressedGenres()
        {
            return LoadSetting<SerializableDictionary<string, SerializableDictionary<string, bool>>>(SettingSupressedGenres)
                   ?? new SerializableDictionary<string, SerializableDictionary<string, bool>>();
        }

        public void SaveSupressedGenres(SerializableDictionary<string, SerializableDictionary<string, bool>> oSupressedGenresToSave)
        {
            SaveSetting(SettingSupressedGenres, oSupressedGenresToSave);
        }

        public SerializableDictionary<string, SerializableDictionary<string, bool>> LoadDatasourceSettings()
        {
            return LoadSetting<SerializableDictionary<string, SerializableDictionary<string, bool>>>(SettingDatasourceSettings)
                   ?? new SerializableDictionary<string, SerializableDictionary<string, bool>>();
        }

        public void SaveDatasourceSettings(SerializableDictionary<string, SerializableDictionary<string, bool>> datasourceSettings)
        {
            SaveSetting(SettingDatasourceSettings, datasourceSettings);
        }

        private string GetSetting(string name, bool ignoreInitialisedState = false)
        {
            // Reopens when the constructor or a reset left no database, so the first settings load
            // gives the caller the same error again.
            if (_database == null)
            {
                OpenDatabase();
            }
            return _database.ExecuteScalar("SELECT value FROM settings WHERE name = @name",
                new Dictionary<string, object> { { "@name", name } }, ignoreInitialisedState);
        }

        private T LoadSetting<T>(string name) where T : class
        {
            try
            {
                var json = GetSetting(name);
                // Deserialisation errors are caught too, so callers get null both for an absent
                // setting and for an unreadable one.
                return json == null ? null : JsonConvert.DeserializeObject<T>(json, DataJsonSettings);
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + _name + "] Failed loading setting [" + name + "]", ex);
                return null;
            }
        }

        private bool SaveSetting(string name, object value)
        {
            try
            {
                // INSERT OR REPLACE on the name primary key makes each save an upsert, keeping one
                // row per setting.
                _database.ExecuteNonQuery("INSERT OR REPLACE INTO settings (name, value) VALUES (@name, @value)",
                    new Dictionary<string, object> { { "@name", name }, { "@value", JsonConvert.SerializeObject(value, DataJsonSettings) } });
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + _name + "] Failed saving setting [" + name + "]", ex);
                return false;
            }
        }

        // *****************************************************
        // Datasource configurations
        // *****************************************************

        /// <summary>
        /// Null when no configuration of that name is stored.
        /// </summary>
        public TrackDatasourceConfig LoadTrackDatasourceConfig(string name)
        {
            try
            {
                // Any error, including an uninitialised database, is logged and gives null, the
                // same result as an unknown name.
                var json = _database.ExecuteScalar("SELECT data FROM datasourceconfig WHERE name = @name",
                    new Dictionary<string, object> { { "@name", name } });
                return json == null ? null : JsonConvert.DeserializeObject<TrackDatasourceConfig>(json, DataJsonSettings);
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + _name + "] Failed loading datasource config [" + name + "]", ex);
                return null;
            }
        }

        public List<TrackDatasourceConfig> LoadTrackDatasourceConfigs()
        {
            var configs = new List<TrackDatasourceConfig>();
            try
            {
                // An exception on any row ends the loop, so the list holds only the configs read
                // before it, in name order.
                foreach (DataRow row in _database.GetDataTable("SELECT data FROM datasourceconfig ORDER BY name").Rows)
                {
                    configs.Add(JsonConvert.DeserializeObject<TrackDatasourceConfig>((string)row["data"], DataJsonSettings));
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + _name + "] Failed loading datasource configs", ex);
            }
            return configs;
        }

        public void SaveTrackDatasourceConfig(TrackDatasourceConfig config)
        {
            try
            {
                // The version column is written next to the JSON, but only the data column is read
                // back in this class.
                _database.ExecuteNonQuery("INSERT OR REPLACE INTO datasourceconfig (name, version, data) VALUES (@name, @version, @data)",
                    new Dictionary<string, object>
                    {
                        { "@name", config.Name },
                        { "@version", config.ConfigurationVersion },
                        { "@data", JsonConvert.SerializeObject(config, DataJsonSettings) }
                    });
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + _name + "] Failed saving datasource config [" + config.Name + "]", ex);
            }
        }

        // *****************************************************
        // Filters
        // *****************************************************

        public List<TrackFilter> LoadFilters()
        {
            var filters = new List<TrackFilter>();
            try
            {
                // Read in id order, which SaveFilters makes match the order of the saved list; an
                // error ends reading, as for configs.
                foreach (DataRow row in _database.GetDataTable("SELECT data FROM filters ORDER BY id").Rows)
                {
                    filters.Add(JsonConvert.DeserializeObject<TrackFilter>((string)row["data"], DataJsonSettings));
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + _name + "] Failed loading filters", ex);
            }
            return filters;
        }

        /// <summary>
        /// Replaces the stored filters with the given list.
        /// </summary>
        public void SaveFilters(List<TrackFilter> oFiltersToSave)
        {
            // A failed start has already been logged by the database manager, and the stored
            // filters stay as they were.
            if (!_database.StartTransaction())
            {
                return;
            }
            try
            {
                // The delete and the inserts share one transaction, so a failure rolls back to the
                // old filters instead of leaving none. AUTOINCREMENT ids keep rising, so new rows
                // get ids above all earlier ones.
                _database.ExecuteNonQuery("DELETE FROM filters");
                foreach (var filter in oFiltersToSave)
                {
                    _database.ExecuteNonQuery("INSERT INTO filters (data) VALUES (@data)",
                        new Dictionary<string, object> { { "@data", JsonConvert.SerializeObject(filter, DataJsonSettings) } });
                }
                _database.CommitTransaction();
            }
            catch (Exception ex)
            {
                _database.RollbackTransaction();
                LogWriter.Error("[" + _name + "] Failed saving filters", ex);
            }
        }

        // *****************************************************
        // Track lists
        // *****************************************************

        /// <summary>
        /// The identity of a track in the lists and the history: artist, title and remixer, trimmed
        /// and lower case.
        /// </summary>
        public static string MakeTrackKey(DLL_Track track)
        {
            return MakeTrackKey(track.Artist, track.Title, track.Remixer);
        }

        public static string MakeTrackKey(string artist, string title, string remixer)
        {
            // For example, (" Artist ", "Title", null) gives "artist|title|". Tracks that differ
            // only in case or surrounding spaces get the same key and so share one list row and
            // one history entry.
            return ((artist ?? "").Trim() + "|" + (title ?? "").Trim() + "|" + (remixer ?? "").Trim()).ToLowerInvariant();
        }

        /// <summary>
        /// The stored name of a list: "Shortlist" for the shortlist, "Playlist" for the playlist.
        /// </summary>
        public static string ListName(TrackListType listType)
        {
            // Any value other than Shortlist maps to the playlist.
            return listType == TrackListType.Shortlist ? ShortlistName : PlaylistName;
        }

        private static TrackListType ListType(string listName)
        {
            // The reverse of ListName for the two stored names; any other string gives the
            // playlist.
            return listName == ShortlistName ? TrackListType.Shortlist : TrackListType.Playlist;
        }

        public int GetTrackListCount(string listName)
        {
            // Any name containing "short" counts the shortlist, everything else the playlist. The
            // query is not wrapped in a try, so errors reach the caller.
            var count = _database.ExecuteScalar("SELECT COUNT(*) FROM tracklist WHERE list = @list",
                new Dictionary<string, object> { { "@list", ListName(listName) } });
            return Convert.ToInt32(count);
        }

        private static string ListName(string listName)
        {
            // For example, "shortlist" and "SHORT" map to Shortlist, while "Playlist", "" and null
            // map to Playlist.
            return listName != null && listName.ToLowerInvariant().Contains("short") ? ShortlistName : PlaylistName;
        }

        /// <summary>
        /// All tracks of a list in stored order, or null on a database error.
        /// </summary>
        public List<DLL_Track> GetTrackList(TrackListType listType)
        {
            var rows = ReadTrackRows(listType);
            // Rows arrive in position order with unreadable ones already dropped; the added times
            // are discarded here.
            return rows == null ? null : rows.Select(r => r.Key).ToList();
        }

        /// <summary>
        /// Reads a list, raises TracksLoadedToTracklistEvent for each chunk and returns all of it in
        /// the same order; null on a database error.
        /// </summary>
        public List<DLL_Track> LoadTrackList(TrackListType listType)
        {
            return LoadTrackList(listType, null, null, MusicFileTypes.All);
        }

        /// <summary>
        /// As LoadTrackList, sorted by sortKey ("DateTimeAdded" is the time the track joined the
        /// list, "BPM" the Bpm, "Genres"/"Sources" the first genre/source, otherwise a DLL_Track
        /// property name; unknown keys keep the stored order) in sortOrder ("desc" or ascending),
        /// keeping only typeToShow: a stem is a track with a stem price format, a track one with a
        /// price in another format or none, All keeps every track.
        /// </summary>
        public List<DLL_Track> LoadTrackList(TrackListType listType, string sortKey, string sortOrder, MusicFileTypes typeToShow)
        {
            var rows = ReadTrackRows(listType);
            if (rows == null)
            {
                return null;
            }

            // Each pair holds a track and the tick time it joined the list, which is the value the
            // "DateTimeAdded" sort uses.
            IEnumerable<KeyValuePair<DLL_Track, long>> selected = rows;
            if (typeToShow != MusicFileTypes.All)
            {
                // Any filter other than Stem uses HasTrackPrice. A track with both a stem and a
                // non-stem price passes either filter, and a track with no prices passes only the
                // track filter.
                selected = selected.Where(r => typeToShow == MusicFileTypes.Stem ? HasStemPrice(r.Key) : HasTrackPrice(r.Key));
            }
            var sortValue = SortValue(sortKey);
            if (sortValue != null)
            {
                // OrderBy and OrderByDescending are stable, so tracks with equal sort values stay
                // in stored order. Any sortOrder other than "desc" (case ignored), including null,
                // sorts ascending.
                selected = string.Equals(sortOrder, "desc", StringComparison.OrdinalIgnoreCase)
                    ? selected.OrderByDescending(sortValue)
                    : selected.OrderBy(sortValue);
            }

            // Filtering and sorting stay lazy until here, so the list is built once, before
            // chunking.
            var tracks = selected.Select(r => r.Key).ToList();
            for (var start = 0; start < tracks.Count; start += TrackLoadChunkSize)
            {
                if (TracksLoadedToTracklistEvent != null)
                {
                    // The chunks follow the filtered and sorted order that is returned.
                    // ListType(ListName(...)) maps the enum through its stored name and back, so
                    // handlers only ever see Shortlist or Playlist.
                    TracksLoadedToTracklistEvent(tracks.Skip(start).Take(TrackLoadChunkSize).ToList(), ListType(ListName(listType)));
                }
            }
            return tracks;
        }

        private static bool HasStemPrice(DLL_Track track)
        {
            // Formats match case-insensitively and by substring, so any format containing "stem"
            // counts, while null prices or null formats do not.
            return track.Prices != null && track.Prices.Any(p => p.Format != null && p.Format.ToLowerInvariant().Contains("stem"));
        }

        private static bool HasTrackPrice(DLL_Track track)
        {
            // False only when there are prices and every one has a stem format; having no prices,
            // a price with a null format or any non-stem format is enough.
            return track.Prices == null || track.Prices.Count == 0 || track.Prices.Any(p => p.Format == null || !p.Format.ToLowerInvariant().Contains("stem"));
        }

        private static Func<KeyValuePair<DLL_Track, long>, IComparable> SortValue(string sortKey)
        {
            // A null or empty key means no sorting, and so does a key that names no public
            // instance property.
            if (string.IsNullOrEmpty(sortKey))
            {
                return null;
            }
            switch (sortKey)
            {
                case "DateTimeAdded":
                    // The added ticks, so the newest additions sort last in ascending order.
                    return r => r.Value;
                case "BPM":
                    return r => r.Key.Bpm;
                case "Genres":
                    // Only the first genre counts, lower-cased; a track without genres sorts as
                    // the empty string, ahead of any named genre when ascending.
                    return r => (r.Key.Genres != null && r.Key.Genres.Count > 0 ? r.Key.Genres[0] ?? "" : "").ToLowerInvariant();
                case "Sources":
                    return r => (r.Key.Sources != null && r.Key.Sources.Count > 0 ? r.Key.Sources[0].Source ?? "" : "").ToLowerInvariant();
            }
            // The lookup ignores case, so the key's casing does not matter.
            var property = typeof(DLL_Track).GetProperty(sortKey, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
            {
                return null;
            }
            // The property is found once, and each sort key is then read by reflection. Strings
            // are lower-cased so case does not change the order; a value that is not IComparable
            // becomes null, which the default comparer places before all other values.
            return r =>
            {
                var value = property.GetValue(r.Key);
                var text = value as string;
                return text != null ? text.ToLowerInvariant() : value as IComparable;
            };
        }

        /// <summary>
        /// The tracks of a list in stored order with the time each was added, or null on a database error.
        /// </summary>
        private List<KeyValuePair<DLL_Track, long>> ReadTrackRows(TrackListType listType)
        {
            try
            {
                var listName = ListName(listType);
                // Ordering by id after position keeps the order fixed if two rows share a
                // position.
                var table = _database.GetDataTable("SELECT listened, added, data FROM tracklist WHERE list = @list ORDER BY position, id",
                    new Dictionary<string, object> { { "@list", listName } });
                var rows = new List<KeyValuePair<DLL_Track, long>>();
                var unreadable = 0;
                foreach (DataRow row in table.Rows)
                {
                    DLL_Track track = null;
                    try
                    {
                        // Each row is parsed on its own, so a bad row is skipped and counted
                        // instead of failing the whole list.
                        track = JsonConvert.DeserializeObject<DLL_Track>((string)row["data"], DataJsonSettings);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Error("[" + _name + "] Unreadable track in [" + listName + "]", ex);
                    }
                    if (track == null)
                    {
                        unreadable++;
                        continue;
                    }
                    // The listened column, which RemoveListenedTracksFromPlaylist filters on,
                    // overrides the Listened value stored in the JSON.
                    track.Listened = Convert.ToInt64(row["listened"]) != 0;
                    rows.Add(new KeyValuePair<DLL_Track, long>(track, Convert.ToInt64(row["added"])));
                }
                if (unreadable > 0)
                {
                    // One message covers all skipped rows, for example "3 track(s) of your
                    // shortlist could not be read…". The rows stay in the table until the list is
                    // saved or cleared, so they are reported again on the next load.
                    RaiseShowMessageEvent("Tracks not loaded", unreadable + " track(s) of your " + listName.ToLowerInvariant() + " could not be read and were left out.",
                        MessageType.Error, MessageButtons.Ok);
                }
                return rows;
            }
            catch (Exception ex)
            {
                // A failure of the query itself gives null, which callers can tell apart from an
                // empty list.
                LogWriter.Error("[" + _name + "] Failed loading track list [" + listType + "]", ex);
                return null;
            }
        }

        public bool AddTrackToList(DLL_Track track, TrackListType listType)
        {
            return AddTracksToList(new List<DLL_Track> { track }, listType);
        }

        /// <summary>
        /// Appends the tracks to the end of the list; a track already in the list is replaced in place.
        /// </summary>
        public bool AddTracksToList(List<DLL_Track> tracks, TrackListType listType)
        {
            // The whole batch is one transaction: either every track is written or, on an error,
            // none is.
            return RunInTransaction("adding tracks to " + listType, () =>
            {
                var listName = ListName(listType);
                // The next free position is one past the highest, or 0 for an empty list; for
                // example, positions 0 to 4 give 5. It is computed once and then counted up for
                // each insert.
                var next = Convert.ToInt64(_database.ExecuteScalar("SELECT IFNULL(MAX(position), -1) + 1 FROM tracklist WHERE list = @list",
                    new Dictionary<string, object> { { "@list", listName } }));
                foreach (var track in tracks)
                {
                    var parameters = TrackParameters(track, listName);
                    // The update changes an existing row in place, keeping its position and added
                    // time. Zero rows changed means the key is new, so it is inserted at the end.
                    // A key given twice in one call is inserted once and then updated.
                    if (_database.ExecuteNonQuery("UPDATE tracklist SET listened = @listened, data = @data WHERE list = @list AND trackkey = @trackkey", parameters) == 0)
                    {
                        parameters["@position"] = next++;
                        // Local DateTime ticks, the same time scale used for every time in this
                        // store.
                        parameters["@added"] = DateTime.Now.Ticks;
                        _database.ExecuteNonQuery("INSERT INTO tracklist (list, trackkey, position, added, listened, data) VALUES (@list, @trackkey, @position, @added, @listened, @data)", parameters);
                    }
                }
            });
        }

        /// <summary>
        /// Replaces the whole list; the positions follow the order of the given tracks and a track
        /// already stored keeps the time it was added.
        /// </summary>
        public bool SaveTrackList(List<DLL_Track> tracks, TrackListType listType)
        {
            return RunInTransaction("saving " + listType, () =>
            {
                var listName = ListName(listType);
                var listParameter = new Dictionary<string, object> { { "@list", listName } };
                var added = new Dictionary<string, long>();
                // Added times are collected before the delete, so tracks that stay in the list
                // keep them.
                foreach (DataRow row in _database.GetDataTable("SELECT trackkey, added FROM tracklist WHERE list = @list", listParameter).Rows)
                {
                    added[(string)row["trackkey"]] = Convert.ToInt64(row["added"]);
                }
                _database.ExecuteNonQuery("DELETE FROM tracklist WHERE list = @list", listParameter);
                var position = 0;
                // New tracks in this save all share one timestamp.
                var now = DateTime.Now.Ticks;
                foreach (var track in tracks)
                {
                    var parameters = TrackParameters(track, listName);
                    long addedTime;
                    // Positions start again at 0 and follow the order of the given list.
                    parameters["@position"] = position++;
                    parameters["@added"] = added.TryGetValue((string)parameters["@trackkey"], out addedTime) ? addedTime : now;
                    // With UNIQUE (list, trackkey), a key given twice ends as one row that holds
                    // the later track and its position, so the stored positions can skip a number.
                    _database.ExecuteNonQuery("INSERT OR REPLACE INTO tracklist (list, trackkey, position, added, listened, data) VALUES (@list, @trackkey, @position, @added, @listened, @data)", parameters);
                }
            });
        }

        /// <summary>
        /// Writes the track's current data and listened state over its stored row. The reason is
        /// only logged.
        /// </summary>
        public bool UpdateTrackInList(DLL_Track track, TrackListType listType, string reason)
        {
            LogWriter.Debug("[" + _name + "] Updating track in [" + listType + "] Reason[" + reason + "] Artist[" + track.Artist + "] Title[" + track.Title + "]");
            bool ok;
            // Without a progress verb no progress event is raised. A track that is not stored in
            // the list changes no row, and the call still returns true.
            WriteTracks(new List<DLL_Track> { track }, listType, "updating tracks", null, out ok);
            return ok;
        }

        /// <summary>
        /// UpdateTrackInList for many tracks, in chunks, raising BulkOperationProgressEvent after each.
        /// </summary>
        public bool UpdateTracksInList(List<DLL_Track> tracks, TrackListType listType, string reason = "Update")
        {
            LogWriter.Debug("[" + _name + "] Updating [" + tracks.Count + "] tracks in [" + listType + "] Reason[" + reason + "]");
            bool ok;
            WriteTracks(tracks, listType, "updating tracks", "Updated", out ok);
            return ok;
        }

        /// <summary>
        /// Writes the tracks' data and listened state over their stored rows, a chunk per
        /// transaction; with progressVerb, BulkOperationProgressEvent follows every chunk. Stops at
        /// the first chunk that fails (ok false). Returns the number of rows changed.
        /// </summary>
        private int WriteTracks(List<DLL_Track> tracks, TrackListType listType, string work, string progressVerb, out bool ok)
        {
            var listName = ListName(listType);
            var changed = 0;
            ok = true;
            // For example, 250 tracks run as chunks of 100, 100 and 50, each in its own
            // transaction, and report "Updated 100 of 250", "Updated 200 of 250" and "Updated 250
            // of 250".
            for (var start = 0; start < tracks.Count; start += BulkOperationChunkSize)
            {
                var chunk = tracks.Skip(start).Take(BulkOperationChunkSize).ToList();
                ok = RunInTransaction(work + " in " + listType, () =>
                {
                    foreach (var track in chunk)
                    {
                        // This only updates: tracks missing from the list are not added, and they
                        // add 0 to changed.
                        changed += _database.ExecuteNonQuery("UPDATE tracklist SET listened = @listened, data = @data WHERE list = @list AND trackkey = @trackkey",
                            TrackParameters(track, listName));
                    }
                });
                // Chunks committed before the failing one stay written.
                if (!ok)
                {
                    break;
                }
                if (progressVerb != null && BulkOperationProgressEvent != null)
                {
                    // The first argument is the size of this chunk; the message carries the
                    // running total.
                    BulkOperationProgressEvent(chunk.Count, progressVerb + " " + (start + chunk.Count) + " of " + tracks.Count);
                }
            }
            return changed;
        }

        public bool RemoveTrackFromList(DLL_Track track, TrackListType listType)
        {
            return RemoveTracksFromList(new List<DLL_Track> { track }, listType);
        }

        public bool RemoveTracksFromList(List<DLL_Track> tracks, TrackListType listType)
        {
            // All removals run in one transaction. Keys that are not in the list delete nothing,
            // and that is not an error.
            return RunInTransaction("removing tracks from " + listType, () =>
            {
                var listName = ListName(listType);
                foreach (var track in tracks)
                {
                    _database.ExecuteNonQuery("DELETE FROM tracklist WHERE list = @list AND trackkey = @trackkey",
                        new Dictionary<string, object> { { "@list", listName }, { "@trackkey", MakeTrackKey(track) } });
                }
            });
        }

        public bool ClearTrackList(TrackListType listType)
        {
            return RunInTransaction("clearing " + listType, () =>
                _database.ExecuteNonQuery("DELETE FROM tracklist WHERE list = @list", new Dictionary<string, object> { { "@list", ListName(listType) } }));
        }

        /// <summary>
        /// Sets the listened state of the tracks (on the objects and in the list), raising
        /// BulkOperationProgressEvent after every chunk. Returns the number of rows changed.
        /// </summary>
        public int MarkTracksListened(List<DLL_Track> tracks, TrackListType listType, bool listened)
        {
            // The objects are changed before the write, so they show the new state whatever the
            // write's outcome.
            foreach (var track in tracks)
            {
                track.Listened = listened;
            }
            bool ok;
            // The success flag is dropped; the result is the number of rows changed, and tracks
            // missing from the list add nothing to it.
            return WriteTracks(tracks, listType, "marking tracks listened", "Marked", out ok);
        }

        /// <summary>
        /// Deletes the playlist's listened tracks and returns how many went.
        /// </summary>
        public int RemoveListenedTracksFromPlaylist()
        {
            try
            {
                // A single statement, so no transaction is used. listened <> 0 matches the 1 that
                // TrackParameters writes.
                return _database.ExecuteNonQuery("DELETE FROM tracklist WHERE list = @list AND listened <> 0",
                    new Dictionary<string, object> { { "@list", PlaylistName } });
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + _name + "] Failed removing listened tracks from playlist", ex);
                return 0;
            }
        }

        private static Dictionary<string, object> TrackParameters(DLL_Track track, string listName)
        {
            return new Dictionary<string, object>
            {
                { "@list", listName },
                { "@trackkey", MakeTrackKey(track) },
                { "@listened", track.Listened ? 1 : 0 },
                { "@data", JsonConvert.SerializeObject(track, DataJsonSettings) }
            };
        }

        // *****************************************************
        // History
        // *****************************************************

        public int GetTrackHistoryCount()
        {
            // COUNT(*) always returns one row. Like most history reads, this is not wrapped in a
            // try, so database errors reach the caller.
            return Convert.ToInt32(_database.ExecuteScalar("SELECT COUNT(*) FROM trackhistory"));
        }

        /// <summary>
        /// Null when the history is empty.
        /// </summary>
        public TrackHistoryItem GetOldestHistoryTrack()
        {
            // ReadHistory returns an empty list when there are no rows, and FirstOrDefault turns
            // that into null.
            return ReadHistory("SELECT id, artist, title, remixer, datelistened FROM trackhistory ORDER BY datelistened ASC LIMIT 1", null).FirstOrDefault();
        }

        /// <summary>
        /// Null when the history is empty.
        /// </summary>
        public TrackHistoryItem GetMostRecentHistoryTrack()
        {
            return ReadHistory("SELECT id, artist, title, remixer, datelistened FROM trackhistory ORDER BY datelistened DESC LIMIT 1", null).FirstOrDefault();
        }

        /// <summary>
        /// One entry per track; hearing a track again moves its date forward.
        /// </summary>
        public bool AddTrackToHistory(DLL_Track trackToAdd, DateTime timeListened)
        {
            // ">= 0" turns the -1 failure value into false.
            return AddTracksToHistory(new List<TrackHistoryItem> { new TrackHistoryItem(trackToAdd, timeListened) }) >= 0;
        }

        /// <summary>
        /// Adds entries (for instance from another device), keeping the later date of an entry
        /// already present. Returns the number of entries written, or -1 on failure.
        /// </summary>
        public long AddTracksToHistory(List<TrackHistoryItem> tracksToAdd)
        {
            long written = 0;
            var ok = RunInTransaction("adding to history", () =>
            {
                foreach (var item in tracksToAdd)
                {
                    // An upsert on the unique track key. A new key is inserted; an existing key
                    // keeps its row, id and stored names and takes the later of the two dates.
                    // Either way one row changes, so written counts entries.
                    written += _database.ExecuteNonQuery(
                        "INSERT INTO trackhistory (trackkey, artist, title, remixer, datelistened) VALUES (@trackkey, @artist, @title, @remixer, @date) " +
                        "ON CONFLICT (trackkey) DO UPDATE SET datelistened = MAX(datelistened, excluded.datelistened)",
                        new Dictionary<string, object>
                        {
                            { "@trackkey", MakeTrackKey(item.Artist, item.Title, item.Remixer) },
                            { "@artist", item.Artist },
                            { "@title", item.Title },
                            { "@remixer", item.Remixer },
                            { "@date", item.DateListened.Ticks }
                        });
                }
            });
            // On failure the whole batch is rolled back and -1 is returned, whatever count written
            // reached.
            return ok ? written : -1;
        }

        public bool AddTracksToHistory(List<DLL_Track> tracksToAdd)
        {
            // Every track in the batch gets the same time.
            var now = DateTime.Now;
            return AddTracksToHistory(tracksToAdd.Select(t => new TrackHistoryItem(t, now)).ToList()) >= 0;
        }

        /// <summary>
        /// The history row id of the track, or -1 when it is not in the history.
        /// </summary>
        public int GetTrackHistoryId(DLL_Track trackToFind)
        {
            var id = _database.ExecuteScalar("SELECT id FROM trackhistory WHERE trackkey = @trackkey",
                new Dictionary<string, object> { { "@trackkey", MakeTrackKey(trackToFind) } });
            // ExecuteScalar gives null when no row matches, which becomes -1.
            return id == null ? -1 : Convert.ToInt32(id);
        }

        public bool RemoveTrackFromHistoryById(int trackHistoryId)
        {
            // True only when a row with that id existed.
            return _database.ExecuteNonQuery("DELETE FROM trackhistory WHERE id = @id",
                       new Dictionary<string, object> { { "@id", trackHistoryId } }) > 0;
        }

        public bool TrackInHistory(DLL_Track trackToFind)
        {
            return GetTrackHistoryId(trackToFind) > -1;
        }

        public bool CleanUpTrackHistory(DateTime beforeDate)
        {
            try
            {
                // The comparison is strict, so entries dated exactly at beforeDate stay.
                var removed = _database.ExecuteNonQuery("DELETE FROM trackhistory WHERE datelistened < @date",
                    new Dictionary<string, object> { { "@date", beforeDate.Ticks } });
                LogWriter.Info("[" + _name + "] Removed [" + removed + "] history entries before [" + beforeDate + "]");
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + _name + "] Failed cleaning up history", ex);
                return false;
            }
        }

        /// <summary>
        /// Every history entry, oldest first.
        /// </summary>
        public List<TrackHistoryItem> LoadTrackHistoryTitles()
        {
            return ReadHistory("SELECT id, artist, title, remixer, datelistened FROM trackhistory ORDER BY datelistened ASC", null);
        }

        /// <summary>
        /// The distinct artist strings of the history with their entry counts, most frequent first.
        /// </summary>
        public Queue<RawTrackHistoryArtist> LoadTrackHistoryArtists()
        {
            var artists = new Queue<RawTrackHistoryArtist>();
            // Grouping is by the exact artist text, so case or spelling variants are counted
            // separately and NULL artists form one group; artists with equal counts sort by name.
            foreach (DataRow row in _database.GetDataTable("SELECT artist, COUNT(*) AS count FROM trackhistory GROUP BY artist ORDER BY count DESC, artist").Rows)
            {
                artists.Enqueue(new RawTrackHistoryArtist(row["artist"] as string, Convert.ToInt32(row["count"])));
            }
            return artists;
        }

        public bool ClearTrackHistory()
        {
            try
            {
                _database.ExecuteNonQuery("DELETE FROM trackhistory");
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + _name + "] Failed clearing history", ex);
                return false;
            }
        }

        private List<TrackHistoryItem> ReadHistory(string sql, Dictionary<string, object> parameters)
        {
            var items = new List<TrackHistoryItem>();
            // Stored ticks come back through new DateTime(ticks) as a value of unspecified kind
            // that holds the local time that was saved.
            foreach (DataRow row in _database.GetDataTable(sql, parameters).Rows)
            {
                items.Add(new TrackHistoryItem(row["artist"] as string, row["title"] as string, row["remixer"] as string,
                    new DateTime(Convert.ToInt64(row["datelistened"])))
                {
                    Id = Convert.ToInt64(row["id"])
                });
            }
            return items;
        }

        // *****************************************************
        // Actions
        // *****************************************************

        /// <summary>
        /// From now on SaveAction keeps the actions in memory until PurgeBatchQueue writes them in
        /// one transaction. Starting again drops what was queued.
        /// </summary>
        public void StartBatchQueue()
        {
            lock (_batchLock)
            {
                // Actions already queued are discarded, not written.
                _batchQueue = new List<Action>();
            }
        }

        /// <summary>
        /// Writes the queued actions and stops batching. Returns how many were written.
        /// </summary>
        public int PurgeBatchQueue()
        {
            List<Action> queued;
            lock (_batchLock)
            {
                // The queue is swapped out under the lock, so SaveAction calls from this point
                // write directly while this batch is written.
                queued = _batchQueue ?? new List<Action>();
                _batchQueue = null;
            }
            var written = 0;
            // All queued actions go in one transaction; if it fails it is rolled back, and the
            // queue has already been emptied.
            RunInTransaction("writing batched actions", () =>
            {
                foreach (var action in queued)
                {
                    InsertAction(action);
                    written++;
                }
            });
            return written;
        }

        /// <summary>
        /// Stores the action and returns its id (also set on the action), 0 while batching, or -1
        /// on failure.
        /// </summary>
        public long SaveAction(Action action)
        {
            // The check and the add share _batchLock with PurgeBatchQueue, so each action is
            // either queued before the swap or written directly after it.
            lock (_batchLock)
            {
                if (_batchQueue != null)
                {
                    _batchQueue.Add(action);
                    return 0;
                }
            }

            long id = -1;
            // Even a single action gets its own transaction, so the insert and the LastInsertRowId
            // read inside InsertAction happen under one hold of the lock.
            var ok = RunInTransaction("saving action " + action.Code, () => { id = InsertAction(action); });
            return ok ? id : -1;
        }

        private long InsertAction(Action action)
        {
            // eventname is filled from action.Data only when Data is a string, and the
            // custom-event queries search that column. type stores FullName plus the assembly's
            // short name, which is the form Type.GetType resolves in ReadActions. Declaring Action
            // as the type lets TypeNameHandling.Auto record the concrete type when it differs.
            _database.ExecuteNonQuery("INSERT INTO actions (code, status, date, eventname, type, data) VALUES (@code, @status, @date, @eventname, @type, @data)",
                new Dictionary<string, object>
                {
                    { "@code", (int)action.Code },
                    { "@status", (int)action.Status },
                    { "@date", action.Date.Ticks },
                    { "@eventname", action.Data as string },
                    { "@type", action.GetType().FullName + ", " + action.GetType().Assembly.GetName().Name },
                    { "@data", JsonConvert.SerializeObject(action, typeof(Action), ActionJsonSettings) }
                });
            // Read while the transaction still holds the database lock, so no other insert can
            // come in between; the id is also set on the caller's object.
            action.ActionID = _database.LastInsertRowId();
            return action.ActionID;
        }

        public List<Action> GetActions(ActionCode code, ActionStatus status)
        {
            // Oldest first; the id breaks ties between actions recorded in the same tick.
            return ReadActions("SELECT id, status, type, data FROM actions WHERE code = @code AND status = @status ORDER BY date, id",
                new Dictionary<string, object> { { "@code", (int)code }, { "@status", (int)status } });
        }

        /// <summary>
        /// The oldest actions of the given codes and status, at most numberToFetch of them.
        /// </summary>
        public List<Action> GetActions(List<ActionCode> codes, ActionStatus status, int numberToFetch)
        {
            // Numbered @codeN parameters are added to this same dictionary. A negative
            // numberToFetch reaches SQLite's LIMIT, which treats it as no limit.
            var parameters = new Dictionary<string, object> { { "@status", (int)status }, { "@limit", numberToFetch } };
            return ReadActions("SELECT id, status, type, data FROM actions WHERE status = @status AND code IN (" + CodeParameters(codes, parameters) +
                               ") ORDER BY date, id LIMIT @limit", parameters);
        }

        /// <summary>
        /// How many actions of the given codes have the status.
        /// </summary>
        public int CountActions(List<ActionCode> codes, ActionStatus status)
        {
            var parameters = new Dictionary<string, object> { { "@status", (int)status } };
            return Convert.ToInt32(_database.ExecuteScalar("SELECT COUNT(*) FROM actions WHERE status = @status AND code IN (" +
                                                           CodeParameters(codes, parameters) + ")", parameters));
        }

        /// <summary>
        /// The most recent custom event action of that name, whatever its status; null if none.
        /// </summary>
        public Action GetLastCustomEventActionWithName(CustomEvent customEvent)
        {
            // The name is matched as customEvent.ToString() against the eventname column that
            // InsertAction fills.
            return ReadActions("SELECT id, status, type, data FROM actions WHERE code = @code AND eventname = @name ORDER BY date DESC, id DESC LIMIT 1",
                new Dictionary<string, object> { { "@code", (int)ActionCode.ActionCustomEvent }, { "@name", customEvent.ToString() } }).FirstOrDefault();
        }

        /// <summary>
        /// Deletes the custom event actions of that name that are not consumed yet.
        /// </summary>
        public int CleanCustomEventActionsWithName(string name)
        {
            // Only NotConsumed rows are deleted; consumed and dead ones are left to
            // CleanDeadActions.
            return _database.ExecuteNonQuery("DELETE FROM actions WHERE code = @code AND eventname = @name AND status = @status",
                new Dictionary<string, object>
                {
                    { "@code", (int)ActionCode.ActionCustomEvent }, { "@name", name }, { "@status", (int)ActionStatus.NotConsumed }
                });
        }

        public int MarkActionsConsumed(List<Action> actions)
        {
            // Uses the ActionID that InsertAction or ReadActions set on each action.
            return MarkActionsConsumed(actions.Select(a => a.ActionID).ToList());
        }

        public int MarkActionsConsumed(List<long> actionIds)
        {
            var changed = 0;
            // One transaction covers all ids; ids that are not found change nothing.
            RunInTransaction("marking actions consumed", () =>
            {
                foreach (var id in actionIds)
                {
                    changed += _database.ExecuteNonQuery("UPDATE actions SET status = @consumed WHERE id = @id",
                        new Dictionary<string, object> { { "@consumed", (int)ActionStatus.Consumed }, { "@id", id } });
                }
            });
            return changed;
        }

        /// <summary>
        /// Marks every unconsumed device-to-device sync action consumed.
        /// </summary>
        public int MarkSyncActionsConsumed()
        {
            var parameters = new Dictionary<string, object> { { "@consumed", (int)ActionStatus.Consumed }, { "@notconsumed", (int)ActionStatus.NotConsumed } };
            // The 16 SyncActionCodes become @code0 to @code15, next to the two status parameters.
            return _database.ExecuteNonQuery("UPDATE actions SET status = @consumed WHERE status = @notconsumed AND code IN (" +
                                             CodeParameters(SyncActionCodes, parameters) + ")", parameters);
        }

        /// <summary>
        /// Marks unconsumed actions of the given codes recorded before the threshold dead.
        /// </summary>
        public int ExpireActions(List<ActionCode> codes, DateTime threshold)
        {
            var parameters = new Dictionary<string, object>
            {
                { "@dead", (int)ActionStatus.Dead }, { "@notconsumed", (int)ActionStatus.NotConsumed }, { "@threshold", threshold.Ticks }
            };
            // Only rows that are still NotConsumed and strictly older than the threshold change;
            // consumed rows keep their status.
            return _database.ExecuteNonQuery("UPDATE actions SET status = @dead WHERE status = @notconsumed AND date < @threshold AND code IN (" +
                                             CodeParameters(codes, parameters) + ")", parameters);
        }

        /// <summary>
        /// Deletes the actions that are finished with: dead ones and consumed ones.
        /// </summary>
        public int CleanDeadActions()
        {
            // Unconsumed actions are never removed here.
            return _database.ExecuteNonQuery("DELETE FROM actions WHERE status IN (@dead, @consumed)",
                new Dictionary<string, object> { { "@dead", (int)ActionStatus.Dead }, { "@consumed", (int)ActionStatus.Consumed } });
        }

        private static string CodeParameters(IEnumerable<ActionCode> codes, Dictionary<string, object> parameters)
        {
            var names = new List<string>();
            foreach (var code in codes)
            {
                var name = "@code" + names.Count;
                parameters[name] = (int)code;
                names.Add(name);
            }
            return names.Count == 0 ? "NULL" : string.Join(", ", names);
        }

        private List<Action> ReadActions(string sql, Dictionary<string, object> parameters)
        {
            var actions = new List<Action>();
            foreach (DataRow row in _database.GetDataTable(sql, parameters).Rows)
            {
                try
                {
                    // throwOnError true turns an unknown type into an exception, which is caught
                    // below so the row is logged and skipped.
                    var type = Type.GetType((string)row["type"], true);
                    if (!typeof(Action).IsAssignableFrom(type))
                    {
                        // A stored type that is not an Action is skipped without logging.
                        continue;
                    }
                    // Deserialised as the stored concrete type; any nested type names in the JSON
                    // go through ProgramTypesBinder.
                    var action = (Action)JsonConvert.DeserializeObject((string)row["data"], type, ActionJsonSettings);
                    action.ActionID = Convert.ToInt64(row["id"]);
                    // Id and status are taken from the columns, because the status updates change
                    // those columns without touching the JSON.
                    action.Status = (ActionStatus)Convert.ToInt32(row["status"]);
                    actions.Add(action);
                }
                catch (Exception ex)
                {
                    LogWriter.Error("[" + _name + "] Unreadable action [" + row["id"] + "]", ex);
                }
            }
            return actions;
        }

        // *****************************************************
        // Facebook state and keyed objects
        // *****************************************************

        /// <summary>
        /// A fresh state when none is stored.
        /// </summary>
        public FacebookState LoadFacebookState()
        {
            return RetrieveObject<FacebookState>(ObjectFacebookState, null) ?? new FacebookState();
        }

        public bool SaveFacebookState(FacebookState state)
        {
            return StoreObject(state, ObjectFacebookState, null);
        }

        /// <summary>
        /// Stores the object as JSON under the key, encrypted with the phrase when one is given. A
        /// null object removes the key.
        /// </summary>
        public bool StoreObject<T>(T objectToSave, string key, string encryptionPhrase)
        {
            try
            {
                // Null deletes the key, and a key that is not there is not an error. For a value
                // type T this branch never runs.
                if (objectToSave == null)
                {
                    _database.ExecuteNonQuery("DELETE FROM objectstore WHERE key = @key", new Dictionary<string, object> { { "@key", key } });
                    return true;
                }
                var value = JsonConvert.SerializeObject(objectToSave, DataJsonSettings);
                if (!string.IsNullOrEmpty(encryptionPhrase))
                {
                    // The JSON text is what gets encrypted, so RetrieveObject must be given the
                    // same phrase, and a value stored without a phrase must be read without one.
                    value = Encrypt(value, encryptionPhrase);
                }
                _database.ExecuteNonQuery("INSERT OR REPLACE INTO objectstore (key, value) VALUES (@key, @value)",
                    new Dictionary<string, object> { { "@key", key }, { "@value", value } });
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + _name + "] Failed storing object [" + key + "]", ex);
                return false;
            }
        }

        /// <summary>
        /// The object stored under the key, or the default when there is none or it cannot be read
        /// with the phrase given.
        /// </summary>
        public T RetrieveObject<T>(string key, string encryptionPhrase)
        {
            try
            {
                var value = _database.ExecuteScalar("SELECT value FROM objectstore WHERE key = @key", new Dictionary<string, object> { { "@key", key } });
                if (value == null)
                {
                    return default(T);
                }
                if (!string.IsNullOrEmpty(encryptionPhrase))
                {
                    // A wrong phrase, or a phrase given for an unencrypted value, usually fails in
                    // Base64 decoding or decryption, or yields text that is not JSON. Each of
                    // these is caught below and gives the default.
                    value = Decrypt(value, encryptionPhrase);
                }
                return JsonConvert.DeserializeObject<T>(value, DataJsonSettings);
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + _name + "] Failed retrieving object [" + key + "]", ex);
                return default(T);
            }
        }

        private static string Encrypt(string plainText, string phrase)
        {
            // A fresh random 16-byte salt for every value, so the same object and phrase encrypt
            // differently each time.
            var salt = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            // PBKDF2 with 10000 iterations turns the phrase and salt into a 32-byte key, so AES
            // runs with a 256-bit key; Decrypt must use the same iteration count and salt.
            using (var keyDerivation = new Rfc2898DeriveBytes(phrase, salt, 10000))
            using (var aes = Aes.Create())
            {
                aes.Key = keyDerivation.GetBytes(32);
                // A random IV for every value; Aes.Create defaults to CBC mode with PKCS7 padding.
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var plain = Encoding.UTF8.GetBytes(plainText);
                    var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    // Layout: 16 bytes of salt, 16 bytes of IV, then the ciphertext, all
                    // Base64-encoded. For example, 40 bytes of JSON pad to 48 cipher bytes, giving
                    // 80 bytes and 108 Base64 characters.
                    return Convert.ToBase64String(salt.Concat(aes.IV).Concat(cipher).ToArray());
                }
            }
        }

        private static string Decrypt(string cipherText, string phrase)
        {
            var bytes = Convert.FromBase64String(cipherText);
            // Splits Encrypt's layout: bytes 0–15 are the salt and bytes 16–31 the IV.
            var salt = bytes.Take(16).ToArray();
            var iv = bytes.Skip(16).Take(16).ToArray();
            using (var keyDerivation = new Rfc2898DeriveBytes(phrase, salt, 10000))
            using (var aes = Aes.Create())
            {
                aes.Key = keyDerivation.GetBytes(32);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    // The ciphertext starts at offset 32; a wrong key usually fails the padding
                    // check and throws.
                    var plain = decryptor.TransformFinalBlock(bytes, 32, bytes.Length - 32);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        // *****************************************************
        // Helpers
        // *****************************************************

        private bool RunInTransaction(string what, System.Action work)
        {
            // Returns false without running work when the transaction cannot start.
            if (!_database.StartTransaction())
            {
                return false;
            }
            try
            {
                // work makes its calls through _database on this thread, which already holds the
                // lock, so the reentrant lock lets them run inside the transaction.
                work();
                // A failed commit also returns false; the transaction is disposed either way.
                return _database.CommitTransaction();
            }
            catch (Exception ex)
            {
                // Rollback releases the lock taken by StartTransaction; without it, every other
                // thread's database call would block.
                _database.RollbackTransaction();
                LogWriter.Error("[" + _name + "] Failed " + what, ex);
                return false;
            }
        }

        private void RaiseShowMessageEvent(string title, string message, MessageType messageType, MessageButtons messageButtons)
        {
            if (ShowMessageEvent != null)
            {
                // The return value is ignored, and with no handler the message is dropped.
                ShowMessageEvent(title, message, messageType, messageButtons);
            }
        }

        /// <summary>
        /// Lets stored actions name only types of the program and the framework.
        /// </summary>
        private class ProgramTypesBinder : Newtonsoft.Json.Serialization.DefaultSerializationBinder
        {
            /// <summary>
            /// Compared against the short assembly name only, so any version or public key token is
            /// accepted.
            /// </summary>
            private static readonly string[] AllowedAssemblies = { "APICommon", "Core", "mscorlib", "System", "System.Core" };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // For example, "Core, Version=…" becomes "Core"; a null assembly name is passed
                // straight to the default binder.
                var shortName = assemblyName == null ? null : assemblyName.Split(',')[0].Trim();
                if (shortName != null && !AllowedAssemblies.Contains(shortName))
                {
                    // ReadActions catches this exception, so only the affected action is dropped.
                    throw new JsonSerializationException("Type [" + typeName + "] from [" + assemblyName + "] is not allowed");
                }
                return base.BindToType(assemblyName, typeName);
            }
        }
    }
}
