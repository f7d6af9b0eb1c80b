/*
 * Runs the main window's life cycle around the OCT device and the dataset manager. The constructor
 * chooses where logs go and shows a startup indicator. Window_Loaded blocks system sleep and
 * starts InitBackground on a worker, which initializes the device, composes plugin assemblies
 * through MEF, and builds the dataset models, mode list and menus on the UI thread before starting
 * MainLoopEvent. That loop polls about every 5 seconds for device loss, reconnection and low
 * memory. The Mode property and OnActiveDatasetChanged keep the selected mode and
 * DatasetManager.ActiveDataset in step, and Shutdown tears everything down in a fixed order.
 */
using Microsoft.TeamFoundation.MVVM;

using SpectralRadarBase;

using SpectralRadarCS;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Layout;
using Xceed.Wpf.AvalonDock.Layout.Serialization;

using SpectralRadarModels;

using SpectralRadarControls;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Threading;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Windows.Media;
using System.ComponentModel;
using ErrorEventArgs = SpectralRadarBase.ErrorEventArgs;

namespace RenbeVel
{
    public partial class MainWindow : Window, INotifyPropertyChanged, IDisposable, IAutoThresholder
    {

        /// <summary>
        /// Filled by MEF composition in LoadDLLs with every ResourceDictionary exported under the
        /// contract name "ApplicationResources". LoadResDictionaries then merges each one into the
        /// application resources.
        /// </summary>
        [ImportMany("ApplicationResources", typeof(ResourceDictionary))]
        public IEnumerable<ResourceDictionary> acquisitionDatasetViews { get; set; }

        /// <summary>
        /// Simple add-ins found by composition. LoadPlugins gives each one its own entry in the
        /// Addins menu.
        /// </summary>
        [ImportMany(typeof(ISimpleAddinContract))]
        private ISimpleAddinContract[] addins;

        /// <summary>
        /// Every dataset-model add-in found by composition, whether or not the connected device
        /// supports it. InitDataModels filters this array into acquisitionDatasetCreators.
        /// </summary>
        [ImportMany(typeof(IDatasetModelAddinContract))]
        private IDatasetModelAddinContract[] allAcquisitionDatasetCreators;

        /// <summary>
        /// The creators that InitDataModels found usable on the current device. The array is
        /// replaced on each InitDataModels call and read by PopulateAcquisitionModeList and
        /// ClearAcquisitionModeList.
        /// </summary>
        private IDatasetModelAddinContract[] acquisitionDatasetCreators;

        #region Fields

        /// <summary>
        /// Flags returned by SetThreadExecutionState in Window_Loaded, handed back to that call in
        /// Shutdown.
        /// </summary>
        private uint previousExecutionState;

        /// <summary>
        /// Backing field of Mode. SilentMode and ResetView_Click write it directly so that the Mode
        /// setter's change of the active dataset is skipped.
        /// </summary>
        private IModeItem mode;

        private IOfflineDatasetModel selectedOfflineDataset;

        /// <summary>
        /// Counts consecutive failed reconnection attempts in MainLoopEvent. Retries stop once it
        /// reaches 3, and the device-loss branch resets it to 0.
        /// </summary>
        private int FailedRestartAttempts;

        private AcquisitionModeCollection AcquisitionModes => DatasetManager.AcquisitionModeList;


        #endregion

        /// <summary>
        /// Creates a symbolic link to FileIO.RenbeVelSettingsFile. The link is placed at the
        /// settings file name inside a folder that sits beside the installation path. The bool
        /// result of the native call is not checked.
        /// </summary>
        private void CreateSymbolicLinkToSettingsFile()
        {
            /* good description at http://stackoverflow.com/questions/25876060/alternative-to-triggering-the-suac-prompt-since-managed-api-for-createsymboliclin#25876359 */
            

            string settingsFile = FileIO.RenbeVelSettingsFile;

            // The unprivileged-create flag lets Windows create the link without elevation where
            // the system permits it.
            NativeMethods.CreateSymbolicLink(Path.Combine(Utils.GetInstallationPath(), @"..\RenbeVel\" + "RenbeVelSettings.ini"), settingsFile, NativeMethods.SYMBOLIC_LINK_FLAG_ALLOW_UNPRIVILEGED_CREATE);
        }

        /// <summary>
        /// P/Invoke declaration of the Win32 CreateSymbolicLink. Both paths are marshalled as ANSI
        /// strings, and ThrowOnUnmappableChar makes a path containing characters outside the ANSI
        /// code page throw instead of being replaced by a best-fit character.
        /// </summary>
        private class NativeMethods
        {
            /// <summary>
            /// 0x02 is the Win32 flag for unprivileged creation. The directory flag 0x01 is not
            /// set, so the link is created as a file link.
            /// </summary>
            public const int SYMBOLIC_LINK_FLAG_ALLOW_UNPRIVILEGED_CREATE = 0x02;
            [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            public static extern bool CreateSymbolicLink(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string lpSymlinkFileName,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string lpTargetFileName,
            int dwFlags);
        }

        internal static class MiscNativeMethods
        {
            /// <summary>
            /// ES_CONTINUOUS keeps the requested state in force until the next call. Combined with
            /// ES_SYSTEM_REQUIRED, it stops the system from sleeping while the application runs.
            /// </summary>
            public const uint ES_CONTINUOUS = 0x80000000;
            public const uint ES_SYSTEM_REQUIRED = 0x00000001;

            /// <summary>
            /// Returns the previous execution-state flags, or 0 if the call fails.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("kernel32.dll")]
            public static extern uint SetThreadExecutionState(uint esFlags);
        }

        /// <summary>
        /// Startup indicator shown by the constructor. InitBackground dismisses it as soon as
        /// background initialization begins.
        /// </summary>
        private WaitCandyPresenter initPresenter = new WaitCandyPresenter("Initializing GalviLor OCT ...", false);

        /// <summary>
        /// Dock layout file under the per-user application data path. dockMgr_Loaded reads it, and
        /// ResetView_Click and Shutdown write it.
        /// </summary>
        private string LayoutFilename_Current = System.IO.Path.Combine(SpectralRadarBase.FileIO.AppDataPath, "RenbeVelLayoutCurrent.xml");

        /// <summary>
        /// Worker that runs InitBackground off the UI thread. Window_Loaded starts it once, and
        /// progress reporting is enabled on it.
        /// </summary>
        private readonly BackgroundWorker backgroundInitWorker = new BackgroundWorker
        {
            WorkerReportsProgress = true
        };

        /// <summary>
        /// Loads the global settings, chooses the log targets, builds the XAML tree and shows the
        /// startup indicator. All device access is left to InitBackground.
        /// </summary>
        public MainWindow()
        {
            GlobalSettings.Load();

            string[] argv = Environment.GetCommandLineArgs(); //args are not fully interpreted by WPF
            bool enableLogging = false;
            // Index 0 is the executable path, so it is skipped. A "-logfile" argument in any case,
            // or the Application/EnableLogging setting, turns logging on; either one is enough.
            for (int i = 1; i < argv.Length; i++)
            {
                if ((argv[i].ToUpperInvariant() == "-LOGFILE"))
                {
                    enableLogging = true;
                }
            }

            if (FileIO.SettingsFile.ReadBoolValue("Application", "EnableLogging", false))
            {
                enableLogging = true;
            }

            if (enableLogging)
            {
                // With logging on, SDK output goes to one file and this window's Console output
                // goes to a second file, both in the installation folder.
                Global.setLog(Global.OutputType.FILE_ONLY, System.IO.Path.Combine(Utils.GetInstallationPath(), "RenbeVel_SDKLog.txt"));

                string consoleLogFile = System.IO.Path.Combine(Utils.GetInstallationPath(), "RenbeVel_UILog.txt");

                // make sure to create an new file for a new RenbeVel session
                if (System.IO.File.Exists(consoleLogFile))
                {
                    System.IO.File.Delete(consoleLogFile);
                }
                // AutoFlush writes each line to the log as soon as it is produced. Shutdown later
                // points Console back at standard output.
                Console.SetOut(new System.IO.StreamWriter(consoleLogFile) { AutoFlush = true });
            }
            else
            {
                // Without logging, SDK output goes to the console only, and an empty file path is
                // passed.
                Global.setLog(Global.OutputType.CONSOLE_ONLY, "");
            }

            InitializeComponent();

            WaitCandyModel.Show(initPresenter);
        }

        /// <summary>
        /// Runs once the window has loaded. It blocks system sleep, links the settings file, binds
        /// the window to itself, subscribes to dataset-manager and dispatcher events, registers as
        /// the auto-thresholder and starts background initialization.
        /// </summary>
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The returned flags are stored so Shutdown can restore them.
            previousExecutionState = MiscNativeMethods.SetThreadExecutionState(MiscNativeMethods.ES_CONTINUOUS | MiscNativeMethods.ES_SYSTEM_REQUIRED);

            CreateSymbolicLinkToSettingsFile();

            // Bindings in the XAML resolve against this window's own properties, such as Mode,
            // WindowTitle and TotalUsedMemory.
            DataContext = this;

            DatasetManager.ErrorOccurred += ErrorHandler;
            DatasetManager.ActiveDatasetChanged += OnActiveDatasetChanged;
            DatasetManager.OfflineDatasets.CollectionChanged += OnOfflineDatasetsChanged;
            // Exceptions not handled on the UI thread are shown in a dialog and marked handled, so
            // they do not end the process.
            Application.Current.DispatcherUnhandledException += MainWindow_DispatcherUnhandledException;
            // Lets the buttons model call AutosetSignalThreashold through the IAutoThresholder
            // interface.
            ButtonsModel.AutoThresholder = this;

            this.backgroundInitWorker.DoWork += InitBackground;
            this.backgroundInitWorker.RunWorkerCompleted += (s, args) =>
            {
                // args.Error is set when InitBackground throws. Only its message is shown and the
                // application keeps running; InitBackground's finally block has already unlocked
                // the UI.
                if (args.Error != null)
                {
                    ShowErrorMessage(args.Error.Message, "");
                }
            };
            this.backgroundInitWorker.RunWorkerAsync();

            // After the dispatcher has finished shutting down, the OpenGL render loop is told to
            // finish.
            this.Dispatcher.ShutdownFinished += (a, b) => { OpenGLControlLoop.finish(); };
        }

        #region IDisposable
        // This destructor will run only if the Dispose method 
        // does not get called.
        // It gives your base class the opportunity to finalize.
        ~MainWindow() => Dispose(false);

        public void Dispose()
        {
            // Do not change this code. Put all cleanup in method Dispose(bool disposing) below.
            Dispose(true);

            // Use SupressFinalize in case a subclass of this type implements a finalizer.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion

        #region INotifyPropertyChanged Implementation
        /// <summary>
        /// Notifies the GUI about a property change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Also called from worker threads. MainLoopEvent, for example, raises TotalUsedMemory on
        /// every pass.
        /// </summary>
        protected void OnPropertyChanged(String name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        #region Methods

        /// <summary>
        /// True while grdMain is disabled. The setter goes through Dispatcher.Invoke so
        /// InitBackground can lock the UI from its worker thread. The getter reads IsEnabled
        /// directly and so has to be called on the UI thread, as Shutdown does.
        /// </summary>
        public bool UIIsLocked
        {
            set { this.Dispatcher.Invoke(new Func<bool>(() => grdMain.IsEnabled = !value)); }
            get { return !grdMain.IsEnabled; }
        }

        /// <summary>
        /// Composes this window's ImportMany members. It uses assemblies from a Plugins folder
        /// under the base directory when that folder exists, and from the directory "." otherwise.
        /// A ReflectionTypeLoadException is rethrown as a FileLoadException whose message lists
        /// each loader error on its own line.
        /// </summary>
        private void LoadDLLs()
        {
            try
            {
                ComposablePartCatalog catalog = new DirectoryCatalog( "." );
                string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins" );

                if (Directory.Exists(path))
                {
                    catalog = new DirectoryCatalog(path);
                }

                var container = new CompositionContainer( catalog );
                // ComposeParts fills acquisitionDatasetViews, addins and
                // allAcquisitionDatasetCreators on this instance.
                AttributedModelServices.ComposeParts( container, this );
            }
            catch ( ReflectionTypeLoadException e )
            {
                string message = "An exception occured when loading DLLs: \n\n";
                foreach(Exception inner in e.LoaderExceptions)
                {
                    message += "- ";
                    message += inner.Message;
                    message += "\n";
                }
                throw new FileLoadException( message, e );
            }
        }

        /// <summary>
        /// Merges each imported dictionary into the application-wide resources so its entries
        /// resolve anywhere. LoadDLLs has to run first; with no exports the sequence is empty and
        /// nothing is merged.
        /// </summary>
        private void LoadResDictionaries()
        {
            foreach (var view in acquisitionDatasetViews)
            {
                Application.Current.Resources.MergedDictionaries.Add( view );
            }
        }

        /// <summary>
        /// The Addins menu is shown only when at least one simple add-in was imported. Each add-in
        /// gets one item labelled with its MenuEntry.
        /// </summary>
        private void LoadPlugins()
        {
            if ( addins != null && addins.Length != 0 )
            {
                AddinsMenu.Visibility = Visibility.Visible;

                // Input binding is several steps further than Menu.Item.Click, so use the latter
                foreach ( ISimpleAddinContract addin in addins )
                {
                    MenuItem item = new MenuItem
                    {
                        Header = addin.MenuEntry
                    };
                    AddinsMenu.Items.Add( item );
                    item.DataContext = addin;
                    // The add-in is read back from the item's DataContext at click time. It
                    // receives whatever dataset is active at that moment, which is null after
                    // ClearAcquisitionModeList.
                    item.Click += (o, i) => { ((o as MenuItem).DataContext as ISimpleAddinContract).Execute(DatasetManager.ActiveDataset); };
                }
            }
        }

        /// <summary>
        /// Rebuilds the shared mode list and the Modes menu from scratch. When the device is
        /// initialized there is one mode per usable creator, followed by a separator and the Data
        /// Viewing entry. This runs on the UI thread through InitDataModels' Dispatcher.Invoke.
        /// </summary>
        private void PopulateAcquisitionModeList()
        {
            DatasetManager.AcquisitionModeList.Clear();
            ModesMenu.Items.Clear();
            IModeItem offlineAcquisitionItem = new OfflineModeItem();
            // Data viewing is available only while at least one offline dataset is open.
            // OnOfflineDatasetsChanged keeps this flag current afterwards.
            offlineAcquisitionItem.IsAvailable = DatasetManager.OfflineDatasets.Count > 0;
            // With no device, only the offline mode is offered. It is available while an offline
            // dataset is open.
            if ( acquisitionDatasetCreators.Length != 0 && AcquisitionOCTModel.IsInitialized)
            {
                foreach ( IDatasetModelAddinContract creator in acquisitionDatasetCreators )
                {
                    // Every usable creator gets a mode entry, even one without a menu entry.
                    DatasetManager.AcquisitionModeList.Add( creator.ModeItem );

                    if ( creator.MenuEntry != null )
                    {
                        MenuItem item = new MenuItem
                        {
                            Header = creator.MenuEntry
                        };
                        ModesMenu.Items.Add( item ); // No more extra submenu layer, just show all

                        if (creator.Gesture != null)
                        {
                            // The gesture switches modes through the Mode setter, which also
                            // activates that mode's acquisition dataset. The menu item gets the
                            // same command, so clicking it and pressing the shortcut act alike.
                            KeyBinding kb = new KeyBinding()
                            {
                                Command = new RelayCommand((param) =>
                                {
                                    Mode = creator.ModeItem;
                                })
                                , Gesture = creator.Gesture
                            };
                            this.InputBindings.Add(kb);

                            item.Command = kb.Command;
                            // InputGestureText is display text only and is built by hand. Control
                            // adds "Ctrl+", other modifiers add nothing, and only the top-row
                            // digit keys append a digit. For example, Control+D3 shows "Ctrl+3",
                            // Control+F5 shows just "Ctrl+", and Alt+D3 shows "3".
                            switch(creator.Gesture.Modifiers)
                            {
                                case ModifierKeys.Control:
                                    item.InputGestureText = "Ctrl+";
                                    break;
                            }
                            switch(creator.Gesture.Key)
                            {
                                case Key.D1:
                                    item.InputGestureText += "1";
                                    break;
                                case Key.D2:
                                    item.InputGestureText += "2";
                                    break;
                                case Key.D3:
                                    item.InputGestureText += "3";
                                    break;
                                case Key.D4:
                                    item.InputGestureText += "4";
                                    break;
                                case Key.D5:
                                    item.InputGestureText += "5";
                                    break;
                                case Key.D6:
                                    item.InputGestureText += "6";
                                    break;
                                case Key.D7:
                                    item.InputGestureText += "7";
                                    break;
                                case Key.D8:
                                    item.InputGestureText += "8";
                                    break;
                                case Key.D9:
                                    item.InputGestureText += "9";
                                    break;
                                case Key.D0:
                                    item.InputGestureText += "0";
                                    break;
                            }
                        }
                    }
                }
            }
            // The offline entry always comes last, after any device modes. When the device is not
            // initialized it is the only entry, because the list was cleared at the start.
            DatasetManager.AcquisitionModeList.Add(offlineAcquisitionItem);
            MenuItem dataViewItem = new MenuItem();
            InputBinding dataViewBinding = new KeyBinding()
            {
                Command = new RelayCommand((param) =>
                {
                    Mode = offlineAcquisitionItem;
                })
                , Gesture = new KeyGesture(Key.D0, ModifierKeys.Control)
            };
            dataViewItem.Header = "Data Viewing";
            dataViewItem.InputGestureText = "Ctrl+0";
            dataViewItem.Command = dataViewBinding.Command;
            ModesMenu.Items.Add(new Separator());
            ModesMenu.Items.Add(dataViewItem);
            this.InputBindings.Add(dataViewBinding);
        }

        /// <summary>
        /// Tears down device-dependent state before a restart or after device loss. It clears the
        /// active dataset first, removes every acquisition mode while keeping Data Viewing, resets
        /// each usable creator and empties the acquisition dataset dictionary. Callers run it on
        /// the UI thread through Dispatcher.Invoke.
        /// </summary>
        private void ClearAcquisitionModeList()
        {
            DatasetManager.ActiveDataset = null;
            IModeItem mode;
            // Matches are removed one at a time, with a fresh search after each removal, so the
            // list is never changed while it is being enumerated.
            while ( (mode = DatasetManager.AcquisitionModeList.FirstOrDefault( item => item.IsAcquisitionMode )) != null )
            {
                DatasetManager.AcquisitionModeList.Remove( mode );
            }

            foreach ( IDatasetModelAddinContract creator in acquisitionDatasetCreators )
            {
                creator.Reset();
            }

            DatasetManager.AcquisitionDatasets.Clear();
        }

        #endregion
        #region Eventhandler

        /// <summary>
        /// Shared sink for errors from the dataset manager, offline datasets, OpenGL and module
        /// loading. It shows a modal error dialog through ShowErrorMessage.
        /// </summary>
        private void ErrorHandler( object sender, ErrorEventArgs arg )
        {
             ShowErrorMessage(arg.Text, arg.Details);
        }

        /// <summary>
        /// Setting Handled stops the exception from ending the application.
        /// </summary>
        private void MainWindow_DispatcherUnhandledException( object sender, DispatcherUnhandledExceptionEventArgs e )
        {
            HandleUncriticalException( e.Exception );
            e.Handled = true;
        }

        /// <summary>
        /// Keeps the Data Viewing entry's availability in step with the number of open offline
        /// datasets. It relies on a "ModeOffline" entry being present in the mode list.
        /// </summary>
        private void OnOfflineDatasetsChanged( object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e )
        {
            if ( DatasetManager.OfflineDatasets.Count > 0 )
            {
                DatasetManager.AcquisitionModeList.FindByType( "ModeOffline" ).IsAvailable = true;
            }
            else
            {
                DatasetManager.AcquisitionModeList.FindByType( "ModeOffline" ).IsAvailable = false;
            }
        }

        /// <summary>
        /// Startup sequence on the worker thread, where order matters. The device is initialized
        /// and settings applied before plugins are composed. Composition has to finish before
        /// InitDataModels, which reads allAcquisitionDatasetCreators, and the mode list has to
        /// exist before a startup mode is chosen. UI-bound steps are marshalled with
        /// Dispatcher.Invoke at Send priority. The UI stays locked throughout and is unlocked in
        /// finally, and any exception then reaches RunWorkerCompleted.
        /// </summary>
        private void InitBackground( object sender, DoWorkEventArgs ea)
        {
            // Dismisses the constructor's startup indicator; the presenter created below takes
            // over.
            WaitCandyModel.Relax(initPresenter);

            UIIsLocked = true;

            // Disposing the presenter at the end of the using block removes this indicator.
            // Setting Message updates the progress text in the meantime.
            using (WaitCandyPresenter presenter = new WaitCandyPresenter("Initializing OCT Device ...", false, null, true))
            {
                try
                {
                    // Initialize OCT device and apply processing settings as early as possible
                    InitOCTDevice();
                    
                    GlobalSettings.Apply();

                    presenter.Message = "Loading DLLs ...";
                    // The following operations happen in the UI thread, so updates are actually visible
                    this.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() => {
                    LoadDLLs();
                    presenter.Message = "Loading Modes ...";
                    LoadResDictionaries();
                        LoadPlugins();
                    }));

                    // Initialize acquisition data models
                    InitDataModels();

                    presenter.Message = "Loading settings ...";

                    // The following must happen in the UI thread
                    this.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() => {
                        CreateJumpList();
                    }));

                    // Process the startup filenames
                    List<string> startupFiles = App.getInitializationDatasetFilenames();
                    if ( startupFiles.Count > 0 )
                    {
                        DatasetManager.LoadDatasets( startupFiles, false );
                    }
                    // Without opened datasets, RenbeVel starts in 2D acquisition mode but we don't have a 2D dataset yet, jump to the control view
                    else if ( AcquisitionOCTModel.IsInitialized )
                    {
                        // If FindByType yields null, the Mode setter ignores the value and only
                        // raises its change notification.
                        this.Dispatcher.Invoke( DispatcherPriority.Send, new Action( () => { Mode = DatasetManager.AcquisitionModeList.FindByType("Mode2D"); } ) );
                    }

                    // Prepare OpenGL control
                    presenter.Message = "Preparing displays ...";

                    // Errors reported by the OpenGL loop go through ErrorHandler and appear as
                    // error dialogs.
                    OpenGLControlLoop.prepare( (string message) => { this.ErrorHandler( this, new ErrorEventArgs( "An OpenGL error occured. ", message ) ); } );

                    presenter.Message = "Finalizing ...";

                    // Dataset-manager settings are loaded once datasets and modes exist. Shutdown
                    // saves them again.
                    DatasetManager.LoadSettings();

                    // The monitor loop runs on its own worker for the rest of the session. It ends
                    // when Shutdown clears MainLoopRunning.
                    BackgroundWorker mainLoopWorker = new BackgroundWorker();
                    mainLoopWorker.DoWork += this.MainLoopEvent;
                    mainLoopWorker.RunWorkerAsync();
                }
                finally
                {
                    // Unlocking also lets Shutdown proceed, since it returns early while the UI is
                    // locked.
                    UIIsLocked = false;
                }

            }
        }

        /// <summary>
        /// Indicates if the OCT device could be initialized.
        /// </summary>
        private bool OCTDeviceInitialized_ = true;

        /// <summary>
        /// Starts as true, so the first false assigned by InitOCTDevice counts as a change. Only a
        /// real change updates the "device not connected" message and the window title and raises
        /// the notification; assigning the current value does nothing. Worker threads write it too.
        /// </summary>
        public bool OCTDeviceInitialized
        {
            get { return this.OCTDeviceInitialized_; }
            set
            {
                if (this.OCTDeviceInitialized_ != value)
                {
                    this.OCTDeviceInitialized_ = value;
                    if (value)
                    {
                        MainMessenger.Remove("DeviceNotConnected");
                        this.WindowTitle = "RenbeVel " + Version + " - " + ((IOCTModel)AcquisitionOCTModel.Instance).DeviceSeries;
                    }
                    else
                    {
                        MainMessenger.Add("DeviceNotConnected", "Could not find device. Please switch on the device!");
                        this.WindowTitle = "RenbeVel " + Version + " - Offline";
                    }
                    this.OnPropertyChanged("OCTDeviceInitialized");
                }
            }
        }

        /// <summary>
        /// Initializes the device and puts the device series in the title. On any exception it
        /// shows a dialog saying only existing files can be viewed, and startup continues without
        /// the device.
        /// </summary>
        private void InitOCTDevice()
        {
            try
            {
                AcquisitionOCTModel.Init();
                this.WindowTitle = "RenbeVel " + Version + " - " + ((IOCTModel)AcquisitionOCTModel.Instance).DeviceSeries;
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(
                    "OCT device could not be initialized. \nYou will only be able to view existing OCT files. ", 
                    ex.Message);
            }
            finally
            {
                // Runs whether Init succeeded or not, so the flag always ends up matching the
                // model's real state.
                OCTDeviceInitialized = AcquisitionOCTModel.IsInitialized;
            }
        }

        /// <summary>
        /// Checks if an acquisition mode is supported for the current device.
        /// </summary>
        /// <param name="creator">Parameter contains IModeItem that in turn has a list of supported OCT systems.</param>
        /// <returns></returns>
        private bool isModeSupported(IDatasetModelAddinContract creator)
        {
            // True only for acquisition modes whose supported-system list is null or empty, or
            // which contains the connected device's model. The model is HardwareConfig cut at its
            // last underscore, so "M1_R2" yields "M1". HardwareConfig has to contain an
            // underscore; without one LastIndexOf gives -1, Substring throws, and InitDataModels
            // reports the module as failed to load.
            return creator.ModeItem.IsAcquisitionMode &&
                (
                    creator.ModeItem.SupportedOCTSystems == null ||  // Either no list of supported OCT systems was defined, so just accept the plugin... 
                    creator.ModeItem.SupportedOCTSystems.Count == 0 ||
                    (
                        AcquisitionOCTModel.IsInitialized && // ...or an OCT system is available and the current system is supported according to the list.
                        creator.ModeItem.SupportedOCTSystems.Contains(
                            AcquisitionOCTModel.Instance.Device.HardwareConfig.Substring(0, AcquisitionOCTModel.Instance.Device.HardwareConfig.LastIndexOf('_'))) // Match only model strings (e.g. remove Revision "X")
                    )
                );
        }

        /// <summary>
        /// Creates dataset model and sets up the OCT device for a certain data acquisition mode. Each mode instance checks only if all the
        /// required data handlers are present, so some updating of handlers is neccessary if the device changes.
        /// 
        /// Please note that this function must not be in the constructor of the MainWindow class as the component main thread must not call 
        /// the OCT DLL functions.
        /// </summary>
        private void InitDataModels()
        {
            // DatasetModelAddins, keyed by mode key, receives every creator that loads, supported
            // or not. Only supported creators get an initialized entry in AcquisitionDatasets and
            // a place in acquisitionDatasetCreators.
            DatasetManager.DatasetModelAddins.Clear();
            List<IDatasetModelAddinContract> allItems = new List<IDatasetModelAddinContract>();
            List<IDatasetModelAddinContract> availableItems = new List<IDatasetModelAddinContract>();

            if (allAcquisitionDatasetCreators != null && allAcquisitionDatasetCreators.Length != 0)
            {
                for (int i = 0; i < allAcquisitionDatasetCreators.Length; i++)
                {
                    IDatasetModelAddinContract creator = allAcquisitionDatasetCreators[i];
                    // A failing creator is reported and skipped, so the remaining modules still
                    // load.
                    try
                    {
                        // Add mode if OCT hardware is available and supports the mode, and mode is of type 'acquisition'
                        if (isModeSupported(creator)
                            && AcquisitionOCTModel.IsInitialized
                            && creator.ModeItem.IsAcquisitionMode)
                        {
                            // Keyed by the dataset's AcquisitionMode string. The Mode setter looks
                            // datasets up by the mode item's AcquisitionMode, so the two keys must
                            // match. A second creator with the same key replaces the first.
                            DatasetManager.AcquisitionDatasets[creator.AcquisitionDataset.AcquisitionMode.ToString()] = creator.AcquisitionDataset;
                            DatasetManager.AcquisitionDatasets[creator.AcquisitionDataset.AcquisitionMode.ToString()].Initialize();

                            availableItems.Add(creator);
                        }

                        DatasetManager.DatasetModelAddins[creator.ModeItem.AcquisitionMode] = creator;
                        allItems.Add(creator);
                    }
                    catch (Exception ex)
                    {
                        ErrorHandler(this, new ErrorEventArgs("Failed to load module '" + creator.ModeItem.Name + "':\n\n" + ex.Message));
                    }

                }
            }

            // The array is replaced as a whole rather than edited in place.
            acquisitionDatasetCreators = availableItems.ToArray();
            // The mode list and menus belong to the UI thread, so they are rebuilt there,
            // synchronously, before this method returns.
            this.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() => {
                PopulateAcquisitionModeList();
            }));
        }

        #endregion
        #region Properties

        /// <summary>
        /// Selected acquisition mode
        /// </summary>
        public IModeItem Mode
        {
            get
            {
                return mode;
            }
            // A null value is ignored, and choosing the mode that is already selected changes
            // nothing. The notification is raised in every case, so a bound selector returns to
            // the current mode. A new acquisition mode activates its dataset when one exists under
            // that key, and Data Viewing activates the active offline dataset.
            set
            {
                if ( value != null )
                {
                    if ( mode == null || mode.AcquisitionMode != value.AcquisitionMode )
                    {
                        mode = value;
                        if ( mode.AcquisitionMode != "ModeOffline" )
                        {
                            if ( DatasetManager.AcquisitionDatasets.ContainsKey( mode.AcquisitionMode ) )
                            {
                                DatasetManager.ActiveDataset = DatasetManager.AcquisitionDatasets[mode.AcquisitionMode];
                            }
                        }
                        else
                        {
                            DatasetManager.ActiveDataset = DatasetManager.ActiveOfflineDataset;
                        }
                    }
                }
                OnPropertyChanged( "Mode" );
            }
        }

        /// <summary>
        /// Sets mode, but does not change the active dataset in DatasetManager 
        /// </summary>
        public IModeItem SilentMode
        {
            // OnActiveDatasetChanged uses this to follow the active dataset without feeding back
            // into DatasetManager.ActiveDataset. Unlike Mode, it also accepts null.
            set
            {
                mode = value;
                OnPropertyChanged( "Mode" );
            }
        }

        public IOfflineDatasetModel SelectedOfflineDataset
        {
            get
            {
                return selectedOfflineDataset;
            }
            // OnActiveDatasetChanged sets this to the offline dataset just activated, or to null.
            set
            {
                selectedOfflineDataset = value;
                OnPropertyChanged( "SelectedOfflineDataset" );
            }
        }

        #endregion
        #region Methods
        /// <summary>
        /// Keeps Mode and SelectedOfflineDataset in step with DatasetManager.ActiveDataset. It uses
        /// SilentMode so that no second activation is triggered, then tells bindings that
        /// ActiveDataset has changed.
        /// </summary>
        private void OnActiveDatasetChanged( object sender, DatasetChangedEventArgs e )
        {
            // A null NewDatasetModel, as ClearAcquisitionModeList sets, empties the views.
            if ( e.NewDatasetModel != null && e.NewDatasetModel.DatasetMode == DatasetModeType.Offline )
            {
                IOfflineDatasetModel odm = (IOfflineDatasetModel) e.NewDatasetModel;
                // Removed first, so a dataset activated more than once reports each error once.
                odm.ErrorOccurred -= ErrorHandler;
                odm.ErrorOccurred += ErrorHandler;

                SilentMode = DatasetManager.AcquisitionModeList.FindByType( "ModeOffline" ); // needed to ensure correct settings menu, refer to SilentMode setter
                SelectedOfflineDataset = odm;
            }
            else
            {
                // The mode follows an acquisition dataset too, so the list keeps its selection
                // when a restart replaces the list.
                if ( e.NewDatasetModel is IAcquisitionDatasetModel )
                {
                    SilentMode = DatasetManager.AcquisitionModeList.FindByType( (e.NewDatasetModel as IAcquisitionDatasetModel).AcquisitionMode );
                }
                // Any dataset that is not offline, including null, clears the offline selection.
                SelectedOfflineDataset = null;
            }
            OnPropertyChanged( "ActiveDataset" );
        }

        /// <summary>
        /// Show error message and close application.
        /// </summary>
        /// <param name="e"></param>
        private void HandleCriticalException( Exception e )
        {
            String details = "";
            Exception innerException = e.InnerException;

            // Collects the message of every nested inner exception, one per line. For A wrapping B
            // wrapping C, the text is A's message and the details are "B\nC\n". Shutdown may still
            // return early and leave the application running.
            while ( innerException != null )
            {
                details += (innerException != null ? innerException.Message : null) + "\n";
                innerException = innerException.InnerException;
            }

            ShowErrorMessage( e.Message, details);
            Shutdown();
        }

        /// <summary>
        /// The details hold only the message of the direct inner exception; deeper inner exceptions
        /// are not included.
        /// </summary>
        private void HandleUncriticalException( Exception e )
        {
            String details = "";
            Exception innerException = e.InnerException;

            if ( innerException != null )
            {
                details += innerException.Message + "\n";
                innerException = innerException.InnerException;
            }

            ShowErrorMessage( e.Message, details);

            // A video initialization failure also hides the camera control and puts a notice in
            // the camera pane.
            if ( e is SRVideoInitException )
            {
                VideoCameraControl.Visibility = Visibility.Hidden;
                VideoCameraAnchorable.Content = "Live video device not present. ";
            }
        }

        /// <summary>
        /// Can be called from any thread. Dispatcher.Invoke shows the modal dialog on the UI thread
        /// and blocks the caller until it closes. Null text becomes "Unknown error" and null
        /// details become an empty string.
        /// </summary>
        private void ShowErrorMessage(String text, String details)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => {
                Window errorMessage = new SpectralRadarDialogs.ErrorDialog(text ?? "Unknown error", details ?? "", false)
                {
                    Owner = this
                };
                errorMessage.ShowDialog();
            }));
        }

        /// <summary>
        /// Indicates if the main background loop should be running
        /// </summary>
        private bool MainLoopRunning { get; set; } = true;
        /// <summary>
        /// Monitor object used both for the loop's 5-second pause and for the Pulse in Shutdown
        /// that wakes the loop early.
        /// </summary>
        private Object MainLoopWaitObj = new Object();
        /// <summary>
        /// Worker-thread loop that refreshes the memory display and handles device loss and
        /// reconnection while no acquisition is running. Loss means IsAvailable is false while the
        /// device is marked initialized: modes and device are cleared and the device is marked
        /// offline. Reconnection means the device is available, not initialized and has failed
        /// fewer than 3 times: after a 5-second pause the device is restarted, models rebuilt and
        /// the first acquisition dataset activated.
        /// </summary>
        private void MainLoopEvent( object sender, EventArgs e )
        {
            while ( MainLoopRunning )
            {

                OnPropertyChanged( "TotalUsedMemory" );
                UInt64 totalMemory = DatasetManager.TotalVideoMemory;

                // acquisition has stopped
                if (DatasetManager.ActiveDataset == null || !(DatasetManager.ActiveDataset is IAcquisitionDatasetModel) || !(DatasetManager.ActiveDataset as IAcquisitionDatasetModel).Running)
                {
                    // the device has been disconnected or an OCT operation has thrown an exception
                    // unfortunately there is no better way right now to get to this point
                    if (!AcquisitionOCTModel.IsAvailable && OCTDeviceInitialized )
                    {
                        // The modes are cleared on the UI thread before the device model is
                        // cleared. Exceptions are swallowed, and the finally block still marks the
                        // device offline, so this branch runs once per loss.
                        try
                        {
                            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => {
                                ClearAcquisitionModeList();
                            }));
                            AcquisitionOCTModel.Clear();
                        }
                        catch (Exception) {}
                        finally
                        {
                            OCTDeviceInitialized = false;
                            // Each loss gives the reconnection branch a fresh set of 3 attempts.
                            FailedRestartAttempts = 0;
                        }                        
                    }

                    // the device might have been plugged back in
                    else if ( AcquisitionOCTModel.IsAvailable && !OCTDeviceInitialized && FailedRestartAttempts < 3 )
                    {
                        // The expensive operations are caught (e.g. AcquisitionOCTModel.Instance.Init() / OCTDevice.WarmUp ()) here and the popup it's showing
                        // don't belong to DispatcherUnhandledException.
                        using (WaitCandyPresenter presenter = new WaitCandyPresenter("Restarting OCT device ...", false, null, true))
                        {
                            // A failure only increments the counter. After 3 failures the branch
                            // is skipped, and the counter returns to 0 only in the loss branch,
                            // which first needs the device to be marked initialized again, for
                            // example by a manual restart.
                            try
                            {
                                // Allow the OCT hardware to restart firmware
                                System.Threading.Thread.Sleep(5000);

                                AcquisitionOCTModel.Restart();

                                // Reinitialize all data models and acquisition modes
                                InitDataModels();

                                // There must be a mode selected to start  acquisition - pick the first one
                                DatasetManager.ActiveDataset = DatasetManager.AcquisitionDatasets.First().Value;

                                // Set only after every step has succeeded; this also restores the
                                // title and removes the "not connected" message.
                                OCTDeviceInitialized = true;
                            }
                            catch (Exception) { ++FailedRestartAttempts; } // context removed intentionally
                        }
                    }
                }
                // Checked on every pass, whatever the acquisition state. When memory runs out,
                // recording is switched off on every acquisition dataset and a lasting message is
                // shown. The message is removed once memory is available again.
                if ( !DatasetManager.MemoryAvailable )
                {
                    foreach ( KeyValuePair<String, IAcquisitionDatasetModel> pair in DatasetManager.AcquisitionDatasets )
                    {
                        try
                        {
                            pair.Value.Recording = false;
                        }
                        // Saving is not implemented in some measurement classes. It shouldn't be an issue
                        // as this code only gets executed while recording is active.
                        catch ( NotImplementedException )
                        {}
                    }
                    MainMessenger.Add( "MemoryOverflow", "Data Recording has been stopped as the computer ran out of memory!" );
                }
                else
                {
                    MainMessenger.Remove( "MemoryOverflow" );
                }

                if ( this.MainLoopRunning )
                {
                    lock ( this.MainLoopWaitObj )
                    {
                        // Waits up to 5 seconds, and a Pulse from Shutdown ends the wait at once.
                        // The MainLoopRunning check above skips the wait once Shutdown has cleared
                        // the flag.
                        Monitor.Wait( this.MainLoopWaitObj, TimeSpan.FromSeconds( 5 ) );
                    }
                }
            }
        }

        private void Exit_Click( object sender, RoutedEventArgs e )
        {
            Shutdown();
        }
        /// <summary>
        /// Closing is always cancelled and routed to Shutdown, which ends the application itself
        /// once cleanup succeeds. If shutdown is refused, the window stays open.
        /// </summary>
        private void Window_Closing( object sender, CancelEventArgs e )
        {
            e.Cancel = true;
            Shutdown();
        }

        private Object ShutdownLockObject = new Object();
        /// <summary>
        /// Exits in a fixed order. It returns early, leaving the application running, while the UI
        /// is locked or when removing the offline datasets does not report success. Otherwise it
        /// stops the monitor loop, stops and disposes the acquisition datasets, saves settings and
        /// the recent-file list, saves the layout, releases the device and shuts the application
        /// down.
        /// </summary>
        private async void Shutdown()
        {
            if ( Monitor.TryEnter( this.ShutdownLockObject ) )
            {
                try
                {
                    // The main window is locked while initializing, disallow shutdown in this case
                    if ( this.UIIsLocked )
                    {
                        return;
                    }

                    // Awaited on the UI thread. A false result aborts shutdown with nothing else
                    // changed.
                    bool done = await DatasetManager.RemoveAllOfflineDatasets();

                    if ( !done )
                    {
                        return;
                    }


                    // Clearing the flag and pulsing the wait object ends the monitor loop's
                    // current wait immediately.
                    this.MainLoopRunning = false;
                    lock ( this.MainLoopWaitObj )
                    {
                        Monitor.Pulse( this.MainLoopWaitObj );
                    }
                    foreach ( KeyValuePair<String, IAcquisitionDatasetModel> pair in DatasetManager.AcquisitionDatasets )
                    {
                        // Each dataset is stopped before it is disposed.
                        pair.Value.Running = false;

                        pair.Value.Dispose();
                    }
                    GlobalSettings.Save();
                    
                    FileIO.WriteRecentFileList();
                    DatasetManager.SaveSettings();

                    // CanHide is allowed briefly so that Show can bring up the camera pane before
                    // the layout is saved, and then it is locked again.
                    this.VideoCameraAnchorable.CanHide = true;
                    this.VideoCameraAnchorable.Show();
                    this.VideoCameraAnchorable.CanHide = false;

                    SaveLayout( this.LayoutFilename_Current );

                    if ( AcquisitionOCTModel.IsInitialized )
                    {
                        AcquisitionOCTModel.Clear();
                    }

                    Application.Current.Shutdown();
                    // Further Console writes stop going to the log file.
                    Console.SetOut( new StreamWriter( Console.OpenStandardOutput() ) { AutoFlush = true } );
                    // Hands back the execution-state flags saved in Window_Loaded.
                    MiscNativeMethods.SetThreadExecutionState( previousExecutionState );
                }
                finally
                {
                    Monitor.Exit( this.ShutdownLockObject );
                }
            }
        }

        /// <summary>
        /// A key reported as Key.System, such as a released Alt, toggles the menu bar. F11 toggles
        /// full screen, and F1 opens the manual through ManualMenu_Click with null arguments.
        /// </summary>
        private void Window_KeyUp( object sender, KeyEventArgs e )
        {
            if ( e.Key == Key.System )
            {
                GlobalSettings.ShowMenuBar = !GlobalSettings.ShowMenuBar;
            }

            if ( e.Key == Key.F11)
            {
                ToggleFullscreen();
            }

            if (e.Key == Key.F1)
            {
              ManualMenu_Click(null, null);
            }
        }

        /// <summary>
        /// Window size and state saved on entering full screen and put back on leaving it.
        /// </summary>
        private double LastHeight, LastWidth;
        private WindowState LastState;
        /// <summary>
        /// A window style of None marks full screen. Entering saves size and state, then covers the
        /// primary screen from its top-left corner as a topmost window that cannot be resized.
        /// Leaving restores the border, the saved state, the resize grip and the saved size.
        /// </summary>
        private void ToggleFullscreen()
        {
            if ( this.WindowStyle != WindowStyle.None )
            {
                LastHeight = this.Height;
                LastWidth  = this.Width;
                LastState = this.WindowState;

                this.Topmost = true;
                this.Width = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
                this.Height = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;
                this.Top = 0;
                this.Left = 0;
                // The Normal state lets the explicit size and position take effect, for example
                // when leaving a maximized window.
                this.WindowState = WindowState.Normal;
                this.WindowStyle = WindowStyle.None;
                this.ResizeMode = ResizeMode.NoResize;
            }
            else
            {
                this.WindowStyle = WindowStyle.SingleBorderWindow;
                this.WindowState = LastState;
                this.ResizeMode = ResizeMode.CanResizeWithGrip;
                this.Topmost = false;
                this.Width = LastWidth;
                this.Height = LastHeight;
            }
        }

        #endregion
        #region Commands

        /// <summary>
        /// Current dataset
        /// </summary>
        public IDatasetModel ActiveDataset
        {
            get
            {
                return DatasetManager.ActiveDataset;
            }
        }
        private RelayCommand toggleRawScanPatternVisualizationCommand;
        /// <summary>
        /// Created once on first access and cached, so every binding gets the same instance. Each
        /// execution flips GlobalSettings.VisualizeRawScanPattern.
        /// </summary>
        public ICommand ToggleRawScanPatternVisualizationCommand
        {
            get
            {
                if ( this.toggleRawScanPatternVisualizationCommand == null )
                {
                    this.toggleRawScanPatternVisualizationCommand = new RelayCommand(
                    (param) =>
                    {
                        GlobalSettings.VisualizeRawScanPattern = !GlobalSettings.VisualizeRawScanPattern;
                    }
                );
                }
                return this.toggleRawScanPatternVisualizationCommand;
            }
        }

        #endregion
        #region Interaction with GUI

        /// <summary>
        /// The sender must be a MenuItem. "viewDefault" and "viewTraditional" load a layout from an
        /// embedded resource; any other name loads nothing, but the current layout is still saved
        /// again.
        /// </summary>
        private void ResetView_Click( object sender, RoutedEventArgs e )
        {
            String name = (sender as MenuItem).Name;

            switch ( name )
            {
                case "viewDefault":
                    Stream layoutStream1 = Assembly.GetExecutingAssembly().GetManifestResourceStream("RenbeVel.Resources.LayoutDefault.xml");
                    XmlLayoutSerializer xmlLayout = new XmlLayoutSerializer(dockMgr);
                    xmlLayout.Deserialize(layoutStream1);
                    break;
                case "viewTraditional":
                    Stream layoutStream2 = Assembly.GetExecutingAssembly().GetManifestResourceStream("RenbeVel.Resources.LayoutTraditional.xml");
                    xmlLayout = new XmlLayoutSerializer(dockMgr);
                    xmlLayout.Deserialize(layoutStream2);
                    break;
            }

            if ( DatasetManager.ActiveDataset != null && DatasetManager.ActiveDataset.DatasetMode == DatasetModeType.Offline )
            {
                // The field is set directly so the active dataset is not changed; raising "Mode"
                // updates the bound mode list.
                this.mode = DatasetManager.AcquisitionModeList.FindByType( "ModeOffline" );
                this.OnPropertyChanged( "Mode" );
            }

            // The layout just restored is saved straight away as the current one, so it is used at
            // the next start.
            SaveLayout( this.LayoutFilename_Current );

            // Remove video camera again if no camera available - doing this after restoring saved layout because
            // the layout function seems to crash the current dispatcher runtime (i.e. show/hide command in same thread not possible)
            if ( AcquisitionOCTModel.Instance.VideoModel == null )
            {
                // Hiding requires CanHide and closing requires CanClose, so both are enabled
                // first.
                this.VideoCameraAnchorable.CanHide = true;
                this.VideoCameraAnchorable.CanClose = true;
                this.VideoCameraAnchorable.Hide( true );
                this.VideoCameraAnchorable.Close();
                this.VideoCameraAnchorable.ToggleAutoHide();
            }
        }

        /// <summary>
        /// Restores the saved layout when the file exists. If deserialization throws
        /// InvalidOperationException, the layout defined in XAML stays in place.
        /// </summary>
        private void dockMgr_Loaded( object sender, RoutedEventArgs e )
        {
            // Load layout 
            if ( File.Exists( this.LayoutFilename_Current ) )
            {
                try
                {
                    this.LoadLayout( this.LayoutFilename_Current );
                }
                catch ( InvalidOperationException ) { } // At least .NET 4.0 sometimes bugs out here
            }
        }

        /// <summary>
        /// Stops a running acquisition before the modal settings dialog opens. The dialog's restart
        /// and reset requests run the same handlers as the menu items, with null sender and
        /// arguments.
        /// </summary>
        void MenuItem_Click_Settings( object sender, RoutedEventArgs e )
        {
            // Stop recording in case it is running
            if ( DatasetManager.ActiveDataset != null && DatasetManager.ActiveDataset is IAcquisitionDatasetModel )
            {
                (DatasetManager.ActiveDataset as IAcquisitionDatasetModel).Running = false;
            }

            SettingsDialog dlg = new SettingsDialog( AcquisitionOCTModel.Instance )
            {
                Owner = this
            };

            dlg.RestartOCTEngine += (a, b) => { RestartOCTEngine_Click( null, null ); };
            dlg.ResetOCTEngine += (a, b) => { ResetOCTEngine_Click( null, null ); };

            dlg.ShowDialog();
        }

        /// <summary>
        /// Calculates memory used by RenbeVel
        /// </summary>
        public double TotalUsedMemory
        {
            // Bytes converted to GiB and rounded to 3 decimals, so 1610612736 bytes gives 1.5.
            // MainLoopEvent raises this notification on every pass.
            get
            {
                return Math.Round(DatasetManager.TotalUsedMemory / 1024.0 / 1024.0 / 1024.0, 3);
            }
        }

        private void AboutDialogMenu_Click(object sender, RoutedEventArgs e)
        {
            AboutDialog aboutDialog = new AboutDialog(this);
            aboutDialog.ShowDialog();
        }

        /// <summary>
        /// The PDF path is built from the installation path and handed to explorer.exe as its
        /// argument.
        /// </summary>
        private void ManualMenu_Click(object sender, RoutedEventArgs e)
        {
            // Launches user manual with Windows PDF viewer
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = System.IO.Path.Combine(Utils.GetInstallationPath(), @"..\RenbeVel\Manual", "RenbeVel Manual.pdf")
            });
        }

        /// <summary>
        /// Get the version of the application.
        /// </summary>
        public static string Version
        {
            // The executing assembly must carry an AssemblyInformationalVersionAttribute. Without
            // it FirstOrDefault returns null and reading InformationalVersion throws.
            get
            {
                return ((AssemblyInformationalVersionAttribute)Assembly.GetExecutingAssembly().
                    GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).FirstOrDefault()).
                    InformationalVersion;
            }
        }

        /// <summary>
        /// Starts with the offline title. InitOCTDevice and the OCTDeviceInitialized setter replace
        /// it.
        /// </summary>
        private String windowTitle = "RenbeVel " + MainWindow.Version + " - Offline";
        public String WindowTitle
        {
            get
            {
                return this.windowTitle;
            }
            private set
            {
                this.windowTitle = value;
                this.OnPropertyChanged( "WindowTitle" );
            }
        }

        /// <summary>
        /// Stops a running acquisition on the UI thread, then works on a worker. There it clears
        /// the modes on the UI thread, restarts the device, rebuilds the data models and mode list,
        /// and activates the first acquisition dataset. If no acquisition dataset exists, First()
        /// throws, and this is shown as a failed initialization.
        /// </summary>
        private void RestartOCTEngine_Click( object sender, RoutedEventArgs e )
        {
            if ( DatasetManager.ActiveDataset != null && DatasetManager.ActiveDataset.IsAcquisitionDataset )
            {
                (DatasetManager.ActiveDataset as IAcquisitionDatasetModel).Running = false;
            }

            BackgroundWorker restartWorker = new BackgroundWorker();
            restartWorker.DoWork += (s, ex) =>
            {
                using ( new WaitCandyPresenter("Restarting OCT device ...", false, null, true) )
                {
                    try
                    {
                        this.Dispatcher.Invoke( DispatcherPriority.Background, new Action(() => {
                            ClearAcquisitionModeList();}));

                        // reinit spectral radar and reload data models
                        AcquisitionOCTModel.Restart();

                        // Reinitialize all data models and acquisition modes
                        InitDataModels();

                        // There must always be a mode selected to start acquisition - pick the first one after restart
                        DatasetManager.ActiveDataset = DatasetManager.AcquisitionDatasets.First().Value;
                    }
                    catch ( Exception exception )
                    {
                        ShowErrorMessage("OCT device could not be initialized.", exception.Message );
                    }
                    // Runs after success or failure, so the flag always matches the model's real
                    // state.
                    OCTDeviceInitialized = AcquisitionOCTModel.IsInitialized;
                }
            };
            restartWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Follows the restart path, but clears the device model and resets the camera before
        /// initializing the device from scratch with Init instead of Restart.
        /// </summary>
        private void ResetOCTEngine_Click( object sender, RoutedEventArgs e )
        {
            if ( DatasetManager.ActiveDataset != null && DatasetManager.ActiveDataset.IsAcquisitionDataset )
            {
                (DatasetManager.ActiveDataset as IAcquisitionDatasetModel).Running = false;
            }

            BackgroundWorker resettingWorker = new BackgroundWorker();
            resettingWorker.DoWork += (s, ex) =>
            {
                using ( new WaitCandyPresenter("Resetting OCT device ...", false, null, true) )
                {
                    try
                    {
                        this.Dispatcher.Invoke( DispatcherPriority.Background , new Action(() => {
                            ClearAcquisitionModeList();} ));

                        // reinit spectral radar and reload data models
                        AcquisitionOCTModel.Clear();

                        // Make sure that the OCT camera will be properly initialized the next the time
                        try
                        {
                            // A failed camera reset is shown but does not stop the reset sequence.
                            OCTDevice.ResetCamera();
                        }
                        catch (Exception camException)
                        {
                            ShowErrorMessage("Could not reset camera. ", camException.Message );
                        }
                        
                        AcquisitionOCTModel.Init();

                        // Reinitialize all data models and acquisition modes
                        InitDataModels();

                        // There must always be a mode selected to start acquisition - pick the first one after reset
                        DatasetManager.ActiveDataset = DatasetManager.AcquisitionDatasets.First().Value;


                    }
                    catch ( Exception exception )
                    {
                        ShowErrorMessage("OCT device could not be properly reset. ", exception.Message );
                    }
                    OCTDeviceInitialized = AcquisitionOCTModel.IsInitialized;
                }
            };
            resettingWorker.RunWorkerAsync();
        }

        private void miOpenFile_Click( object sender, RoutedEventArgs e )
        {
            this.DatasetsView.OpenDatasets( sender, e );
        }

        private void miCloseFile_Click( object sender, RoutedEventArgs e )
        {
            this.DatasetsView.CloseDataset( sender, e );
        }

        private void miSaveFile_Click( object sender, RoutedEventArgs e )
        {
            this.DatasetsView.SaveDataset( sender, e );
        }

        /// <summary>
        /// Requires an offline dataset to be active, because the as-cast yields null for any other
        /// dataset.
        /// </summary>
        private void miExportData_Click( object sender, RoutedEventArgs e )
        {
            (DatasetManager.ActiveDataset as IOfflineDatasetModel).ExportFile.Execute(null);
        }

        private void miFullscreen_Click( object sender, RoutedEventArgs e)
        {
            ToggleFullscreen();
        }

        /// <summary>
        /// Loads every dropped file path as a dataset. Other drag formats are ignored.
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                SpectralRadarModels.DatasetManager.LoadDatasets((string[])e.Data.GetData(DataFormats.FileDrop), true);
            }
        }
        #endregion
        #region Settings & Memory


        /// <summary>
        /// Builds the taskbar jump list from the recent-files list. It has to run on the UI thread,
        /// and InitBackground invokes it there.
        /// </summary>
        private void CreateJumpList()
        {
            JumpList jumpList = new JumpList();
            JumpList.SetJumpList(Application.Current, jumpList);
            jumpList.JumpItems.Clear();

            foreach (string file in SpectralRadarBase.FileIO.RecentFiles)
            {
                // A name without an extension gets ".oct" appended, so "scan01" becomes
                // "scan01.oct". Only files that exist on disk are added to the recent category.
                string path = file;
                if( !Path.HasExtension(file) )
                {
                    path = path + ".oct";
                }
                if (File.Exists(path))
                {
                    JumpPath jumpPath = new JumpPath
                    {
                        Path = path
                    };

                    JumpList.AddToRecentCategory(jumpPath);
                }
            }

            jumpList.ShowRecentCategory = true;

            jumpList.Apply();
        }

        #region Window Layout Events
        /// <summary>
        /// Overwrites the file (append is false) with the dock manager's current layout XML.
        /// </summary>
        private void SaveLayout( String file )
        {
            XmlLayoutSerializer layoutSerializer = new XmlLayoutSerializer(dockMgr);

            using ( StreamWriter writer = new StreamWriter( file, false ) )
            {
                layoutSerializer.Serialize( writer );
            }
        }

        private void LoadLayout( String file )
        {
            XmlLayoutSerializer layoutSerializer = new XmlLayoutSerializer(dockMgr);
            using ( StreamReader reader = new StreamReader( file ) )
            {
                layoutSerializer.Deserialize( reader );
            }
        }

        /// <summary>
        /// Shows the captured-datasets pane if it is hidden and activates it if it is visible.
        /// Otherwise it adds the pane back to the dock layout, docked at the bottom.
        /// </summary>
        private void OnShowToolDatasetView( object sender, RoutedEventArgs e )
        {
            if ( CapturedDatasets.IsHidden )
            {
                CapturedDatasets.Show();
            }
            else if ( CapturedDatasets.IsVisible )
            {
                CapturedDatasets.IsActive = true;
            }
            else
            {
                CapturedDatasets.AddToLayout(dockMgr, AnchorableShowStrategy.Most | AnchorableShowStrategy.Bottom );
            }
        }
        #endregion
        #endregion

        // http://stackoverflow.com/questions/974598/find-all-controls-in-wpf-window-by-type
        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            // Confirm parent and childName are valid.
            if ( parent == null )
            {
                return null;
            }

            T foundChild = null;

            // Depth-first search of the visual tree. A child that is not of type T is searched
            // recursively. A child of type T matches when childName is null or empty, or when its
            // FrameworkElement Name equals childName. A T child with a non-matching name is not
            // searched further, and null is returned when nothing matches.
            int childrenCount = VisualTreeHelper.GetChildrenCount( parent );
            for ( int i = 0; i < childrenCount; i++ )
            {
                var child = VisualTreeHelper.GetChild( parent, i );

                // If the child isn't of type T
                if ( !(child is T) )
                {
                    foundChild = FindChild<T>( child, childName );

                    // If the child is found, break so we do not overwrite the found child.
                    if ( foundChild != null )
                    {
                        break;
                    }
                }
                else if ( !string.IsNullOrEmpty( childName ) )
                {
                    var frameworkElement = child as FrameworkElement;

                    // If the child's name is set for search
                    if ( frameworkElement != null && frameworkElement.Name == childName )
                    {
                        // if the child's name is of the request name
                        foundChild = (T) child;
                        break;
                    }
                }
                else
                {
                    // child element found.
                    foundChild = (T) child;
                    break;
                }
            }

            return foundChild;
        }

        /// <summary>
        /// IAutoThresholder entry point that can be called from any thread: it queues work on the
        /// dispatcher and returns at once. In DisplayView it checks the first 2D, 3D, spectrum and
        /// 2D processing display, in that order, and runs the command of only the first one that is
        /// visible.
        /// </summary>
        public void AutosetSignalThreashold ()
        {
            this.Dispatcher.BeginInvoke (new Action (() =>
            {
                // Find 2D data display
                Display2D tmp2D = MainWindow.FindChild<Display2D> (this.DisplayView, null);
                if( tmp2D != null && tmp2D.IsVisible )
                {
                    tmp2D.AutoDetermineValueBoundaries.Execute(null);
                    return;
                }

                // Find 3D data display
                Display3D tmp3D = MainWindow.FindChild<Display3D>(this.DisplayView, null);
                if( tmp3D != null && tmp3D.IsVisible )
                {
                    tmp3D.AutoDetermineValueBoundaries.Execute(null);
                    return;
                }

                // Find Spectrum Display
                Display1D tmpSpectrum = MainWindow.FindChild<Display1D>(this.DisplayView, null);
                if ( tmpSpectrum != null && tmpSpectrum.IsVisible )
                {
                    tmpSpectrum.FitToScreen.Execute( this );
                    return;
                }

                // Find 2D processing display
                DataDisplay2D tmp2DProc = MainWindow.FindChild<DataDisplay2D>(this.DisplayView, null);
                if ( tmp2DProc != null && tmp2DProc.IsVisible )
                {
                    tmp2DProc.AutoDetermineValueBoundaries.Execute(null);
                }
             }), null );
        }
    }
}
