using System;
using System.IO;

namespace Sollavan
{
    /// <summary>
    /// The single-instance check's second half. Named mutexes are process-local under mono, so there
    /// a second start would not see the first one's mutex; a lock on a file in the temp folder is
    /// seen by every process of the user and is let go when the process ends.
    /// </summary>
    internal static class InstanceFileLock
    {
        /// <summary>
        /// Held open (and locked) for the life of the process.
        /// </summary>
        private static FileStream _lockFile;

        /// <summary>
        /// True when this process now holds the lock, or already did; false when another process
        /// holds it.
        /// </summary>
        public static bool Acquire(string name)
        {
            if (_lockFile != null)
            {
                return true;
            }

            string path = Path.Combine(Path.GetTempPath(), name + "." + Environment.UserName + ".lock");
            var lockFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try
            {
                lockFile.Lock(0, 1);
            }
            catch (IOException)
            {
                lockFile.Dispose();
                return false;
            }

            _lockFile = lockFile;
            return true;
        }
    }
}
