using System;
using System.IO;

namespace SOLNOTEC.Support {

    /// <summary>
    /// Watches a flag file "{kind}.{name}.flag" in Folder; the flag is set while the file exists.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable {

        /// <summary>
        /// Folder of the flag files and the log file: SOLNOTEC_FOLDER when set, else "user" beside the program
        /// </summary>
        public static string Folder = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SOLNOTEC_FOLDER"))
            ? Path.Combine(AppContext.BaseDirectory, "user") : Environment.GetEnvironmentVariable("SOLNOTEC_FOLDER");

        /// <summary>
        /// Raised with the new state on each change of isSet
        /// </summary>
        public Action<bool> onChanged;

        /// <summary>
        /// When an exception is thrown, log it here
        /// </summary>
        public Action<string, Exception> onException;

        private readonly string _file;
        private readonly object _fLock = new object();
        private FileSystemWatcher _watcher;
        private string _path;

        /// <summary>
        /// Constructor
        /// </summary>
        public SOLNOTECFileFlag(string kind, string name) {
            _file = $"{kind}.{name}.flag";
        }

        /// <summary>
        /// The flag file exists
        /// </summary>
        public bool isSet { get; private set; }

        /// <summary>
        /// Starts watching the flag file and reads its initial state
        /// </summary>
        public void Start() {
            try {
                Directory.CreateDirectory(Folder);
                _path = Path.Combine(Folder, _file);
                _watcher = new FileSystemWatcher(Folder, _file);
                _watcher.Created += delegate { check(); };
                _watcher.Deleted += delegate { check(); };
                _watcher.Renamed += delegate { check(); };
                _watcher.Error += (s, e) => onException?.Invoke("SOLNOTECFileFlag.watch", e.GetException());
                _watcher.EnableRaisingEvents = true;
                check();
            } catch (Exception x) {
                onException?.Invoke("SOLNOTECFileFlag.Start", x);
            }
        }

        /// <summary>
        /// Stops watching
        /// </summary>
        public void Dispose() {
            _watcher?.Dispose();
            _watcher = null;
        }

        /// <summary>
        /// Reads the file state and reports it when it changed
        /// </summary>
        private void check() {
            lock (_fLock) {
                bool set = File.Exists(_path);
                if (set == isSet) {
                    return;
                }
                isSet = set;
                onChanged?.Invoke(set);
            }
        }
    }
}
