// Stand-in for the device base library's file helpers: the settings file and the recent file list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SpectralRadarCS;

namespace SpectralRadarBase
{
    public static class FileIO
    {
        private const int MaxRecentFiles = 10;

        private static readonly object recentFilesLock = new object();

        private static List<string> recentFiles;

        /// <summary>
        /// Per-user folder for settings, the layout and the recent file list.
        /// </summary>
        public static string AppDataPath
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenbeVel");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string RenbeVelSettingsFile
        {
            get { return Path.Combine(AppDataPath, "RenbeVelSettings.ini"); }
        }

        public static IniFile SettingsFile
        {
            get { return new IniFile(RenbeVelSettingsFile); }
        }

        private static string RecentFileListFile
        {
            get { return Path.Combine(AppDataPath, "RecentFiles.txt"); }
        }

        /// <summary>
        /// Most recent first; read from the list file on first use.
        /// </summary>
        public static IEnumerable<string> RecentFiles
        {
            get
            {
                lock (recentFilesLock)
                {
                    if (recentFiles == null)
                    {
                        recentFiles = File.Exists(RecentFileListFile) ? File.ReadAllLines(RecentFileListFile).Where(l => l.Length > 0).ToList() : new List<string>();
                    }
                    return recentFiles.ToList();
                }
            }
        }

        /// <summary>
        /// Moves the file to the top of the list, which keeps at most ten entries.
        /// </summary>
        public static void AddRecentFile(string file)
        {
            lock (recentFilesLock)
            {
                List<string> files = RecentFiles.ToList();
                string fullPath = Path.GetFullPath(file);
                files.RemoveAll(f => String.Equals(f, fullPath, StringComparison.OrdinalIgnoreCase));
                files.Insert(0, fullPath);
                recentFiles = files.Take(MaxRecentFiles).ToList();
            }
        }

        public static void WriteRecentFileList()
        {
            File.WriteAllLines(RecentFileListFile, RecentFiles);
        }
    }
}
