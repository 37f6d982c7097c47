/*
 * Builds one transfer method per requested kind, all sharing one temporary package location, and
 * relays each method's progress through a single event. Send trims an archive to the data types
 * the chosen method supports before writing it. Receive sets the source and reads an archive back.
 * Looking up a kind that was not registered throws. Also declares the enums for data types,
 * directions, transfer kinds and write actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core.SyncLogic
{
    /// <summary>
    /// Sends and receives sync archives through the transfer methods the environment offers.
    /// </summary>
    public class SyncManager
    {
        public delegate void SynchManagerProgressEventHandler(int percentComplete, string message);

        public event SynchManagerProgressEventHandler SynchProgressUpdate;

        /// <summary>
        /// Methods are kept in the order the constructor was given them. Lookup takes the first one
        /// of a given Type, so a kind listed twice yields two instances, of which only the first is
        /// ever used for send or receive.
        /// </summary>
        private readonly List<ITransferMethod> _transferMethods = new List<ITransferMethod>();

        /// <summary>
        /// A value with no case, such as an undefined enum cast, is skipped by continue and adds
        /// nothing. An empty sequence leaves a manager on which every lookup throws.
        /// </summary>
        public SyncManager(string packageTempLocation, IEnumerable<SyncTransferMethod> transferMethods)
        {
            foreach (var method in transferMethods)
            {
                ITransferMethod transferMethod;
                switch (method)
                {
                    case SyncTransferMethod.SerializedZip:
                        transferMethod = new SerializedZipTransferMethod(packageTempLocation);
                        break;
                    case SyncTransferMethod.DatabaseFile:
                        transferMethod = new DatabaseFileTransferMethod(packageTempLocation);
                        break;
                    default:
                        continue;
                }
                // Each method's progress is relayed through RaiseSynchProgressUpdate, so callers
                // subscribe once on the manager instead of once per method.
                transferMethod.SynchProgressUpdate += RaiseSynchProgressUpdate;
                _transferMethods.Add(transferMethod);
            }
        }

        /// <summary>
        /// Projects the registered methods to their Type values in registration order, building a
        /// new list on each call.
        /// </summary>
        public List<SyncTransferMethod> TransferMethods
        {
            get { return _transferMethods.Select(m => m.Type).ToList(); }
        }

        /// <summary>
        /// This lookup and the capability lookup below both throw ArgumentException through
        /// GetTransferMethod when the kind is not registered.
        /// </summary>
        public string GetTransferMethodLabel(SyncTransferMethod method)
        {
            return GetTransferMethod(method).Label;
        }

        public List<SyncDataType> GetDataTypeCapabilities(SyncTransferMethod method)
        {
            return GetTransferMethod(method).DataTypeCapabilities;
        }

        /// <summary>
        /// Writes the archive to the destination; data types the method cannot carry are
        /// dropped from it first. False when nothing could be sent.
        /// </summary>
        public bool Send(SynchArchive synchArchive, SyncTransferMethod method, string destination)
        {
            var transferMethod = GetTransferMethod(method);
            // Overwrites the caller's archive list in place, so the archive stays trimmed even if
            // sending later fails. Example: DataTypes [Playlist, Settings] with capabilities
            // [Playlist, History] becomes [Playlist].
            synchArchive.DataTypes = synchArchive.DataTypes.Where(t => transferMethod.DataTypeCapabilities.Contains(t)).ToList();
            // When nothing survives the filter, no destination is set and nothing is sent. This
            // false looks the same to the caller as a failed send.
            if (synchArchive.DataTypes.Count == 0)
            {
                return false;
            }
            // The destination must be set before SendSynchArchive runs, which then receives the
            // trimmed archive.
            transferMethod.SetDestination(destination);
            return transferMethod.SendSynchArchive(synchArchive);
        }

        /// <summary>
        /// Reads an archive back from the source; null when it cannot be read.
        /// </summary>
        public SynchArchive Receive(SyncTransferMethod method, string source)
        {
            var transferMethod = GetTransferMethod(method);
            // The source is set first for the same reason, and the transfer method's result is
            // passed back unchanged.
            transferMethod.SetSource(source);
            return transferMethod.ReceiveSynchArchive();
        }

        private ITransferMethod GetTransferMethod(SyncTransferMethod method)
        {
            // The first match by Type wins. A missing kind throws instead of returning null, so
            // every public caller gets an ArgumentException naming the kind.
            var transferMethod = _transferMethods.FirstOrDefault(m => m.Type == method);
            if (transferMethod == null)
            {
                throw new ArgumentException("Transfer method [" + method + "] is not available here");
            }
            return transferMethod;
        }

        private void RaiseSynchProgressUpdate(int percentComplete, string message)
        {
            // Progress from a transfer method is dropped when nobody has subscribed to the
            // manager.
            if (SynchProgressUpdate != null)
            {
                SynchProgressUpdate(percentComplete, message);
            }
        }
    }

    /// <summary>
    /// Kinds of data an archive can carry. Send keeps only the kinds the chosen method lists in
    /// DataTypeCapabilities.
    /// </summary>
    public enum SyncDataType
    {
        Playlist,
        Shortlist,
        History,
        Preload,
        Filters,
        Settings
    }

    public enum SyncDirection
    {
        Send,
        Receive
    }

    /// <summary>
    /// The constructor maps each value to one class: SerializedZip to SerializedZipTransferMethod,
    /// DatabaseFile to DatabaseFileTransferMethod.
    /// </summary>
    public enum SyncTransferMethod
    {
        SerializedZip,
        DatabaseFile
    }

    public enum SynchWriteAction
    {
        Overwrite,
        Merge
    }
}
