/*
 * Builds the list of track datasources the application scrapes, each paired with a configuration
 * that says where to fetch pages and how to pull track fields out of HTML or JSON. Initialise must
 * run first, because every path that builds or refreshes a config reads or writes through the
 * stored IDataAccessManager. GetDefaultTrackDatasourceConfigs creates one datasource per store and
 * asks GetTrackDatasourceConfig for each config; that method builds the hard-coded default and
 * keeps whichever of the default and the stored copy has the higher ConfigurationVersion.
 * CreateDatasourceList then reports those versions to TrackDatasourceConfigManager, saves any
 * newer configs it gets back and swaps them into the datasources with the same name. The remaining
 * private methods build the default configs and the small TrackDataItemConfig pieces they are
 * assembled from.
 */
using System.Collections.Generic;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using Core.DataAccess;

namespace Core.TrackDatasourceConfiguration;

/// <summary>
/// Holds no state other than the data access manager and the logger, so every method works against
/// whatever manager Initialise last stored.
/// </summary>
public static class TrackDatasourceConfigFactory
{
    /// <summary>
    /// Assigned only by Initialise and read by CreateDatasourceList and GetTrackDatasourceConfig.
    /// It stays null until Initialise runs, so both of those methods dereference null if they are
    /// called first.
    /// </summary>
    private static IDataAccessManager _dataAccessManager;

    /// <summary>
    /// Returns the final datasource list in the same order as GetDefaultTrackDatasourceConfigs,
    /// after a three-step refresh: build the defaults (which already merges stored configs), report
    /// each config's version under its name, then apply whatever TrackDatasourceConfigManager sends
    /// back. appSettings supplies the instance id and appVersion the version string that travel
    /// with the report. Each returned config is saved before it is applied, so the store holds the
    /// newer version even when no datasource in the list carries that name. Nothing here catches a
    /// failure of the remote call or of a save, so either one ends the whole method.
    /// </summary>
    public static List<TrackDatasource> CreateDatasourceList(DLL_Settings appSettings, System.Version appVersion)
    {
        LogWriter.Debug("Creating datasource list");
        // The versions reported below come from this list, so for each store they are already the
        // higher of the built-in default and the stored copy.
        var result = GetDefaultTrackDatasourceConfigs();
        // ConfigVersions starts empty and collects one name-to-version entry per datasource that
        // has a usable config; the instance id and application version identify this installation
        // alongside it.
        var localConfigInfo = new LocalTrackDatasourceConfigInfo()
        {
            ApplicationInstanceID = appSettings.ApplicationInstanceId,
            ApplicationVersion = appVersion.ToString(),
            ConfigVersions = new SerializableDictionary<string, long>()
        };
            
        foreach (var lDatasource in result)
        {
            // Datasources built without a config argument, such as the first and seventh entries
            // of the default list, may carry no Configuration, and configs with a version of 0 or
            // below are left out as well. Example: a config at version 10 adds the entry name →
            // 10, while one at version 0 adds nothing and is not reported.
            if (lDatasource.Configuration != null
                && lDatasource.Configuration.ConfigurationVersion > 0)
            {
                // Keyed by Configuration.Name, the same text the update loop later compares
                // against GetName(). For the stems configs this is the name their own builder
                // sets, not the name of the config they were copied from.
                localConfigInfo.ConfigVersions.Add(lDatasource.Configuration.Name, 
                    lDatasource.Configuration.ConfigurationVersion);
            }
        }
            
        LogWriter.Info($"Checking for updated configurations for [{localConfigInfo.ConfigVersions.Count}] datasources");
        // The timeout comes from ConfigurationHelper.TimeoutSeconds_DatasourceConfig. The result
        // is read for Count and then enumerated, so it has to be a collection and not null; an
        // empty result leaves the list exactly as the defaults built it.
        var updatedConfigs = TrackDatasourceConfigManager.GetNewTrackDatasourceConfigurations(localConfigInfo, ConfigurationHelper.TimeoutSeconds_DatasourceConfig);
            
        LogWriter.Debug($"Updating [{updatedConfigs.Count}] new configurations");
        // Each returned config is handled on its own: it is saved first, then every datasource
        // whose name matches is rebuilt around it.
        foreach (var lConfig in updatedConfigs)
        {
            LogWriter.Debug("Storing config [" + lConfig.Name + "]");
            // Saving before the swap means a later GetTrackDatasourceConfig call for this name
            // finds the newer version in the store, and keeps it unless the built-in default for
            // that name has a higher ConfigurationVersion.
            _dataAccessManager.SaveTrackDatasourceConfig(lConfig);
            LogWriter.Debug("Config stored");
                
            // The scan does not stop at the first hit, so if two datasources report the same name
            // both are rebuilt with this config. An index loop is used because the element is
            // replaced in place, which a foreach over the same list would not allow.
            for (var lDatasourceIndex = 0; lDatasourceIndex < result.Count; lDatasourceIndex++)
            {
                var lDatasourceName = result[lDatasourceIndex].GetName();
                LogWriter.Debug("Compare [" + lDatasourceName + "] [" + lConfig.Name + "]");

                // An ordinal, case-sensitive comparison of GetName() with the config Name, so a
                // config named 'Beatport' does not land in the 'BeatportStems' slot. GetName()
                // must not return null here, since Equals is called on its result.
                if (lDatasourceName.Equals(lConfig.Name))
                {
                    // The replacement is created through a constructor that takes the config as
                    // its single argument, found among both public and non-public instance
                    // constructors. A datasource type without such a constructor makes
                    // Activator.CreateInstance throw MissingMethodException, which ends the
                    // refresh. The new instance takes the old one's index, so list order never
                    // changes.
                    LogWriter.Debug($"Updating [{lDatasourceIndex}] of [{result.Count}] [{lDatasourceName}]");
                    // The updated config goes into a datasource of the same kind as the default one for this store.
                    result[lDatasourceIndex] = (TrackDatasource)System.Activator.CreateInstance(result[lDatasourceIndex].GetType(),
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null, new object[] { lConfig }, null);
                    LogWriter.Debug("Updated");
                }
            }
        }
            
        LogWriter.Debug("Done creating datasource list");
        // On return the list holds one datasource per default entry, in the default order, whether
        // or not any update arrived.
        return result;
    }

    /// <summary>
    /// Builds one datasource per supported store, each with a config from GetTrackDatasourceConfig;
    /// this is the fixed set and order every caller sees. Because GetTrackDatasourceConfig may save
    /// defaults to the store, calling this method writes to storage as a side effect and needs
    /// Initialise to have run. Two entries get no config argument and never pass through the
    /// stored-version logic. Several stores appear twice, as a regular and a stems config, each
    /// with its own builder and its own ConfigurationVersion.
    /// </summary>
    public static List<TrackDatasource> GetDefaultTrackDatasourceConfigs()
    {
        // The wrapper class chosen for each entry has to suit how its config is laid out: the
        // JSON-path configs are paired with TrackDatasourceJson and the IsAlbumBased configs with
        // the album wrappers. Adding a store means a builder, a case in GetTrackDatasourceConfig
        // using the same name string, and an entry here.
        var result = new List<TrackDatasource>
        {
            new TrackDatasourceAmazon(),
            new TrackDatasourceHtmlFromAlbums(GetTrackDatasourceConfig("Bandcamp")),
            new TrackDatasourceJson(GetTrackDatasourceConfig("Beatport")),
            new TrackDatasourceJson(GetTrackDatasourceConfig("BeatportStems")),
            new TrackDatasourceHtmlFromJsonBlob(GetTrackDatasourceConfig("Bleep")),
            new TrackDatasourceHtmlFromJsonBlob(GetTrackDatasourceConfig("Boomkat")),
            new TrackDatasourceiTunes(),
            new TrackDatasourceJunoDownload(GetTrackDatasourceConfig("JunoDownload")),
            new TrackDatasourceJunoDownload(GetTrackDatasourceConfig("JunoDownloadStems")),
            new TrackDatasourceJson(GetTrackDatasourceConfig("Soundcloud")),
            new TrackDatasourceHtml(GetTrackDatasourceConfig("Soundeo")),
            new TrackDatasourceHtml(GetTrackDatasourceConfig("Traxsource")),
            new TrackDatasourceHtml(GetTrackDatasourceConfig("TraxsourceStems")),
            new TrackDatasourceWhatPeoplePlay(GetTrackDatasourceConfig("What People Play")),
            new TrackDatasourceWhatPeoplePlayStems(GetTrackDatasourceConfig("WhatPeoplePlayStems"))
        };

        return result;
    }

    /// <summary>
    /// Must be called before any other method here, since every config lookup and save goes through
    /// this manager. Calling it again replaces the manager for all later calls, and the argument is
    /// stored without a null check.
    /// </summary>
    public static void Initialise(IDataAccessManager dataAccessManager)
    {
        _dataAccessManager = dataAccessManager;
    }

    /// <summary>
    /// Returns the config to use for a store name: the built-in default when nothing is stored or
    /// when the default's ConfigurationVersion is higher, otherwise the stored copy. Example: the
    /// CreateDefaultBeatportConfig default is at 27; a stored 25 is replaced and overwritten, while
    /// a stored 27 or 30 is returned as is. The default is built on every call even when it is then
    /// discarded. An unrecognised name returns null before the store is touched.
    /// </summary>
    private static TrackDatasourceConfig GetTrackDatasourceConfig(string name)
    {
        TrackDatasourceConfig defaultConfig;
        // The case labels must equal the Name each builder sets, since the store is keyed by this
        // name and CreateDatasourceList later matches updated configs by it; 'What People Play' is
        // the one label containing spaces.
        switch (name)
        {
            case "Bandcamp":
                defaultConfig = CreateDefaultBandcampConfig();
                break;
            case "Beatport":
                defaultConfig = CreateDefaultBeatportConfig();
                break;
            case "BeatportStems":
                defaultConfig = CreateDefaultBeatportStemsConfig();
                break;
            case "Bleep":
                defaultConfig = CreateDefaultBleepConfig();
                break;
            case "Boomkat":
                defaultConfig = CreateDefaultBoomkatConfig();
                break;
            case "Dubseed":
                defaultConfig = CreateDefaultDubseedConfig();
                break;
            case "JunoDownload":
                defaultConfig = CreateDefaultJunoConfig();
                break;
            case "JunoDownloadStems":
                defaultConfig = CreateDefaultJunoStemsConfig();
                break;
            case "Soundcloud":
                defaultConfig = CreateDefaultSoundcloudConfig();
                break;
            case "Soundeo":
                defaultConfig = CreateDefaultSoundeoConfig();
                break;
            case "Traxsource":
                defaultConfig = CreateDefaultTraxsourceConfig();
                break;
            case "TraxsourceStems":
                defaultConfig = CreateDefaultTraxsourceStemsConfig();
                break;
            case "What People Play":
                defaultConfig = CreateDefaultWhatPeoplePlayConfig();
                break;
            case "WhatPeoplePlayStems":
                defaultConfig = CreateDefaultWhatPeoplePlayStemsConfig();
                break;
            default:
                //gets here hopefully only during a migration from a previous db
                return null;
        }
            
        // Loaded under the same string used as the case label, so the stored key, the label and
        // the builder's Name all have to stay in step.
        var existingConfig = _dataAccessManager.LoadTrackDatasourceConfig(name);
            
        //if there is no config already or if we've increment the version number in the current defaults, use them instead
        if (existingConfig == null || defaultConfig.ConfigurationVersion > existingConfig.ConfigurationVersion)
        {
            // When versions are equal the stored copy wins, so any edit to a builder reaches
            // existing installs only if its ConfigurationVersion is raised above the number
            // already stored.
            existingConfig = defaultConfig;
            // Written back so the store always holds what is returned; the next call then sees
            // equal versions and keeps this copy without rewriting it.
            _dataAccessManager.SaveTrackDatasourceConfig(existingConfig);
        }
            
       //otherwise go with the saved config from the database 
        return existingConfig;
    }
        
        
    /// <summary>
    /// Text item of type RawSource with no path. The configs use it where the post-processing steps
    /// work on the whole source, as in the embedded JSON item of CreateDefaultBeatportConfig and
    /// the delayed preview items.
    /// </summary>
    private static TrackDataItemConfig CreateRawSourceScrapeItem()
    {
        return new TrackDataItemConfig
        {
            DataType = "text",
            Type = "RawSource"
        };
    }

    /// <summary>
    /// Text item of type DoNothing with no path. In this file it is used only as the base of the
    /// delayed preview scrape in CreateDefaultBandcampConfig, whose post-processing list does the
    /// fetching and cutting.
    /// </summary>
    private static TrackDataItemConfig CreateDoNothingScrapeItem()
    {
        return new TrackDataItemConfig
        {
            DataType = "text",
            Type = "DoNothing"
        };
    }

    /// <summary>
    /// HTML item of type Node whose ElementPath is an XPath expression. Paths starting with '.' are
    /// relative to the current track or album element and paths starting with '//' search the whole
    /// document; several absolute paths are also paired with UseFullDocumentSource.
    /// </summary>
    private static TrackDataItemConfig CreateHtmlNodeScrapeItem(string xpath)
    {
        return new TrackDataItemConfig
            {
                DataType = "html",
                ElementPath = xpath,
                Type = "Node"
            };
    }
        
    /// <summary>
    /// JSON item of type RootNode; ElementPath is a single member name such as 'tracks', 'name' or
    /// 'id', with no dots.
    /// </summary>
    private static TrackDataItemConfig CreateJsonRootNodeScrapeItem(string nodeName)
    {
        return new TrackDataItemConfig
        {                
            DataType = "json",
            ElementPath = nodeName,
            Type = "RootNode"
        };
    }
        
    /// <summary>
    /// JSON item of type RootNodeArray: ElementPath names the array and AttributeName the member
    /// read from each element, so ('artists', 'name') targets the name of every entry in artists.
    /// The Genres item in CreateDefaultBeatportConfig passes two array names joined by a comma in
    /// ElementPath.
    /// </summary>
    private static TrackDataItemConfig CreateJsonRootNodeArrayScrapeItem(string arrayName, string dataItem)
    {
        return new TrackDataItemConfig
        {                
            DataType = "json",
            ElementPath = arrayName,
            AttributeName = dataItem,
            Type = "RootNodeArray"
        };
    }

    /// <summary>
    /// JSON item of type Path; ElementPath is a dotted path, so 'price.display' names the display
    /// member inside the price object.
    /// </summary>
    private static TrackDataItemConfig CreateJsonPathScrapeItem(string path)
    {
        return new TrackDataItemConfig
        {                
            DataType = "json",
            ElementPath = path,
            Type = "Path"
        };
    }
        
    /// <summary>
    /// JSON item of type MultiPath; ElementPath carries several paths in one string, and no
    /// separator is fixed by this method.
    /// </summary>
    private static TrackDataItemConfig CreateJsonMultiPathScrapeItem(string paths)
    {
        return new TrackDataItemConfig
        {                
            DataType = "json",
            ElementPath = paths,
            Type = "MultiPath"
        };
    }

    /// <summary>
    /// HTML item of type Attribute: ElementPath selects the element by XPath and AttributeName
    /// names the attribute read from it. For example ('.', 'data-id') reads data-id from the
    /// current element itself.
    /// </summary>
    private static TrackDataItemConfig CreateHtmlAttributeScrapeItem(string xpath, string attributeName)
    {
        return new TrackDataItemConfig
        {
            DataType = "html",
            ElementPath =  xpath,
            AttributeName = attributeName,
            Type = "Attribute"
        };
    }
        
    /// <summary>
    /// Only Type is set: there is no DataType and no ElementPath, so nothing is selected from the
    /// page content by this item.
    /// </summary>
    private static TrackDataItemConfig CreateCurrentUrlScrapeItem()
    {
        return new TrackDataItemConfig
        {
            Type = "CurrentURL"
        };
    }

    /// <summary>
    /// Built like CreateCurrentUrlScrapeItem but with type PerRequestURL; the drill-down items in
    /// CreateDefaultBandcampConfig pair it with a remove-parameters-from-url step.
    /// </summary>
    private static TrackDataItemConfig CreatePerRequestUrlScrapeItem()
    {
        return new TrackDataItemConfig
        {
            Type = "PerRequestURL"
        };
    }
        
    /// <summary>
    /// OtherValue item: AttributeName holds the name of another value rather than an HTML
    /// attribute. The configs pass 'CatNumber' or 'MoreInfo', so a field is derived from one
    /// scraped for the same track, such as a preview address built from the catalogue number.
    /// </summary>
    private static TrackDataItemConfig CreateOtherValueItem(string valueName)
    {
        return new TrackDataItemConfig
        {
            AttributeName = valueName,
            Type = "OtherValue"
        };
    }

    /// <summary>
    /// FixedValue item: AttributeName holds the literal result, not an attribute name. Besides
    /// plain values such as '0' it also carries paging directives such as
    /// 'currentpage:parameter=page', so the text is not always a field value.
    /// </summary>
    private static TrackDataItemConfig CreateFixedValueItem(string value)
    {
        return new TrackDataItemConfig
        {
            AttributeName = value,
            Type = "FixedValue"
        };
    }

    /// <summary>
    /// Default config for an album-based store: albums are listed from a JSON response fetched by
    /// POST, each album page is fetched, and tracks are read from its track table. Search results
    /// are HTML and may be single tracks, which DrillDownMatchSource and DrillDownMatchValue pick
    /// out for the separate drill-down field set. Version 10 must be raised for any change here to
    /// replace stored copies.
    /// </summary>
    private static TrackDatasourceConfig CreateDefaultBandcampConfig()
    {
        var result = new TrackDatasourceConfig
        {
            ConfigurationVersion = 10,
            CodeVersionRequired = "1.30.1.0"
        };
            
        // Keys are the genre names shown to the user and values the tags that go into the request
        // body; several keys share a value, for example both 'Instrumental Hip Hop' and
        // 'Instrumental Hip-Hop' map to 'instrumental-hip-hop'.
        result.AvailableGenres = new SerializableDictionary<string, string>
        {
            { "Acoustic", "acoustic" },
            { "Alternative Hip Hop", "alternative-hip-hop" },
            { "Alternative Rock", "alternative-rock" },
            { "Avantgarde", "avantgarde" },
            { "Black Metal", "black-metal" },
            { "Boombap", "boombap" },
            { "Free Jazz", "free-jazz" },
            { "Hip Hop/Rap", "hip-hop-rap" },
            { "Indie", "indie" },
            { "Instrumental Hip Hop", "instrumental-hip-hop" },
            { "Neo Soul", "neo-soul" },
            { "Post-Rock", "post-rock" },
            { "Punk", "punk" },
            { "R&B", "r-b" },
            { "Rock", "rock" },
            { "Shoegaze", "shoegaze" },
            { "Underground Rap", "underground-rap" },
            { "World Music", "world-music" },
            { "House", "house" },
            { "Deep House", "deep-house" },
            { "Disco", "disco" },
            { "Tech House", "tech-house" },
            { "Nu Disco", "nu-disco" },
            { "Progressive House", "progressive-house" },
            { "Trap", "trap" },
            { "Minimal", "minimal" },
            { "Electronica", "electronica" },
            { "Chillout", "chillout" },
            { "Ambient Electronic", "ambient-electronic" },
            { "Ambient", "ambient" },
            { "Japan", "japan" },
            { "Experimental Electronic", "experimental-electronic" },
            { "Berlin", "berlin" },
            { "Soundtrack", "soundtrack" },
            { "Experimental", "experimental" },
            { "Industrial", "industrial" },
            { "Downtempo", "downtempo" },
            { "Lounge", "lounge" },
            { "Trip Hop", "trip-hop" },
            { "Chill", "chill" },
            { "Techno", "techno" },
            { "Acid", "acid" },
            { "Dub Techno", "dub-techno" },
            { "Dark", "dark" },
            { "Electro", "electro" },
            { "EBM", "ebm" },
            { "Synthpop", "synthpop" },
            { "Synth", "synth" },
            { "Paris", "paris" },
            { "France", "france" },
            { "Dubstep", "dubstep" },
            { "Glitch Hop", "glitch-hop" },
            { "Bass Music", "bass-music" },
            { "Grime", "grime" },
            { "Drum and Bass", "drum-and-bass" },
            { "Bass", "bass" },
            { "Jungle", "jungle" },
            { "Beats", "beats" },
            { "Beat Tape", "beat-tape" },
            { "Instrumental Hip-Hop", "instrumental-hip-hop" },
            { "Hip-Hop", "hip-hop" },
            { "Lofi", "lofi" },
            { "Rap", "rap" },
            { "Underground", "underground" },
            { "Dance", "dance" },
            { "Funk", "funk" },
            { "Pop", "pop" },
            { "London", "London" },
            { "IDM", "idm" },
            { "Braindance", "braindance" },
            { "Drum & Bass", "drum-bass" },
            { "Neurofunk", "neurofunk" },
            { "Techstep", "techstep" },
            { "Breaks", "breaks" },
            { "Trance", "trance" },
            { "Goa Trance", "goa-trance" },
            { "Psytrance", "psytrance" },
            { "Progressive Trance", "progressive-trance" },
            { "Psychedelic Trance", "psychedelic-trance" },
            { "Psychedelic", "psychedelic" },
            { "San Francisco", "san-francisco" },
            { "Glitch", "glitch" },
            { "Breakcore", "breakcore" },
            { "Noise", "noise" },
            { "Drone", "drone" },
            { "Chiptune", "chiptune" },
            { "Chillwave", "chillwave" },
            { "Dreamwave", "dreamwave" },
            { "Future Funk", "future-funk" },
            { "Dream Pop", "dream-pop" },
            { "Dub", "dub" },
            { "Dancehall", "dancehall" },
            { "Reggae", "reggae" },
            { "Roots", "roots" },
            { "Ska", "ska" },
            { "EDM", "edm" },
            { "Instrumental", "instrumental" },
            { "Piano", "piano" },
            { "Guitar", "guitar" },
            { "Jazz", "jazz" },
            { "Witch house", "witch-house" },
            { "Dark Ambient", "dark-ambient" },
            { "Garage", "garage" },
            { "Juke", "juke" },
            { "Footwork", "footwork" },
            { "Vaporwave", "vaporwave" },
            { "Synthwave", "synthwave" }

        };

        result.Name = "Bandcamp";
        result.Label = "Bandcamp";
        result.Description = "Tracks from Bandcamp";

        // RootTracksElementXPath selects the rows of the album page's track table whose rel
        // attribute contains 'tracknum='; NextPageUrl is null, so no further page is followed from
        // an album page.
        result.HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
        {
            RootTracksElementXPath = "//table[@id='track_table']/tr[contains(@rel,'tracknum=')]",
            NextPageUrl = null
        };
            
        // Created empty here and filled field by field further down, after all the list-page
        // fields.
        result.DrillDownScrapeConfig = new TrackDataHtmlScrapeConfig
        {
        };

        // Reads the class attribute of the current search result element; the value 'searchresult
        // track' marks a single-track result, while SearchRootAlbumsArrayPath accepts both that
        // class and 'searchresult album'.
        result.DrillDownMatchSource = CreateHtmlAttributeScrapeItem(".", "class");
        result.DrillDownMatchValue = "searchresult track";
            
        result.AlbumScrapeConfig = new TrackDataAlbumScrapeConfig();

        result.BaseDatasourceURLs = new List<string>
        {
	        "https://bandcamp.com/api/hub/2/dig_deeper"
        };

        // One POST per genre: __GenreString__ inside RawBody is replaced by the genre tag, and the
        // body's page member starts at 1, the same member RootAlbumsNextPageUrl refers to for
        // paging.
        result.BaseDatasourceFetchRequests = new List<TrackFetchRequest>
        {
            new TrackFetchRequest
            {
	            URL = "https://bandcamp.com/api/hub/2/dig_deeper",
	            Method = "POST",
	            RawBody = "{\"filters\":{\"format\":\"all\",\"location\":0,\"sort\":\"date\",\"tags\":[\"__GenreString__\"]},\"page\":1}"
            }
        };
            
        // __LOOSETERM__ is the placeholder for the search text; this store's search address
        // carries no genre placeholder.
        result.BaseSearchURL = "https://bandcamp.com/search?q=__LOOSETERM__";
        result.IgnoreGenreWhenSearching = true;
        result.FallbackGenre = "Electronic";
        result.ValidateGenres = true;
        result.MaxPreviewSeconds = 120;
        result.StopWhenReleaseDateInFuture = false;
        result.BaseDatasourceDomain = "https://bandcamp.com";
        result.PreviewDomain = "bandcamp.com";
        result.IsAlbumBased = true;
        result.ContinueWhenNoRawTracksFound = true;

        result.UserAgent = ApplicationLogic.UserAgentString;
        // Release dates are parsed with the .NET custom pattern 'MMMM d, yyyy': full month name,
        // day without a leading zero, a comma and a four-digit year. The ReleaseDate
        // post-processing strips the 'released ' or 'releases ' prefix so only that part remains.
        result.DateFormat = "MMMM d, yyyy";
        result.TaxRate = 0;
        // With LosslessChargeType.PERCENTAGE the weighting is a fraction, 0.75 here; configs using
        // FIXED give an amount such as 1.99 and WAVONLY configs use 0, so this number is read
        // together with the charge type beside it.
        result.LosslessWeighting = 0.75;
        result.LosslessChargeType = LosslessChargeType.PERCENTAGE;
        result.LossyFormatKey = "320 MP3";
        result.LosslessFormatKey = "WAV";
        result.CurrencyNeedsSettingOnSession = false;
        // FixedValue currency with FixedCurrencyCode 'USD', which matches the '$1' FallbackValue
        // given to both Price items below.
        result.CurrencyDefinitionType = CurrencyDefinitionTypes.FixedValue;
        result.FixedCurrencyCode = "USD";
        result.RelaxPreviewMediaRestrictions = true;

        result.CanUseShoppingCart = true;

        result.MusicItemTypeIdentifier = CreateHtmlNodeScrapeItem("//div[@class='itemtype']");
        // The album list is the 'items' array of the JSON response; the next page is named through
        // the page member of the current request's raw JSON body, not through a link in the
        // response.
        result.AlbumScrapeConfig.RootAlbumsArrayPath = CreateJsonRootNodeScrapeItem("items");
        result.AlbumScrapeConfig.RootAlbumsNextPageUrl = CreateFixedValueItem("currentrequest:rawbodyAsJson=page");

        // Each album's page address comes from tralbum_url, and get-from-url with raw-response
        // fetches that page, so the HtmlScrapeConfig XPaths below run against the album page.
        result.AlbumScrapeConfig.AlbumBasedTrackInfoUrl = CreateJsonRootNodeScrapeItem("tralbum_url");
        result.AlbumScrapeConfig.AlbumBasedTrackInfoUrl.PostProcessing = new List<PostProcess>
        {
            new PostProcess("get-from-url", "raw-response", ""),
        };

        // Search results are HTML, so the search side has its own album list, next-page link and
        // item address; the next link's href is completed against the current page address through
        // CompleteAsCurrentPageUrl.
        result.AlbumScrapeConfig.SearchRootAlbumsArrayPath = CreateHtmlNodeScrapeItem("//ul[@class='result-items']/li[@class='searchresult album' or @class='searchresult track']");
        result.AlbumScrapeConfig.SearchRootAlbumsNextPageUrl = CreateHtmlAttributeScrapeItem("//div[@class='pager']/a[contains(text(),'next')]", "href");
        result.AlbumScrapeConfig.SearchRootAlbumsNextPageUrl.CompleteAsCurrentPageUrl = true;
        result.AlbumScrapeConfig.SearchAlbumBasedTrackInfoUrl = CreateHtmlAttributeScrapeItem(".//div[@class='itemurl']/a", "href"); 
        result.AlbumScrapeConfig.SearchAlbumBasedTrackInfoUrl.PostProcessing = new List<PostProcess>
        {
            new PostProcess("get-from-url", "raw-response", "")
        };

        // These absolute paths with UseFullDocumentSource read the album header rather than the
        // track row, so every track of one album gets the same header artist and release title.
        result.HtmlScrapeConfig.VariousArtistsIdentifier = CreateHtmlNodeScrapeItem("//div[@id='name-section']/h3/span/a");
        result.HtmlScrapeConfig.VariousArtistsIdentifier.UseFullDocumentSource = true;
        result.HtmlScrapeConfig.FromReleaseTitle = CreateHtmlNodeScrapeItem("//div[@id='name-section']/h2");
        result.HtmlScrapeConfig.FromReleaseTitle.UseFullDocumentSource = true;
        result.HtmlScrapeConfig.Title = CreateHtmlNodeScrapeItem(".//div[@class='title']//span[@class='track-title']");
        result.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;

        // For a various-artists album the title cell holds 'Artist - Title'; after the
        // if-various-artists step the text after ' - ' is kept, so 'Some Artist - Some Track'
        // gives 'Some Track'. The Artist list below takes the text before ' - ' from the same
        // cell, so both lists must use the same separator.
        result.HtmlScrapeConfig.Title.PostProcessing = new List<PostProcess>
        {
            new PostProcess("if-various-artists", "", ""),
            new PostProcess("takeafter", " - ", "")
        };
        result.HtmlScrapeConfig.MoreInfoUrl = CreateHtmlAttributeScrapeItem(".//div[@class='title']/a", "href");
        result.HtmlScrapeConfig.MoreInfoUrl.CompleteAsPerRequestUrl = true;
        result.HtmlScrapeConfig.Artist = CreateHtmlNodeScrapeItem("//div[@id='name-section']/h3/span/a");
        result.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.Artist.UseFullDocumentSource = true;
        // Starts from the album header artist; for various-artists albums the scrape-html step
        // re-reads the track title cell with the 'context' argument and keeps the text before ' -
        // ', the counterpart of the Title split above.
        result.HtmlScrapeConfig.Artist.PostProcessing = new List<PostProcess>
        {
            new PostProcess("clean-title-artist", "artist", ""),
            new PostProcess("if-various-artists", "", ""),
            new PostProcess("scrape-html", "context", "", CreateHtmlNodeScrapeItem(".//div[@class='title']//span[@class='track-title']")),
            new PostProcess("takebefore", " - ", ""),
        };
        // No label is scraped for this store; every track gets this fixed publishing label.
        result.HtmlScrapeConfig.PublishingLabel = CreateFixedValueItem("Direct from artist");
        result.HtmlScrapeConfig.ReleaseDate = CreateHtmlNodeScrapeItem("//div[contains(@class, 'tralbum-credits')]");
        // The credits block starts with 'released ' or 'releases '; both replacements run and at
        // most one matches, leaving text for the 'MMMM d, yyyy' DateFormat.
        result.HtmlScrapeConfig.ReleaseDate.PostProcessing = new List<PostProcess>
        {
            new PostProcess("replace", "released ", ""),
            new PostProcess("replace", "releases ", "")
        };
        result.HtmlScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem("//a[@class='popupImage']", "href");
        // Reads the whole page ('/') and cuts the trackinfo JSON array out of the embedded script:
        // keep from '"trackinfo":' up to '],' with both markers included, rewrite the start as
        // '{"trackinfo":' and the end as ']}' to form a complete object, then read track_id of the
        // entry at the track's zero-based position. The third row of an album reads
        // trackinfo[2].track_id.
        result.HtmlScrapeConfig.CatalogueNumber = CreateHtmlNodeScrapeItem("/");
        result.HtmlScrapeConfig.CatalogueNumber.PostProcessing = new List<PostProcess>
        {
            new PostProcess("takeafter", "\"trackinfo\":", "include"),
            new PostProcess("takebefore", "],", "include"),
            new PostProcess("replace", "\"trackinfo\":", "{\"trackinfo\":"),
            new PostProcess("replace", "],", "]}"),
            new PostProcess("parse-json", "trackinfo[__ZEROBASEDTRACKNUMBER__].track_id", "")
        };
        // The value kept at scrape time is the track page address; DelayedScrape fetches that page
        // later, cuts the text between '&quot;mp3-128&quot;:&quot;' and the next '&quot;', and
        // URL-decodes it into the media address.
        result.HtmlScrapeConfig.PreviewUrl = CreateHtmlAttributeScrapeItem(".//div[@class='title']/a", "href");
        result.HtmlScrapeConfig.PreviewUrl.CompleteAsPerRequestUrl = true;
        result.TimeSensitivePreviews = true;
        result.HtmlScrapeConfig.PreviewUrl.DelayedScrape = CreateDoNothingScrapeItem();
        result.HtmlScrapeConfig.PreviewUrl.DelayedScrape.PostProcessing = new List<PostProcess>
        {
            new PostProcess("get-from-url", "raw-response", ""),
            new PostProcess("takeafter", "&quot;mp3-128&quot;:&quot;", ""),
            new PostProcess("takebefore", "&quot;", ""),
            new PostProcess("decode-url", "", ""),
        };

        // The album's buy price is divided by the batch track count, so an album at $8 with 8
        // tracks gives $1 per track; when no price element is found, FallbackValue '$1' is used
        // instead.
        result.HtmlScrapeConfig.Price = CreateHtmlNodeScrapeItem("//li[contains(@class, 'buyItem')]/div/h4/span/span");
        result.HtmlScrapeConfig.Price.FallbackValue = "$1";
        result.HtmlScrapeConfig.Price.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.Price.PostProcessing = new List<PostProcess>
        {
            new PostProcess("math", "currency-divide", "__BATCHTRACKCOUNT__")
        };
        // MultiValue keeps every tag link as a genre; the drill-down Genres item further down uses
        // the same XPath but does not set MultiValue.
        result.HtmlScrapeConfig.Genres = CreateHtmlNodeScrapeItem("//div[contains(@class,'tralbum-tags')]/a");
        result.HtmlScrapeConfig.Genres.MultiValue = true;

        // The drill-down fields apply to a single-track page: artist from the byArtist link and
        // title from the track title heading, with the same ' - ' split for various-artists tracks
        // as on album pages.
        result.DrillDownScrapeConfig.VariousArtistsIdentifier = CreateHtmlNodeScrapeItem("//span[@itemprop='byArtist']/a");
        result.DrillDownScrapeConfig.Title = CreateHtmlNodeScrapeItem(".//h2[@class='trackTitle']");
        result.DrillDownScrapeConfig.Title.DecodeHtmlEntities = true;
        result.DrillDownScrapeConfig.Title.PostProcessing = new List<PostProcess>
        {
            new PostProcess("if-various-artists", "", ""),
            new PostProcess("takeafter", " - ", "")
        };

        // Both MoreInfoUrl and PreviewUrl take the requested page address and drop its query
        // parameters, so both end up as the bare track page address.
        result.DrillDownScrapeConfig.MoreInfoUrl = CreatePerRequestUrlScrapeItem();
        result.DrillDownScrapeConfig.MoreInfoUrl.PostProcessing = new List<PostProcess>
        {
            new PostProcess("remove-parameters-from-url", "", "")
        };

        result.DrillDownScrapeConfig.Artist = CreateHtmlNodeScrapeItem("//span[@itemprop='byArtist']/a");
        result.DrillDownScrapeConfig.Artist.DecodeHtmlEntities = true;
        result.DrillDownScrapeConfig.Artist.PostProcessing = new List<PostProcess>
        {
            new PostProcess("if-various-artists", "", ""),
            new PostProcess("scrape-html", "", "", CreateHtmlNodeScrapeItem(".//h2[@class='trackTitle']")),
            new PostProcess("takebefore", " - ", ""),
        };
        result.DrillDownScrapeConfig.PublishingLabel = CreateFixedValueItem("Direct from artist");
        // Unlike the album path, the date comes from the content attribute of a datePublished meta
        // tag rather than from credits text.
        result.DrillDownScrapeConfig.ReleaseDate = CreateHtmlAttributeScrapeItem("//meta[@itemprop='datePublished']", "content");
        result.DrillDownScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem("//a[@class='popupImage']", "href");
        // The same trackinfo extraction as on the album path, except that the drill-down page's
        // marker appears without quotes ('trackinfo:'), and the replace step adds the quotes back
        // while opening the object.
        result.DrillDownScrapeConfig.CatalogueNumber = CreateHtmlNodeScrapeItem("/");
        result.DrillDownScrapeConfig.CatalogueNumber.PostProcessing = new List<PostProcess>
        {
            new PostProcess("takeafter", "trackinfo:", "include"),
            new PostProcess("takebefore", "],", "include"),
            new PostProcess("replace", "trackinfo:", "{\"trackinfo\":"),
            new PostProcess("replace", "],", "]}"),
            new PostProcess("parse-json", "trackinfo[__ZEROBASEDTRACKNUMBER__].track_id", "")
        };

        result.DrillDownScrapeConfig.PreviewUrl = CreatePerRequestUrlScrapeItem();
        result.DrillDownScrapeConfig.PreviewUrl.PostProcessing = new List<PostProcess>
        {
            new PostProcess("remove-parameters-from-url", "", "")
        };
        // Single-track price, divided by the batch track count as on the album path, with the same
        // '$1' fallback when nothing is found.
        result.DrillDownScrapeConfig.Price = CreateHtmlNodeScrapeItem("//li[@class='buyItem']/h4/span[1]");
        result.DrillDownScrapeConfig.Price.FallbackValue = "$1";
        result.DrillDownScrapeConfig.Price.DecodeHtmlEntities = true;
        result.DrillDownScrapeConfig.Price.PostProcessing = new List<PostProcess>
        {
            new PostProcess("math", "currency-divide", "__BATCHTRACKCOUNT__")
        };
        result.DrillDownScrapeConfig.Genres = CreateHtmlNodeScrapeItem("//div[contains(@class,'tralbum-tags')]/a");
            
        return result;
    }

    /// <summary>
    /// Default config for a JSON-backed store: the track list is a JSON object embedded in the page
    /// script, every field is a JSON item, and cart additions go through a JSON POST.
    /// CreateDefaultBeatportStemsConfig starts from this result, so edits here also change the
    /// stems default, but stored stems copies are replaced only when that builder's own version
    /// number is raised.
    /// </summary>
    private static TrackDatasourceConfig CreateDefaultBeatportConfig()
    {
        var result = new TrackDatasourceConfig
        {
            ConfigurationVersion = 27,
            CodeVersionRequired = "1.29.0.0"
        };
            
        // Each value is a path part and an optional query part joined by '|', which the base
        // address places at __SplitGenreValue1__ and __SplitGenreValue2__. For example 'House >
        // Soulful' gives 'house/5' in the path and 'subgenre=177' in the query, while 'House' has
        // no second part. Some subgenre numbers appear under more than one parent, such as 241.
        result.AvailableGenres = new SerializableDictionary<string, string>
        {
            { "140 / Deep Dubstep / Grime", "140-deep-dubstep-grime/95" },
            { "140 / Deep Dubstep / Grime > Deep Dubstep", "140-deep-dubstep-grime/95|subgenre=195" },
            { "140 / Deep Dubstep / Grime > Grime", "140-deep-dubstep-grime/95|subgenre=241" },
            { "Afro House", "afro-house/89" },
            { "Afro House > Afro/Latin", "afro-house/89|subgenre=240" },
            { "Bass / Club", "bass-club/85" },
            { "Bass / Club > Balle Funk", "bass-club/85|subgenre=235" },
            { "Bass / Club > Bass/Club", "bass-club/85|subgenre=238" },
            { "Bass / Club > Global Club", "bass-club/85|subgenre=197" },
            { "Bass / Club > Gqom", "bass-club/85|subgenre=237" },
            { "Bass / Club > Jersey Club", "bass-club/85|subgenre=236" },
            { "Bass / Club > Juke/Footwork", "bass-club/85|subgenre=196" },
            { "Bass / Club > Reggae/Dancehall", "bass-club/85|subgenre=239" },
            { "Bass / Club > UK Funky", "bass-club/85|subgenre=242" },
            { "Bass House", "bass-house/91" },
            { "Bass House > Grime", "bass-house/91|subgenre=241" },
            { "Bass House > UK Garage", "bass-house/91|subgenre=198" },
            { "Big Room", "big-room/79" },
            { "Big Room > Electro", "big-room/79|subgenre=160" },
            { "Big Room > Melbourne Bounce", "big-room/79|subgenre=161" },
            { "Big Room > Moombahton", "big-room/79|subgenre=162" },
            { "Big Room > Progressive", "big-room/79|subgenre=163" },
            { "Breaks / Breakbeat / UK Bass", "breaks-breakbeat-uk-bass/9" },
            { "Breaks / Breakbeat / UK Bass > Bass/Club", "breaks-breakbeat-uk-bass/9|subgenre=238" },
            { "Breaks / Breakbeat / UK Bass > Garage", "breaks-breakbeat-uk-bass/9|subgenre=198" },
            { "Breaks / Breakbeat / UK Bass > Glitch Hop", "breaks-breakbeat-uk-bass/9|subgenre=209" },
            { "Breaks / Breakbeat / UK Bass > Halftime", "breaks-breakbeat-uk-bass/9|subgenre=191" },
            { "Breaks / Breakbeat / UK Bass > Juke/Footwork", "breaks-breakbeat-uk-bass/9|subgenre=196" },
            { "Breaks / Breakbeat / UK Bass > UK Funky", "breaks-breakbeat-uk-bass/9|subgenre=211" },
            { "Dance / Electro Pop", "dance-electro-pop/39" },
            { "Dance / Electro Pop > Funk/Soul", "dance/39|subgenre=210" },
            { "Dance / Electro Pop > Future Bass", "dance/39|subgenre=187" },
            { "Dance / Electro Pop > Global Bass", "dance/39|subgenre=197" },
            { "Dance / Electro Pop > Pop", "dance/39|subgenre=148" },
            { "Dance / Electro Pop > Reggae/Dancehall", "dance/39|subgenre=239" },
            { "Dance / Electro Pop > Tropical House", "dance/39|subgenre=150" },
            { "Deep House", "deep-house/12" },
            { "DJ Tools", "dj-tools/16" },
            { "DJ Tools > Acapellas", "dj-tools/16|subgenre=46" },
            { "DJ Tools > Battle Tools", "dj-tools/16|subgenre=108" },
            { "DJ Tools > Loops", "dj-tools/16|subgenre=45" },
            { "Drum & Bass", "drum-and-bass/1" },
            { "Drum & Bass > Bass/Club", "drum-and-bass/1|subgenre=238" },
            { "Drum & Bass > Deep Dubstep", "drum-and-bass/1|subgenre=195" },
            { "Drum & Bass > Deep", "drum-and-bass/1|subgenre=174" },
            { "Drum & Bass > Halftime", "drum-and-bass/1|subgenre=191" },
            { "Drum & Bass > Jump Up", "drum-and-bass/1|subgenre=6" },
            { "Drum & Bass > Jungle", "drum-and-bass/1|subgenre=66" },
            { "Drum & Bass > Liquid", "drum-and-bass/1|subgenre=5" },
            { "Drum & Bass > Reggae/Dancehall", "drum-and-bass/1|subgenre=239" },
            { "Dubstep", "dubstep/18" },
            { "Dubstep > Bass", "dubstep/18|subgenre=133" },
            { "Dubstep > Melodic Dubstep", "dubstep/18|subgenre=234" },
            { "Electro (Classic / Detroit / Modern)", "electro-classic-detroit-modern/94" },
            { "Electro House", "electro-house/17" },
            { "Electro House > Complextro", "electro-house/17|subgenre=113" },
            { "Electro House > Midtempo", "electro-house/17|subgenre=230" },
            { "Electro House > Speed House", "electro-house/17|subgenre=231" },
            { "Electronica", "electronica/3" },
            { "Electronica > Ambient", "electronica/3|subgenre=116" },
            { "Electronica > Downtempo", "electronica/3|subgenre=166" },
            { "Electronica > Electro", "electronica/3|subgenre=14" },
            { "Electronica > Funk/Soul", "electronica/3|subgenre=210" },
            { "Electronica > IDM", "electronica/3|subgenre=13" },
            { "Electronica > Leftfield", "electronica/3|subgenre=15" },
            { "Funky / Groove / Jackin' House", "funky-groove-jackin-house/81" },
            { "Future House", "future-house/65" },
            { "Future House > Bass House", "future-house/65|subgenre=164" },
            { "Future House > G-House", "future-house/65|subgenre=165" },
            { "Hard Dance / Hardcore", "hard-dance-hardcore/8" },
            { "Hard Dance / Hardcore > Frenchcore", "hard-dance-hardcore/8|subgenre=215" },
            { "Hard Dance / Hardcore > Hard House", "hard-dance-hardcore/8|subgenre=120" },
            { "Hard Dance / Hardcore > Hard Trance", "hard-dance-hardcore/8|subgenre=121" },
            { "Hard Dance / Hardcore > Hardstyle", "hard-dance-hardcore/8|subgenre=100" },
            { "Hard Dance / Hardcore > Terror", "hard-dance-hardcore/8|subgenre=213" },
            { "Hard Dance / Hardcore > UK / Happy Hardcore", "hard-dance-hardcore/8|subgenre=214" },
            { "Hard Dance / Hardcore > Uptempo", "hard-dance-hardcore/8|subgenre=212" },
            { "Hard Techno", "hard-techno/2" },
            { "House", "house/5" },
            { "House > Acid", "house/5|subgenre=143" },
            { "House > Downtempo", "house/5|subgenre=233" },
            { "House > Funk/Soul", "house/5|subgenre=210" },
            { "House > G-House", "house/5|subgenre=165" },
            { "House > Garage", "house/5|subgenre=198" },
            { "House > Soulful", "house/5|subgenre=177" },
            { "Indie Dance", "indie-dance/37" },
            { "Indie Dance > Dark Disco", "indie-dance/37|subgenre=223" },
            { "Indie Dance > Downtempo", "indie-dance/37|subgenre=233" },
            { "Melodic House & Techno", "melodic-house-and-techno/90" },
            { "Melodic House & Techno > Downtempo", "melodic-house-and-techno/90|subgenre=233" },
            { "Minimal / Deep Tech", "minimal-deep-tech/14" },
            { "Minimal / Deep Tech > Bounce", "minimal-deep-tech/14|subgenre=167" },
            { "Minimal / Deep Tech > Deep Tech", "minimal-deep-tech/14|subgenre=188" },
            { "Nu Disco / Disco", "nu-disco-disco/50" },
            { "Nu Disco / Disco > Funk/Soul", "nu-disco-disco/50|subgenre=210" },
            { "Organic House / Downtempo", "organic-house-downtempo/93" },
            { "Progressive House", "progressive-house/15" },
            { "Psy-Trance", "psy-trance/13" },
            { "Psy-Trance > Full-On", "psy-trance/13|subgenre=168" },
            { "Psy-Trance > Progressive", "psy-trance/13|subgenre=169" },
            { "Tech House", "tech-house/11" },
            { "Techno (Peak Time / Driving)", "techno-peak-time-driving/6" },
            { "Techno > Driving", "techno-peak-time-driving/6|subgenre=219" },
            { "Techno > Hard Techno", "techno-peak-time-driving/6|subgenre=220" },
            { "Techno > Peak Time", "techno-peak-time-driving/6|subgenre=218" },
            { "Techno (Raw / Deep / Hypnotic)", "techno-raw-deep-hypnotic/92" },
            { "Techno > Bass/Club)", "techno-raw-deep-hypnotic/92|subgenre=238" },
            { "Techno > Broken)", "techno-raw-deep-hypnotic/92|subgenre=229" },
            { "Techno > Deep / Hypnotic)", "techno-raw-deep-hypnotic/92|subgenre=224" },
            { "Techno > Dub)", "techno-raw-deep-hypnotic/92|subgenre=228" },
            { "Techno > EBM)", "techno-raw-deep-hypnotic/92|subgenre=227" },
            { "Techno > Raw)", "techno-raw-deep-hypnotic/92|subgenre=225" },
            { "Trance", "trance/7" },
            { "Trance > Hard Trance", "trance/7|subgenre=121" },
            { "Trance > Progressive", "trance/7|subgenre=27" },
            { "Trance > Tech", "trance/7|subgenre=29" },
            { "Trance > Uplifting", "trance/7|subgenre=128" },
            { "Trance > Vocal", "trance/7|subgenre=129" },
            { "Trap / Hip-Hop / R&B", "trap-hip-hop-r-and-b/38" },
            { "Trap / Hip-Hop / R&B > Deep Dubstep", "trap-hip-hop-r-and-b/38|subgenre=195" },
            { "Trap / Hip-Hop / R&B > Funk/Soul", "trap-hip-hop-r-and-b/38|subgenre=210" },
            { "Trap / Hip-Hop / R&B > Future Bass", "trap-hip-hop-r-and-b/38|subgenre=187" },
            { "Trap / Hip-Hop / R&B > Halftime", "trap-hip-hop-r-and-b/38|subgenre=191" },
            { "Trap / Hip-Hop / R&B > Trap", "trap-hip-hop-r-and-b/38|subgenre=102" },
            { "UK Garage / Bassline", "uk-garage-bassline/86" },
            { "UK Garage / Bassline > Bassline", "uk-garage-bassline/86|subgenre=199" },
            { "UK Garage / Bassline > Global Bass", "uk-garage-bassline/86|subgenre=197" },
            { "UK Garage / Bassline > UK Funky", "uk-garage-bassline/86|subgenre=211" },
            { "UK Garage / Bassline > UK Garage", "uk-garage-bassline/86|subgenre=198" }
        };

        result.CuratedGenres = new List<string>
        {
            "Deep House",
            "Drum & Bass",
            "House",
            "Melodic House & Techno",
            "Minimal",
            "Progressive House",
            "Techno",
            "Tech House",
            "Trance"
        };

        result.Name = "Beatport";
        result.Label = "Beatport";
        result.Description = "Tracks from Beatport";

        // RootTracksElementXPath is null because tracks come from the 'tracks' array of the
        // embedded JSON rather than HTML rows; the next page is named by the page parameter of the
        // current address.
        result.HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
        {
            RootTracksElementXPath = null,
            RootTracksPath = CreateJsonRootNodeScrapeItem("tracks"),
            NextPageUrl = CreateFixedValueItem("currentpage:parameter=page")
        };

        // The JSON sits in the page script after 'window.Playables = '. Cutting before '};' drops
        // the object's closing brace along with the semicolon, so add-suffix puts '}' back;
        // without that step the text would not be a complete JSON object.
        var lDataItem = CreateRawSourceScrapeItem();
        lDataItem.PostProcessing = new List<PostProcess>
        {
            new PostProcess("takeafter", "window.Playables = ", ""),
            new PostProcess("takebefore", "};", ""),
            new PostProcess("add-suffix", "}", "")
        };
        result.HtmlScrapeConfig.EmbeddedSourceData = lDataItem;
                        
        result.BaseDatasourceURLs = new List<string>
        {
            "http://www.beatport.com/genre/__SplitGenreValue1__/tracks?__SplitGenreValue2__&per-page=150"
        };
        // Only __SplitGenreValue1__ appears in the chart addresses, so a subgenre entry fetches
        // the charts of its parent genre.
        result.BaseSalesChartURLs = new List<string>
        {
            "https://www.beatport.com/genre/__SplitGenreValue1__/top-100"
        };

        result.BaseCuratedChartURLs = new List<string>
        {
            "https://www.beatport.com/genre/__SplitGenreValue1__/hype-100"
        };

        result.BaseSearchURL = "https://www.beatport.com/search/tracks?q=__LOOSETERM__&sort=release-desc&per-page=150";
        result.IgnoreGenreWhenSearching = false;
        result.BaseDatasourceDomain = "http://www.beatport.com";
        result.UserAgent = ApplicationLogic.UserAgentString;
        result.DateFormat = "yyyy-MM-dd";
        // TaxRate 20 is paired with CurrencyCodesForTaxRate, which lists GBP and EUR, and with
        // CurrencyDefinitionTypes.FixedValueConvertedForTax set just below.
        result.TaxRate = 20.0;
        result.CurrencyCodesForTaxRate = new List<string> { "GBP", "EUR" };

        result.LosslessWeighting = 0.75;
        result.LosslessChargeType = LosslessChargeType.PERCENTAGE;
        result.LossyFormatKey = "320 MP3";
        result.LosslessFormatKey = "WAV";
        result.CurrencyNeedsSettingOnSession = false;
        result.CurrencyDefinitionType = CurrencyDefinitionTypes.FixedValueConvertedForTax;

        // The cart needs a login and is filled by a JSON POST outside the browser, sent with the
        // content type, custom headers, referer and accept value set in the lines that follow.
        result.CartRequiresLogin = true;
        result.CartIsMultiItemCapable = true;
        result.CartLoginURL = "http://www.beatport.com/cart";
        result.ViewCartURL = "https://www.beatport.com/cart";
        result.AddToCartURL = "https://www.beatport.com/api/cart";
        result.AddToCartIsPost = true;
        result.SupressStampingViewCartURL = true;
        result.CartPostContentType = "application/json; charset=UTF-8";
        result.AddToCartCustomHeaders = new List<string>
        {
            "X-Requested-With: XMLHttpRequest",
            "Accept-Language: en-US,en;q=0.5",
            "Accept-Encoding: gzip, deflate, br",
            "Pragma: no-cache",
            "Cache-Control: no-cache",
        };
        result.AddToCartReferer = "https://www.beatport.com/api/cart";
        result.AddToCartClientAccepts = "application/json, text/javascript, */*; q=0.01";
        result.AddToCartInBrowser = false;
        result.CartLoggedInString = "!NOT!Log in / Sign up";

        result.StopWhenOlderTrackFound = true;

        result.MaxSearchPagesToFetch = 50;
        result.CanGetSalesCharts = true;
        result.SalesChartTitle = "Beatport Top 100";
        result.CanGetCuratedCharts = true;
        result.CuratedChartTitle = "Beatport Hype";

        result.PreviewDomain = "geo-samples.beatport.com";

        // Each field is read from the current track object: plain members by name, nested ones by
        // dotted path, with artist and remixer lists joined by ','.
        result.HtmlScrapeConfig.Title = CreateJsonRootNodeScrapeItem("name");
        result.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.FromReleaseTitle = CreateJsonPathScrapeItem("release.name");
        result.HtmlScrapeConfig.MixName = CreateJsonRootNodeScrapeItem("mix");
        result.HtmlScrapeConfig.MixName.DecodeHtmlEntities = true;
        // Built in three steps from the slug: append '/', append the CatNumber value (the id read
        // by CatalogueNumber below), then put the track page base in front. A slug 'my-track' with
        // id 123 becomes that base followed by 'my-track/123'.
        result.HtmlScrapeConfig.MoreInfoUrl = CreateJsonRootNodeScrapeItem("slug");
        result.HtmlScrapeConfig.MoreInfoUrl.PostProcessing = new List<PostProcess>
        {
            new PostProcess("add-string", "/", ""),
            new PostProcess("add-from-othervalue", "CatNumber", ""),
            new PostProcess("add-prefix", "https://www.beatport.com/track/", "")
        };
        result.HtmlScrapeConfig.Artist = CreateJsonRootNodeArrayScrapeItem("artists","name");
        result.HtmlScrapeConfig.Artist.MultiValueSeparator = ",";
        result.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.Remixer = CreateJsonRootNodeArrayScrapeItem("remixers","name");
        result.HtmlScrapeConfig.Remixer.MultiValueSeparator = ",";
        result.HtmlScrapeConfig.Remixer.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.PublishingLabel = CreateJsonPathScrapeItem("label.name");
        // Reads the name member from both the genres and sub_genres arrays; MultiValueInput is set
        // because the input names more than one array, and MultiValue keeps every name found.
        result.HtmlScrapeConfig.Genres = CreateJsonRootNodeArrayScrapeItem("genres,sub_genres", "name");
        result.HtmlScrapeConfig.Genres.MultiValue = true;
        result.HtmlScrapeConfig.Genres.MultiValueInput = true;
        result.HtmlScrapeConfig.Genres.MultiValueSeparator = ",";
        result.HtmlScrapeConfig.ReleaseDate = CreateJsonPathScrapeItem("date.published");
        result.HtmlScrapeConfig.CatalogueNumber = CreateJsonRootNodeScrapeItem("id");
        result.HtmlScrapeConfig.PreviewUrl = CreateJsonPathScrapeItem("preview.mp3.url");
        result.HtmlScrapeConfig.Price = CreateJsonPathScrapeItem("price.display");
        result.HtmlScrapeConfig.CoverUrl = CreateJsonPathScrapeItem("images.large.url");
        result.HtmlScrapeConfig.Bpm = CreateJsonRootNodeScrapeItem("bpm");

        return result;
    }

    /// <summary>
    /// Reuses the full Beatport default and overrides only names, listing address, features and
    /// formats. Its ConfigurationVersion is set on its own to 22, so a change made in
    /// CreateDefaultBeatportConfig reaches stored stems copies only if this number is raised as
    /// well. The name 'BeatportStems' must match its case label in GetTrackDatasourceConfig.
    /// </summary>
    private static TrackDatasourceConfig CreateDefaultBeatportStemsConfig()
    {
        var result = CreateDefaultBeatportConfig();
        result.ConfigurationVersion = 22;
        result.Name = "BeatportStems";
        result.Label = "Beatport Stems";
        result.Description = "Stem tracks from Beatport";
        // The stems listing takes the genre through __GenreString__, not the split placeholders
        // used in the base listing address.
        result.BaseDatasourceURLs = new List<string>
        {
            "http://www.beatport.com/genre/__GenreString__/stems?sort=release-desc&per-page=150"
        };
        // Search, charts and price rechecks are turned off, and BaseSearchURL is emptied to go
        // with them.
        result.BaseSearchURL = "";
        result.FindFriendly = false;
        result.CanSearch = false;
        result.CanGetSalesCharts = false;
        result.CanGetCuratedCharts = false;
        result.CanRecheckPrices = false;
        // Only the two stem formats are offered, with their own format keys; as in the other
        // WAVONLY configs the weighting is 0.
        result.AvailableFormats = new List<ValidMusicFormat> { ValidMusicFormat.LossyStem, ValidMusicFormat.LosslessStem };
        result.LossyStemFormatKey = "stem-lossy";
        result.LosslessStemFormatKey = "stem-lossless";
        result.LosslessWeighting = 0.0;
        result.LosslessChargeType = LosslessChargeType.WAVONLY;

        // Tracks are read from the 'stems' array; every field item inherited from the base config
        // stays as it was.
        result.HtmlScrapeConfig.RootTracksPath = CreateJsonRootNodeScrapeItem("stems");

        return result;
    }

    /// <summary>
    /// Default config for an album-based HTML store: release products are listed per genre page,
    /// each release page is fetched, and its track list items are scraped. No drill-down field set
    /// is defined, although DrillDownMatchSource and DrillDownMatchValue are set.
    /// </summary>
    private static TrackDatasourceConfig CreateDefaultBleepConfig()
    {
        var result = new TrackDatasourceConfig
        {
            ConfigurationVersion = 10,
            CodeVersionRequired = "1.31.3.0",
            AvailableGenres = new SerializableDictionary<string, string>
            {
                { "Alternative and Indie", "alternative-indie" },
                { "Ambient and Modern Classical", "ambient-modern-classical" },
                { "Bass", "bass" },
                { "Beats", "beats" },
                { "Braindance and Breakcore", "braindance-breakcore" },
                { "Dancefloor and Techno", "techno" },
                { "Disco", "disco" },
                { "Drone and Metal", "drone-metal" },
                { "Drum & Bass and Jungle", "drum-bass-jungle" },
                { "Dub, Reggae and Dancehall", "dub-reggae" },
                { "Dubstep", "dubstep" },
                { "Dub Techno", "dub-techno" },
                { "Early Electronics", "early-electronics" },
                { "Electro and Acid", "electro-acid" },
                { "Electronic and Electronica", "electronic-electronica" },
                { "Experimental House and Techno", "experimental-house-techno" },
                { "Experimental and Noise", "experimental-noise" },
                { "Experimental Pop and New Wave", "synth-pop" },
                { "Footwork", "footwork" },
                { "Grime and Weightless", "grime" },
                { "Hip Hop", "hip-hop" },
                { "House", "house" },
                { "Industrial Techno", "industrial-techno" },
                { "Jazz / Soul / Funk", "jazz-soul-funk" },
                { "Krautrock", "krautrock" },
                { "Kuduro / Cumbia / Gqom / Hybrid", "global-hybrid" },
                { "Library and Field Recordings", "library-field-recordings" },
                { "Minimal Wave and Post-punk", "minimal-wave-post-punk" },
                { "New Age", "new-age" },
                { "Soul, Funk and RnB", "soul-funk-rnb" },
                { "Soundtracks", "soundtracks" },
                { "World", "world" }
            },
            Name = "Bleep",
            Label = "Bleep",
            Description = "Tracks from Bleep"
        };

        result.AlbumScrapeConfig = new TrackDataAlbumScrapeConfig();
        result.HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
        {
            RootTracksElementXPath = "//li[@data-type='Track']",
            NextPageUrl = null
        };
        result.DrillDownScrapeConfig = null;
            
        result.DrillDownMatchSource = CreateHtmlAttributeScrapeItem("//div[@class='search-header clearfix']", "class");
        result.DrillDownMatchValue = "search-header clearfix";

        // With UseDifferentURLsPerGenre set, the single address containing __GenreString__ yields
        // one stream listing per genre value, such as 'dub-techno'; the '/page/1' segment is the
        // part the paging pattern below refers to.
        result.BaseDatasourceURLs = new List<string>
        {
            "https://bleep.com/stream/__GenreString__/page/1?_select-all-formats=&_format-digital=&format-digital=true&_format-vinyl=&_format-cd=&_format-cassette="
        };
            
        result.BaseSearchURL = "https://bleep.com/search/query?q=__LOOSETERM__";
        result.RecheckPricesFields = "title";
        result.IgnoreGenreWhenSearching = false;
        result.BaseDatasourceDomain = "https://bleep.com";
        result.IsAlbumBased = true;
        result.UseDifferentURLsPerGenre = true;

        result.UserAgent = ApplicationLogic.UserAgentString;
        result.DateFormat = "MMMM d, yyyy";
        result.TaxRate = 0;
            
        result.LosslessWeighting = 0.46;
        result.LosslessChargeType = LosslessChargeType.PERCENTAGE;
        result.LossyFormatKey = "320 MP3";
        result.LosslessFormatKey = "WAV";
        result.CurrencyNeedsSettingOnSession = false;
        result.CurrencyDefinitionType = CurrencyDefinitionTypes.FixedValueConvertedForTax;
            
        result.CanUseShoppingCart = true;

        result.MaxPreviewSeconds = 120;
        result.PreviewDomain = "cloudfront.net";
        result.RelaxPreviewMediaRestrictions = true;
        result.TimeSensitivePreviews = true;
        result.StopWhenOlderTrackFound = true;

        result.AlbumScrapeConfig.RootAlbumsArrayPath = CreateHtmlNodeScrapeItem("//li[@data-type='ReleaseProduct']");
        // The fixed value names a pattern with a __PAGENUMBER__ placeholder that corresponds to
        // the '/page/1' segment of the base address.
        result.AlbumScrapeConfig.RootAlbumsNextPageUrl = CreateFixedValueItem("currentpage:pattern=/page/__PAGENUMBER__");

        // The release link is relative; CompleteAsUrl is set and complete-as-url also runs as the
        // first post-processing step, before get-from-url fetches the release page.
        result.AlbumScrapeConfig.AlbumBasedTrackInfoUrl = CreateHtmlAttributeScrapeItem(".//dd[@class='release-title']/a", "href");
        result.AlbumScrapeConfig.AlbumBasedTrackInfoUrl.CompleteAsUrl = true;
        result.AlbumScrapeConfig.AlbumBasedTrackInfoUrl.PostProcessing = new List<PostProcess>
        {
	        new PostProcess("complete-as-url", "", ""),
            new PostProcess("get-from-url", "raw-response", "")
        };

        result.HtmlScrapeConfig.Title = CreateHtmlNodeScrapeItem(".//span[@class='track-name']/.//span[@itemprop]");
        result.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.FromReleaseTitle = CreateHtmlNodeScrapeItem("//dd[@class='release-title' and @itemprop='name']");
        result.HtmlScrapeConfig.FromReleaseTitle.UseFullDocumentSource = true;
        result.HtmlScrapeConfig.MoreInfoUrl = CreateCurrentUrlScrapeItem();
        result.HtmlScrapeConfig.Artist = CreateHtmlNodeScrapeItem(".//dd[@class='artist']/a/span[@itemprop='name']");
        result.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.Artist.UseFullDocumentSource = true;
        result.HtmlScrapeConfig.PublishingLabel = CreateHtmlNodeScrapeItem("//dd[@class='label']/a");
        result.HtmlScrapeConfig.ReleaseDate = CreateHtmlNodeScrapeItem("//dd[contains(@class, 'product-release-date')]");
        result.HtmlScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem("//img[@itemprop='image']", "src");
        // Swaps '/r/s/' for '/r/b/' in the image path, so an address containing '/r/s/x.jpg'
        // becomes one containing '/r/b/x.jpg'.
        result.HtmlScrapeConfig.CoverUrl.PostProcessing = new List<PostProcess>
        {
            new PostProcess("replace", "/r/s/", "/r/b/")
        };
        result.HtmlScrapeConfig.CatalogueNumber = CreateHtmlAttributeScrapeItem(".", "data-id");
        // The release's data-id fills {0} of the Mask and __TRACKNUMBER__ the track position, so
        // data-id 4567 for track 3 gives a resolve address ending '4567-1-3'. resolve-mask
        // produces that address at scrape time, and DelayedScrape fetches it only later, keeping
        // the raw response.
        result.HtmlScrapeConfig.PreviewUrl = CreateHtmlAttributeScrapeItem(".//a[@data-type='ReleaseProduct']", "data-id");
        result.HtmlScrapeConfig.PreviewUrl.Mask = "https://bleep.com/player/resolve/{0}-1-__TRACKNUMBER__";
        result.HtmlScrapeConfig.PreviewUrl.PostProcessing = new List<PostProcess>
        {
            new PostProcess("resolve-mask", "", "")
        };
        result.HtmlScrapeConfig.PreviewUrl.DelayedScrape = CreateRawSourceScrapeItem();
        result.HtmlScrapeConfig.PreviewUrl.DelayedScrape.PostProcessing = new List<PostProcess>
        {
            new PostProcess("get-from-url", "raw-response", "")
        };

        // Price is the text of the first format link in the product-formats list of the current
        // row.
        result.HtmlScrapeConfig.Price = CreateHtmlNodeScrapeItem(".//ul[contains(@class, 'product-formats')]/li[1]/a");
        result.HtmlScrapeConfig.Genres = CreateHtmlNodeScrapeItem("//ul[@class='tag-list']/li/a");
        result.HtmlScrapeConfig.Genres.MultiValue = true;

        result.ValidateGenres = true;

        return result;
    }

    /// <summary>
    /// Default config for an album-based store whose listing shows releases, each with a tracklist
    /// fetched by id. Release-level fields (label, date, cover, genres) are read from the album
    /// listing element through UseParentAlbumItemSource, while track fields come from data
    /// attributes on each track link. The drill-down field set is derived from the list-page set at
    /// the end.
    /// </summary>
    private static TrackDatasourceConfig CreateDefaultBoomkatConfig()
    {
        var result = new TrackDatasourceConfig
        {
            ConfigurationVersion = 5,
            CodeVersionRequired = "1.31.3.0",
            AvailableGenres = new SerializableDictionary<string, string>
            {
                { "Basic Channel / Dub Techno", "62"},
                { "Beats / Hip Hop", "54"},
                { "Dark Ambient / Drone / Metal", "57"},
                { "Disco / Boogie / Funk", "45"},
                { "Dub / Reggae", "55"},
                { "Early Electronic / Soundtracks", "51"},
                { "Electronic", "46"},
                { "Extreme / Noise / Computer Music", "56"},
                { "Folk / Roots", "60"},
                { "Grime / Fwd", "52"},
                { "Indie / Alternative", "49"},
                { "Industrial / Wave / Electro", "47"},
                { "Jazz / Fusion", "58"},
                { "Jungle / Footwork", "50"},
                { "Modern Classical / Ambient", "44"},
                { "Techno / House", "48"},
                { "World", "53"}
            },
            Name = "Boomkat",
            Label = "Boomkat",
            Description = "Tracks from Boomkat"
        };

        result.AlbumScrapeConfig = new TrackDataAlbumScrapeConfig();
        result.HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
        {
            RootTracksElementXPath = "//div[contains(@class,' track ')]",
            NextPageUrl = null
        };
        result.DrillDownScrapeConfig = null;
            
        result.DrillDownMatchSource = CreateHtmlAttributeScrapeItem("//div[@class='search-header clearfix']", "class");
        result.DrillDownMatchValue = "search-header clearfix";

        result.BaseDatasourceURLs = new List<string>
        {
            "https://boomkat.com/new-releases?per_page=100&q[format]=Download&q[status]=in-stock"
        };
            
        result.BaseSearchURL = "https://boomkat.com/products?per_page=100&q[keywords]=__LOOSETERM__";
        result.IgnoreGenreWhenSearching = false;
        result.BaseDatasourceDomain = "https://boomkat.com";
        result.IsAlbumBased = true;
        result.RecheckPricesFields = "artist";
        result.UseDifferentURLsPerGenre = false;

        result.UserAgent = ApplicationLogic.UserAgentString;
        result.DateFormat = "dd MMMM yyyy";
        result.TaxRate = 0;
            
        result.LosslessWeighting = 0.104;
        result.LosslessChargeType = LosslessChargeType.PERCENTAGE;
        result.LossyFormatKey = "320 MP3";
        result.LosslessFormatKey = "WAV";
        result.CurrencyNeedsSettingOnSession = false;
        result.CurrencyDefinitionType = CurrencyDefinitionTypes.FixedValue;
        result.FixedCurrencyCode = "GBP";
            
        result.CanUseShoppingCart = true;

        result.PreviewDomain = "assets.boomkat.com";
        result.StopWhenOlderTrackFound = true;

        result.AlbumScrapeConfig.RootAlbumsArrayPath = CreateHtmlNodeScrapeItem("//div[@class='listing2__product']");
        result.AlbumScrapeConfig.RootAlbumsNextPageUrl = CreateHtmlAttributeScrapeItem("//span[@class='next']/a", "href");
        result.AlbumScrapeConfig.RootAlbumsNextPageUrl.CompleteAsUrl = true;

        // The tracklist id fills {0} of the Mask to form the tracklist address, which get-from-url
        // fetches; the rows matched by RootTracksElementXPath are taken from that response.
        result.AlbumScrapeConfig.AlbumBasedTrackInfoUrl = CreateHtmlAttributeScrapeItem(".//div[@class='actions']/a", "data-tracklist-id");
        result.AlbumScrapeConfig.AlbumBasedTrackInfoUrl.Mask = "https://boomkat.com/tracklist/{0}";
        result.AlbumScrapeConfig.AlbumBasedTrackInfoUrl.PostProcessing = new List<PostProcess>
        {
            new PostProcess("get-from-url", "raw-response", "")
        };

        // Title, artist, page link, catalogue number, preview and price are all attributes of the
        // same track link, so a change to that link's markup affects every one of them.
        result.HtmlScrapeConfig.Title = CreateHtmlAttributeScrapeItem(".//a", "data-name");
        result.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.FromReleaseTitle = CreateHtmlNodeScrapeItem("//span[@class='album-title']");
        result.HtmlScrapeConfig.FromReleaseTitle.UseRewrittenParentAlbumItemSource = true;
        result.HtmlScrapeConfig.MoreInfoUrl = CreateHtmlAttributeScrapeItem(".//a", "data-product-url");
        result.HtmlScrapeConfig.MoreInfoUrl.CompleteAsUrl = true;
            
        result.HtmlScrapeConfig.Artist = CreateHtmlAttributeScrapeItem(".//a", "data-artist");
        result.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;

        result.HtmlScrapeConfig.PublishingLabel = CreateHtmlNodeScrapeItem(".//span[@class='catnum']/following-sibling::span/a");
        result.HtmlScrapeConfig.PublishingLabel.UseParentAlbumItemSource = true;
        // Relative to the album element: step up to its parent div and take a preceding sibling
        // div whose class contains date-header, so releases listed under one header share its
        // date, parsed with 'dd MMMM yyyy'.
        result.HtmlScrapeConfig.ReleaseDate = CreateHtmlNodeScrapeItem("./parent::div/preceding-sibling::div[contains(@class,'date-header')]");
        result.HtmlScrapeConfig.ReleaseDate.UseParentAlbumItemSource = true;
        result.HtmlScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem(".//div[@class='img']/a/img", "src");
        result.HtmlScrapeConfig.CoverUrl.UseParentAlbumItemSource = true;
        result.HtmlScrapeConfig.CatalogueNumber = CreateHtmlAttributeScrapeItem(".//a", "data-audio-player-track");
        result.HtmlScrapeConfig.PreviewUrl = CreateHtmlAttributeScrapeItem(".//a", "data-audio-url");
        result.HtmlScrapeConfig.Price = CreateHtmlAttributeScrapeItem(".//a", "data-format_mp3_price");
        result.HtmlScrapeConfig.Genres = CreateHtmlNodeScrapeItem(".//span[@class='genre']/a");
        result.HtmlScrapeConfig.Genres.UseParentAlbumItemSource = true;
        // The genre text from the album element is passed through the capitalise step before use.
        result.HtmlScrapeConfig.Genres.PostProcessing = new List<PostProcess>
        {
		    new PostProcess("capitalise", "", ""),   
        };

        // The drill-down set starts from the list-page items built above and differs only in
        // ReleaseDate, so this line has to come after every HtmlScrapeConfig field is set.
        result.DrillDownScrapeConfig = ObjectCopier.Clone(result.HtmlScrapeConfig);
        // Instead of the date header, follows the album's full-product-details link: complete it,
        // fetch the page and read its data-release-date attribute. That value is parsed with its
        // own 'yyyy-MM-dd' format rather than the config's 'dd MMMM yyyy'.
        result.DrillDownScrapeConfig.ReleaseDate = CreateHtmlAttributeScrapeItem(".//a[@class='full-product-details']", "href");
        result.DrillDownScrapeConfig.ReleaseDate.UseParentAlbumItemSource = true;
        result.DrillDownScrapeConfig.ReleaseDate.DateFormat = "yyyy-MM-dd";
        result.DrillDownScrapeConfig.ReleaseDate.PostProcessing = new List<PostProcess>
        {
		    new PostProcess("complete-as-url", "", ""),
		    new PostProcess("get-from-url", "parse-html", "", CreateHtmlAttributeScrapeItem(".//a[@data-release-date]", "data-release-date")),
        };

        return result;
    }

    /// <summary>
    /// Default config for a JSON-backed store offering only lossless stems: fields come from JSON
    /// items, the release date is derived from an age in seconds, and the price is divided by 100.
    /// </summary>
    private static TrackDatasourceConfig CreateDefaultDubseedConfig()
    {
        var result = new TrackDatasourceConfig
        {
            ConfigurationVersion = 1,
            CodeVersionRequired = "1.9.1.1",
            Name = "Dubseed",
            Label = "Dubseed",
            Description = "Tracks from Dubseed",
            AvailableGenres = new SerializableDictionary<string, string>
            {
                { "Electronic", "1" },
                { "House", "2" },
                { "Hip-Hop/Rap", "3" },
                { "Trance", "4" },
                { "Instrumental", "5" },
                { "Other", "6" },
                { "Downtempo", "7" },
                { "Trap", "8" },
                { "Breakbeat", "9" },
                { "Drum and Bass", "10" },
                { "Electroacoustic", "11" }
            }
        };

        result.HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
        {
            RootTracksElementXPath = "//div[@class='full-project ng-scope']",
            NextPageUrl = null
        };

        result.BaseDatasourceURLs = new List<string>
        {
            "https://www.dubseed.com/player/projects/compilation/2"
        };

        result.BaseSearchURL = "";
            
        result.IgnoreGenreWhenSearching = false;
        result.GetGenreFromCurrent = false;
        result.UseDifferentURLsPerGenre = false;
        result.BaseDatasourceDomain = "https://www.dubseed.com/";

        result.UserAgent = ApplicationLogic.UserAgentString;
        // The quoted '%2f' parts are literal text in a .NET custom format, so dates read as day,
        // month and four-digit year joined by '%2f', the URL-encoded form of '/'.
        result.DateFormat = "dd'%2f'MM'%2f'yyyy";
        result.UseAffiliateTag = false;
        result.TaxRate = 0;

        result.LosslessWeighting = 0;
        result.LosslessChargeType = LosslessChargeType.WAVONLY;
        result.AvailableFormats = new List<ValidMusicFormat> { ValidMusicFormat.LosslessStem };
        result.LossyFormatKey = "mp3";
        result.LosslessFormatKey = "wav";
        result.LossyStemFormatKey = "stem-lossy";
        result.LosslessStemFormatKey = "stem-lossless";
        result.CurrencyNeedsSettingOnSession = false;
        result.CurrencyDefinitionType = CurrencyDefinitionTypes.FixedValue;
        result.FixedCurrencyCode = "USD";

        result.CartRequiresLogin = true;
        result.CartLoggedInString = "Profile";
        result.CartLoginURL = "https://www.dubseed.com/users/sign_in";
        result.ViewCartURL = "https://www.dubseed.com/cart";
        // __CATNO__ is replaced by the item's catalogue number; AddToCartIsPost is false, so
        // adding is a GET sent with the headers and accept value below.
        result.AddToCartURL = "https://www.dubseed.com/projects/__CATNO__/addtocart";
        result.AddToCartIsPost = false;
        result.AddToCartSuppressAffiliateTag = true;
        result.AddToCartCustomHeaders = new List<string>
        {
            "Accept-Language: en-US,en;q=0.5",
            "Accept-Encoding: gzip, deflate, br",
        };
        result.AddToCartClientAccepts = "application/json, text/plain, */*";
        result.AddToCartReferer = ApplicationLogic.RefererString;
        result.SupressStampingViewCartURL = true;
        result.AddToCartInBrowser = false;
        result.CartIsMultiItemCapable = false;

        result.CanSearch = false;
        result.MaxSearchPagesToFetch = 2;
        result.CanRecheckPrices = false;
        result.CanGetLatest = true;
        result.CanUseShoppingCart = false;
        result.FindFriendly = false;

        // The user name arrives with a 'By ' prefix, which the replace step removes.
        result.HtmlScrapeConfig.Artist = CreateJsonPathScrapeItem("user.name");
        result.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.Artist.PostProcessing = new List<PostProcess>
        {
            new PostProcess("replace", "By ", "")
        };
        result.HtmlScrapeConfig.Title = CreateJsonRootNodeScrapeItem("track_name");
        result.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.MoreInfoUrl = CreateOtherValueItem("CatNumber");
        result.HtmlScrapeConfig.MoreInfoUrl.Prefix = "https://www.dubseed.com/project/";
        result.HtmlScrapeConfig.PublishingLabel = CreateFixedValueItem("Unknown");
        result.HtmlScrapeConfig.Genres = CreateJsonPathScrapeItem("genre.name");
        // age holds a number of seconds; convert-timespan with now-backwards-to-date subtracts it
        // from the current time to give the release date.
        result.HtmlScrapeConfig.ReleaseDate = CreateJsonRootNodeScrapeItem("age");
        result.HtmlScrapeConfig.ReleaseDate.PostProcessing = new List<PostProcess>
        {
            new PostProcess("convert-timespan", "seconds", "now-backwards-to-date")
        };
        result.HtmlScrapeConfig.CatalogueNumber = CreateJsonRootNodeScrapeItem("id");
        // Starts from CatNumber with a relative player prefix and is completed to a full address,
        // then fetched; the JSON member tracks.0.wave_url_mp3 is taken and everything from '?' on
        // is dropped. So id 42 gives a player path ending '/player/project/42' and a bare mp3
        // address without its query.
        result.HtmlScrapeConfig.PreviewUrl = CreateOtherValueItem("CatNumber");
        result.HtmlScrapeConfig.PreviewUrl.Prefix = "/player/project/";
        result.HtmlScrapeConfig.PreviewUrl.CompleteAsUrl = true;
        result.HtmlScrapeConfig.PreviewUrl.PostProcessing = new List<PostProcess>
        {
            new PostProcess("get-from-url", "parse-json", "tracks.0.wave_url_mp3"),
            new PostProcess("takebefore", "?", "")
        };
        result.HtmlScrapeConfig.CoverUrl = CreateJsonRootNodeScrapeItem("jacket_url");
        result.HtmlScrapeConfig.Price = CreateJsonRootNodeScrapeItem("price");
        // The scraped price is divided by 100, so 199 becomes 1.99.
        result.HtmlScrapeConfig.Price.PostProcessing = new List<PostProcess>
        {
            new PostProcess("math", "divide", "100")
        };

        return result;
    }

    /// <summary>
    /// Default config for an HTML list-page store: track rows are scraped from genre listings, and
    /// the various-artists check and release date need the track's own page, fetched through the
    /// MoreInfo value. CreateDefaultJunoStemsConfig starts from this result with its own version
    /// number.
    /// </summary>
    private static TrackDatasourceConfig CreateDefaultJunoConfig()
    {
        var result = new TrackDatasourceConfig
        {
            ConfigurationVersion = 20,
            CodeVersionRequired = "1.31.2.0",
            AvailableGenres = new SerializableDictionary<string, string>
            {
                { "Balearic/Downtempo", "downtempo" },
                { "Bass", "bass" },
                { "Breakbeat", "breakbeat" },
                { "Disco/Nu-Disco", "disco" },
                { "DJ Tools", "dj-tools" },
                { "Drum And Bass", "drumandbass" },
                { "Deep Dubstep", "deep-dubstep" },
                { "Dirty Dubstep/Trap/Grime", "dirty-heavy-dubstep" },
                { "EDM", "edm" },
                { "Electro", "electro" },
                { "Euro Dance/Pop Dance", "dance-pop" },
                { "Footwork/Juke", "footwork-juke" },
                { "Broken Beat/Nu Jazz", "broken-beat" },
                { "Funk", "funk-reissues" },
                { "International", "international" },
                { "Jazz", "jazz" },
                { "Soul", "soul" },
                { "Gabba", "gabba" },
                { "Hardstyle", "hardstyle" },
                { "UK Hardcore", "uk-hardcore" },
                { "Hip Hop/R&B", "hip-hop" },
                { "Deep House", "deep-house" },
                { "Electro House", "electro-house" },
                { "Funky/Club House", "funky-club-house" },
                { "Hard House", "hard-house" },
                { "Minimal/Tech House", "minimal-tech-house" },
                { "Progressive House", "progressive-house" },
                { "Scouse House", "scouse-house" },
                { "Ambient/Drone", "ambient-drone" },
                { "Coldwave/Synth", "coldwave-synth" },
                { "Experimental/Electronic", "experimental-electronic" },
                { "Industrial/Noise", "industrial-noise" },
                { "Soundtracks", "soundtrack" },
                { "Pop", "pop" },
                { "Classics/Ska", "reggae-classics" },
                { "Dancehall/Ragga", "dancehall-reggae" },
                { "Dub", "dub-reggae" },
                { "Roots/Lovers Rock", "roots-reggae" },
                { "50s/60s", "50s-60s-rocknroll-rhythmandblues" },
                { "Indie", "indie" },
                { "Rock", "rock" },
                { "Hard Techno", "hard-techno" },
                { "Techno", "techno-music" },
                { "Hard Trance", "hard-trance" },
                { "Pop Trance", "pop-trance" },
                { "Psy/Goa Trance", "psy-goa-trance" },
                { "Uplifting Trance", "uplifting-trance" },
                { "UK Garage", "4x4-garage" },
            },
            Name = "JunoDownload",
            Label = "Juno Download",
            Description = "Tracks from Juno Download"
        };

        // The next-page link is the anchor wrapping the right-chevron icon; DecodeHtmlEntities is
        // set on this item further down so entity-encoded text in its href is decoded.
        result.HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
        {
            RootTracksElementXPath = "//div[@data-ua_location='track']",
            NextPageUrl = CreateHtmlAttributeScrapeItem(".//span[contains(@class,'glyphicon-chevron-right')]/parent::a", "href")
        };

        result.BaseDatasourceURLs = new List<string>
        {
            "https://www.junodownload.com/__GenreString__/eight-weeks/tracks/?torder=date_down&items_per_page=500&track_sale_format=mp3_192"
        };

        result.BaseSalesChartURLs = new List<string>
        {
            "https://www.junodownload.com/__GenreString__/charts/bestsellers/this-week/tracks/?items_per_page=100&track_sale_format=mp3_192"
        };

        result.BaseSearchURL = "https://www.junodownload.com/search/?q[all][0]=__LOOSETERM__&solrorder=&submit-search=SEARCH&list_view=tracks&torder=date_down&items_per_page=500&track_sale_format=mp3_192";
        // FetchUrlQueryParameters repeats the sort, page size and sale-format query that the
        // listing, chart and search addresses already carry.
        result.FetchUrlQueryParameters = "torder=date_down&items_per_page=500&track_sale_format=mp3_192";
        result.IgnoreGenreWhenSearching = true;
        result.GetGenreFromCurrent = true;
        result.BaseDatasourceDomain = "https://www.junodownload.com";

        result.UserAgent = ApplicationLogic.UserAgentString;
        result.DateFormat = "d MMMM, yyyy";
        result.AffiliateId = "YOUR_AFFILIATE_ID";
        result.AffiliateTag = "ref";
        result.UseAffiliateTag = true;
        result.TaxRate = 0;

        // With the FIXED charge type, 1.99 is an amount rather than a fraction.
        result.LosslessWeighting = 1.99;
        result.LosslessChargeType = LosslessChargeType.FIXED;
        result.LossyFormatKey = "mp3_192";
        result.LosslessFormatKey = "wav";
        result.CurrencyNeedsSettingOnSession = false;
        result.CurrencyDefinitionType = CurrencyDefinitionTypes.FixedValueConvertedForTax;

        result.CartRequiresLogin = false;
        result.CartLoginURL = "https://www.junodownload.com/cart/";
        result.ViewCartURL = "https://www.junodownload.com/cart/";
        // __CATNO__ and __FORMAT__ are filled per item; LossyFormatKey 'mp3_192' is the same sale
        // format named in the listing addresses.
        result.AddToCartURL = "https://www.junodownload.com/cart/add/__CATNO__/?track_sale_format=__FORMAT__";   

        result.CanGetSalesCharts = true;
        result.SalesChartTitle = "Juno Top 100 Bestsellers";

        result.StopWhenReleaseDateInFuture = false;
        result.StopWhenOlderTrackFound = true;

        // At most 25 requests per minute and a 20-second fetch timeout; several fields below fetch
        // the track page, so these limits also govern those extra requests.
        result.RequestRateLimitPerMinute = 25;
        result.FetchTimeoutSeconds = 20;

        // Derived from the MoreInfo value: complete it as an address, fetch the track page and
        // read the byArtist heading. ReleaseDate below uses the same fetch with a different XPath.
        result.HtmlScrapeConfig.VariousArtistsIdentifier = CreateOtherValueItem("MoreInfo");
        result.HtmlScrapeConfig.VariousArtistsIdentifier.PostProcessing = new List<PostProcess>
        {
		    new PostProcess("complete-as-url", "", ""),
	        new PostProcess("get-from-url", "parse-html", "", CreateHtmlNodeScrapeItem("//h2[@itemprop='byArtist']")),
        };
        // Must follow the initializer above that creates NextPageUrl; placed earlier, it would
        // dereference a null item.
        result.HtmlScrapeConfig.NextPageUrl.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.Title = CreateHtmlNodeScrapeItem(".//a[@class='juno-title']");
        result.HtmlScrapeConfig.FromReleaseTitle = CreateHtmlNodeScrapeItem(".//div[contains(text(), 'From release:')]/a");
        result.HtmlScrapeConfig.MoreInfoUrl = CreateHtmlAttributeScrapeItem(".//a[@class='juno-title']", "href");
        result.HtmlScrapeConfig.MoreInfoUrl.CompleteAsUrl = true;
        result.HtmlScrapeConfig.MoreInfoUrl.AddAffiliateTag = true;
        result.HtmlScrapeConfig.Artist = CreateHtmlNodeScrapeItem(".//div[contains(@class,'juno-artist')]/a");
        result.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.Artist.SwitchCommaSeparatedNameParts = true;
        result.HtmlScrapeConfig.PublishingLabel = CreateHtmlNodeScrapeItem(".//a[@class='juno-label']");
        result.HtmlScrapeConfig.PublishingLabel.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.ReleaseDate = CreateOtherValueItem("MoreInfo");
        result.HtmlScrapeConfig.ReleaseDate.PostProcessing = new List<PostProcess>
        {
		    new PostProcess("complete-as-url", "", ""),
	        new PostProcess("get-from-url", "parse-html", "", CreateHtmlNodeScrapeItem(".//span[@itemprop='datePublished']")),
        };
        // The row id is 'item-' followed by the number and further parts; removing 'item-' and
        // keeping the text before the first '-' leaves the number, so 'item-12345-2' gives
        // '12345'.
        result.HtmlScrapeConfig.CatalogueNumber = CreateHtmlAttributeScrapeItem(".", "id");
        result.HtmlScrapeConfig.CatalogueNumber.PostProcessing = new List<PostProcess>
        {
            new PostProcess("replace", "item-",""),
            new PostProcess("takebefore", "-","")
        };
        result.HtmlScrapeConfig.PreviewUrl = CreateHtmlAttributeScrapeItem(".//button[contains(@class,'ultraplayer_play')]", "data-href");
        result.HtmlScrapeConfig.Price = CreateHtmlNodeScrapeItem(".//button[@data-ua_action='add to cart']/following::div[@class='text-cta']");
        // Two attribute names joined by '|', 'data-src' and 'src', are given for the image. The
        // rewrite then swaps the '150' size folder for 'full' and inserts '-BIG' before '.jpg', so
        // '.com/150/a.jpg' becomes '.com/full/a-BIG.jpg'.
        result.HtmlScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem(".//img", "data-src|src");
        result.HtmlScrapeConfig.CoverUrl.PostProcessing = new List<PostProcess>
        {
            new PostProcess("replace", ".com/150/", ".com/full/"),
            new PostProcess("replace", ".jpg","-BIG.jpg")
        };
        result.HtmlScrapeConfig.Bpm = CreateHtmlNodeScrapeItem(".//span[@class='bpm-value']");
        // take-just-numbers with from-start keeps the digits at the start of the bpm text.
        result.HtmlScrapeConfig.Bpm.PostProcessing = new List<PostProcess>
        {
            new PostProcess("take-just-numbers","from-start","")
        };
        // The genre is the text node following the line break inside the release header block.
        result.HtmlScrapeConfig.Genres = CreateHtmlNodeScrapeItem(".//div[@data-ua_location='release header']/div/br/following::text()");

        return result;
    }

    /// <summary>
    /// Inherits everything from the default built by CreateDefaultJunoConfig, including affiliate
    /// settings, rate limit and all scrape items, and changes only names, listing address, features
    /// and formats. Its version, 16, is set independently of the base's 20, so it must be raised
    /// separately.
    /// </summary>
    private static TrackDatasourceConfig CreateDefaultJunoStemsConfig()
    {
        var result = CreateDefaultJunoConfig();
        result.ConfigurationVersion = 16;
        result.Name = "JunoDownloadStems";
        result.Label = "Juno Download Stems";
        result.Description = "Stem tracks from Juno Download";
        result.BaseDatasourceURLs = new List<string>
        {
            "https://www.junodownload.com/__GenreString__/stems/tracks/?torder=date_down&items_per_page=500&track_sale_format=mp3_192"
        };
        result.BaseSearchURL = "";
        result.FindFriendly = false;
        result.CanSearch = false;
        result.CanGetSalesCharts = false;
        result.CanRecheckPrices = false;
        result.AvailableFormats = new List<ValidMusicFormat> { ValidMusicFormat.LossyStem, ValidMusicFormat.LosslessStem };
        result.LossyStemFormatKey = "stem-lossy";
        result.LosslessStemFormatKey = "stem-lossless";
        result.LosslessWeighting = 0.0;
        result.LosslessChargeType = LosslessChargeType.WAVONLY;

        return result;
    }

    /// <summary>
    /// Default config for a JSON API store: tracks come from the 'collection' array and paging
    /// follows next_href. lClientID is interpolated into the listing, search and preview addresses,
    /// so all three change together. Every track gets price 0 and the fixed label, and a stop
    /// marker is defined on the downloadable member.
    /// </summary>
    private static TrackDatasourceConfig CreateDefaultSoundcloudConfig()
    {
        var lClientID = "YOUR_SOUNDCLOUD_CLIENT_ID";
        var result = new TrackDatasourceConfig
        {
            ConfigurationVersion = 3,
            CodeVersionRequired = "1.16.1.0",
            Name = "Soundcloud",
            Label = "Soundcloud",
            Description = "Tracks from Soundcloud",
            AvailableGenres = new SerializableDictionary<string, string>
            {
                { "Downtempo", "Downtempo" },
                { "Bass", "Bass" },
                { "Breakbeat", "Breakbeat" },
                { "Disco", "Disco" },
                { "DJ Tools", "DJ Tools" },
                { "Drum And Bass", "Drum And Bass" },
                { "Dubstep", "Dubstep" },
                { "Deep House", "Deep House" },
                { "EDM", "EDM" },
                { "Electro", "Electro" },
                { "Electronic", "Electronic" },
                { "Funk", "Funk" },
                { "Gabba", "Gabba" },
                { "Garage", "Garage" },
                { "Goa Trance", "Goa Trance" },
                { "Hardcore", "Hardcore" },
                { "Hard House", "Hard House" },
                { "Hip Hop", "Hip Hop" },
                { "House", "House" },
                { "Indie", "Indie" },
                { "Jazz", "Jazz" },
                { "Leftfield", "Leftfield" },
                { "Tech House", "Tech House" },
                { "Pop", "Pop" },
                { "Progressive House", "Progressive House" },
                { "Reggae", "Reggae" },
                { "Rock", "Rock" },
                { "Soul", "Soul" },
                { "Techno", "Techno" },
                { "Trance", "Trance" },
                { "World", "World" },
                { "Ambient", "Ambient" },
                { "Modern Classical", "Modern Classical" },
                { "Beats", "Beats" },
                { "Drone", "Drone" },
                { "Dub", "Dub" },
                { "Dancehall", "Dancehall" },
                { "Dub Techno", "Dub Techno" },
                { "Acid", "Acid" },
                { "Electronica", "Electronica" },
                { "Grime", "Grime" },
                { "Industrial Techno", "Industrial Techno" },
                { "New Age", "New Age" },
                { "Acoustic", "Acoustic" },
                { "Alternative Hip Hop", "Alternative Hip Hop" },
                { "Alternative Rock", "Alternative Rock" },
                { "Avantgarde", "Avantgarde" },
                { "Black Metal", "Black Metal" },
                { "Boombap", "Boombap" },
                { "Instrumental Hip Hop", "Instrumental Hip Hop" },
                { "Neo Soul", "Neo Soul" },
                { "Punk", "Punk" },
                { "R&B", "R&B" },
                { "Underground Rap", "Underground Rap" },
                { "World Music", "World Music" },
                { "Nu Disco", "Nu Disco" },
                { "Trap", "Trap" },
                { "Minimal", "Minimal" },
                { "Chillout", "Chillout" },
                { "Ambient Electronic", "Ambient Electronic" },
                { "Soundtrack", "Soundtrack" },
                { "Experimental", "Experimental" },
                { "Industrial", "Industrial" },
                { "Lounge", "Lounge" },
                { "Trip Hop", "Trip Hop" },
                { "Chill", "Chill" },
                { "Glitch Hop", "Glitch Hop" },
                { "Bass Music", "Bass Music" },
                { "Jungle", "Jungle" },
                { "Lofi", "Lofi" },
                { "Rap", "Rap" },
                { "Neurofunk", "Neurofunk" },
                { "Techstep", "Techstep" },
                { "Breaks", "Breaks" },
                { "Psytrance", "Psytrance" },
                { "Progressive Trance", "Progressive Trance" },
                { "Psychedelic Trance", "Psychedelic Trance" },
                { "Psychedelic", "Psychedelic" },
                { "Glitch", "Glitch" },
                { "Breakcore", "Breakcore" },
                { "Noise", "Noise" },
                { "Future Funk", "Future Funk" },
                { "Roots", "Roots" },
                { "Ska", "Ska" },
                { "Piano", "Piano" },
                { "Guitar", "Guitar" },
                { "Witch house", "Witch house" },
                { "Dark Ambient", "Dark Ambient" },
                { "Juke", "Juke" },
                { "Footwork", "Footwork" },
                { "Vaporwave", "Vaporwave" },
                { "Synthwave", "Synthwave" },
            }
        };

        // RootTracksElementXPath is null because tracks are members of the JSON 'collection'
        // array; NextPageUrl reads the next address straight from the response.
        result.HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
        {
            RootTracksElementXPath = null,
            RootTracksPath = CreateJsonRootNodeScrapeItem("collection"),
            NextPageUrl = CreateJsonRootNodeScrapeItem("next_href"),
        };

        result.BaseDatasourceURLs = new List<string>
        {
            $"https://api.soundcloud.com/tracks?client_id={lClientID}&app_version=1482419121&genres=__GenreString__&order=created_at&limit=200&linked_partitioning=1"
        };
            
        result.BaseSearchURL = $"https://api.soundcloud.com/tracks?q=__LOOSETERM__&client_id={lClientID}&app_version=1482419121&order=created_at&limit=200&linked_partitioning=1";
        result.IgnoreGenreWhenSearching = false;
        result.GetGenreFromCurrent = false;
        result.StopWhenOlderTrackFound = false;
        result.BaseDatasourceDomain = "https://api.soundcloud.com/";

        result.UserAgent = ApplicationLogic.UserAgentString;
        result.DateFormat = "yyyy/MM/dd";
        
        result.CartRequiresLogin = false;
        result.CartLoginURL = "";
        result.ViewCartURL = "";
        result.AddToCartURL = "";
        result.CanUseShoppingCart = true;
        result.FixedCurrencyCode = "GBP";
            
        // The JSON escapes '/' as backslash-slash in next_href and in the other addresses below,
        // so each replace step turns that two-character sequence back into a plain '/'.
        result.HtmlScrapeConfig.NextPageUrl.PostProcessing = new List<PostProcess> {
            new PostProcess("replace", "\\/", "/"),
        };
        result.HtmlScrapeConfig.Artist = CreateJsonPathScrapeItem("user.username");

        result.HtmlScrapeConfig.Title = CreateJsonRootNodeScrapeItem("title");
        result.HtmlScrapeConfig.MoreInfoUrl = CreateJsonRootNodeScrapeItem("permalink_url");
        result.HtmlScrapeConfig.MoreInfoUrl.PostProcessing = new List<PostProcess> {
            new PostProcess("replace", "\\/", "/"),
        };
        result.HtmlScrapeConfig.PublishingLabel = CreateFixedValueItem("Soundcloud");
        result.HtmlScrapeConfig.Genres = CreateJsonRootNodeScrapeItem("genre");
        result.HtmlScrapeConfig.ReleaseDate = CreateJsonRootNodeScrapeItem("created_at");
        result.HtmlScrapeConfig.ReleaseDate.PostProcessing = new List<PostProcess> {
            new PostProcess("replace", "\\/", "/"),
        };

        result.HtmlScrapeConfig.CatalogueNumber = CreateJsonRootNodeScrapeItem("id");
        // Built from CatNumber: id 123 gets the tracks prefix in front and the streams suffix with
        // the client id behind. DelayedScrape fetches that address later, reads
        // preview_mp3_128_url from the JSON and unescapes its slashes.
        result.HtmlScrapeConfig.PreviewUrl = CreateOtherValueItem("CatNumber");
        result.HtmlScrapeConfig.PreviewUrl.PostProcessing = new List<PostProcess>
        {
            new PostProcess("add-prefix", "https://api.soundcloud.com/i1/tracks/", ""),
            new PostProcess("add-suffix", $"/streams?format=json&client_id={lClientID}&app_version=1482419121", "")
        };
        result.HtmlScrapeConfig.PreviewUrl.DelayedScrape = CreateRawSourceScrapeItem();
        result.HtmlScrapeConfig.PreviewUrl.DelayedScrape.PostProcessing = new List<PostProcess>
        {
            new PostProcess("get-from-url", "parse-json", "preview_mp3_128_url"),
            new PostProcess("replace", "\\/", "/"), 
        };

        // Only the lossy format is offered, with 'mp3' as its key; no lossless keys or weighting
        // are set for this store.
        result.AvailableFormats = new List<ValidMusicFormat>{ValidMusicFormat.Lossy};
        result.LossyFormatKey = "mp3";
        result.TimeSensitivePreviews = true;
        result.RelaxPreviewMediaRestrictions = true;
        result.PreviewDomain = "https://api.soundcloud.com";
            
        result.HtmlScrapeConfig.CoverUrl = CreateJsonRootNodeScrapeItem("artwork_url");
        result.HtmlScrapeConfig.CoverUrl.PostProcessing = new List<PostProcess> {
            new PostProcess("replace", "\\/", "/"),
        };
            
        result.HtmlScrapeConfig.Price = CreateFixedValueItem("0");
        result.HtmlScrapeConfig.Bpm = CreateJsonRootNodeScrapeItem("bpm");

        // A track whose downloadable member equals 'false' matches this stop marker; it is the
        // only entry in StopMarkers.
        var endberMarker = CreateJsonRootNodeScrapeItem("downloadable");
        endberMarker.StopMatch = "false";
        result.HtmlScrapeConfig.StopMarkers = new List<TrackDataItemConfig>
        {
            endberMarker
        };

        return result;
    }

    /// <summary>
    /// Default config for an HTML list-page store with optional login: tracks are rows of the
    /// listing, artist and title are split from one link text, and BPM needs the track page
    /// fetched. It sends its own literal UserAgent string rather than
    /// ApplicationLogic.UserAgentString.
    /// </summary>
    private static TrackDatasourceConfig CreateDefaultSoundeoConfig()
    {
        var result = new TrackDatasourceConfig
        {
            ConfigurationVersion = 14,
            CodeVersionRequired = "1.31.3.0",
            Name = "Soundeo",
            Label = "Soundeo",
            Description = "Tracks from Soundeo",
            AvailableGenres = new SerializableDictionary<string, string>
            {
                { "Afro House", "89" },
                { "Big Room", "79" },
                { "Breaks", "9" },
                { "Dance", "39" },
                { "Deep House", "12" },
                { "DJ Tools", "16" },
                { "Drum &amp; Bass", "1" },
                { "Dubstep", "18" },
                { "Electro House", "17" },
                { "Electronica / Downtempo", "3" },
                { "Funk / Soul / Disco", "40" },
                { "Funky / Groove / Jackin' House", "81" },
                { "Future House", "65" },
                { "Garage / Bassline / Grime", "86" },
                { "Glitch Hop", "49" },
                { "Hard Dance", "8" },
                { "Hardcore / Hard Techno", "2" },
                { "Hip-Hop / R&amp;B", "38" },
                { "House", "5" },
                { "Indie Dance / Nu Disco", "37" },
                { "Leftfield Bass", "85" },
                { "Leftfield House &amp; Techno", "80" },
                { "Melodic House &amp; Techno", "90" },
                { "Minimal / Deep Tech", "14" },
                { "Progressive House", "15" },
                { "Psy-Trance", "13" },
                { "Reggae / Dancehall / Dub", "41" },
                { "Tech House", "11" },
                { "Techno", "6" },
                { "Trance", "7" },
                { "Trap / Future Bass", "87" },
                { "World", "43" },
            }
        };

        result.HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
        {
            RootTracksElementXPath = "//div[@class='trackitem']",
            NextPageUrl = CreateHtmlAttributeScrapeItem(".//div[@class='pagination']/ul/li[@class='active']/following-sibling::li/a","href")
        };

        result.BaseDatasourceURLs = new List<string>
        {
            "https://soundeo.com/list/tracks?availableFilter=1&artistFilter=&labelFilter=&genreFilter=__GenreString__&timeFilter=0&bpmFilter=0,260&keyFilter=&modeFilter=1"
        };
        result.BaseSearchURL = "https://soundeo.com/search?q=__LOOSETERM__&availableFilter=1";
        // BaseVoteURL is the search address with availableFilter=0, where BaseSearchURL uses
        // availableFilter=1.
        result.BaseVoteURL = "https://soundeo.com/search?q=__LOOSETERM__&availableFilter=0";
        result.IgnoreGenreWhenSearching = true;
        result.GetGenreFromCurrent = false;
        result.UseDifferentURLsPerGenre = false;
        result.BaseDatasourceDomain = "https://soundeo.com";

        result.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:49.0) Gecko/20100101 Firefox/49.0";
        result.DateFormat = "yyyy-MM-dd";
        result.AffiliateId = "YOUR_AFFILIATE_ID";
        result.AffiliateTag = "i";
        result.UseAffiliateTag = true;
        result.TaxRate = 0;

        result.LosslessWeighting = 0;
        result.LosslessChargeType = LosslessChargeType.WAVONLY;
        result.LossyFormatKey = "mp3";
        result.LosslessFormatKey = "wav";
        result.CurrencyNeedsSettingOnSession = false;
        result.CurrencyDefinitionType = CurrencyDefinitionTypes.FixedValue;
        result.FixedCurrencyCode = "USD";
            
        result.CartRequiresLogin = true;
        result.CartLoggedInString = "top-menu-logout";
        result.CartLoginURL = "https://soundeo.com/account/favorites";
        result.ViewCartURL = "https://soundeo.com/account/favorites";
        // Adding to cart posts to the favour address with __CATNO__ filled in, and both the cart
        // view and the login check use the favourites page.
        result.AddToCartURL = "https://soundeo.com/tracks/favor/__CATNO__";
        result.AddToCartIsPost = true;
        result.AddToCartSuppressAffiliateTag = true;
        result.AddToCartCustomHeaders = new List<string>
        {
            "Accept-Language: en-US,en;q=0.5",
            "X-Requested-With: XMLHttpRequest",
            "Accept-Encoding: gzip, deflate",
        };
        result.AddToCartClientAccepts = "application/json, text/javascript, */*; q=0.01";
        result.AddToCartReferer = ApplicationLogic.RefererString;
        result.SupressStampingViewCartURL = true;
        result.AddToCartInBrowser = false;
        result.CartIsMultiItemCapable = false;

        result.HasOfflineContentRights = true;

        result.CanSearch = true;
        result.MaxSearchPagesToFetch = 2;
        result.MaxGetLatestPagesToFetch = 50;
        result.CanRecheckPrices = true;
        result.CanGetLatest = true;
        result.FindFriendly = true;
        // Paging is done through the 'page' query parameter, and the listing limit is 50 pages
        // against 2 for search.
        result.PaginationParameterIdentifier = "page";

        // Login is offered but not required: the form fields carry __USERNAME__ and __PASSWORD__
        // placeholders, success is judged by the quoted Welcome! text, and the credentials are
        // looked up under the wallet key 'SoundeoWeb'.
        result.CanUseAuthentication = true;
        result.AuthenticationRequired = false;
        result.AuthenticationURL = "https://soundeo.com/account/logoreg";
        result.AuthenticationSuccessCriteria = "\"Welcome!\"";
        result.AuthenticationParameters = new List<SerializableKeyValuePair<string, string>>
        {
            new SerializableKeyValuePair<string, string>("data[User][login]", "__USERNAME__"),
            new SerializableKeyValuePair<string, string>("data[User][password]", "__PASSWORD__")
        };
        result.AuthenticationHeaders = new List<SerializableKeyValuePair<string, string>>
        {
            new SerializableKeyValuePair<string, string>("Accept", "application/json, text/javascript, */*; q=0.01"),
            new SerializableKeyValuePair<string, string>("Content-Type", "application/x-www-form-urlencoded; charset=UTF-8"),
            new SerializableKeyValuePair<string, string>("X-Requested-With", "XMLHttpRequest"),
        };
        result.AuthenticationCredentialsWalletKey = "SoundeoWeb";

        // The next link is relative and may contain entities, so it is both completed to a full
        // address and decoded.
        result.HtmlScrapeConfig.NextPageUrl.CompleteAsUrl = true;
        result.HtmlScrapeConfig.NextPageUrl.DecodeHtmlEntities = true;

        // Artist and Title read the same link text and split it at the last ' - ', so 'A - B - C'
        // gives artist 'A - B' and title 'C'; a separator inside the artist part stays there.
        result.HtmlScrapeConfig.Artist = CreateHtmlNodeScrapeItem(".//div[@class='info']/strong/a");
        result.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.Artist.PostProcessing = new List<PostProcess>
        {
            new PostProcess("takebeforelast", " - ", "")
        };
        result.HtmlScrapeConfig.Title = CreateHtmlNodeScrapeItem(".//div[@class='info']/strong/a");
        result.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.Title.PostProcessing = new List<PostProcess>
        {
            new PostProcess("takeafterlast", " - ", "")
        };
        result.HtmlScrapeConfig.FromReleaseTitle = CreateHtmlNodeScrapeItem(".//div[@class='info']/span/a");
        result.HtmlScrapeConfig.MoreInfoUrl = CreateHtmlAttributeScrapeItem(".//div[@class='info']/strong/a", "href");
        result.HtmlScrapeConfig.MoreInfoUrl.CompleteAsUrl = true;
        result.HtmlScrapeConfig.MoreInfoUrl.AddAffiliateTag = true;
        // Label and genre are the second and third links of the info span, whose first link is the
        // release read by FromReleaseTitle, so they depend on that link order.
        result.HtmlScrapeConfig.PublishingLabel = CreateHtmlNodeScrapeItem(".//div[@class='info']/span/a[2]");
        result.HtmlScrapeConfig.PublishingLabel.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.Genres = CreateHtmlNodeScrapeItem(".//div[@class='info']/span/a[3]");
        result.HtmlScrapeConfig.Genres.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.ReleaseDate = CreateHtmlNodeScrapeItem(".//div[@class='info']/span/i[2]/following-sibling::text()");
        result.HtmlScrapeConfig.CatalogueNumber = CreateHtmlAttributeScrapeItem(".//button", "data-track-id");
        result.HtmlScrapeConfig.PreviewUrl = CreateHtmlAttributeScrapeItem(".//button", "data-track-url");
        result.HtmlScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem(".//a[2]/img", "src");
        // Replaces '-30.' with '-300.' in the image name, so 'x-30.jpg' becomes 'x-300.jpg'.
        result.HtmlScrapeConfig.CoverUrl.PostProcessing = new List<PostProcess>
        {
            new PostProcess("replace", "-30.", "-300.")
        };
        // Every track gets the fixed price 0.50, in USD per FixedCurrencyCode above.
        result.HtmlScrapeConfig.Price = CreateFixedValueItem("0.50");
        // Starts from the track link's href, completes it, fetches the track page and reads a
        // fixed table cell (row 3, column 4), so the value depends on that table's layout.
        result.HtmlScrapeConfig.Bpm = CreateHtmlAttributeScrapeItem(".//div[@class='info']/strong/a", "href");
        result.HtmlScrapeConfig.Bpm.PostProcessing = new List<PostProcess>
        {
            new PostProcess("complete-as-url", "", ""),
            new PostProcess("get-from-url", "parse-html", "", CreateHtmlNodeScrapeItem(".//div[@class='info']/table/tbody/tr[3]/td[4]/a")),
        };

        return result;
    }

    /// <summary>
    /// Default config for an HTML list-page store; FollowRequiredForExtraData is set, and release
    /// title, cover and BPM each fetch the track page. CreateDefaultTraxsourceStemsConfig starts
    /// from this result with its own version number.
    /// </summary>
    private static TrackDatasourceConfig CreateDefaultTraxsourceConfig()
    {
        var result = new TrackDatasourceConfig
        {
            ConfigurationVersion = 14,
            CodeVersionRequired = "1.29.0.0",
            Name = "Traxsource",
            Label = "Traxsource",
            Description = "Tracks from Traxsource",
            AvailableGenres = new SerializableDictionary<string, string>
            {
                { "Accapella", "7" },
                { "Afro / Latin / Brazilian", "23"},
                { "Afro House", "27"},
                { "Beats", "9" },
                { "Broken Beat / Nu-Jazz", "2" },
                { "Classic House", "12" },
                { "Deep House", "13" },
                { "DJ Tools", "8" },
                { "Efx", "10" },
                { "Electro House", "11" },
                { "Electronica", "5" },
                { "House", "4" },
                { "Jackin House", "15" },
                { "Leftfield", "14" },
                { "Lounge / Chill Out", "1" },
                { "Minimal / Deep Tech", "16" },
                { "Miscellaneous", "22" },
                { "Nu Disco / Indie Dance", "17" },
                { "Progressive House", "19" },
                { "R&B / Hip Hop", "6" },
                { "Soul / Funk / Disco", "3" },
                { "Soulful House", "24"},
                { "Sounds, Samples & Loops", "21"},
                { "Tech House", "18" },
                { "Techno", "20"}
            }
        };

        result.HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
        {
            RootTracksElementXPath = "//div[@data-trid]",
            NextPageUrl = CreateHtmlAttributeScrapeItem(".//span[contains(@class,'next')]/a", "data-pg")
        };
        // The data-pg value gets this prefix, so a next-page value of 3 becomes
        // 'currentpage:parameterWithValue=page|3', naming the page parameter together with its new
        // value.
        result.HtmlScrapeConfig.NextPageUrl.Prefix = "currentpage:parameterWithValue=page|";

        result.BaseDatasourceURLs = new List<string>
        {
            "https://www.traxsource.com/just-added?cn=tracks&ipp=100&ob=r_date&gf=__GenreString__"
        };

        result.BaseSalesChartURLs = new List<string>
        {
            "https://www.traxsource.com/genre/__GenreValue__/__GenreKey__/top/tracks"
        };
        result.BaseSearchURL = "https://www.traxsource.com/search/tracks?term=__LOOSETERM__&eml=9454";
        result.IgnoreGenreWhenSearching = true;
        result.UseDifferentURLsPerGenre = false;
        result.BaseDatasourceDomain = "https://www.traxsource.com";
        result.FollowRequiredForExtraData = true;

        result.UserAgent = ApplicationLogic.UserAgentString;
        result.DateFormat = "yyyy-MM-dd";
        result.TaxRate = 0;

        result.LosslessWeighting = 0.75;
        result.LosslessChargeType = LosslessChargeType.PERCENTAGE;
        result.LossyFormatKey = "mp3";
        result.LosslessFormatKey = "wav";
        result.CurrencyNeedsSettingOnSession = false;
        result.CurrencyDefinitionType = CurrencyDefinitionTypes.FixedValue;
        result.FixedCurrencyCode = "USD";

        result.CartRequiresLogin = true;
        result.CartLoggedInString = "class=\"user-dropdown\"";
        result.CartLoginURL = "https://traxsource.com";
        result.ViewCartURL = "https://traxsource.com/cart";
        // __TITLEID__, __CATNO__ and __FORMAT__ are filled per item; the format keys set for this
        // store are 'mp3' and 'wav'.
        result.AddToCartURL = "https://traxsource.com/scripts/shopcart.php?act=sc_add&title_id=__TITLEID__&track_id=__CATNO__&bitrate=__FORMAT__";

        result.CanSearch = true;
        result.MaxSearchPagesToFetch = 10;
        result.CanRecheckPrices = true;
        result.CanGetLatest = true;
        result.FindFriendly = true;
        result.CanGetSalesCharts = true;
        result.SalesChartTitle = "Traxsource Top 100";
        result.StopWhenOlderTrackFound = true;
            
        result.HtmlScrapeConfig.Artist = CreateHtmlNodeScrapeItem(".//a[contains(@class,'com-artists')]");
        result.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.Title = CreateHtmlNodeScrapeItem(".//div[contains(@class,'title')]/a");
        result.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.MixName = CreateHtmlNodeScrapeItem(".//div[contains(@class,'title')]/span[@class='version']");
        result.HtmlScrapeConfig.MixName.DecodeHtmlEntities = true;
        // The row shows only the track title, so the release title is read from the track page:
        // complete the link, fetch it and read the release link inside the tr-info block.
        result.HtmlScrapeConfig.FromReleaseTitle = CreateHtmlAttributeScrapeItem(".//div[contains(@class,'title')]/a", "href");
        result.HtmlScrapeConfig.FromReleaseTitle.PostProcessing = new List<PostProcess>
        {
            new PostProcess("complete-as-url", "", ""),
            new PostProcess("get-from-url", "parse-html", "", CreateHtmlNodeScrapeItem(".//div[@class='tr-info']/div[contains(@class,'ttl-info')]/a")),
        };
        result.HtmlScrapeConfig.MoreInfoUrl = CreateHtmlAttributeScrapeItem(".//div[contains(@class,'title')]/a", "href");
        result.HtmlScrapeConfig.MoreInfoUrl.CompleteAsUrl = true;
        result.HtmlScrapeConfig.MoreInfoUrl.AddAffiliateTag = true;
        result.HtmlScrapeConfig.PublishingLabel = CreateHtmlNodeScrapeItem(".//div[contains(@class,'label')]/a");
        result.HtmlScrapeConfig.PublishingLabel.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.Genres = CreateHtmlNodeScrapeItem(".//div[contains(@class,'genre')]/a");
        result.HtmlScrapeConfig.Genres.DecodeHtmlEntities = true;
        result.HtmlScrapeConfig.ReleaseDate = CreateHtmlNodeScrapeItem(".//div[contains(@class,'r-date')]");
        result.HtmlScrapeConfig.CatalogueNumber = CreateHtmlAttributeScrapeItem(".", "data-trid");
        // CatNumber, the row's data-trid, gets the playlist script prefix. DelayedScrape fetches
        // it later and applies the regular expression 'mp3: "(.+?)"', whose lazy group stops at
        // the first closing quote after the opening one.
        result.HtmlScrapeConfig.PreviewUrl = CreateOtherValueItem("CatNumber");
        result.HtmlScrapeConfig.PreviewUrl.PostProcessing = new List<PostProcess>
        {
            new PostProcess("add-prefix", "https://w-static.traxsource.com/scripts/playlist.php?tracks=", "")
        };
        result.HtmlScrapeConfig.PreviewUrl.DelayedScrape = CreateRawSourceScrapeItem();
        result.HtmlScrapeConfig.PreviewUrl.DelayedScrape.PostProcessing = new List<PostProcess>
        {
            new PostProcess("get-from-url", "parse-string", "mp3: \"(.+?)\"")
        };            
        result.TimeSensitivePreviews = true;
        result.PreviewDomain = "w-static.traxsource.com";
        // The cover is the content of the og:image meta tag on the page named by the MoreInfo
        // value.
        result.HtmlScrapeConfig.CoverUrl = CreateOtherValueItem("MoreInfo");
        result.HtmlScrapeConfig.CoverUrl.PostProcessing = new List<PostProcess>
        {
            new PostProcess("get-from-url", "parse-html", "", CreateHtmlAttributeScrapeItem("//meta[@property='og:image']", "content"))
        };

        result.HtmlScrapeConfig.Price = CreateHtmlNodeScrapeItem(".//span[@class='price']");
        result.HtmlScrapeConfig.Price.DecodeHtmlEntities = true;
        // Like the Soundeo BPM item, it fetches the track page and reads a fixed table cell
        // (second table, row 2, column 6), so it depends on that layout.
        result.HtmlScrapeConfig.Bpm = CreateHtmlAttributeScrapeItem(".//div[contains(@class,'title')]/a", "href");
        result.HtmlScrapeConfig.Bpm.PostProcessing = new List<PostProcess>
        {
            new PostProcess("complete-as-url", "", ""),
            new PostProcess("get-from-url", "parse-html", "", CreateHtmlNodeScrapeItem(".//div[@class='tr-details']/table[2]/tr[2]/td[6]")),
        };

        return result;
    }

    /// <summary>
    /// Starts from the list-page default, but the listing address uses a fixed gf value instead of
    /// __GenreString__, so every selected genre produces the same address. Version 13 is set
    /// independently of the base's 14.
    /// </summary>
    private static TrackDatasourceConfig CreateDefaultTraxsourceStemsConfig()
    {
        var result = CreateDefaultTraxsourceConfig();
        result.ConfigurationVersion = 13;
        result.Name = "TraxsourceStems";
        result.Label = "Traxsource Stems";
        result.Description = "Stem tracks from Traxsource";
        result.BaseDatasourceURLs = new List<string>
        {
            "https://www.traxsource.com/just-added?cn=tracks&ipp=100&ob=r_date&gf=28",
        };
        result.CanSearch = false;
        result.CanRecheckPrices = false;
        result.CanGetSalesCharts = false;
        result.AvailableFormats = new List<ValidMusicFormat> { ValidMusicFormat.LossyStem, ValidMusicFormat.LosslessStem };
        result.LossyStemFormatKey = "stem-lossy";
        result.LosslessStemFormatKey = "stem-lossless";
        result.LosslessWeighting = 0.0;
        result.LosslessChargeType = LosslessChargeType.WAVONLY;

        // In stems rows the title link holds an image first, so the title is the text node that
        // follows it.
        result.HtmlScrapeConfig.Title = CreateHtmlNodeScrapeItem(".//div[contains(@class,'title')]/a/img/following-sibling::text()");
        result.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;

        return result;
    }

    /// <summary>
    /// Default config holding only listing addresses, pricing, currency and cart settings:
    /// RootTracksElementXPath, NextPageUrl and all field items are left null, so this config
    /// supplies no scrape paths. Genre values equal their keys except 'IndieDance/Alternative',
    /// whose value is 'IndieDance/Alt.'. CreateDefaultWhatPeoplePlayStemsConfig builds on this
    /// result.
    /// </summary>
    private static TrackDatasourceConfig CreateDefaultWhatPeoplePlayConfig()
    {
        var result = new TrackDatasourceConfig
        {
            ConfigurationVersion = 4,
            CodeVersionRequired = "1.29.0.0",
            Name = "What People Play",
            Label = "What People Play",
            Description = "Tracks from WhatPeoplePlay.com",
            AvailableGenres = new SerializableDictionary<string, string>
            {
                { "Acid", "Acid" },
                { "Alternative/Indie Rock", "Alternative/Indie Rock" },
                { "Ambient", "Ambient" },
                { "Breaks", "Breaks" },
                { "Chicago/Detroit", "Chicago/Detroit" },
                { "Chill Out / Lounge", "Chill Out / Lounge" },
                { "Classics", "Classics" },
                { "Country/Folk", "Country/Folk" },
                { "Deep House", "Deep House" },
                { "Detroit Techno", "Detroit Techno" },
                { "Drum+Bass,Breaks", "Drum+Bass,Breaks" },
                { "Dubstep/Breaks", "Dubstep/Breaks" },
                { "Dub Techno", "Dub Techno" },
                { "Electro", "Electro" },
                { "Electro House", "Electro House" },
                { "Electronica", "Electronica" },
                { "Hard Techno", "Hard Techno" },
                { "HipHop", "HipHop" },
                { "House", "House" },
                { "IndieDance/Alternative", "IndieDance/Alt." },
                { "Italo/Cosmic", "Italo/Cosmic" },
                { "Juke/Booty/Ghettotech", "Juke/Booty/Ghettotech" },
                { "Minimal", "Minimal" },
                { "Nu Disco / Soul", "Nu Disco / Soul" },
                { "Progressive", "Progressive" },
                { "Reggae/ Dub", "Reggae/ Dub" },
                { "Soul+Funk", "Soul+Funk" },
                { "Tech House", "Tech House" },
                { "Techno", "Techno" },
                { "UK Funky/ Garage", "UK Funky/ Garage" },
                { "80s Pop/ Wave", "80s Pop/ Wave" }
            }
        };
            
        result.HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
        {
            RootTracksElementXPath = null,
            NextPageUrl = null
        };
            
        // The listing address has the literal segment 'null' where a genre might go and no genre
        // placeholder; UseDifferentURLsPerGenre is false.
        result.BaseDatasourceURLs = new List<string>
        {
            "https://www.whatpeopleplay.com/genres/null/id/all/order/releasedate/items/50/"
        };

        result.BaseSalesChartURLs = new List<string>
        {
            "https://www.whatpeopleplay.com/topseller_all/aspect/track/context/14days/orderBy/topsellerPosition/itemsPerPage/100"
        };
        result.BaseSearchURL = "https://www.whatpeopleplay.com/search/releases/__LOOSETERM__/showall";
        result.UseDifferentURLsPerGenre = false;
        result.BaseDatasourceDomain = "https://www.whatpeopleplay.com";
        result.RelaxPreviewMediaRestrictions = true;

        result.UserAgent = ApplicationLogic.UserAgentString;
        result.TaxRate = 0;

        // A FIXED lossless charge of 1.99; the stems variant raises it to 3.29.
        result.LosslessWeighting = 1.99;
        result.LosslessChargeType = LosslessChargeType.FIXED; 
        result.CurrencyNeedsSettingOnSession = false;
        result.CurrencyDefinitionType = CurrencyDefinitionTypes.FixedValue;
        result.FixedCurrencyCode = "EUR";

        result.CartRequiresLogin = false;
        result.CartLoginURL = "https://www.whatpeopleplay.com/profile/login/";
        result.ViewCartURL = "https://www.whatpeopleplay.com/profile/cart/";
        result.AddToCartURL = "https://www.whatpeopleplay.com/ajax/addToCart/__CATNO__";
        result.AddToCartIsPost = true;
            
            
        result.CanGetSalesCharts = true;
        result.SalesChartTitle = "What People Play Top Sellers";

        return result;
    }
        
    /// <summary>
    /// Same settings as the default with its own names, a stems listing and search, rechecks and
    /// charts turned off. ConfigurationVersion is set again to 4 here, so raising the base's number
    /// does not change this one.
    /// </summary>
    private static TrackDatasourceConfig CreateDefaultWhatPeoplePlayStemsConfig()
    {
        var result = CreateDefaultWhatPeoplePlayConfig();
        result.ConfigurationVersion = 4;
        result.Name = "WhatPeoplePlayStems";
        result.Label = "What People Play Stems";
        result.Description = "Stem tracks from WhatPeoplePlay.com";
        result.BaseDatasourceURLs = new List<string>
        {
            "https://www.whatpeopleplay.com/stems/null/id/all/order/releasedate/items/50/"
        };
        result.CanSearch = false;
        result.CanRecheckPrices = false;
        result.CanGetSalesCharts = false;
        result.LosslessWeighting = 3.29;
            
        return result;
    }
        
    /// <summary>
    /// log4net logger named after this class through reflection on the initializer's declaring
    /// type; being a static field initializer, it is assigned before its first use in the methods
    /// above even though it is declared last.
    /// </summary>
    private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
}
