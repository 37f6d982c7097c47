/*
 * Finds an indexed track equivalent to a given one by comparison key, including tracks credited to
 * several artists. The first dictionary maps a full comparison key to its track. The second maps
 * single-artist keys to a full key in the first. Lookups try the full key first, then each
 * artist's single-artist key, then the alias map. A successful multi-artist lookup also records
 * the other artists as aliases, so reading the index can change it. Removing a track also drops
 * every alias that points to its key.
 */
using System.Collections.Generic;
using System.Linq;

using APICommon.Common;
using APICommon.TrackComparison;

namespace Core
{
    public class TrackComparisonIndex
    {
        /// <summary>
        /// Primary index: full comparison key to the stored track. It holds at most one track per
        /// key.
        /// </summary>
        readonly Dictionary<string, DLL_Track> _trackListIndex = new Dictionary<string, DLL_Track>();
        /// <summary>
        /// Alias index: a single-artist key mapped to a full key in the primary index, never
        /// directly to a track.
        /// </summary>
        readonly Dictionary<string, string> _multiArtistIndex = new Dictionary<string, string>();

        public bool TrackInIndex(DLL_Track track)
        {
            return GetTrackThatMatches(track) != null;
        }

        /// <summary>
        /// The order is exact key, then per-artist keys for multi-artist strings, then the alias
        /// map for single-artist strings. It returns null when nothing matches.
        /// </summary>
        public DLL_Track GetTrackThatMatches(DLL_Track track)
        {
            var key = TrackComparisonManager.BuildComparisonTrackKey(track);
            if (_trackListIndex.ContainsKey(key))
            {
                return _trackListIndex[key];
            }
            if (TrackComparisonManager.ArtistStringHasMultipleArtists(track.Artist))
            {
                var artists = TrackComparisonManager.GetListOfArtistsFromString(track.Artist);
                foreach (var artist in artists)
                {
                    var key2 = TrackComparisonManager.BuildComparisonTrackKeyWithSingleArtist(track, artist);
                    if (_trackListIndex.ContainsKey(key2))
                    {
                        // Once one artist's key hits the primary index, the other artists' keys
                        // are pointed at that same entry. For example, a lookup of "A & B"
                        // matching through A's key makes B's key resolve there later.
                        foreach (var otherArtist in artists)
                        {
                            if(otherArtist!=artist)
                            {
                                var otherKey = TrackComparisonManager.BuildComparisonTrackKeyWithSingleArtist(track, otherArtist);
                                _multiArtistIndex[otherKey] = key2;
                            }
                         }
                        return _trackListIndex[key2];
                    }
                    // The alias map is checked per artist, so any one credited artist already
                    // registered can match.
                    if (_multiArtistIndex.ContainsKey(key2))
                    {
                        return _trackListIndex[_multiArtistIndex[key2]];
                    }
                }
            }
            else
            {
                // A single-artist track can still match a stored multi-artist track through that
                // artist's alias.
                if (_multiArtistIndex.ContainsKey(key))
                {
                    return _trackListIndex[_multiArtistIndex[key]];
                }
            }
            
            return null;
        }

         /// <summary>
         /// A track matching by any route, including an alias, is not added, which also keeps Add
         /// from throwing on a duplicate key.
         /// </summary>
         public void AddTrackToIndex(DLL_Track track)
        {
            if (!TrackInIndex(track))
            {
                var key = TrackComparisonManager.BuildComparisonTrackKey(track);
                _trackListIndex.Add(key, track);
                if (TrackComparisonManager.ArtistStringHasMultipleArtists(track.Artist))
                {
                    var artists = TrackComparisonManager.GetListOfArtistsFromString(track.Artist);
                    foreach (var artist in artists)
                    {
                        var key2 = TrackComparisonManager.BuildComparisonTrackKeyWithSingleArtist(track, artist);
                        // The indexer overwrites an existing alias, so a later multi-artist track
                        // takes over a single-artist key that another track already held.
                        _multiArtistIndex[key2] = key;
                    }
                }
            }
        }

        public void AddTracksToIndex(IEnumerable<DLL_Track> tracks)
        {
            foreach (DLL_Track track in tracks)
            {
                AddTrackToIndex(track);
            }
        }

        /// <summary>
        /// The match test may succeed through an alias, but removal uses this track's own full key
        /// and the aliases pointing to it.
        /// </summary>
        public void RemoveTrackFromIndex(DLL_Track track)
        {
            if (TrackInIndex(track))
            {
                var indexKey = TrackComparisonManager.BuildComparisonTrackKey(track);
                _trackListIndex.Remove(indexKey);
                // The matching entries are copied with ToList first, because removing from a
                // dictionary while enumerating it throws. The scan is linear in the number of
                // aliases.
                var keysToRemove = _multiArtistIndex.Where(kvp => kvp.Value == indexKey).ToList();
                foreach (var multiArtistIndexEntry in keysToRemove)
                {
                    _multiArtistIndex.Remove(multiArtistIndexEntry.Key);
                }
            }
        }

        public void ClearIndex()
        {
            _trackListIndex.Clear();
            _multiArtistIndex.Clear();
        }
    }
}
