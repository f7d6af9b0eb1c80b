/*
 * Starts the WPF application as a single instance: the app starts only when the single-instance
 * check succeeds, then collects dataset filenames from its command line and runs. Arguments from
 * later launches reach SignalExternalCommandLineArgs in the running process, where they start or
 * stop the active acquisition dataset or name a dataset to load. Filenames that arrive before
 * getInitializationDatasetFilenames is called are queued in a shared static list, and later ones
 * are loaded at once; a lock on that list decides which path a filename takes. A handler on the
 * application domain writes a crash report when an unhandled exception ends the process.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Shell;
using SpectralRadarModels;
using System.Threading;
using SpectralRadarCS;

namespace RenbeVel
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {

        #region Instance logic


        /// <summary>
        /// Key passed to the single-instance check that identifies this application.
        /// </summary>
        private const string Unique = "LandetorImage OCT";
        protected override void OnStartup(StartupEventArgs e)
        {
            CatchGlobalExceptions();
            // The added listener discards every message it receives, so data binding trace output
            // gets no handling from it.
            System.Diagnostics.PresentationTraceSources.DataBindingSource.Listeners.Add(new DebugTraceListener());
            base.OnStartup(e);
        }

        /// <summary>
        /// Main entry point function of the application.
        /// Checks if already one instance is running and if true
        /// it forwards the command line arguments to that instance.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Adds the DLL subfolder to the folders searched when assemblies are loaded.
            AppDomain.CurrentDomain.AppendPrivatePath(@"DLL");

            // Set the global culture info (used for the i18n system)
            System.Threading.Thread.CurrentThread.CurrentCulture =
                System.Globalization.CultureInfo.InvariantCulture;

            if (SingleInstance<App>.InitializeAsFirstInstance(Unique))
            {
                var application = new App();
                var args = Environment.GetCommandLineArgs();

                // Check for possible dataset filenames to load 
                for (int i = 1; i < args.Length; ++i)
                {
                    string filename = args[i];
                    // Arguments starting with "-" are skipped as options, so "a.dat -x b.dat"
                    // queues only a.dat and b.dat.
                    if (!filename.StartsWith("-"))
                    {
                        initializationDatasetFilenames.Add(filename);
                    }
                }

                // Loads App.xaml before Run; Run blocks until the application shuts down, and only
                // then does cleanup run.
                application.InitializeComponent();
                application.Run();

                // Allow single instance code to perform cleanup operations
                SingleInstance<App>.Cleanup();
            }
        }

        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // args[0] is the executable, so only args[1] is looked at and any further arguments
            // are ignored.
            if (args.Count > 1)
            {
                if (args[1] == "/start")
                {
                    if (DatasetManager.ActiveDataset != null && DatasetManager.ActiveDataset is IAcquisitionDatasetModel)
                        (DatasetManager.ActiveDataset as IAcquisitionDatasetModel).Running = true;
                }
                else if (args[1] == "/stop")
                {
                    if (DatasetManager.ActiveDataset is IAcquisitionDatasetModel)
                    {
                        if (DatasetManager.ActiveDataset != null)
                            (DatasetManager.ActiveDataset as IAcquisitionDatasetModel).Running = false;
                    }
                }
                else
                {
                    // Together with the lock in getInitializationDatasetFilenames, this means a
                    // filename either joins the list before it is handed out or is loaded directly
                    // afterwards.
                    lock (initializationDatasetFilenames)
                    {
                        if (!initializationDatasetsHandled)
                        {
                            initializationDatasetFilenames.Add(args[1]);
                        }
                        else
                            DatasetManager.LoadDataset(args[1], true);
                    }
                }
            }

            // Reports success whatever the argument was.
            return true;
        }

        private static bool initializationDatasetsHandled = false;
        private static List<string> initializationDatasetFilenames = new List<string>();
        /// <summary>
        /// Sets the handled flag and returns the live list rather than a copy.
        /// </summary>
        public static List<string> getInitializationDatasetFilenames()
        {
            lock (initializationDatasetFilenames)
            {
                initializationDatasetsHandled = true;
                return initializationDatasetFilenames;
            }
        }
        #endregion

        #region Global Exception Handling

        private void CatchGlobalExceptions()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// Lets this handler also receive corrupted-state exceptions.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        static void CurrentDomain_UnhandledException(object s, UnhandledExceptionEventArgs e)
        {
            // Any failure while writing the report is swallowed, so the handler itself never
            // throws.
            try
            {
                // Only exceptions that end the process are written out.
                if (e.IsTerminating)
                {
                    // Timestamp in the name gives, e.g., RenbeVel_Crash_2024-03-05_14-07-09.txt,
                    // one file per second.
                    var writer = new System.IO.StreamWriter(System.IO.Path.Combine(Utils.GetApplicationPath(), String.Format("RenbeVel_Crash_{0:yyyy-MM-dd_HH-mm-ss}.txt", DateTime.Now))) { AutoFlush = true };
                
                    writer.WriteLine(String.Format("Unhandled exception in RenbeVel {0}:\n", RenbeVel.MainWindow.Version));
                    
                    writer.WriteLine(e.ExceptionObject.ToString());
               
                    writer.Close();
                }
            }
            catch { }
        }

        #endregion
    }
}
