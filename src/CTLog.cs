/*
 * Appends timestamped INFO and ERROR lines to a log file in the current working directory through
 * one shared instance created on first use. The static Log and Error overloads format their
 * arguments with string.Format and pass the result to that instance, which flushes after every
 * line.
 */
using System;
using System.IO;

namespace NorraDex
{
    class CTLog
    {
        private static CTLog s_log = null;

        private StreamWriter m_sw;

        public static CTLog getLog()
        {
            if (s_log == null)
            {
                s_log = new CTLog();
            }

            return s_log;
        }

        public static void Log(string msg)
        {
            getLog().writeInfo(msg);
        }

        public static void Log(string formattedMsg, params object[] args)
        {
            getLog().writeInfo(string.Format(formattedMsg, args));
        }

        public static void Error(string msg)
        {
            getLog().writeError(msg);
        }

        public static void Error(string formattedMsg, params object[] args)
        {
            getLog().writeError(string.Format(formattedMsg, args));
        }

        private CTLog()
        {
            String currentDir = Directory.GetCurrentDirectory();
            // The second argument opens the file in append mode, so lines from earlier runs are
            // kept.
            m_sw = new StreamWriter(string.Format("{0}\\ELREDORPatchAgent.log", currentDir), true);
        }

        private void writeInfo(string msg)
        {
            writeLog("INFO", msg);
        }

        private void writeError(string msg)
        {
            writeLog("ERROR", msg);
        }

        private void writeLog(string type, string msg)
        {
            // Placeholder {2} puts the timestamp first, down to milliseconds, followed by the
            // bracketed type and then the message.
            m_sw.WriteLine("{2:yyyy-MM-dd HH:mm:ss fff} [{0}] {1}", type, msg, DateTime.Now);
            m_sw.Flush();
        }
    }
}
