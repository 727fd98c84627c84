/*
 * Keeps each license value as a separate text file in one directory. Load, Save, Delete and Exists
 * all lock on the same per-instance object, so these file operations from timer threads do not
 * interleave within one instance.
 */
using System.IO;

namespace CrestronLicensing
{
    /// <summary>
    /// Simple file-based persistent storage for license tokens and trial state.
    /// Uses the configured directory (e.g. "./license" on Crestron).
    /// </summary>
    internal class LicenseStorage
    {
        private readonly string _directory;
        private readonly object _lock = new object();

        public LicenseStorage(string directory)
        {
            _directory = directory;
        }

        /// <summary>
        /// This is not locked itself. Save calls it while already holding the lock.
        /// </summary>
        public void EnsureDirectory()
        {
            if (!Directory.Exists(_directory))
                Directory.CreateDirectory(_directory);
        }

        public string Load(string filename)
        {
            lock (_lock)
            {
                string path = Path.Combine(_directory, filename);
                // Returning null for a missing file keeps "absent" apart from an existing empty
                // file, which reads as "".
                if (!File.Exists(path)) return null;
                return File.ReadAllText(path);
            }
        }

        public void Save(string filename, string content)
        {
            lock (_lock)
            {
                // The directory is created again here, so a save still works if the directory was
                // removed after startup.
                EnsureDirectory();
                File.WriteAllText(Path.Combine(_directory, filename), content);
            }
        }

        public void Delete(string filename)
        {
            lock (_lock)
            {
                string path = Path.Combine(_directory, filename);
                if (File.Exists(path)) File.Delete(path);
            }
        }

        public bool Exists(string filename)
        {
            lock (_lock)
            {
                return File.Exists(Path.Combine(_directory, filename));
            }
        }
    }
}
