using System;
using System.IO;

namespace SOLNOTEC.Support {

    /// <summary>
    /// While started, writes time-stamped lines to SOLNOTEC.log in SOLNOTECFileFlag.Folder and displays them
    /// </summary>
    public class SOLNOTECLogger {

        /// <summary>
        /// Receives each logged line
        /// </summary>
        public Action<string> displayMessage;

        private readonly object _lLock = new object();
        private string _path;

        /// <summary>
        /// Starts logging to the file
        /// </summary>
        public void Start() {
            lock (_lLock) {
                Directory.CreateDirectory(SOLNOTECFileFlag.Folder);
                _path = Path.Combine(SOLNOTECFileFlag.Folder, "SOLNOTEC.log");
            }
        }

        /// <summary>
        /// Stops logging
        /// </summary>
        public void Stop() {
            lock (_lLock) {
                _path = null;
            }
        }

        /// <summary>
        /// Appends a time-stamped line while started and hands it to displayMessage
        /// </summary>
        public void Log(string message) {
            string line;
            lock (_lLock) {
                if (_path == null) {
                    return;
                }
                line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
                File.AppendAllText(_path, line + Environment.NewLine);
            }
            displayMessage?.Invoke(line);
        }
    }
}
