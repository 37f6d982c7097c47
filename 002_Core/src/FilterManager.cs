/*
 * Keeps the track filters in a list loaded from the data access layer, lets callers add, update
 * and remove them, and applies them to track lists. Each change can also be reported to
 * AutoSyncManager when recordForAutoSync is true, and nothing reaches storage until Persist is
 * called. Filtering gives exclude filters priority: a track matching any exclude filter is
 * dropped, and when include filters are present a track must match one of them to stay. Most loops
 * walk a ToArray snapshot rather than the live list, which lets the Remove methods delete entries
 * inside their loops.
 */
using APICommon.ActionTracking;
using APICommon.Common;
using Core.AutoSync;
using Core.DataAccess;
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Core
{
    public class FilterManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Upper limit on the total filter count, enforced by IsRoomForNewFilters for every add.
        /// </summary>
        private const int MaxFilterCount = 5000;

        private List<TrackFilter> _filters = new List<TrackFilter>();
        private readonly IDataAccessManager _dataAccessManager;

        /// <summary>
        /// The three events fire only when FilterTracks is called with bUpdateGUI true: start with
        /// the total, progress per track, then finished.
        /// </summary>
        public delegate void FilterStartEventHandler(int trackCount);
        public event FilterStartEventHandler FilterStartEvent;

        public delegate void FilterProgressEventHandler(int progress);
        public event FilterProgressEventHandler FilterProgressEvent;

        public delegate void FilterFinishedEventHandler();
        public event FilterFinishedEventHandler FilterFinishedEvent;

        public FilterManager(IDataAccessManager setDataAccessManager)
        {
            _dataAccessManager = setDataAccessManager;
            // Replaces the initial empty list, so the manager starts with whatever was stored.
            _filters = _dataAccessManager.LoadFilters();
        }

		public bool HasIncludeFilters()
		{
            // List is the actual in-memory filters
			TrackFilter[] filters = _filters.ToArray();
			foreach (TrackFilter filter in filters)
			{
				// Compares the action string with the enum name, so a filter counts as include
				// only when GetActionString returns exactly "Include".
				if (filter.GetActionString().Equals(FilterMode.Include.ToString()))
				{
					return true;
				}
			}
			return false;
		}

        public void ReloadFilters()
        {
            // Discards any in-memory changes not yet saved through Persist.
            _filters = _dataAccessManager.LoadFilters();
        }

        public List<TrackFilter> GetFiltersByKey(FilterKey sKey)
        {
            List<TrackFilter> oFiltersByKey = new List<TrackFilter>();
            foreach(var oFilter in _filters.ToArray())
            {
                if (oFilter.HasKey(sKey))
                {
                    oFiltersByKey.Add(oFilter);
                }
            }

            return oFiltersByKey;
        }

		/// <summary>
		/// Selects by the Inclusive property, not by the action string used in HasIncludeFilters.
		/// </summary>
		public List<TrackFilter> GetIncludeFiltersByKey(FilterKey sKey)
		{
			List<TrackFilter> oFiltersByKey = new List<TrackFilter>();
			foreach (var oFilter in _filters.ToArray())
			{
				if (oFilter.Inclusive && oFilter.HasKey(sKey))
				{
					oFiltersByKey.Add(oFilter);
				}
			}

			return oFiltersByKey;
		}

        public List<TrackFilter> GetFilters()
        {
            // Returns the live list, so changes a caller makes to it change this manager's filters
            // directly.
            return _filters;
        }

		private bool FilterExists(FilterKey sKey, String sValue)
		{
		    foreach (var oFilter in _filters.ToArray())
		    {
		        // Matches on key and value only, ignoring include or exclude and the filter type.
		        if (oFilter.Equals(sKey, sValue))
		        {
		            return true;
		        }
		    }

		    return false;
		}

        public bool FilterExists(TrackFilter newFilter)
        {
            foreach (var oFilter in _filters.ToArray())
            {
                // A duplicate must match all four of inclusiveness, key, type and value; differing
                // in any one counts as a new filter.
                if (oFilter.Inclusive == newFilter.Inclusive)
                    if (oFilter.Key.Equals(newFilter.Key))
                        if (oFilter.Type.Equals(newFilter.Type) && oFilter.Value.Equals(newFilter.Value))
                            return true;
            }

            return false;
        }

        public bool IsRoomForNewFilters(int newFilterCount)
        {
            // Example: with 4999 filters, adding 1 gives 5000 and passes, while adding 2 gives
            // 5001 and fails.
            var sufficientRoom = _filters.Count + newFilterCount <= MaxFilterCount;
            LogWriter.Debug($"IsRoomForNewFilters ExistingCount[{_filters.Count}] NewFilterCount[{newFilterCount}] Max[{MaxFilterCount}] Room?[{sufficientRoom}]");
            return sufficientRoom;
        }

		public bool AddFilter(TrackFilter newFilter, bool recordForAutoSync)
		{
		    // No duplicate check is made; callers use FilterExists first if they need one.
		    if (IsRoomForNewFilters(1))
		    {
		        _filters.Add(newFilter);

		        if (recordForAutoSync)
		        {
		            AutoSyncManager.RecordUpdateFilters(
		                new List<TrackFilter> {newFilter}, SyncUpdateFilterActionType.SyncUpdateFilterActionAdd);
		        }

		        return true;
		    }

		    return false;
		}

        public bool AddFilters(List<TrackFilter> filters, bool recordForAutoSync)
        {
            // All or nothing: either the whole list fits and is added, or none of it is and false
            // is returned.
            if (IsRoomForNewFilters(filters.Count))
            {
                _filters.AddRange(filters);

                if (recordForAutoSync)
                {
                    AutoSyncManager.RecordUpdateFilters(filters, SyncUpdateFilterActionType.SyncUpdateFilterActionAdd);
                }

                return true;
            }

            return false;
        }

        public void UpdateFilter(FilterKey sKey, String sValue, FilterType newType, bool inclusive, bool recordForAutoSync)
        {
            foreach (TrackFilter filter in _filters)
            {
                // Only the first filter with this key and value is changed, whatever its type; if
                // none matches, nothing happens and nothing is recorded.
                if (filter.Key.Equals(sKey) && filter.Value.Equals(sValue))
                {
                    filter.Inclusive = inclusive;
                    filter.Type = newType;

                    if(recordForAutoSync)
                    {
                        // The changed filter itself is recorded, so the sync record carries the
                        // new type and inclusiveness.
                        AutoSyncManager.RecordUpdateFilters(new List<TrackFilter> { filter }, SyncUpdateFilterActionType.SyncUpdateFilterActionDetailChange);
                    }

                    return;
                }
            }
        }

	    public void UpdateFilters(List<TrackFilter> updatedFilters, bool recordForAutoSync)
	    {
	        foreach (var newfilter in updatedFilters)
	        {
	            foreach (TrackFilter filter in _filters)
	            {
	                // Each update changes the first existing filter with the same key and value;
	                // updates with no match are skipped without notice.
	                if (filter.Key.Equals(newfilter.Key) && filter.Value.Equals(newfilter.Value))
	                {
	                    filter.Inclusive = newfilter.Inclusive;
	                    filter.Type = newfilter.Type;

	                    if (recordForAutoSync)
	                    {
	                        // Recorded one filter at a time, unlike AddFilters which records the
	                        // whole list in one call.
	                        AutoSyncManager.RecordUpdateFilters(new List<TrackFilter> { filter }, SyncUpdateFilterActionType.SyncUpdateFilterActionDetailChange);
	                    }

	                    break;
	                }
	            }
	        }
	    }

		public void RemoveFilter(FilterKey sKey, String sValue, FilterType sType, bool recordForAutoSync)
		{
		    foreach (var filter in _filters.ToArray())
		    {
		        // Removes only the first filter that matches key, value and type, then stops.
		        if (filter.Equals(sKey, sValue, sType))
		        {
		            _filters.Remove(filter);

		            if (recordForAutoSync)
		            {
		                AutoSyncManager.RecordUpdateFilters(
                            new List<TrackFilter> { filter }, SyncUpdateFilterActionType.SyncUpdateFilterActionDelete);
		            }

		            break;
		        }
		    }
		}

	    public void RemoveFilters(List<TrackFilter> filtersToRemove, bool recordForAutoSync)
		{
	        foreach (var filter in _filters.ToArray())
	        {
	            foreach (var filterToRemove in filtersToRemove)
	            {
	                // Every stored filter matching any entry in filtersToRemove is removed, so
	                // duplicates of one entry are all removed.
	                if (filter.Equals(filterToRemove.Key, filterToRemove.Value, filterToRemove.Type))
	                {
	                    _filters.Remove(filter);
	                    break;
	                }
	            }
	        }

	        if (recordForAutoSync)
	        {
	            // Records filtersToRemove as given, whether or not each entry matched a stored
	            // filter.
	            AutoSyncManager.RecordUpdateFilters(
	                filtersToRemove, SyncUpdateFilterActionType.SyncUpdateFilterActionDelete);
	        }
	    }

	    public void RemoveFilters(bool recordForAutoSync)
	    {
	        _filters.Clear();

	        if (recordForAutoSync)
	        {
	            // Delete-all is recorded with an empty list, since the action itself says every
	            // filter is gone.
	            AutoSyncManager.RecordUpdateFilters(
	                new List<TrackFilter>(), SyncUpdateFilterActionType.SyncUpdateFilterActionDeleteAll);
	        }
	    }

        /// <summary>
        /// Counts how many tracks this single filter would exclude, independent of the manager's
        /// filters.
        /// </summary>
        public static int TestFilter(TrackFilter filterToTest, List<DLL_Track> oTracksToFilter)
        {
            int iCount = 0;
            try
            {
                foreach (var oTrack in oTracksToFilter)
                {
                    if (filterToTest.ShouldExclude(oTrack))
                    {
                        iCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the count so far is returned. Example: one track excluded and
                // then a failure on the third track returns 1.
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Error while testing Filter"));
            }

            return iCount;
        }

		/// <summary>
		/// Returns a new list of the kept tracks in their original order; the input list is not
		/// changed.
		/// </summary>
		public List<DLL_Track> FilterTracks(List<DLL_Track> oTracksToFilter, FilterMode filterMode, bool bUpdateGUI = false)
		{
			var filteredTracks = new List<DLL_Track>();
			int i = 0;
			if (bUpdateGUI && FilterStartEvent != null)
			{
			    FilterStartEvent(oTracksToFilter.Count);
			}
			foreach (var track in oTracksToFilter)
			{
			    if (bUpdateGUI)
			    {
			        // Progress is a 1-based count of tracks processed, so the last value equals
			        // the count sent to FilterStartEvent.
			        i++;
			        if (FilterProgressEvent != null)
			        {
			            FilterProgressEvent(i);
			        }
			    }

			    if (!TrackShouldBeFilteredOut(track, filterMode))
			        filteredTracks.Add(track);
			}

		    if (bUpdateGUI)
		    {
		        if (FilterFinishedEvent != null)
		        {
		            FilterFinishedEvent();
		        }
		    }

		    return filteredTracks;
		}

        private bool TrackShouldBeFilteredOut(DLL_Track oTrackToCompare, FilterMode filterMode)
        {
            if (_filters != null && oTrackToCompare != null)
            {
                List<TrackFilter> filtersToUse = new List<TrackFilter>();

                foreach (var filter in _filters.ToArray())
                {
                    // FilterMode.Both uses every filter; any other mode keeps only filters whose
                    // action string equals that mode's name.
                    if (filterMode.Equals(FilterMode.Both) || filter.GetActionString().Equals(filterMode.ToString()))
                    {
                        filtersToUse.Add(filter);
                    }
                }

                return TrackShouldBeFilteredOut(oTrackToCompare, filtersToUse);
            }

            // A null track is never filtered out and is kept in the result.
            return false;
        }

        private bool TrackShouldBeFilteredOut(DLL_Track oTrackToCompare, List<TrackFilter> filtersToUse)
        {
            bool hasInclusiveFilter = false;

            // Exclude filters are checked first so an exclude match wins over any include match.
            foreach (var oFilter in filtersToUse)
            {
                if (oFilter.IsExclude() && oFilter.Matches(oTrackToCompare))
                {
                    return true;
                    // Filter on first matching exclude filter
                }
            }

            // Example: with filters "exclude artist X" and "include genre Y", a track by X in Y is
            // dropped by the loop above, one by Z in Y is kept here, and one by Z in genre W is
            // dropped below.
            foreach (var oFilter in filtersToUse)
            {
                if (oFilter.IsInclude())
                {
                    hasInclusiveFilter = true;
                    if (oFilter.Matches(oTrackToCompare))
                        return false;
                    // Filter on first matching include filter
                }
            }

            // With no include filters in the set, any track that survived the exclude pass is
            // kept.
            if(hasInclusiveFilter)
                return true;    // Had include filters but no match, so need to filter this out

            return false;
        }

        /// <summary>
        /// Tests one filter alone: an include filter passes only matching tracks, and an exclude
        /// filter passes only tracks it does not match.
        /// </summary>
        public bool TrackPassesThroughFilter(DLL_Track trackToTest, TrackFilter filterToUse)
        {
            if (filterToUse.IsInclude())
            {
                if (!filterToUse.Matches(trackToTest)) return false;
            }
            else
            {
                if (filterToUse.Matches(trackToTest)) return false;
            }

            return true;
        }

        public void Persist()
        {
            // Writes the whole in-memory list, including any changes made through the list
            // returned by GetFilters.
            _dataAccessManager.SaveFilters(_filters);
        }
    }
}
