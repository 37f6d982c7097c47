/*
 * Holds the registered track datasources and routes work to them: finding one by name, domain or
 * preview URL, filtering them for search, price rechecks and charts, and pricing tracks across
 * them. Per-datasource suppressed genres, on/off settings and last fetch times are loaded through
 * the data access manager. The cascade methods push the first two into each datasource, and
 * Persist saves all three. A shared cursor walks the datasource list for the chunk-fetch methods;
 * ResetAllCursors starts a new pass. Static helpers build and parse preview URLs that carry a
 * RESOLVE[...] or SESSION[...] prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using APICommon;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using Core.AutoSync;
using Core.DataAccess;
using Core.WebClientWrapper;

namespace Core
{
    public class DatasourceManager
    {
        /// <summary>
        /// Raised with a datasource's name when that datasource reports an authentication error.
        /// The constructor wires every registered datasource to
        /// HandleTrackDatasourceAuthenticationError, which forwards to this event.
        /// </summary>
        internal delegate void AuthenticationErrorEventHandler(string sourceLabel);
        internal event AuthenticationErrorEventHandler AuthenticationError;

        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IDataAccessManager _dataAccessManager;
        /// <summary>
        /// Static, so the value is shared by every instance. The constructor and
        /// SetDefaultFetchDays overwrite it, and GetDefaultFetchFromDate reads it. It stays 4
        /// unless the settings give a positive timespan.
        /// </summary>
        private static int _defaultFetchDays = 4;
        private readonly List<TrackDatasource> _datasources = new List<TrackDatasource>();
        /// <summary>
        /// Also static, so constructing another manager replaces the settings seen by all
        /// instances.
        /// </summary>
        private static DLL_Settings _appSettings;
        private IRateLimitManager _rateLimitManager;
        /// <summary>
        /// Index into _datasources used by the chunk-fetch methods. -1 means no datasource has been
        /// visited yet, and a value equal to the count means the walk has passed the last one.
        /// </summary>
        private int _datasourceCursor = -1;
        /// <summary>
        /// Keyed by the filter mode's text followed by a chunk fetch URL. Each value is the time
        /// captured at the start of the last fetch of that URL that ran to its final page.
        /// </summary>
        private SerializableDictionary<string, DateTime> _lastFetchTimes = new SerializableDictionary<string, DateTime>();
        /// <summary>
        /// Maps datasource name to genre key to flag. True means the genre is suppressed; false
        /// means it is selected.
        /// </summary>
        private SerializableDictionary<string, SerializableDictionary<string, Boolean>> _suppressedGenres = new SerializableDictionary<string, SerializableDictionary<string, Boolean>>();
        /// <summary>
        /// Maps datasource name to setting name to flag; the setting names read in this class are
        /// UseWhenSearching and UseWhenRecheckingPrices.
        /// </summary>
        private SerializableDictionary<string, SerializableDictionary<string, Boolean>> _datasourceSettings = new SerializableDictionary<string, SerializableDictionary<string, Boolean>>();

        public DatasourceManager(List<TrackDatasource> datasources, IDataAccessManager dataAccessManager, DLL_Settings appSettings, IRateLimitManager rateLimitManager)
        {
            // Loads the three stored maps and prunes entries for datasources that are no longer
            // registered. It then marks new genres suppressed before cascading, so every
            // datasource starts with a complete genre list.
            LogWriter.Info(String.Format("Setting up DatasourceManager with [{0}] datasources", datasources.Count));
            _appSettings = appSettings;
            _datasources = datasources;
            _dataAccessManager = dataAccessManager;

            _lastFetchTimes = _dataAccessManager.LoadLastFetchTimes();
            _suppressedGenres = _dataAccessManager.LoadSupressedGenres();
            _datasourceSettings = _dataAccessManager.LoadDatasourceSettings();
            _rateLimitManager = rateLimitManager;

            // Ensure cleanup of supressed genres for removed datasources
            foreach (var supressedGenreDatasource in new List<string>(_suppressedGenres.Keys))
            {
                // The keys are copied into a new list so entries can be removed while looping;
                // removing during enumeration of the live key collection would throw. An entry
                // survives only if a registered datasource's name equals it exactly.
                bool found = false;
                foreach (var datasource in GetAllRegisteredDatasources())
                {
                    if (supressedGenreDatasource.Equals(datasource.GetName()))
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    _suppressedGenres.Remove(supressedGenreDatasource);
                    LogWriter.Debug(String.Format("Supressed genres for Datasource [{0}] no longer valid so removed", supressedGenreDatasource));
                }
            }

            // Ensure cleanup of datasource settings for removed datasources
            foreach (var datasourceSetting in new List<string>(_datasourceSettings.Keys))
            {
                // Same pruning for datasource settings: a key with no registered datasource of
                // exactly that name is dropped.
                bool found = false;
                foreach (var datasource in GetAllRegisteredDatasources())
                {
                    if (datasourceSetting.Equals(datasource.GetName()))
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    _datasourceSettings.Remove(datasourceSetting);
                    LogWriter.Debug(String.Format("Datasource settings for Datasource [{0}] no longer valid so removed", datasourceSetting));
                }
            }

            // Only a positive timespan replaces the default. The cast truncates, so 4.9 days
            // becomes 4, and a positive span under one day becomes 0.
            if (_appSettings.DefaultFetchTimespan.TotalDays > 0)
            {
                _defaultFetchDays = (int)_appSettings.DefaultFetchTimespan.TotalDays;
            }

            // Order matters. New genres must be added as suppressed before CascadeSupressedGenres
            // pushes the lists into the datasources and re-initialises them.
            SetNewGenresToSupressed();
            CascadeSupressedGenres();
            CascadeDatasourceSettings();


            //Assign an event handler for detection of datasource Authentication errors.
            foreach (var trackDatasource in _datasources)
            {
                // Each datasource's authentication error is forwarded through this manager's own
                // event, so listeners subscribe once here rather than to every datasource.
                trackDatasource.AuthenticationError += new TrackDatasource.AuthenticationErrorEventHandler(this.HandleTrackDatasourceAuthenticationError);
            }

            foreach (var trackDatasource in _datasources)
            {
                // Only datasources with a configuration and a positive per-minute limit are given
                // a rate here; the rest are not passed to the rate limit manager.
                if (trackDatasource.Configuration != null)
                {
                    if (trackDatasource.Configuration.RequestRateLimitPerMinute > 0)
                    {
                        _rateLimitManager.SetRate(trackDatasource.GetName(), trackDatasource.Configuration.RequestRateLimitPerMinute);
                    }
                }
            }


        }

        private void HandleTrackDatasourceAuthenticationError(string sourceName)
        {
            // Null-conditional invoke, so nothing happens when there are no subscribers.
            AuthenticationError?.Invoke(sourceName);
        }

        internal Dictionary<string, long> GetConfigurationVersionInformation()
        {
            // Maps each configured datasource's name to its configuration version, leaving out
            // unconfigured ones. Dictionary.Add throws if two configured datasources share a name.
            var toReturn = new Dictionary<string, long>();
            foreach (var trackDatasource in _datasources)
            {
                if (trackDatasource.Configuration != null)
                {
                    toReturn.Add(trackDatasource.GetName(), trackDatasource.Configuration.ConfigurationVersion);
                }
            }
            return toReturn;
        }

        internal int GetMaxPreviewSizeFromPreviewURL(string url, TrackDatasource datasource)
        {

            // Returns the configured MaxPreviewSeconds only when it is positive. A null
            // datasource, a missing configuration or a value of zero or less all give 0.
            if (datasource != null)
            {
                if (datasource.Configuration != null)
                {
                    if (datasource.Configuration.MaxPreviewSeconds > 0)
                    {
                        return datasource.Configuration.MaxPreviewSeconds;
                    }
                }
            }

            return 0;
        }

        internal List<TrackDatasource> GetDatasourcesForTrack(DLL_Track track)
        {
            var toReturn = new List<TrackDatasource>();
            // Looks up each of the track's sources by exact name and drops names that aren't
            // registered. A source listed twice on the track appears twice in the result.
            foreach (var trackSource in track.Sources)
            {
                var trackDatasource = GetRegisteredDatasourceByName(trackSource.Source);
                if (trackDatasource != null)
                {
                    toReturn.Add(trackDatasource);
                }
            }
            return toReturn;
        }

        internal bool AtLeastOneDatasourceHasContentRights(DLL_Track track)
        {
            // True as soon as any registered source of the track has a configuration granting
            // offline content rights. Unregistered or unconfigured sources count as no rights.
            var datasources = GetDatasourcesForTrack(track);
            foreach (var source in datasources)
            {
                if (source.Configuration != null)
                {
                    if (source.Configuration.HasOfflineContentRights) return true;
                }
            }
            return false;
        }

        internal TrackDatasource GetDatasourceFromPreviewURL(string url, List<DLL_TrackSource> trackSources)
        {
            // A null or empty URL gives null without the sources being examined.
            if (!String.IsNullOrEmpty(url))
            {
                // With a single source, that source's registered datasource is returned without
                // checking the URL. The result may be null if the name isn't registered.
                if (trackSources.Count == 1)
                {
                    // Can only be one match, no need to do any checking
                    return GetRegisteredDatasourceByName(trackSources[0].Source);
                }
                // Otherwise every registered datasource is tried in registration order. It matches
                // when the URL contains its preview domain or base domain as a plain substring,
                // and the first hit wins. Empty domains are skipped because Contains("") is always
                // true and would match every URL.
                foreach (var trackDatasource in GetAllRegisteredDatasources())
                {
                    if (trackDatasource.Configuration != null)
                    {
                        if ((!String.IsNullOrEmpty(trackDatasource.Configuration.PreviewDomain) &&
                                    url.Contains(trackDatasource.Configuration.PreviewDomain)) ||
                                   (!String.IsNullOrEmpty(trackDatasource.Configuration.BaseDatasourceDomain) &&
                                    url.Contains(trackDatasource.Configuration.BaseDatasourceDomain)))
                        {
                            return trackDatasource;
                        }
                    }
                }

                // When no domain matched, one fixed source name serves as a fallback, with a
                // warning logged, if the track lists that source. Otherwise the result is null.
                if (trackSources.Where(source => source.Source == "Bandcamp").Any())
                {
                    LogWriter.Warn(String.Format("Failed GetDatasourceFromPreviewURL URL[{0}] Sources[{1}] defaulted to Bandcamp, is that right?", url, trackSources));
                    return GetRegisteredDatasourceByName("Bandcamp");
                }
            }
            return null;
        }

        internal SerializableDictionary<string, DateTime> GetLastFetchTimes()
        {
            // Returns the live dictionary, so changes the caller makes are seen here and are saved
            // by the next Persist.
            return _lastFetchTimes;
        }

        internal void SetLastFetchTimes(SerializableDictionary<string, DateTime> lastFetchTimes)
        {
            // Replaces the map in memory only. Nothing is stored until Persist or the next
            // GetNextChunk that saves.
            _lastFetchTimes = lastFetchTimes;
        }

        public DatasourceUserSettings GetDatasourceUserSettings()
        {
            // The returned object holds this manager's dictionary instances, so editing it edits
            // the manager's state.
            return new DatasourceUserSettings() { DatasourceSettings = _datasourceSettings, SuppressedGenres = _suppressedGenres };
        }

        public void SetDatasourceUserSettings(DatasourceUserSettings settings)
        {
            // Replaces both maps and then calls Persist, which cascades them into the datasources
            // before saving.
            _datasourceSettings = settings.DatasourceSettings;
            _suppressedGenres = settings.SuppressedGenres;
            Persist();
        }

        public string BuildSeeItOnURL(DLL_TrackSource source)
        {
            var trackDatasource = GetRegisteredDatasourceByName(source.Source);
            // Falls back to the stored URL unchanged when the source name isn't registered.
            return trackDatasource == null ? source.URL : trackDatasource.BuildSeeItOnURL(source.URL);
        }

        public void SetGeoLocationOnDatasources(string geoLocationCountryCode)
        {
            foreach (var datasource in _datasources)
            {
                datasource.SetGeoLocation(geoLocationCountryCode);
            }
        }

        public void SetDefaultFetchDays(int defaultFetchDays)
        {
            // Changes the shared static value that GetDefaultFetchFromDate uses for later fetches
            // by every instance.
            _defaultFetchDays = defaultFetchDays;
        }

        public void ReloadLastFetchTimes()
        {
            _lastFetchTimes = _dataAccessManager.LoadLastFetchTimes();
        }

        public void ClearLastFetchTimes()
        {
            // Clears memory only; the empty map reaches storage on the next Persist or
            // GetNextChunk save.
            _lastFetchTimes = new SerializableDictionary<string, DateTime>();
        }

        public void ClearLastFetchTime(string key)
        {
            // The key must have the form GetNextChunk builds: the filter mode's text followed by
            // the fetch URL.
            _lastFetchTimes.Remove(key);
        }

        public void ReloadSupressedGenres()
        {
            _suppressedGenres = _dataAccessManager.LoadSupressedGenres();
            CascadeSupressedGenres(); // Update datasources
        }

        public void ReloadDatasourceSettings()
        {
            _datasourceSettings = _dataAccessManager.LoadDatasourceSettings();
            CascadeDatasourceSettings(); // Update datasources
        }

        public void SetNewGenresToSupressed()
        {
            // Default new genres to supressed
            foreach (var datasource in GetAllRegisteredDatasources())
            {
                // Only datasources that can get latest keep a genre list. A missing datasource
                // entry is created empty. Each offered genre with no entry yet is then added as
                // suppressed, and existing choices are kept. No cascade happens here, so callers
                // must cascade or Persist before the datasources see the additions.
                if (datasource.CanGetLatest)
                {
                    // Ensure datasource has genre to supress list
                    if (!_suppressedGenres.ContainsKey(datasource.GetName()))
                    {
                        _suppressedGenres.Add(datasource.GetName(), new SerializableDictionary<string, Boolean>());
                    }

                    var genresToSupress = _suppressedGenres[datasource.GetName()];

                    foreach (var availableGenre in datasource.GetAllGenres())
                    {
                        if (!genresToSupress.ContainsKey(availableGenre.Key))
                        {
                            genresToSupress.Add(availableGenre.Key, true);
                        }
                    }
                }
            }
        }

        public bool CurrentDatasourceRequiresFollow()
        {
            // Returns false once the cursor has passed the last datasource; otherwise asks the
            // current datasource. The cursor must be on a datasource or past the end, because at
            // -1 the list index is out of range.
            return _datasourceCursor < _datasources.Count && (_datasources[_datasourceCursor].FollowRequired());
        }


        public bool CancelFetchingFromCurrentGenre()
        {
            // Delegates to the current datasource and returns false when the cursor has passed the
            // end.
            return _datasourceCursor < _datasources.Count && (_datasources[_datasourceCursor].CancelFetchingFromCurrentGenre());
        }

        public bool ResolveExtendedTrackDataUsingCurrentDatasource(DLL_Track trackToResolve)
        {
            // Uses whichever datasource the cursor is on, with no bounds check, so the cursor must
            // point at a datasource when this is called.
            return _datasources[_datasourceCursor].ResolveExtendedTrackData(trackToResolve);
        }

        public bool ResolveExtendedTrackData(DLL_Track trackToResolve)
        {
            // Only preview URLs with the RESOLVE prefix are handled, and the datasource name
            // inside the brackets selects the datasource. False comes back if the prefix is
            // missing or the name isn't registered.
            if (UrlNeedsResolving(trackToResolve.GetPreviewURL()))
            {
                var datasource = GetRegisteredDatasourceByName(ExtractDatasourceNameFromPreviewUrl(trackToResolve.GetPreviewURL()));
                if (datasource != null)
                {
                    return (datasource.ResolveExtendedTrackData(trackToResolve));
                }
            }
            return false;
        }

        private void CascadeSupressedGenres()
        {
            // Update datasources from genre to supress list
            foreach (var datasource in _datasources)
            {
                // Each datasource that can get latest gets its stored suppressed-genre list, or an
                // empty one if none is stored, and is then re-initialised so the list takes
                // effect. Datasources without get-latest are left untouched.
                if (datasource.CanGetLatest)
                {
                    if (_suppressedGenres.ContainsKey(datasource.GetName()))
                    {
                        datasource.SetSupressedGenres(_suppressedGenres[datasource.GetName()]);
                        datasource.Initialise();
                    }
                    else
                    {
                        datasource.SetSupressedGenres(new Dictionary<string, Boolean>());
                        datasource.Initialise();
                    }
                }
            }
        }

        private void CascadeDatasourceSettings()
        {
            // Update datasources from datasource settings
            foreach (var datasource in _datasources)
            {
                // Each flag falls back to true when the datasource's entry or the flag itself is
                // missing. A datasource with no stored settings is therefore set for both
                // searching and price rechecks.
                if (_datasourceSettings.ContainsKey(datasource.GetName()) && _datasourceSettings[datasource.GetName()].ContainsKey("UseWhenSearching"))
                {
                    datasource.SetUseWhenSearching(_datasourceSettings[datasource.GetName()]["UseWhenSearching"]);
                }
                else
                {
                    datasource.SetUseWhenSearching(true);
                }

                if (_datasourceSettings.ContainsKey(datasource.GetName()) && _datasourceSettings[datasource.GetName()].ContainsKey("UseWhenRecheckingPrices"))
                {
                    datasource.SetUseWhenRecheckingPrices(_datasourceSettings[datasource.GetName()]["UseWhenRecheckingPrices"]);
                }
                else
                {
                    datasource.SetUseWhenRecheckingPrices(true);
                }
            }
        }

        public SerializableDictionary<string, SerializableDictionary<string, Boolean>> GetSupressedGenres()
        {
            // Returns the live map; edits by the caller change this manager's state without
            // cascading.
            return _suppressedGenres;
        }

        // Source / Genre / Bool
        public List<string> GetAllSelectedDatasourceNames()
        {
            // A datasource counts as selected when at least one of its genres is false. For
            // example, {A: {x: true, y: false}, B: {z: true}} gives [A]. A datasource with an
            // empty genre map never appears.
            var toReturn = new List<string>();
            foreach (var source in _suppressedGenres.Keys)
            {
                foreach (var genre in _suppressedGenres[source])
                {
                    if (genre.Value == false && !toReturn.Contains(source))
                        toReturn.Add(source);
                }
            }
            return toReturn;
        }


        public List<string> GetAllSelectedGenres()
        {
            // Collects every unsuppressed genre across all datasources and normalises it through
            // GenreManager, so a genre offered by two datasources appears once. The result is
            // sorted with the default string comparer.
            var toReturn = new List<string>();
            foreach (var source in _suppressedGenres.Keys)
            {
                foreach (var genre in _suppressedGenres[source])
                {
                    if (genre.Value == false)
                    {
                        var normalisedGenre = GenreManager.GetNormalisedGenreKey(genre.Key);
                        if (!toReturn.Contains(normalisedGenre))
                        {
                            toReturn.Add(normalisedGenre);
                        }
                    }
                }
            }

            toReturn.Sort();
            return toReturn;
        }

        public SerializableDictionary<string, SerializableDictionary<string, Boolean>> GetDatasourceSettings()
        {
            return _datasourceSettings;
        }


        public void SetSupressedGenres(SerializableDictionary<string, SerializableDictionary<string, Boolean>> supressedGenres)
        {
            // Replaces the map and cascades it into the datasources but does not save it; Persist
            // stores it.
            _suppressedGenres = supressedGenres;
            CascadeSupressedGenres();

        }

        private static DateTime GetDefaultFetchFromDate()
        {
            // Returns midnight today minus (days - 1) days, so the window covers that many
            // calendar days including today. With the default of 4, the start is midnight three
            // days before today.
            return DateTime.Today.AddDays(1 - _defaultFetchDays);
        }

        public List<TrackDatasource> GetAllRegisteredDatasources()
        {
            // Returns the live registration list, not a copy.
            return _datasources;
        }

        public List<TrackDatasource> GetRegisteredDatasourcesForRecheckingPrices(bool areActive)
        {
            var toReturn = new List<TrackDatasource>();
            foreach (TrackDatasource source in _datasources)
            {
                // A missing UseWhenRecheckingPrices entry counts as false here, so with areActive
                // true only datasources whose stored flag is true are kept. With areActive false
                // the stored flag is ignored and UseForRecheckingPrices alone decides.
                bool useWhenRecheckingPrices = false;
                if (_datasourceSettings.ContainsKey(source.GetName()) && _datasourceSettings[source.GetName()].ContainsKey("UseWhenRecheckingPrices"))
                {
                    useWhenRecheckingPrices = _datasourceSettings[source.GetName()]["UseWhenRecheckingPrices"];
                }

                if (source.UseForRecheckingPrices() && (!areActive || useWhenRecheckingPrices))
                {
                    toReturn.Add(source);
                }
            }
            return toReturn;
        }

        public List<TrackDatasource> GetRegisteredDatasourcesWhichAreRecheckOnly(bool areActive)
        {
            var toReturn = new List<TrackDatasource>();
            foreach (TrackDatasource source in GetRegisteredDatasourcesForRecheckingPrices(areActive))
            {
                // Of the price-recheck datasources, keeps only those that cannot get latest.
                if (!source.CanGetLatest)
                {
                    toReturn.Add(source);
                }

            }
            return toReturn;
        }

        public List<TrackDatasource> GetRegisteredDatasourcesForSearching()
        {
            var toReturn = new List<TrackDatasource>();
            foreach (TrackDatasource source in _datasources)
            {
                // Filters only on the datasource's own UseForSearching answer; the stored settings
                // map is not read here.
                if (source.UseForSearching())
                    toReturn.Add(source);
            }
            return toReturn;
        }

        public List<TrackDatasource> GetRegisteredDatasourcesForGetLatest()
        {
            var toReturn = new List<TrackDatasource>();
            foreach (TrackDatasource source in _datasources)
            {
                if (source.CanGetLatest)
                    toReturn.Add(source);
            }
            return toReturn;
        }

        public List<TrackDatasource> GetRegisteredDatasourcesForGetCuratedCharts()
        {
            var toReturn = new List<TrackDatasource>();
            foreach (TrackDatasource source in _datasources)
            {
                // Datasources without a configuration are skipped because the chart capability
                // flags live on the configuration.
                if (source.Configuration != null)
                {
                    if (source.Configuration.CanGetCuratedCharts)
                        toReturn.Add(source);
                }
            }
            return toReturn;
        }

        public List<TrackDatasource> GetRegisteredDatasourcesForGetSalesCharts()
        {
            var toReturn = new List<TrackDatasource>();
            foreach (TrackDatasource source in _datasources)
            {
                if (source.Configuration != null)
                {
                    if (source.Configuration.CanGetSalesCharts)
                        toReturn.Add(source);
                }
            }
            return toReturn;
        }

        public List<TrackDatasource> GetActiveDatasourcesForGetCuratedCharts(List<string> storeNames = null)
        {
            var toReturn = new List<TrackDatasource>();
            // Here, selected means the datasource has at least one unsuppressed genre. A null
            // storeNames keeps every match. A non-null list, even an empty one, keeps only the
            // datasources named in it.
            var allUnSupressedDatasources = GetAllSelectedDatasourceNames();
            foreach (TrackDatasource source in _datasources)
            {
                if (source.Configuration != null)
                {
                    if (source.Configuration.CanGetCuratedCharts && allUnSupressedDatasources.Contains(source.GetName()))
                    {
                        if (storeNames == null)
                        {
                            toReturn.Add(source);
                        }
                        else if (storeNames.Contains(source.GetName()))
                        {
                            toReturn.Add(source);
                        }
                    }
                }
            }
            return toReturn;
        }

        public List<TrackDatasource> GetActiveDatasourcesForGetStoreCharts(TrackDatasourceConfig.StoreChartType chartType, List<string> storeNames = null)
        {
            var toReturn = new List<TrackDatasource>();
            var allUnSupressedDatasources = GetAllSelectedDatasourceNames();
            foreach (TrackDatasource source in _datasources)
            {
                if (source.Configuration != null)
                {
                    if (allUnSupressedDatasources.Contains(source.GetName()))
                    {
                        // Sales charts need only the sales flag. Curated charts also need the
                        // curated flag and the datasource to report active curated genres. For
                        // example, with chartType Sales, a source with CanGetSalesCharts true
                        // passes even if it has no curated genres.
                        if ((chartType.Equals(TrackDatasourceConfig.StoreChartType.Sales) && source.Configuration.CanGetSalesCharts) ||
                            (chartType.Equals(TrackDatasourceConfig.StoreChartType.Curated) && source.Configuration.CanGetCuratedCharts && source.HasActiveCuratedGenres()))
                        {
                            if (storeNames == null)
                            {
                                toReturn.Add(source);
                            }
                            else if (storeNames.Contains(source.GetName()))
                            {
                                toReturn.Add(source);
                            }
                        }
                    }
                }
            }
            return toReturn;
        }

        public List<TrackDatasource> GetFindFriendlyRegisteredDatasources()
        {
            var toReturn = new List<TrackDatasource>();
            foreach (TrackDatasource source in _datasources)
            {
                if (source.FindFriendly)
                    toReturn.Add(source);
            }
            return toReturn;
        }

        public TrackDatasource GetRegisteredDatasourceByName(string name)
        {
            foreach (var source in _datasources)
            {
                // Exact, case-sensitive comparison that returns the first match in registration
                // order, or null if none matches. A null name never matches because
                // string.Equals(null) is false.
                if (source.GetName().Equals(name))
                {
                    return source;
                }
            }
            return null;
        }

        public TrackDatasource GetRegisteredDatasourceByDomain(string domain)
        {
            foreach (var source in _datasources)
            {
                // Case-insensitive substring test that runs one way: the registered base domain
                // must contain the argument. A short argument such as "com" therefore matches the
                // first datasource whose domain includes it.
                if (source.BaseDatasourceDomain.ToLower().Contains(domain.ToLower()))
                {
                    return source;
                }
            }
            return null;
        }

        public int GetTotalDataChunks()
        {
            var toReturn = 0;
            LogWriter.Debug("GetTotalDataChunks()");
            foreach (var source in _datasources)
            {
                // Sums the chunk counts of get-latest datasources only, the same set the
                // chunk-fetch cursor visits.
                if (source.CanGetLatest)
                {
                    toReturn += source.GetTotalDataChunks();
                    LogWriter.Debug("Datasource[" + source.GetName() + "] DataChunks[" + source.GetTotalDataChunks() + "]");
                }
            }
            LogWriter.Debug("Total Data Chunks[" + toReturn + "]");
            return toReturn;
        }

        public void ResetAllCursors()
        {
            // Puts the cursor before the first datasource so the next chunk call starts over. It
            // also re-initialises and rewinds every datasource, including those that can't get
            // latest.
            _datasourceCursor = -1;
            foreach (TrackDatasource source in _datasources)
            {
                source.Initialise();
                source.ResetCursor();
            }
        }

        // WARNING: Doesn't check for download capability - the assumption is it's checked somewhere else
        public string BuildAccuratePriceString(DLL_TrackPrice baseTrackPrice, bool lossless, string targetCurrency)
        {
            // The first datasource whose name equals the price's source decides. If lossless is
            // requested and the datasource lacks lossless support, a fixed notice is returned;
            // otherwise the datasource formats the price. An unregistered source gives the source
            // name followed by " Missing".
            foreach (TrackDatasource dataSourceInfo in _datasources)
            {
                if (dataSourceInfo.GetName().Equals(baseTrackPrice.Source))
                {
                    if (!lossless || dataSourceInfo.SupportsLosslessFormat())
                    {
                        return dataSourceInfo.BuildAccuratePriceString(baseTrackPrice, lossless, targetCurrency);
                    }
                    return "Not in this format";
                }
            }
            return baseTrackPrice.Source + " Missing";
        }

        // Accurate prices of all the track's prices from registered datasources, cheapest first
        public List<KeyValuePair<DLL_TrackPrice, double>> GetOrderedAccuratePricesForTrack(DLL_Track track, bool lossless, string targetCurrency)
        {
            // Prices from unregistered sources are dropped. List.Sort is not stable, so prices
            // that come out equal may appear in either order.
            var priceList = new List<KeyValuePair<DLL_TrackPrice, double>>();

            foreach (var trackPrice in track.Prices)
            {
                var datasourceInfo = GetRegisteredDatasourceByName(trackPrice.Source);
                if (datasourceInfo != null)
                {
                    priceList.Add(
                        new KeyValuePair<DLL_TrackPrice, double>(trackPrice,
                        datasourceInfo.BuildAccuratePrice(trackPrice, lossless, targetCurrency)));
                }
            }

            priceList.Sort((firstPair, nextPair) =>
            {
                return firstPair.Value.CompareTo(nextPair.Value);
            }
            );

            return priceList;
        }

        public DLL_TrackPrice GetCheapestAccuratePrice(DLL_Track track, bool lossless, string targetCurrency, bool onlyPurchaseCapable)
        {
            LogWriter.Debug("Getting cheapest current price for [" + track.Title + "]");
            LogWriter.Debug("All prices [" + track.GetPricesString() + "]");
            // This is only a starting value. The cheapestPrice == null test below makes the first
            // eligible price win whatever its value.
            var cheapestPriceValue = 32000.0;
            DLL_TrackPrice cheapestPrice = null;

            foreach (DLL_TrackPrice trackPrice in track.Prices)
            {
                // An empty or null format always passes. Otherwise, lossy requests accept mp3 or
                // stem-lossy, and lossless requests accept wav or stem-lossless, compared in lower
                // case. For example, format "WAV" is skipped when lossless is false and accepted
                // when it is true.
                if (String.IsNullOrEmpty(trackPrice.Format) ||
                    (!lossless && (trackPrice.Format.ToLower().Contains("mp3") || trackPrice.Format.ToLower().Contains("stem-lossy"))) ||
                    (lossless && (trackPrice.Format.ToLower().Contains("wav") || trackPrice.Format.ToLower().Contains("stem-lossless"))))
                {
                    TrackDatasource datasourceInfo = GetRegisteredDatasourceByName(trackPrice.Source);
                    // With onlyPurchaseCapable set, the source must be registered and able to
                    // purchase; without it, every price passes this test.
                    if (!onlyPurchaseCapable || (datasourceInfo != null && datasourceInfo.CanPurchase()))
                    {
                        LogWriter.Debug("Source[" + trackPrice.Source + "] BasePrice[" + trackPrice.Price + "]");
                        double currentPrice = trackPrice.Price;
                        if (datasourceInfo != null)
                        {
                            currentPrice = datasourceInfo.BuildAccuratePrice(trackPrice, lossless, targetCurrency);
                        }
                        else
                        {
                            LogWriter.Warn(String.Format("Datasource[{0}] not found when checking price, can't build accurate price", trackPrice.Source));
                        }

                        // A price whose source is not registered is never chosen here, even when
                        // onlyPurchaseCapable is false; it was only logged above. Ties keep the
                        // earlier price because the comparison is strict.
                        if (datasourceInfo != null)
                        {
                            if (cheapestPrice == null || currentPrice < cheapestPriceValue)
                            {
                                cheapestPrice = trackPrice;
                                cheapestPriceValue = currentPrice;
                                LogWriter.Debug("Cheapest");
                            }
                        }
                    }
                }
            }

            if (cheapestPrice != null)
            {
                LogWriter.Info("Cheapest: Source[" + cheapestPrice.Source + "] BasePrice[" + cheapestPrice.Price + "]");
            }
            else
            {
                LogWriter.Error("No cheapest accurate price found for Track Title[" + track.Title + "] Artist[" + track.Artist + "]");

                // Try for the first one that matches ignoring datasources
                foreach (var trackPrice in track.Prices)
                {
                    // This fallback ignores datasources and returns the first price whose format
                    // contains mp3 (lossy) or wav (lossless). Stem formats and empty formats are
                    // not accepted here, and null comes back if nothing matches.
                    if (String.IsNullOrEmpty(trackPrice.Format))
                        continue;

                    if (!lossless && trackPrice.Format.ToLower().Contains("mp3"))
                        return trackPrice;

                    if (lossless && trackPrice.Format.ToLower().Contains("wav"))
                        return trackPrice;
                }

            }

            return cheapestPrice;
        }

        /// <summary>
        /// Gets the next batch of tracks to serve to user, method detects if new genre available to fetch from
        /// </summary>
        /// <param name="filterMode">Whether to consider all music or only music artists the user follows</param>
        /// <param name="daysFrom">Default is -1, means use default days or last fetch time preference, otherwise a positive integer will force the window of retrieval to extend back to now minus "days" number of days</param>
        /// <returns>The track data from the next genre's first chunk</returns>
        public List<DLL_Track> GetNextChunk(FilterMode filterMode, int daysFrom)
        {
            // Moves the cursor off -1 and past any datasource with no chunks left or without
            // get-latest. The -1 test comes first so the list is never indexed at -1. If none
            // qualify, the cursor ends equal to the count and an empty list is returned.
            LogWriter.Debug("GetNextChunk()");
            while (_datasourceCursor < _datasources.Count && (_datasourceCursor == -1 || !_datasources[_datasourceCursor].ChunksToFetch() || !_datasources[_datasourceCursor].CanGetLatest))
            {
                _datasourceCursor++;    // Look at next genre
            }

            if (_datasourceCursor < _datasources.Count && ChunksToFetch())
            {

                DateTime defaultFetchFromDate = GetDefaultFetchFromDate();
                // Captured once so the span shown to the user, the upper bound of the fetch and
                // the stored last fetch time all use the same instant.
                DateTime WEARIGHTNOW = DateTime.Now;

                // An explicit daysFrom overrides the default and skips any stored last fetch time.
                // A value of -1 keeps the default and lets a stored time replace it.
                if (daysFrom != -1)
                {
                    defaultFetchFromDate = DateTime.Now.AddDays(0 - daysFrom);
                }

                string fetchUrl = _datasources[_datasourceCursor].GetCurrentChunkFetchURL();
                if (fetchUrl != null)
                {
                    // The key joins the filter mode's text and the URL, so one URL fetched under
                    // different filter modes keeps separate last fetch times.
                    string fetchUrlUniqueKey = filterMode+fetchUrl;
                    if (daysFrom == -1)
                    {
                        if (_lastFetchTimes.ContainsKey(fetchUrlUniqueKey))
                        {
                            // Have fetched before from this url, so get from then
                            defaultFetchFromDate = _lastFetchTimes[fetchUrlUniqueKey];
                        }
                    }

                    // Ensure genre slice is not so big, causes long processing times - use min/max
                    var maxFetchFromDate = DateTime.Now.AddDays(0 - ApplicationLogic.MinGetLatestDays);
                    // Clamps the start to lie between MaxGetLatestDays and MinGetLatestDays before
                    // now. A start newer than the minimum is pulled back, then one older than the
                    // maximum is moved forward. For example, with a minimum of 1 and a maximum of
                    // 30 days, a stored time from two hours ago becomes one day ago.
                    if (defaultFetchFromDate > maxFetchFromDate)
                    {
                        LogWriter.Debug("Fetch date [" + defaultFetchFromDate + "] exceeds threshold of [" + ApplicationLogic.MinGetLatestDays + "] changed to [" + maxFetchFromDate + "]");
                        defaultFetchFromDate = maxFetchFromDate;
                    }

                    maxFetchFromDate = DateTime.Now.AddDays(0 - ApplicationLogic.MaxGetLatestDays);
                    if (defaultFetchFromDate < maxFetchFromDate)
                    {
                        LogWriter.Debug("Fetch date [" + defaultFetchFromDate + "] exceeds threshold of [" + ApplicationLogic.MaxGetLatestDays + "] changed to [" + maxFetchFromDate + "]");
                        defaultFetchFromDate = maxFetchFromDate;
                    }

                    try
                    {

                        LogWriter.Debug("Fetching [" + fetchUrl + "] LastFetch [" + defaultFetchFromDate + "]");
                        TimeSpan fetchSpan = WEARIGHTNOW - defaultFetchFromDate;
                        var filterModeDescription = filterMode.Equals(FilterMode.Include) ? "followed " : "";

                        string pageDataLabel = "";
                        if (!String.IsNullOrEmpty(_datasources[_datasourceCursor].GenreMoreURL))
                        {
                            // The page in the progress label comes from the datasource's next-page
                            // URL, checking the query keys page, pg and page_number in that order.
                            // Without one of them, the label shows the start date instead.
                            var moreUrlQueryString = StringHelper.GetNameValuePairsFromQueryString(_datasources[_datasourceCursor].GenreMoreURL);

                            if (moreUrlQueryString.AllKeys.Contains("page"))
                            {
                                pageDataLabel = "page " + moreUrlQueryString.Get("page") + " of data";
                            }
                            else if (moreUrlQueryString.AllKeys.Contains("pg"))
                            {
                                pageDataLabel = "page " + moreUrlQueryString.Get("pg") + " of data";
                            }
                            else if (moreUrlQueryString.AllKeys.Contains("page_number"))
                            {
                                pageDataLabel = "page " + moreUrlQueryString.Get("page_number") + " of data";
                            }
                        }

                        if (String.IsNullOrEmpty(pageDataLabel))
                        {
                            pageDataLabel = "data since " + defaultFetchFromDate.ToLongDateString();
                        }

                        if (!String.IsNullOrEmpty(pageDataLabel)) pageDataLabel = " (" + pageDataLabel + ")";

                        // Days are rounded up, so a 3.2-day span reads as 4 days.
                        var label = string.Format("Fetching {0} days {1}music from {2}..", Math.Ceiling(fetchSpan.TotalDays), filterModeDescription, _datasources[_datasourceCursor].GetLabel() + pageDataLabel);

                        ApplicationLogic.RaiseUpdateJobLabelEvent(label);

                        LogWriter.Info(label);

                        
                        // Fetches the current datasource's tracks between the clamped start and
                        // the captured now.
                        var results = _datasources[_datasourceCursor].GetTrackDataChunk(defaultFetchFromDate, WEARIGHTNOW).Tracks;
               
                        // The last fetch time is stamped only once the genre has no more pages, so
                        // every page of a multi-page fetch reuses the same stored start. The stamp
                        // is the time captured before the fetch, saved at once and reported to
                        // AutoSyncManager.
                        if (!_datasources[_datasourceCursor].GenreHasMore())
                        {
                            if (!_lastFetchTimes.ContainsKey(fetchUrlUniqueKey))
                            {
                                _lastFetchTimes.Add(fetchUrlUniqueKey, WEARIGHTNOW);
                            }
                            else
                            {
                                _lastFetchTimes[fetchUrlUniqueKey] = WEARIGHTNOW;
                            }
                            _dataAccessManager.SaveLastFetchTimes(_lastFetchTimes);
                            AutoSyncManager.RecordLastFetchTimesChanged(_lastFetchTimes);
                        }
                        return results;
                    }
                    catch (ContentFetchException cfe)
                    {
                        LogWriter.Error("ContentFetchException [" + cfe.Message + "]");
                        // Rethrown with throw; so the original stack trace is kept; the cursor is
                        // left where it was.
                        throw;
                    }
                }
            }
            return new List<DLL_Track>();
        }

        public List<DLL_Track> GetPopularTracksChunk(FilterMode filterMode, List<string> genres)
        {
            // Uses the same cursor walk, clamping and label as GetNextChunk. The start always
            // comes from the default fetch days, never from a stored last fetch time.
            LogWriter.Debug("GetNextChunk()");
            while ((_datasourceCursor < _datasources.Count) && (_datasourceCursor == -1 || !_datasources[_datasourceCursor].ChunksToFetch() || !_datasources[_datasourceCursor].CanGetLatest))
            {
                _datasourceCursor++;    // Look at next genre
            }

            if (_datasourceCursor < _datasources.Count && ChunksToFetch())
            {

                DateTime defaultFetchFromDate = GetDefaultFetchFromDate();
                DateTime WEARIGHTNOW = DateTime.Now;

                string fetchUrl = _datasources[_datasourceCursor].GetCurrentChunkFetchURL();
                if (fetchUrl != null)
                {
                    string fetchUrlUniqueKey = filterMode + fetchUrl;

                    // Ensure genre slice is not so big, causes long processing times - use min/max
                    var maxFetchFromDate = DateTime.Now.AddDays(0 - ApplicationLogic.MinGetLatestDays);
                    if (defaultFetchFromDate > maxFetchFromDate)
                    {
                        LogWriter.Debug("Fetch date [" + defaultFetchFromDate + "] exceeds threshold of [" + ApplicationLogic.MinGetLatestDays + "] changed to [" + maxFetchFromDate + "]");
                        defaultFetchFromDate = maxFetchFromDate;
                    }

                    maxFetchFromDate = DateTime.Now.AddDays(0 - ApplicationLogic.MaxGetLatestDays);
                    if (defaultFetchFromDate < maxFetchFromDate)
                    {
                        LogWriter.Debug("Fetch date [" + defaultFetchFromDate + "] exceeds threshold of [" + ApplicationLogic.MaxGetLatestDays + "] changed to [" + maxFetchFromDate + "]");
                        defaultFetchFromDate = maxFetchFromDate;
                    }

                    try
                    {

                        LogWriter.Debug("Fetching [" + fetchUrl + "] LastFetch [" + defaultFetchFromDate + "]");
                        TimeSpan fetchSpan = WEARIGHTNOW - defaultFetchFromDate;
                        var filterModeDescription = filterMode.Equals(FilterMode.Include) ? "followed " : "";


                        string pageDataLabel = "";
                        if (!String.IsNullOrEmpty(_datasources[_datasourceCursor].GenreMoreURL))
                        {
                            var moreUrlQueryString = StringHelper.GetNameValuePairsFromQueryString(_datasources[_datasourceCursor].GenreMoreURL);

                            if (moreUrlQueryString.AllKeys.Contains("page"))
                            {
                                pageDataLabel = "page " + moreUrlQueryString.Get("page") + " of data";
                            }
                            else if (moreUrlQueryString.AllKeys.Contains("pg"))
                            {
                                pageDataLabel = "page " + moreUrlQueryString.Get("pg") + " of data";
                            }
                            else if (moreUrlQueryString.AllKeys.Contains("page_number"))
                            {
                                pageDataLabel = "page " + moreUrlQueryString.Get("page_number") + " of data";
                            }
                        }

                        if (String.IsNullOrEmpty(pageDataLabel))
                        {
                            pageDataLabel = "data since " + defaultFetchFromDate.ToLongDateString();
                        }

                        if (!String.IsNullOrEmpty(pageDataLabel)) pageDataLabel = " (" + pageDataLabel + ")";

                        ApplicationLogic.RaiseUpdateJobLabelEvent("Fetching " + Math.Ceiling(fetchSpan.TotalDays) + " days " + filterModeDescription + "music from " + _datasources[_datasourceCursor].GetLabel() + pageDataLabel + "..");

                        var results = _datasources[_datasourceCursor].GetTrackDataChunk(defaultFetchFromDate, WEARIGHTNOW).Tracks;

                        // The last fetch time is updated in memory only here; it reaches storage
                        // on the next Persist or GetNextChunk save.
                        if (!_datasources[_datasourceCursor].GenreHasMore())
                        {
                            if (!_lastFetchTimes.ContainsKey(fetchUrlUniqueKey))
                            {
                                _lastFetchTimes.Add(fetchUrlUniqueKey, WEARIGHTNOW);
                            }
                            else
                            {
                                _lastFetchTimes[fetchUrlUniqueKey] = WEARIGHTNOW;
                            }
                        }
                        return results;
                    }
                    catch (ContentFetchException cfe)
                    {
                        LogWriter.Error("ContentFetchException [" + cfe.Message + "]");
                        throw;
                    }
                }
            }
            return new List<DLL_Track>();
        }

        public List<DLL_Track> GetTracksFromChartChunk(FilterMode filterMode, string chartUrl)
        {
            // Follows the same flow as GetPopularTracksChunk. It advances the shared cursor,
            // clamps the default start date, fetches one chunk and records the last fetch time in
            // memory when the genre has no more pages.
            LogWriter.Debug("GetNextChunk()");
            while ((_datasourceCursor < _datasources.Count) && (_datasourceCursor == -1 || !_datasources[_datasourceCursor].ChunksToFetch() || !_datasources[_datasourceCursor].CanGetLatest))
            {
                _datasourceCursor++;    // Look at next genre
            }

            if (_datasourceCursor < _datasources.Count && ChunksToFetch())
            {

                DateTime defaultFetchFromDate = GetDefaultFetchFromDate();
                DateTime WEARIGHTNOW = DateTime.Now;

                string fetchUrl = _datasources[_datasourceCursor].GetCurrentChunkFetchURL();
                if (fetchUrl != null)
                {
                    string fetchUrlUniqueKey = filterMode + fetchUrl;

                    // Ensure genre slice is not so big, causes long processing times - use min/max
                    var maxFetchFromDate = DateTime.Now.AddDays(0 - ApplicationLogic.MinGetLatestDays);
                    if (defaultFetchFromDate > maxFetchFromDate)
                    {
                        LogWriter.Debug("Fetch date [" + defaultFetchFromDate + "] exceeds threshold of [" + ApplicationLogic.MinGetLatestDays + "] changed to [" + maxFetchFromDate + "]");
                        defaultFetchFromDate = maxFetchFromDate;
                    }

                    maxFetchFromDate = DateTime.Now.AddDays(0 - ApplicationLogic.MaxGetLatestDays);
                    if (defaultFetchFromDate < maxFetchFromDate)
                    {
                        LogWriter.Debug("Fetch date [" + defaultFetchFromDate + "] exceeds threshold of [" + ApplicationLogic.MaxGetLatestDays + "] changed to [" + maxFetchFromDate + "]");
                        defaultFetchFromDate = maxFetchFromDate;
                    }

                    try
                    {

                        LogWriter.Debug("Fetching [" + fetchUrl + "] LastFetch [" + defaultFetchFromDate + "]");
                        TimeSpan fetchSpan = WEARIGHTNOW - defaultFetchFromDate;
                        var filterModeDescription = filterMode.Equals(FilterMode.Include) ? "followed " : "";

                        string pageDataLabel = "";
                        if (!String.IsNullOrEmpty(_datasources[_datasourceCursor].GenreMoreURL))
                        {
                            var moreUrlQueryString = StringHelper.GetNameValuePairsFromQueryString(_datasources[_datasourceCursor].GenreMoreURL);

                            if (moreUrlQueryString.AllKeys.Contains("page"))
                            {
                                pageDataLabel = "page " + moreUrlQueryString.Get("page") + " of data";
                            }
                            else if (moreUrlQueryString.AllKeys.Contains("pg"))
                            {
                                pageDataLabel = "page " + moreUrlQueryString.Get("pg") + " of data";
                            }
                            else if (moreUrlQueryString.AllKeys.Contains("page_number"))
                            {
                                pageDataLabel = "page " + moreUrlQueryString.Get("page_number") + " of data";
                            }
                        }

                        if (String.IsNullOrEmpty(pageDataLabel))
                        {
                            pageDataLabel = "data since " + defaultFetchFromDate.ToLongDateString();
                        }

                        if (!String.IsNullOrEmpty(pageDataLabel)) pageDataLabel = " (" + pageDataLabel + ")";


                        ApplicationLogic.RaiseUpdateJobLabelEvent("Fetching " + Math.Ceiling(fetchSpan.TotalDays) + " days " + filterModeDescription + "music from " + _datasources[_datasourceCursor].GetLabel() + pageDataLabel + "..");

                        var results = _datasources[_datasourceCursor].GetTrackDataChunk(defaultFetchFromDate, WEARIGHTNOW).Tracks;

                        if (!_datasources[_datasourceCursor].GenreHasMore())
                        {
                            if (!_lastFetchTimes.ContainsKey(fetchUrlUniqueKey))
                            {
                                _lastFetchTimes.Add(fetchUrlUniqueKey, WEARIGHTNOW);
                            }
                            else
                            {
                                _lastFetchTimes[fetchUrlUniqueKey] = WEARIGHTNOW;
                            }
                        }
                        return results;
                    }
                    catch (ContentFetchException cfe)
                    {
                        LogWriter.Error("ContentFetchException [" + cfe.Message + "]");
                        throw;
                    }
                }
            }
            return new List<DLL_Track>();
        }

        public static string FormatUrlAsNeedsResolving(string rawUrl, string datasourceName)
        {
            return "RESOLVE[" + datasourceName + "]:" + rawUrl;
        }

        public static string FormatUrlAsNeedsSession(string rawUrl, string sessionSourceName)
        {
            // Uses the same layout with a SESSION prefix; GetSessionPreviewUrl later replaces any
            // __SESSION-KEY__ token in the raw URL.
            return "SESSION[" + sessionSourceName + "]:" + rawUrl;
        }

        public static string GetResolveUrl(string url)
        {
            // For RESOLVE-prefixed URLs, returns the part after the first "]:". Any other URL logs
            // a warning and gives null.
            if (UrlNeedsResolving(url))
            {
                return ExtractFollowUrlFromPreviewUrl(url);
            }
            LogWriter.Warn("No resolve URL found from [" + url + "]");
            return null;
        }

        public static string GetSessionPreviewUrl(string url)
        {
            // Needs the SESSION prefix, a non-empty source name and a non-empty key from
            // SessionManager. If any of these is missing, the input URL is returned unchanged,
            // whereas GetResolveUrl returns null.
            if (UrlNeedsSession(url))
            {
                var sessionSourcename = ExtractSessionSourceNameFromPreviewUrl(url);
                if (sessionSourcename != null && !sessionSourcename.Equals(""))
                {
                    var sessionKey = SessionManager.GetSessionKey(sessionSourcename);
                    if (sessionKey != null && !sessionKey.Equals(""))
                    {
                        return ExtractSessionUrlFromPreviewUrl(url, sessionKey);
                    }
                }

            }
            LogWriter.Warn("No session based URL found from [" + url + "]");
            return url;
        }

        public bool TrackPreviewUrlNeedsResolving(DLL_Track trackToCheck)
        {
            return UrlNeedsResolving(trackToCheck.GetPreviewURL());
        }

        public bool TrackPreviewUrlNeedsSession(DLL_Track trackToCheck)
        {
            return UrlNeedsSession(trackToCheck.GetPreviewURL());
        }

        public static bool UrlNeedsResolving(string url)
        {
            // Case-sensitive prefix test; url must not be null.
            return url.StartsWith("RESOLVE[");
        }

        public static bool UrlNeedsSession(string url)
        {
            return url.StartsWith("SESSION[");
        }

        private static string ExtractDatasourceNameFromPreviewUrl(string url)
        {
            var startPos = url.IndexOf("RESOLVE[", StringComparison.Ordinal);
            var endPos = url.IndexOf("]:", StringComparison.Ordinal);
            if (startPos > -1 && endPos > -1)
            {
                var ds = url.Substring(startPos + 8, endPos - 8);
                LogWriter.Debug("Extracted datasource [" + ds + "] from URL [" + url + "]");
                return ds;
            }
            LogWriter.Debug("No datasource found in URL [" + url + "]");
            return null;
        }

        private static string ExtractSessionSourceNameFromPreviewUrl(string url)
        {
            // "SESSION[" is also 8 characters, so the same offsets extract the session source
            // name.
            var startPos = url.IndexOf("SESSION[", StringComparison.Ordinal);
            var endPos = url.IndexOf("]:", StringComparison.Ordinal);
            if (startPos > -1 && endPos > -1)
            {
                var ss = url.Substring(startPos + 8, endPos - 8);
                LogWriter.Debug("Extracted session source [" + ss + "] from URL [" + url + "]");
                return ss;
            }
            LogWriter.Debug("No session source found in URL [" + url + "]");
            return null;
        }

        private static string ExtractFollowUrlFromPreviewUrl(string url)
        {
            var endPos = url.IndexOf("]:", StringComparison.Ordinal);
            return url.Substring(endPos + 2);
        }

        private static string ExtractSessionUrlFromPreviewUrl(string url, string sessionKey)
        {
            var endPos = url.IndexOf("]:", StringComparison.Ordinal);
            // Strips the prefix the same way, then puts the session key in place of every
            // __SESSION-KEY__ token.
            return url.Substring(endPos + 2).Replace("__SESSION-KEY__", sessionKey);
        }

        public void Persist()
        {
            // Cascades before saving so the datasources and storage hold the same maps.
            CascadeSupressedGenres();
            CascadeDatasourceSettings();
            _dataAccessManager.SaveLastFetchTimes(_lastFetchTimes);
            _dataAccessManager.SaveSupressedGenres(_suppressedGenres);
            _dataAccessManager.SaveDatasourceSettings(_datasourceSettings);
        }

        public string DownloadCoverArt(DLL_Track track, string targetPath)
        {
            // Starts from a fixed default datasource name and switches on host fragments in the
            // cover URL; if both fragments appear, the later check wins. The chosen name must be
            // registered, because the result is used without a null check.
            var datasource = GetRegisteredDatasourceByName("JunoDownload");

            if (track.CoverURL.Contains("traxsource.com"))
            {
                datasource = GetRegisteredDatasourceByName("Traxsource");
            }

            if (track.CoverURL.Contains("beatport"))
            {
                datasource = GetRegisteredDatasourceByName("Beatport");
            }

            return (datasource.DownloadTrackCoverArt(track, targetPath));
        }

        public bool ChunksToFetch()
        {
            // True while the cursor is before the last datasource, without asking the remaining
            // ones. On the last datasource it asks that one, and past the end it is false. For
            // example, with 3 datasources and the cursor at 1, the answer is true even if
            // datasource 2 has nothing left.
            return ((_datasourceCursor < (_datasources.Count - 1)) || (_datasourceCursor == (_datasources.Count - 1) && _datasources[_datasourceCursor].ChunksToFetch()));
        }

        public bool GenreHasMore()
        {
            // False once the cursor is past the end; otherwise the current datasource's answer.
            return _datasourceCursor < _datasources.Count && _datasources[_datasourceCursor].GenreHasMore();
        }

        public TrackDatasource GetCurrentDatasource()
        {
            // Null before the first chunk call, while the cursor is -1, and after the walk has
            // passed the last datasource.
            if (_datasourceCursor > -1 && _datasourceCursor < _datasources.Count)
            {
                return _datasources[_datasourceCursor];
            }
            return null;
        }

        public string GetCurrentDatasourceName()
        {
            var ds = GetCurrentDatasource();
            // Empty string when there is no current datasource.
            return ds == null ? "" : ds.GetName();
        }

        public void UnsupressAllGenres()
        {
            // Keys are copied into lists so the dictionaries can be written while looping. Every
            // genre of every datasource is set to false (selected), and the change is cascaded but
            // not saved.
            var datasourceKeys = new List<string>(_suppressedGenres.Keys);
            foreach (var datasourceKey in datasourceKeys)
            {
                var genreKeys = new List<string>(_suppressedGenres[datasourceKey].Keys);
                foreach (var genreKey in genreKeys)
                {
                    _suppressedGenres[datasourceKey][genreKey] = false;
                }
            }
            CascadeSupressedGenres(); // Update datasources
        }

        public void UnsupressAllGenres(string datasourceKey)
        {
            // Does the same for one datasource, which must already have an entry in the
            // suppressed-genre map.
            var genreKeys = new List<string>(_suppressedGenres[datasourceKey].Keys);
            foreach (var genreKey in genreKeys)
            {
                _suppressedGenres[datasourceKey][genreKey] = false;
            }
            CascadeSupressedGenres(); // Update datasources
        }

        public void SupressAllGenres(string datasourceKey)
        {
            // Marks every genre of the given datasource suppressed and cascades; saving is left to
            // Persist.
            var genreKeys = new List<string>(_suppressedGenres[datasourceKey].Keys);
            foreach (var genreKey in genreKeys)
            {
                _suppressedGenres[datasourceKey][genreKey] = true;
            }
            CascadeSupressedGenres(); // Update datasources

        }
    }
}
