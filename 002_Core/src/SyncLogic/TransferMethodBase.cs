/*
 * Holds what the file-based transfer methods have in common, so that subclasses only supply Label,
 * Type and the send and receive of a SynchArchive. The temp location is fixed at construction. The
 * source and destination fields stay null until SetSource and SetDestination are called. Progress
 * goes out through RaiseProgress to any SynchProgressUpdate handlers.
 */
using System.Collections.Generic;

namespace Core.SyncLogic
{
    /// <summary>
    /// What the file-based transfer methods share: the package temp location, the source and
    /// destination files, the data types they carry and their progress event.
    /// </summary>
    internal abstract class TransferMethodBase : ITransferMethod
    {
        protected static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        protected readonly string _packageTempLocation;
        protected string _source;
        protected string _destination;

        protected TransferMethodBase(string packageTempLocation)
        {
            _packageTempLocation = packageTempLocation;
        }

        public event SyncManager.SynchManagerProgressEventHandler SynchProgressUpdate;

        public List<SyncDataType> DataTypeCapabilities
        {
            // A new list is built on each read, so a caller that edits the returned list never
            // changes what later callers get.
            get { return new List<SyncDataType> { SyncDataType.Playlist, SyncDataType.Shortlist, SyncDataType.Filters, SyncDataType.Settings }; }
        }

        public abstract string Label { get; }

        public abstract SyncTransferMethod Type { get; }

        public string PackageTempLocation
        {
            get { return _packageTempLocation; }
        }

        public void SetSource(string source)
        {
            _source = source;
        }

        public void SetDestination(string destination)
        {
            _destination = destination;
        }

        public abstract bool SendSynchArchive(SynchArchive synchArchive);

        public abstract SynchArchive ReceiveSynchArchive();

        protected void RaiseProgress(int percentComplete, string message)
        {
            // With no subscribers the event is null, and invoking it would throw a
            // NullReferenceException.
            if (SynchProgressUpdate != null)
            {
                SynchProgressUpdate(percentComplete, message);
            }
        }
    }
}
