/*
 * Writes and reads a sync archive as a zip holding a single binary-serialised entry. Sending
 * serialises the whole archive to a temp file and compresses it into the destination; receiving
 * extracts that entry to a temp file and deserialises it. Either direction deletes its temp file
 * in the end and turns any failure into false or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using APICommon.Common;
using ICSharpCode.SharpZipLib.Zip;

namespace Core.SyncLogic
{
    /// <summary>
    /// Carries the archive as a binary-serialised file packed into a zip file the user picks.
    /// </summary>
    internal class SerializedZipTransferMethod : TransferMethodBase
    {
        /// <summary>
        /// Sending and receiving both use this name; a zip without an entry of this name is refused
        /// as not a sync package.
        /// </summary>
        internal const string ArchiveEntryName = "SynchArchive.bin";

        public SerializedZipTransferMethod(string packageTempLocation)
            : base(packageTempLocation)
        {
        }

        public override string Label
        {
            get { return "Sync package file (.zip)"; }
        }

        public override SyncTransferMethod Type
        {
            get { return SyncTransferMethod.SerializedZip; }
        }

        public override bool SendSynchArchive(SynchArchive synchArchive)
        {
            // The serialised archive is staged in a uniquely named temp file, then streamed into
            // the zip.
            var tempFile = Path.Combine(_packageTempLocation, Guid.NewGuid().ToString("N") + ".bin");
            try
            {
                RaiseProgress(10, "Packing sync data..");
                SerializerHelper.Serialize(tempFile, synchArchive);

                RaiseProgress(50, "Compressing sync package..");
                // The zip is written straight to the destination, replacing any existing file;
                // only the serialised archive goes through the temp location.
                using (var zipStream = new ZipOutputStream(File.Create(_destination)))
                {
                    // 9 is SharpZipLib's highest compression level.
                    zipStream.SetLevel(9);
                    zipStream.PutNextEntry(new ZipEntry(ArchiveEntryName) { DateTime = DateTime.Now });
                    using (var input = File.OpenRead(tempFile))
                    {
                        input.CopyTo(zipStream);
                    }
                    zipStream.CloseEntry();
                }

                RaiseProgress(100, "Sync package written");
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed writing sync package [" + _destination + "]"));
                return false;
            }
            finally
            {
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }

        public override SynchArchive ReceiveSynchArchive()
        {
            // Receiving stages the extracted entry in its own temp file, which the finally block
            // deletes whether reading succeeds or not.
            var tempFile = Path.Combine(_packageTempLocation, Guid.NewGuid().ToString("N") + ".bin");
            try
            {
                RaiseProgress(10, "Opening sync package..");
                using (var zipFile = new ZipFile(_source))
                {
                    var entry = zipFile.GetEntry(ArchiveEntryName);
                    // A zip without the archive entry returns null; the temp file is not created
                    // yet, so the finally block finds nothing to delete.
                    if (entry == null)
                    {
                        LogWriter.Warn("File [" + _source + "] is not a sync package");
                        return null;
                    }
                    using (var entryStream = zipFile.GetInputStream(entry))
                    using (var output = File.Create(tempFile))
                    {
                        entryStream.CopyTo(output);
                    }
                }

                RaiseProgress(50, "Unpacking sync data..");
                // The zip file is closed before this point, so only the extracted temp copy is
                // read.
                var archive = SerializerHelper.Deserialize<SynchArchive>(tempFile);
                RaiseProgress(100, "Sync package read");
                return archive;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed reading sync package [" + _source + "]"));
                return null;
            }
            finally
            {
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }
    }
}
