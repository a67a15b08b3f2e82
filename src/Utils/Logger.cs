using System.Diagnostics;

namespace Cytenia.SDK.Utils
{
    internal sealed class Logger
    {
        private Logger() { }

        private static readonly Logger _instance = new Logger();

        public static Logger Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Writes to the Application log under the "Cytenia SDK" source with event ID 1002. If the
        /// source isn't registered, writing tries to create it, which needs administrator rights.
        /// </summary>
        public void SaveLog(string message, EventLogEntryType type)
        {
            using (EventLog eventLog = new EventLog("Application"))
            {
                eventLog.Source = "Cytenia SDK";
                eventLog.WriteEntry(message, type, 1002);
            }
        }
    }
}
