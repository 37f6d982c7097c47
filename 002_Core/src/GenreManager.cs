/*
 * Maps the many spellings of a genre seen across track sources to one normalised name, and back
 * again. The table is built lazily on the first read of GenreMappings, and every method reads it
 * through that property, so no setup call is needed. GetNormalisedGenreKey turns a raw genre into
 * its normalised key. GetDenormalisedGenreList expands normalised keys back into every raw
 * spelling. GenreIsSelectedInADatasource uses that expansion to test one genre against the genres
 * each selected datasource offers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APICommon.Common;

namespace Core
{
    public static class GenreManager
    {
        /// <summary>
        /// Each key is a normalised genre name, and its value lists the raw spellings that map onto
        /// it. The key itself is not part of its own list.
        /// </summary>
        private static Dictionary<string, List<string>> _genreMappings;
        public static Dictionary<string, List<string>> GenreMappings {
            get {
                // The table is built only on the first read, so all later reads share one
                // dictionary instance.
                if (_genreMappings == null)
                {
                    SetMappings();
                }
                return GenreManager._genreMappings; 
            }
        }

        private static void SetMappings()
        {
            _genreMappings = new Dictionary<string, List<string>>();
            _genreMappings.Add("Ambient", new List<string>() { "Ambient/Drone" });
            _genreMappings.Add("Breakbeat", new List<string>() { "Beats", "Breaks" });
            _genreMappings.Add("Broken Beat/Nu Jazz/Nu Soul", new List<string>() { "Broken Beat / Nu-Jazz", "Broken Beat/Nu-Jazz", "Broken Beat/Nu Jazz" });
            _genreMappings.Add("Chill Out / Lounge", new List<string>() { "Chill Out", "Lounge", "Lounge / Chill Out", "Downtempo", "Downtempo: vocal/lounge/dub" });
            _genreMappings.Add("Classics", new List<string>() { "Classic House" });
            _genreMappings.Add("DJ Tools/Acappellas", new List<string>() { "DJ Tools and Acapellas", "DJ Tools" });
            // Matching is exact and case-sensitive. Case variants and HTML-encoded forms such as
            // "&amp;" therefore each need their own entry.
            _genreMappings.Add("Drum and Bass", new List<string>() { "Drum & Bass", "Drum And Bass", "Drum+Bass", "Drum & bass", "Drum &amp; Bass" });
            _genreMappings.Add("Dubstep", new List<string>() { "Dubstep/Breaks" });
            _genreMappings.Add("Electro House", new List<string>() { "Electro", "Electro house/Electroclash" });
            _genreMappings.Add("Electronica", new List<string>() { "Electronic", "Experimental/Electronic" });
            _genreMappings.Add("Hardcore / Hard Techno", new List<string>() { "Hard Techno", "Hardcore", "UK Hardcore/Nu Rave" });
            _genreMappings.Add("Hardstyle/Jumpstyle", new List<string>() { "Hardstyle" });
            _genreMappings.Add("Hip Hop/R&B", new List<string>() { "R&B / Hip Hop", "Hip-Hop / R&amp;B", "Hip-Hop / R&B" });
            _genreMappings.Add("Hip Hop/Rap", new List<string>() { "Hip-Hop", "Hip-Hop/Rap", "HipHop", "Hip Hop" });
            _genreMappings.Add("Indie Dance / Nu Disco", new List<string>() { "Indie Dance/Nu Disco", "IndieDance/Alternative", "Nu Disco / Indie Dance", "Nu Disco / Soul" });
            _genreMappings.Add("Melodic House & Techno", new List<string>() { "Melodic House &amp; Techno" });
            _genreMappings.Add("Minimal", new List<string>() { "Minimal/Tech House" });
            _genreMappings.Add("Pop", new List<string>() { "Pop / Rock", "Euro Dance/Pop Dance", "Pop Trance" });
            _genreMappings.Add("Psychedelic Trance/Goa Trance", new List<string>() { "Psy Trance", "Psy-Trance", "Psy/Goa Trance" });
            _genreMappings.Add("Reggae / Dub", new List<string>() { "Reggae Classic/Oldies/Ska", "Reggae/ Dub", "Roots Reggae/Lovers Rock/One Drop", "Reggae" });
            _genreMappings.Add("Sounds, Samples & Loops", new List<string>() { "Sample Packs" });
            _genreMappings.Add("Soul / Funk / Disco", new List<string>() { "Soul+Funk" });
            _genreMappings.Add("Tech House", new List<string>() { "TechHouse" });
            _genreMappings.Add("UK Funky/ Garage", new List<string>() { "UK Funky/UK Garage/2 Step Garage" });
        }
        
        /// <summary>
        /// Returns the first key, in dictionary enumeration order, whose list holds rawKey exactly.
        /// Input with no match comes back unchanged, so names that are already normalised pass
        /// through. Examples: "Drum+Bass" gives "Drum and Bass", and "Techno" gives "Techno".
        /// rawKey must not be null, since Equals is called on it.
        /// </summary>
        public static string GetNormalisedGenreKey(string rawKey)
        {
            foreach(string normalisedKey in GenreMappings.Keys)
            {
                foreach(string normalisedValue in GenreMappings[normalisedKey])
                {
                    if (rawKey.Equals(normalisedValue))
                    {
                        return normalisedKey;
                    }
                }
            }
            return rawKey;
        }

        /// <summary>
        /// For each key, its raw spellings are added first and then the key itself. Keys not in the
        /// table are passed through on their own, and duplicates are kept. Example: ["Tech House",
        /// "Techno"] gives ["TechHouse", "Tech House", "Techno"].
        /// </summary>
        public static List<string> GetDenormalisedGenreList(List<string> normalisedGenreKeys)
        {
            List<string> allRelevantKeys = new List<string>();
            
            foreach (string nGenreKey in normalisedGenreKeys)
            {
                if (GenreMappings.ContainsKey(nGenreKey))
                {
                    allRelevantKeys.AddRange(GenreMappings[nGenreKey]);
                }
                allRelevantKeys.Add(nGenreKey);
            }

            return allRelevantKeys;
        }

        /// <summary>
        /// Returns true as soon as any datasource that is both selected in the UI and present in
        /// activeDatasourcesAndGenres lists the tested genre or one of its raw spellings. Selected
        /// datasources missing from the active map are skipped, and an empty selection returns
        /// false.
        /// </summary>
        public static bool GenreIsSelectedInADatasource(string normalisedGenreToTest, List<string> datasourcesSelectedInUI, SortedDictionary<string, List<string>> activeDatasourcesAndGenres)
        {
            foreach(string datasource in datasourcesSelectedInUI)
            {
                if (activeDatasourcesAndGenres.ContainsKey(datasource))
                {
                    foreach(string genreOfDatasource in activeDatasourcesAndGenres[datasource])
                    {
                        if (GenreManager.GetDenormalisedGenreList(new List<string>() { normalisedGenreToTest }).Contains(genreOfDatasource))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
