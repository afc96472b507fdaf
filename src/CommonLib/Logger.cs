using System.Diagnostics;

namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// Writes messages to a named event log.
    /// </summary>
    public class Logger
    {
        private string m_source;

        /// <summary>
        /// Creates the event log and its source of the same name when they do not exist yet.
        /// </summary>
        public void CreateLog(string name)
        {
            m_source = name;
            if (!EventLog.SourceExists(name))
            {
                EventLog.CreateEventSource(name, name);
            }
        }

        public void Write(string message)
        {
            EventLog.WriteEntry(m_source, message);
        }
    }
}
