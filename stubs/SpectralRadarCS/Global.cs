// Stand-in for the OCT SDK's global helpers: the log, the program paths and the video init error.
using System;
using System.Globalization;
using System.IO;

namespace SpectralRadarCS
{
    public static class Global
    {
        public enum OutputType
        {
            FILE_ONLY,
            CONSOLE_ONLY
        }

        private static readonly object sync = new object();
        private static OutputType output = OutputType.CONSOLE_ONLY;
        private static string logPath = "";

        public static void setLog(OutputType type, string path)
        {
            lock (sync)
            {
                output = type;
                logPath = path ?? "";
            }
        }

        /// <summary>Writes a time-stamped line to the log file or the console, as set by setLog.</summary>
        public static void Log(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + message;
            lock (sync)
            {
                if (output == OutputType.FILE_ONLY && logPath.Length > 0)
                {
                    File.AppendAllText(logPath, line + Environment.NewLine);
                }
                else
                {
                    Console.WriteLine(line);
                }
            }
        }
    }

    public static class Utils
    {
        public static string GetApplicationPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        }

        /// <summary>The stand-in SDK is installed with the program.</summary>
        public static string GetInstallationPath()
        {
            return GetApplicationPath();
        }

        public static string GetConfigPath()
        {
            return Path.Combine(GetInstallationPath(), "Config");
        }
    }

    /// <summary>Thrown when the device's video camera cannot be started.</summary>
    public class SRVideoInitException : Exception
    {
        public SRVideoInitException(string message)
            : base(message)
        {
        }
    }
}
