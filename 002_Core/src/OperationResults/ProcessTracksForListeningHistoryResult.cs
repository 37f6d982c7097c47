/*
 * Carries the outcome of processing tracks against listening history: the resulting list plus
 * counts of removed and listened tracks, all fixed at construction through readonly fields.
 */
using APICommon.Common;
using System.Collections.Generic;

namespace Core.OperationResults
{
	class ProcessTracksForListeningHistoryResult
	{
		public readonly List<DLL_Track> TracksAfterProcessing;

		public readonly int NoOfTracksRemoved;
		public readonly int NoOfTracksListened;

		public ProcessTracksForListeningHistoryResult(List<DLL_Track> tracksAfterProcessing, int noOfTracksRemoved, int noOfTracksListened)
		{
			this.TracksAfterProcessing = tracksAfterProcessing;
			this.NoOfTracksRemoved = noOfTracksRemoved;
			this.NoOfTracksListened = noOfTracksListened;
		}
	}
}
