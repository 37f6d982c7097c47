/*
 * Defines the contract each sync transport fulfils. A transport reports its kind, label, supported
 * data types and temp location, and raises progress updates. It sends or receives an archive after
 * a destination or source is set.
 */
using System.Collections.Generic;

namespace Core.SyncLogic
{
    internal interface ITransferMethod
    {
        List<SyncDataType> DataTypeCapabilities { get; }

        string Label { get; }

        SyncTransferMethod Type { get; }

        string PackageTempLocation { get; }

        event SyncManager.SynchManagerProgressEventHandler SynchProgressUpdate;

        void SetSource(string source);

        void SetDestination(string destination);

        bool SendSynchArchive(SynchArchive synchArchive);

        SynchArchive ReceiveSynchArchive();
    }
}
