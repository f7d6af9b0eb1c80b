/*
 * Drives a multi-page wizard window that calibrates an OCT probe. The user picks a probe type and
 * an objective, positions a calibration sample under the camera, lets camera scaling and mirror
 * factors be computed, calibrates the image field, and finally saves the probe to an .ini file.
 * Choosing a probe or objective rebuilds the Probe and its ImageFieldCalibration through
 * set_or_reset_the_probe, and the static lists and name maps behind the combo boxes are rebuilt
 * each time they are read. Wizard_PageChanged is the hub: it first stops and joins every
 * background loop, then starts the work of the page just entered, which is a live camera thread, a
 * calibration thread or the asynchronous image-field run. Worker threads share currentImage,
 * activeImage and VisCal with the UI and hand bitmaps and navigation changes back through the
 * dispatcher. Closing restores the ring light and sets SLD_On, and the scan range shape, widened
 * to circular during calibration, is put back only on Finish before saving.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Shapes;
using SpectralRadarCS;
using SpectralRadarModels;
using SpectralRadarBase;
using SpectralRadarControls;
using System.Text.RegularExpressions;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;


namespace RenbeVel
{
    /// <summary>
    /// Interaktionslogik für ProbeCalibration.xaml
    /// </summary>
    public partial class ProbeCalibration : Window, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Maps display names shown in the probe combo box to internal probe definition names. Only
        /// the ProbeTypeConfigs getter fills it, and that getter also maps the empty string to the
        /// first available probe.
        /// </summary>
        static Dictionary<string, String> probeTypeName = new Dictionary<string, string>();
        /// <summary>
        /// Same mapping for objectives, filled by the ObjectiveConfigs getter, which also maps ""
        /// to the first compatible objective and "Custom" to itself. A lookup by display name needs
        /// that getter to have run for the current probe, or the key is absent.
        /// </summary>
        static Dictionary<string, String> objectiveName = new Dictionary<string, string>();

        /// <summary>
        /// Static collection returned by ProbeTypeConfigs; it is cleared and refilled on every
        /// read, so bound views keep seeing the same instance change.
        /// </summary>
        static ObservableCollection<string> probeTypeConfigs = new ObservableCollection<string>();

        /// <summary>
        /// Static, so the probe chosen in one wizard instance is the start for the objective list
        /// in the next; ObjectiveConfigs reads it to query compatible objectives.
        /// </summary>
        private static string selected_probe_name = "Standard_OCTG";
        /// <summary>
        /// The probe's own max scan range shape, saved before set_or_reset_the_probe replaces it
        /// with circular and written back in Wizard_Finish just before saving.
        /// </summary>
        MaxScanRangeShapeType the_real_max_shape;

        public IAcquisitionOCTModel OCTModel { get; set; }

        /// <summary>
        /// Recreated for every new Probe by set_or_reset_the_probe and disposed in Dispose.
        /// </summary>
        ImageFieldCalibration imageFieldCalibration;

        /// <summary>
        /// Ring light level at construction; OnClosing writes it back to the device after the
        /// camera steps.
        /// </summary>
        double ringLight;

        string description = "";

        public ProbeCalibration(IAcquisitionOCTModel Model, string activeProbeConfig)
        {
            // Must be set before set_or_reset_the_probe, which casts it to AcquisitionOCTModel and
            // assigns the new probe into it.
            OCTModel = Model;
            InitializeComponent();
            ProbeTypeOkay = StepState.ToDo;
            CameraScalingOkay = StepState.ToDo;
            GalvoOkay = StepState.ToDo;
            ImageFieldOkay = StepState.ToDo;
            ActiveProbeConfig = activeProbeConfig;
            // Builds an initial probe from default definitions so Probe and the image-field
            // calibration exist before any page or combo box uses them.
            set_or_reset_the_probe("Standard_OCTG", "LSM03_V1");
            cpImageFieldPreviewPage.Content = this;
            cpImageFieldPage.Content = this;
            cpCameraScalingPage.Content = this;
            cpVideoImagePage.Content = this;
            cpProbeTypePage.Content = this;
            cpGalvoOnIRCardPreviewPage.Content = this;
            cpGalvoOnIRCardPage.Content = this;
            cpVideoImageForImageFieldPage.Content = this;
            // Read through the singleton device; OnClosing restores it through OCTModel.Device.
            ringLight = AcquisitionOCTModel.Instance.Device.RingLight;
            this.Loaded += new RoutedEventHandler(ProbeCalibration_Loaded);
        }

        void ProbeCalibration_Loaded(object sender, RoutedEventArgs e)
        {
            WaitCandyModel.Relax(presenter);
        }

        WaitCandyPresenter presenter = new WaitCandyPresenter("", false);
        string ActiveProbeConfig = "";

        void set_or_reset_the_probe(string probe_definition, string objective_definition)
        {
            // The new Probe replaces any earlier one; everything below derives from it, including
            // the bound values raised through the property setters.
            Probe = new Probe(AcquisitionOCTModel.Instance.Device, probe_definition, objective_definition);
            //we need to check for SD-OCT(ApodizationCount=50) and SS-OCT(ApodizationCount=0)
            //for which apodization cycles need to be set to 0
            if (((IOCTModel)AcquisitionOCTModel.Instance).IsSweptSource)
            {
                // Swept-source systems get zero apodization cycles; other systems keep the value
                // the Probe loaded.
                Probe.ApodizationCycles = 0;
            }
            /*
             Callisto needs a minimum flyback time that is hardware dependend
             */
            if (((IOCTModel)AcquisitionOCTModel.Instance).DeviceSeries == "Callisto")
            {
                // 3 ms minimum flyback for this device series, set before the probe is handed to
                // the model.
                Probe.FlybackTime_Sec = 0.003;
            }
            (OCTModel as AcquisitionOCTModel).Probe = Probe;

            // A new ImageFieldCalibration is made for each new Probe; the earlier one is disposed first.
            if (null != imageFieldCalibration) { imageFieldCalibration.Dispose(); }
            // Built after the model holds the new Probe so it works against that probe.
            imageFieldCalibration = new ImageFieldCalibration(OCTModel);
            imageFieldCalibration.PreviewDisplayData = ImageFieldPreviewDisplayData;
            // Each calibration preview calls back into drawSurfaceInPreview, which moves its own
            // work onto the UI thread.
            imageFieldCalibration.PreviewDrawSurface = () => { drawSurfaceInPreview(); };
            // For the calibration we use the complete allowed scanning range:
            the_real_max_shape = Probe.MaxScanRangeShape;
            // Calibration uses the circular full range, while BorderShape keeps the real shape so
            // the calibration still knows the true limit.
            Probe.MaxScanRangeShape = MaxScanRangeShapeType.MSRST_Circular;
            imageFieldCalibration.BorderShape = the_real_max_shape;


            // 128-character buffer for native display-name calls, whose capacity is passed as the
            // maximum length; reused for the objective name below.
            StringBuilder tmpname = new StringBuilder(128);
            NativeMethods.getProbeDisplayName(probe_definition, tmpname, tmpname.Capacity);
            ActiveProbeTypeConfig = tmpname.ToString();
            // A custom objective has no definition to look up, so the fixed label is shown
            // instead.
            if (objective_is_custom)
            {
                ActiveObjectiveConfig = "Custom";
            }
            else
            {
                NativeMethods.getObjectiveDisplayName(objective_definition, tmpname, tmpname.Capacity);
                ActiveObjectiveConfig = tmpname.ToString();
            }
            // Pushed through the setters to raise PropertyChanged; the SerialNo setter also writes
            // the value back into Probe.
            ProbeName = Probe.Name;
            SerialNo = Probe.SerialNo;
            /* we need to set the Probe.RangeMaxX and Probe.RangeMaxY accordingly to the choosen lens.
            The range depends on the AR-coting of the objectives.
            .*/
            string objective_name = objective_definition;
            // An empty definition means a custom objective, so scan ranges come from the standard
            // objective, or from the handheld objective when the selected probe name contains the
            // handheld marker; these keys must already be in objectiveName.
            if (objective_definition == "")
            {
                objective_name = objectiveName["\"LK3/LSM03(-BB) V1\""];

                if (selected_probe_name.Contains("Handheld_OCTH"))
                {
                    objective_name = objectiveName["\"OCTH-LK20(-BB) V1\""];
                }
            }
            // Integer scan ranges from the objective's properties overwrite whatever the new Probe
            // loaded.
            Probe.RangeMaxX = Objective.getObjectivePropertyInt(objective_name, Objective.ObjectivePropertyInt.OBJP_ScanRangeX);
            Probe.RangeMaxY = Objective.getObjectivePropertyInt(objective_name, Objective.ObjectivePropertyInt.OBJP_ScanRangeY);
            // These four assignments store values Probe already holds; they exist to raise
            // PropertyChanged for the bound fields.
            ScanRangeX = Probe.RangeMaxX;
            ScanRangeY = Probe.RangeMaxY;
            ObjectiveFocalLength = Probe.ObjectiveFocalLength;
            ObjectiveOpticalPathLength = Probe.ObjectiveOpticalPathLength;
        }


        /// <summary>
        /// Finalizer path: only clears the two loop flags and leaves managed objects alone.
        /// </summary>
        ~ProbeCalibration()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both paths clear the loop flags directly, bypassing the property setters, so a running
        /// camera thread leaves its loop on its next check. Managed objects are disposed only when
        /// called through Dispose().
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            this.videoImageRunning = false;
            this.videoImagePreviewRunning = false;

            if (disposing)
            {
                // free managed resources

                if (null != currentImage) { currentImage.Dispose(); }
                if (null != VisCal) { VisCal.Dispose(); }
                if (null != imageFieldCalibration)
                {
                    imageFieldCalibration.Dispose();
                    // Nulled so later null checks in OnClosing and Wizard_PageChanged skip the
                    // disposed object.
                    imageFieldCalibration = null;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // Copied to a local so the null check and the call see the same delegate; the property
            // setters here are also called from worker threads.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Created anew on each run of the preview thread; its points P0 to P2 and its status feed
        /// the later calibration steps.
        /// </summary>
        public VisualCalibration VisCal { get; set; }




        public string Description
        {
            get { return description; }
            set { description = value; OnPropertyChanged("Description"); }
        }

        /// <summary>
        /// Shared by Cancel and Finish: stops the image-field preview loop and both camera loops,
        /// restores the ring light and sets SLD_On.
        /// </summary>
        void OnClosing(bool Cancel)
        {
            if (null != imageFieldCalibration && true == imageFieldCalibration.Running)
            {
                imageFieldCalibration.Running = false;
            }
            // Setting false only ends the loops; the threads are not joined here.
            VideoImageRunning = false;
            VideoImagePreviewRunning = false;
            OCTModel.Device.RingLight = ringLight;
            OCTModel.Device.SLD_On = true;
        }

        private void Wizard_Cancel(object sender, RoutedEventArgs e)
        {
            OnClosing(true);
        }

        private void Wizard_Finish(object sender, RoutedEventArgs e)
        {
            // Stops the hardware loops before the save dialog appears.
            OnClosing(true);

            if (null != Probe)
            {
                // Strips a trailing "_V" plus number suffix: for example "Standard_OCTG_V2"
                // becomes "Standard_OCTG", and a name without such a suffix stays as it is.
                string fn = Regex.Replace(selected_probe_name, @"(\w+)_V[1-9][0-9]*", "$1");
                string obj = Regex.Replace(Probe.ObjectiveStr, @"(\w+)_V[1-9][0-9]*", "$1");
                if (objective_is_custom)
                {
                    // For a custom objective the user-entered name takes the place of the
                    // objective part.
                    obj = Regex.Replace(CustomObjectiveName, @"(\w+)_V[1-9][0-9]*", "$1");
                }
                // For example "Standard_OCTG" with objective "X" gives "Probe_Standard_OCTG_X".
                string suggestion = "Probe_" + fn + "_" + obj;
                bool exists = false;
                Boolean reenter_filename = true;
                bool? result = false;
                string iniFilename = "";
                //the following do loop ensures a unique probe name
                do
                {
                    var filenameDialog = new ProbeSaveDialog();
                    // The suggestion built above begins with "Probe_", so the dialog shows it
                    // without that prefix, and iniFilename adds the prefix back.
                    if (suggestion.ToLower().StartsWith("probe"))
                    {
                        filenameDialog.ProbeName = suggestion.Replace("Probe_", "");
                    }
                    else
                    {
                        filenameDialog.ProbeName = suggestion;
                    }
                    exists = false;
                    result = filenameDialog.ShowDialog();
                    // Cancelling ends the wizard with DialogResult false and skips saving; Close
                    // below still runs.
                    if (false == result) { DialogResult = false; break; }
                    iniFilename = "Probe_" + filenameDialog.ProbeName + ".ini";
                    // Compares exact, case-sensitive file names in the configuration folder; a
                    // missing folder counts as no clash.
                    if (Directory.Exists(Utils.GetConfigPath()))
                    {
                        string[] files = Directory.GetFiles(Utils.GetConfigPath(), "*");

                        // file base name matches?
                        for (int i = 0; i < files.Length && false == exists; i++)
                        {
                            string filename = System.IO.Path.GetFileName(files[i]);
                            exists |= (filename == iniFilename);
                        }
                    }
                    if (exists)
                    {
                        // Yes accepts the overwrite and leaves the loop; No reopens the dialog
                        // with the same suggestion.
                        reenter_filename = MessageBoxResult.Yes != MessageBox.Show("Are you sure you want to overwrite an old configuration file?", "Confirm", MessageBoxButton.YesNo);
                    }
                }
                while (exists && reenter_filename);
                // Only an accepted dialog leads to a save.
                if (result == true)
                {
                    Probe.IniName = iniFilename;
                    DialogResult = true;
                    // Restores the shape replaced by circular in set_or_reset_the_probe, so the
                    // saved file keeps the probe's real limit.
                    Probe.MaxScanRangeShape = the_real_max_shape;
                    // Makes sure the saved name ends in ".ini", compared case-insensitively.
                    if (!Probe.IniName.ToLower().EndsWith(".ini"))
                    {
                        Probe.Save(Probe.IniName + ".ini");
                    }
                    else
                    {
                        Probe.Save(Probe.IniName);
                    }
                }
            }
            Close();
        }

        Probe probe;

        public Probe Probe
        {
            get
            {
                return probe;
            }
            set
            {
                probe = value;
            }
        }

        /// <summary>
        /// Maps the display name back to the probe definition and stores it on Probe and in
        /// selected_probe_name. That order matters because ObjectiveConfigs, read just below, lists
        /// objectives compatible with selected_probe_name. The probe is then rebuilt with the first
        /// compatible objective.
        /// </summary>
        private void ProbeName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // recalculate the probe if the display name of the probe has changed
            string selectedDisplayProbeName = (string)((ComboBox)sender).SelectedItem;
            if (selectedDisplayProbeName != null && Probe != null && Probe.isValid())
            {
                Probe.Name = probeTypeName[selectedDisplayProbeName];
                selected_probe_name = probeTypeName[selectedDisplayProbeName];
                /// also get rid of the selected objective:
                if (ObjectiveConfigs.Count > 0)
                {
                    // Each read of ObjectiveConfigs rebuilds the list and objectiveName, so this
                    // first entry belongs to the newly selected probe.
                    ActiveObjectiveConfig = ObjectiveConfigs[0];
                }
                else
                {
                    ActiveObjectiveConfig = "No objective def. file?";
                }
                // The rebuild resets ranges, focal length, optical path length and display names
                // from the chosen definitions.
                set_or_reset_the_probe(selected_probe_name, objectiveName[ObjectiveConfigs[0]]);

            }
        }
        /// <summary>
        /// "Custom" rebuilds the probe with no objective definition and shows the editing grid; any
        /// other choice rebuilds it with that objective's definition and hides the grid.
        /// </summary>
        private void Objective_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // recalculate the probe if the display name of the objective has changed
            string objective = (string)((ComboBox)sender).SelectedItem;
            if (objective != null && Probe != null)
            {
                if (objective == "Custom")
                {
                    // use the standard objective as a base and overwrite with a user
                    string objective_name = objectiveName["\"LK3/LSM03(-BB) V1\""];
                    if (selected_probe_name.Contains("Handheld_OCTH"))
                    {
                        objective_name = objectiveName["\"OCTH-LK20(-BB) V1\""];
                    }
                    // set_or_reset_the_probe sets these ranges again, reading the same standard
                    // objective for an empty definition.
                    Probe.RangeMaxX = Objective.getObjectivePropertyInt(objective_name, Objective.ObjectivePropertyInt.OBJP_ScanRangeX);
                    Probe.RangeMaxY = Objective.getObjectivePropertyInt(objective_name, Objective.ObjectivePropertyInt.OBJP_ScanRangeY);
                    // Set before set_or_reset_the_probe, which shows "Custom" as the objective
                    // name only while this flag is true.
                    objective_is_custom = true;
                    set_or_reset_the_probe(selected_probe_name, "");
                    // show the custom value editing controls
                    if (null != CustomOptionsGrid)
                    {
                        CustomOptionsGrid.Visibility = System.Windows.Visibility.Visible;
                    }
                }
                else
                {
                    // Objective and ranges are set on the current Probe first;
                    // set_or_reset_the_probe then builds a new Probe from the same objective
                    // definition.
                    Probe.ObjectiveStr = objectiveName[objective];
                    Probe.RangeMaxX = Objective.getObjectivePropertyInt(objectiveName[objective], Objective.ObjectivePropertyInt.OBJP_ScanRangeX);
                    Probe.RangeMaxY = Objective.getObjectivePropertyInt(objectiveName[objective], Objective.ObjectivePropertyInt.OBJP_ScanRangeY);
                    set_or_reset_the_probe(selected_probe_name, objectiveName[objective]);
                    // hide the custom value editing controls
                    if (null != CustomOptionsGrid)
                    {
                        CustomOptionsGrid.Visibility = System.Windows.Visibility.Hidden;

                    }
                    objective_is_custom = false;
                }
            }
        }

        /// <summary>
        /// Backing field for ProbeName; set_or_reset_the_probe overwrites it with Probe.Name.
        /// </summary>
        string probeName = "Standard_OCTG";

        public string ProbeName
        {
            get
            {
                return probeName;
            }
            set
            {
                probeName = value;
                OnPropertyChanged("ProbeName");
            }
        }

        /// <summary>
        /// True while "Custom" is selected; decides the shown objective name and the objective part
        /// of the saved file name.
        /// </summary>
        bool objective_is_custom = false;

        /// <summary>
        /// WPF binds to static properties when the class exposes a static event with this name and
        /// signature; the two static properties below raise it with a null sender.
        /// </summary>
        public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;

        static String activeObjectiveConfig;
        static String activeProbeTypeConfig;

        /// <summary>
        /// Static, so the current objective and probe display names are shared by all instances of
        /// the window.
        /// </summary>
        public static string ActiveObjectiveConfig { get { return activeObjectiveConfig; } set { activeObjectiveConfig = value; if (null != StaticPropertyChanged) { StaticPropertyChanged(null, new PropertyChangedEventArgs("ActiveObjectiveConfig")); }; } }

        public static string ActiveProbeTypeConfig { get { return activeProbeTypeConfig; } set { activeProbeTypeConfig = value; if (null != StaticPropertyChanged) { StaticPropertyChanged(null, new PropertyChangedEventArgs("ActiveProbeTypeConfig")); }; } }

        /// <summary>
        /// Each read queries the available probes and rebuilds both the list and probeTypeName,
        /// using a 128-character native buffer for the display names. Two probes with the same
        /// display name both appear in the list, while the map keeps the later one.
        /// </summary>
        public static ObservableCollection<string> ProbeTypeConfigs
        {
            get
            {
                probeTypeConfigs.Clear();
                int num = Probe.getNumberOfAvailableProbes();
                for (int i = 0; i < num; i++)
                {
                    string tmpname = Probe.getAvailableProbe(i);
                    StringBuilder tmpdisplayname = new StringBuilder(128);
                    NativeMethods.getProbeDisplayName(tmpname, tmpdisplayname, tmpdisplayname.Capacity);
                    string displayname = tmpdisplayname.ToString();

                    probeTypeName[displayname] = tmpname;
                    probeTypeConfigs.Add(displayname);
                    if (i == 0)
                    {
                        // An empty display name maps to the first available probe.
                        probeTypeName[""] = tmpname;
                    }
                }
                return probeTypeConfigs;
            }
        }

        static ObservableCollection<string> objectiveConfigs = new ObservableCollection<string>();
        /// <summary>
        /// Each read lists the objectives compatible with selected_probe_name, rebuilds
        /// objectiveName, and appends "Custom" last, so the list has at least one entry.
        /// </summary>
        public static ObservableCollection<string> ObjectiveConfigs
        {
            get
            {
                objectiveConfigs.Clear();

                int num = Objective.getNumberOfCompatibleObjectives(selected_probe_name);
                for (int i = 0; i < num; i++)
                {
                    string tmpname = Objective.getCompatibleObjective(i, selected_probe_name);
                    string displayname = Objective.getObjectivePropertyString(tmpname, Objective.ObjectivePropertyString.OBJP_DisplayName);
                    objectiveName[displayname] = tmpname;
                    objectiveConfigs.Add(displayname);

                    if (i == 0)
                    {
                        objectiveName[""] = tmpname;
                    }
                }
                objectiveName["Custom"] = "Custom";
                objectiveConfigs.Add("Custom");
                return objectiveConfigs;
            }
        }

        string customObjectiveName = "";

        /// <summary>
        /// A non-empty custom name clears Probe.ObjectiveStr and needs Probe to be set; an empty
        /// name leaves Probe untouched.
        /// </summary>
        public string CustomObjectiveName
        {
            get
            {
                return customObjectiveName;
            }
            set
            {
                customObjectiveName = value;
                if (customObjectiveName.Length > 0) // assume a custom objective name was given
                {
                    Probe.ObjectiveStr = "";
                }
                OnPropertyChanged("CustomObjectiveName");

            }
        }

        string serialNo = "";
        string cameraScalingAndGalvoTitle = "";

        /// <summary>
        /// Writes through to Probe, so Probe must be set; set_or_reset_the_probe passes the probe's
        /// own number back through here.
        /// </summary>
        public string SerialNo
        {
            get
            {
                return serialNo;
            }
            set
            {
                serialNo = value;
                Probe.SerialNo = value;
                OnPropertyChanged("SerialNo");
            }
        }


        /// <summary>
        /// This property and the three after it read and write Probe directly: the getters return 0
        /// while Probe is null, and the setters need a Probe.
        /// </summary>
        public double ScanRangeX
        {
            get { return Probe?.RangeMaxX ?? 0; }
            set
            {
                Probe.RangeMaxX = value;
                OnPropertyChanged("ScanRangeX");
            }
        }

        public double ScanRangeY
        {
            get
            {
                return Probe?.RangeMaxY ?? 0;
            }
            set
            {
                Probe.RangeMaxY = value;
                OnPropertyChanged("ScanRangeY");
            }
        }

        public double ObjectiveFocalLength
        {
            get
            {
                return Probe?.ObjectiveFocalLength ?? 0;
            }
            set
            {
                Probe.ObjectiveFocalLength = value;
                OnPropertyChanged("ObjectiveFocalLength");
            }
        }

        public double ObjectiveOpticalPathLength
        {
            get
            {
                return Probe?.ObjectiveOpticalPathLength ?? 0;
            }
            set
            {
                Probe.ObjectiveOpticalPathLength = value;
                OnPropertyChanged("ObjectiveOpticalPathLength");
            }
        }

        /// <summary>
        /// Path in the configuration folder built from "Probe" and Probe.Name; needs Probe to be
        /// set.
        /// </summary>
        public string Filename
        {
            get
            {
                return System.IO.Path.Combine(Utils.GetConfigPath(), "Probe" + Probe.Name + ".ini");
            }
        }

        /// <summary>
        /// Backing field; this step property and the four after it raise PropertyChanged on every
        /// set, also when set from worker threads.
        /// </summary>
        StepState probeTypeOkay;

        public StepState ProbeTypeOkay
        {
            get
            {
                return probeTypeOkay;
            }
            set
            {
                probeTypeOkay = value;
                OnPropertyChanged("ProbeTypeOkay");
            }
        }

        /// <summary>
        /// Set by the preview loop every cycle: Done while VisCal finds the target in the frame,
        /// Current otherwise.
        /// </summary>
        StepState targetFound;

        public StepState TargetFound
        {
            get
            {
                return targetFound;
            }
            set
            {
                targetFound = value;
                OnPropertyChanged("TargetFound");
            }
        }

        StepState cameraScalingOkay;

        public StepState CameraScalingOkay
        {
            get
            {
                return cameraScalingOkay;
            }
            set
            {
                cameraScalingOkay = value;
                OnPropertyChanged("CameraScalingOkay");
            }
        }

        StepState galvoOkay;

        public StepState GalvoOkay
        {
            get
            {
                return galvoOkay;
            }
            set
            {
                galvoOkay = value;
                OnPropertyChanged("GalvoOkay");
            }
        }

        StepState imageFieldOkay;

        public StepState ImageFieldOkay
        {
            get
            {
                return imageFieldOkay;
            }
            set
            {
                imageFieldOkay = value;
                OnPropertyChanged("ImageFieldOkay");
            }
        }

        /// <summary>
        /// Fixed titles; CameraScalingThread switches CameraScalingAndGalvoTitle from the camera
        /// scaling title to the mirror title.
        /// </summary>
        public string ProbeTypeTitle { get { return "Enter probe type"; } }
        public string TargetFoundTitle { get { return "Position calibration sample"; } }
        public string CameraScalingTitle { get { return "Calibrate camera scaling"; } }
        public string GalvoTitle { get { return "Calibrate mirror factors"; } }
        public string ImageFieldTitle { get { return "Calibrate image field"; } }

        public string CameraScalingAndGalvoTitle
        {
            get
            {
                return cameraScalingAndGalvoTitle;
            }
            set
            {
                cameraScalingAndGalvoTitle = value;
                OnPropertyChanged("CameraScalingAndGalvoTitle");
            }
        }

        /// <summary>
        /// Image control the camera loops draw into; page changes and CameraScalingThread repoint
        /// it.
        /// </summary>
        System.Windows.Controls.Image activeImage;
        Thread videoImagePreviewThread;
        bool videoImagePreviewRunning = false;

        /// <summary>
        /// Only a change from false to true starts a new thread. Setting false just lets the
        /// running loop end on its next check, and JoinVideoImagePreview waits for that.
        /// </summary>
        bool VideoImagePreviewRunning
        {
            get
            {
                return videoImagePreviewRunning;
            }
            set
            {
                if (videoImagePreviewRunning != value)
                {
                    videoImagePreviewRunning = value;

                    if (videoImagePreviewRunning)
                    {
                        videoImagePreviewThread = new Thread(ShowVideoImagePreviewThread);
                        videoImagePreviewThread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Runs off the UI thread. It creates a new VisualCalibration each time, disposing the
        /// previous one first. The flag passed depends on whether the objective
        /// string contains "LSM04".
        /// </summary>
        void ShowVideoImagePreviewThread()
        {
            if (null != VisCal) { VisCal.Dispose(); }
            if (null != Probe && true == Probe.ObjectiveStr.Contains("LSM04"))
            {
                VisCal = new VisualCalibration(AcquisitionOCTModel.Instance.Device, 3, true, GlobalSettings.SaveProbeCalibrationData);
            }
            else
            {
                VisCal = new VisualCalibration(AcquisitionOCTModel.Instance.Device, 3, false, GlobalSettings.SaveProbeCalibrationData);
            }
            while (VideoImagePreviewRunning)
            {
                // Each frame is written into the shared currentImage, which the calibration steps
                // and the pixel-to-position conversion on ImageFieldPreviewPage read later.
                TargetFound = VisCal.GetPreviewImage(currentImage) ? StepState.Done : StepState.Current;
                VideoImageUpdate(activeImage, currentImage);

                Description = VisCal.Status;
                // 50 ms pause, so at most about 20 frames per second.
                Thread.Sleep(50);
            }
        }


        /// <summary>
        /// Shared frame buffer written by whichever camera loop runs and read by the calibration
        /// steps; page changes join the loops before the next step reads it.
        /// </summary>
        ColoredData currentImage = new ColoredData();
        Thread videoImageThread;
        bool videoImageRunning = false;

        /// <summary>
        /// Same start-on-change rule as VideoImagePreviewRunning; the dispatcher callback in
        /// CameraScalingThread uses it to restart live video.
        /// </summary>
        public bool VideoImageRunning
        {
            get
            {
                return videoImageRunning;
            }
            set
            {
                if (videoImageRunning != value)
                {
                    videoImageRunning = value;

                    if (videoImageRunning)
                    {
                        videoImageThread = new Thread(ShowVideoImageThread);
                        videoImageThread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Blocks until the camera thread has left its loop, so VideoImageRunning must be cleared
        /// first or this never returns.
        /// </summary>
        public void JoinVideoImage()
        {
            if (videoImageThread != null)
            {
                videoImageThread.Join();
            }
        }

        public void JoinVideoImagePreview()
        {
            if (videoImagePreviewThread != null)
            {
                videoImagePreviewThread.Join();
            }
        }

        private void ShowVideoImageThread()
        {
            // Turns off the scan pattern display in the camera image for the live view.
            AcquisitionOCTModel.Instance.Device.SetShowScanPattern(false);
            while (VideoImageRunning)
            {
                AcquisitionOCTModel.Instance.Device.GetCameraImage(currentImage);
                VideoImageUpdate(activeImage, currentImage);
                // Digest new images sufficiently fast but do not overuse the CPU
                System.Threading.Thread.Sleep(50);
            }
        }
        /// <summary>
        /// Reruns only the mirror step on the frame in currentImage with the existing VisCal;
        /// GalvoOnIRCardPage starts it after the combined step failed.
        /// </summary>
        void AlternativeGalvoThread()
        {
            if (VisCal.Calibrate2nd_Galvo(Probe, currentImage))
            {
                Description = VisCal.Status + " Please press \"Next\" to continue.";
                GalvoOkay = StepState.Done;
            }
            else
            {
                Description = VisCal.Status + " Please go back and try again.";
                GalvoOkay = StepState.Failed;
            }
        }

        /// <summary>
        /// Calibrates camera scaling and, only on success, the mirror factors, inside a waiting
        /// indicator. The UI-thread block then decides whether Next is allowed. It routes Next to
        /// ImageFieldPreviewPage when both steps succeed, or otherwise to GalvoOnIRCardPage with
        /// live video restarted for a retry. If scaling itself fails, that block is skipped and the
        /// description asks the user to go back.
        /// </summary>
        void CameraScalingThread()
        {
            using (new WaitCandyPresenter("Calibrating..."))
            {
                CameraScalingOkay = VisCal.Calibrate1st_CameraScaling(Probe, currentImage) ? StepState.Done : StepState.Failed;
                if (StepState.Done == CameraScalingOkay)
                {
                    Description = VisCal.Status;
                }
                else
                {
                    Description = VisCal.Status + " Please go back and press \"Next\" again!";
                }
                // Later frames go to the camera scaling page's image control.
                activeImage = VideoImageCameraScaling;
                if (StepState.Done == CameraScalingOkay)
                {
                    Description = "Determining mirror factors...";
                    CameraScalingAndGalvoTitle = GalvoTitle;
                    GalvoOkay = VisCal.Calibrate2nd_Galvo(Probe, currentImage) ? StepState.Done : StepState.Failed;

                    activeImage = VideoImageCameraScaling;
                    // it seems to be better to call this code from here
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Invoke blocks this worker until the UI thread has run the whole block.
                        CameraScalingPage.CanSelectNextPage = (CameraScalingOkay == StepState.Done);
                        if ((CameraScalingOkay == StepState.Done) && (GalvoOkay == StepState.Done))
                        {
                            Description = VisCal.Status + " Please press \"Next\" to continue.";
                            CameraScalingPage.NextPage = ImageFieldPreviewPage;
                        }
                        else
                        {
                            Description =
"The mirror calibration could not be finished because the OCT beam could not be detected.\n"
+ "To improve the visibility of the OCT beam please replace the calibration sample with an IR card or cover the probe to decrease the ambient light. "
+ "Click \"Next\" when done to restart the mirror calibration process.\n"
+ "If you are using a swept-source system, please ensure that the laser is enabled and the aiming beam is disabled.";
                            CameraScalingPage.NextPage = GalvoOnIRCardPage;
                            // The live-video restart is queued separately at Send priority and
                            // runs after this block returns.
                            CameraScalingPage.Dispatcher.BeginInvoke(
                                DispatcherPriority.Send,
                                (Action)(() =>
                                {
                                    activeImage = VideoImageCameraScaling;
                                    VideoImageRunning = true;
                                }
                                )
                            );
                        }
                    });


                }
            }
        }

        /// <summary>
        /// Runs the image-field calibration asynchronously. The callback grades the result with
        /// ConsistencyCheck, shows the measured surface in grayscale and overlays the three holes.
        /// </summary>
        void performImageFieldCalibration()
        {
            imageFieldCalibration.ExecuteAsync(() =>
            {
                ImageFieldOkay = imageFieldCalibration.ConsistencyCheck() ? StepState.Done : StepState.Failed;
                Description = imageFieldCalibration.Status;
                ImageFieldDisplay.Visibility = Visibility.Visible;
                DisplayProxy displayData = new DisplayProxy();
                displayData.Image = imageFieldCalibration.SurfaceData;
                ImageFieldDisplay.Data = displayData;
                ColorMap colorMap = new ColorMap(ColorScheme.ColorSchemeGrayscale, false);
                ImageFieldDisplay.ColorScheme = colorMap;
                // The color range spans the data's own minimum and maximum, so contrast adapts to
                // each result.
                ImageFieldDisplay.ColorRange = new SpectralRadarBase.Range(imageFieldCalibration.SurfaceData.Min, imageFieldCalibration.SurfaceData.Max);
                ImageFieldDisplay.AspectRatio = AspectRatioModes.Bars;
                // Set before ImageUpdated so the redraw takes Y as the fast axis, matching
                // drawHolesOnSurface mapping Y to the horizontal.
                displayData.Image.Orientation = DataOrientation.Y_Is_Fast_XZ;
                displayData.ImageUpdated();
                drawHolesOnSurface();
            });
        }

        DisplayProxy imageFieldPreviewDisplayData = new DisplayProxy();

        public DisplayProxy ImageFieldPreviewDisplayData
        {
            get
            {
                return imageFieldPreviewDisplayData;
            }
            set
            {
                imageFieldPreviewDisplayData = value;
            }
        }

        /// <summary>
        /// The calibration helper calls this for each preview, and the work is queued at Send
        /// priority on the display's dispatcher. Next on the preview page is enabled only while
        /// ConsistencyCheckPreview passes.
        /// </summary>
        public void drawSurfaceInPreview()
        {
            ImageFieldPreviewDisplay.Dispatcher.BeginInvoke(
                DispatcherPriority.Send,
                (Action)(() =>
                {
                    bool check = imageFieldCalibration.ConsistencyCheckPreview();
                    ImageFieldPreviewPage.CanSelectNextPage = check;
                    Description = imageFieldCalibration.Status;
                    Canvas canvasPreview = ImageFieldPreviewDisplay.GetCanvas(0);
                    System.Windows.Media.PointCollection pointCollection = new System.Windows.Media.PointCollection();
                    double height = canvasPreview.ActualHeight;
                    double width = canvasPreview.ActualWidth;
                    for (int i = 0; i < imageFieldCalibration.PreviewSurfaceData.Length; ++i)
                    {
                        // Index maps to x across the width and depth maps to y via ZRange: with
                        // 200 samples on a 400-pixel canvas, i = 50 lands at x = 100, and a value
                        // of a quarter ZRange on a 300-pixel canvas lands at y = 75.
                        pointCollection.Add(new Point(width * i / imageFieldCalibration.PreviewSurfaceData.Length, height * imageFieldCalibration.PreviewSurfaceData[i] / AcquisitionOCTModel.Instance.Device.ZRange));
                    }
                    // The polyline is created on first use; later calls only replace its points
                    // and color.
                    if (null == surface)
                    {
                        surface = new Polyline();
                        canvasPreview.Children.Add(surface);
                    }
                    surface.StrokeThickness = 2.8;
                    if (true == check)
                    {
                        surface.Stroke = Brushes.Green;
                    }
                    else
                    {
                        surface.Stroke = Brushes.Red;
                    }
                    surface.Points = pointCollection;
                    Canvas.SetLeft(surface, 0);
                    Canvas.SetTop(surface, 0);
                }
                )
            );
        }

        Polyline surface;
        Ellipse[] circles = null;
        /// <summary>
        /// Places three circles over the hole positions on the result display, queued at Background
        /// priority; the circles are created once and reused.
        /// </summary>
        public void drawHolesOnSurface()
        {
            ImageFieldDisplay.Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                (Action)(() =>
                {
                    Canvas canvas = ImageFieldDisplay.GetCanvas(0);
                    double height = canvas.ActualHeight;
                    double width = canvas.ActualWidth;
                    if (null == circles || circles.Length != 3)
                    {
                        circles = new Ellipse[3];
                        for (int i = 0; i < 3; ++i)
                        {
                            circles[i] = new Ellipse();
                            canvas.Children.Add(circles[i]);
                        }
                    }
                    for (int i = 0; i < 3; ++i)
                    {
                        // Scan coordinates are centered on zero, so adding half the range shifts
                        // them to 0..range before scaling: RangeMaxY 10, HolePosY -2.5 and width
                        // 400 give left = 100. Y maps to the horizontal and X to the vertical.
                        double left = width * (imageFieldCalibration.HolePosY[i] + Probe.RangeMaxY / 2.0) / Probe.RangeMaxY;
                        double top = height * (imageFieldCalibration.HolePosX[i] + Probe.RangeMaxX / 2.0) / Probe.RangeMaxX;
                        // Diameter scales the same way per axis: HoleDiameter 1 with range 10 on
                        // 400 pixels is 40 pixels; SetLeft and SetTop subtract half so the
                        // position marks the center.
                        circles[i].Width = width * imageFieldCalibration.HoleDiameter / Probe.RangeMaxY;
                        circles[i].Height = height * imageFieldCalibration.HoleDiameter / Probe.RangeMaxX;
                        circles[i].StrokeThickness = 2.8;
                        circles[i].Stroke = Brushes.Green;
                        Canvas.SetLeft(circles[i], left - circles[i].Width / 2.0);
                        Canvas.SetTop(circles[i], top - circles[i].Height / 2.0);
                    }

                }
                )
            );
        }

        /// <summary>
        /// Stops and joins both camera loops and the image-field preview first, so no old thread
        /// still writes currentImage or an old image control when the new page starts its work. The
        /// page name then selects what to start.
        /// </summary>
        private void Wizard_PageChanged(object sender, RoutedEventArgs e)
        {
            VideoImageRunning = false;
            JoinVideoImage();
            VideoImagePreviewRunning = false;
            JoinVideoImagePreview();
            if (null != imageFieldCalibration)
            {
                imageFieldCalibration.Running = false;
                imageFieldCalibration.JoinPreview();
            }

            // Page names are compared to the XAML page names; each block sets the step indicators
            // for that stage.
            if (Wizard.CurrentPage.Name == "ProbeTypePage")
            {
                ProbeTypeOkay = StepState.Current;
                TargetFound = StepState.ToDo;
            }
            if (Wizard.CurrentPage.Name == "VideoImagePage")
            {
                TargetFound = StepState.Current;
                CameraScalingOkay = StepState.ToDo;
                GalvoOkay = StepState.ToDo;
                ImageFieldOkay = StepState.ToDo;
                ProbeTypeOkay = StepState.Done;
                activeImage = VideoImage;
                VideoImagePreviewRunning = true;
            }
            if (Wizard.CurrentPage.Name == "CameraScalingPage")
            {
                // display Camera Scaling Title
                CameraScalingAndGalvoTitle = CameraScalingTitle;
                Description = "Calibrating scaling factors ...";
                CameraScalingOkay = StepState.ToDo;
                GalvoOkay = StepState.ToDo;
                ImageFieldOkay = StepState.ToDo;

                // A plain thread that page changes do not join; its Invoke block sets where Next
                // leads.
                Thread CameraScalingThreadInstance = new Thread(CameraScalingThread);
                CameraScalingThreadInstance.Start();
            }

            if (Wizard.CurrentPage.Name == "GalvoOnIRCardPage")
            {
                Description = "Attempting to recalibrate galvo factors. ";
                activeImage = VideoImageGalvoOnIRCard;
                Thread GalvoOnIRCardThreadInstance = new Thread(AlternativeGalvoThread);
                GalvoOnIRCardThreadInstance.Start();
            }

            if (Wizard.CurrentPage.Name == "VideoImageForImageFieldPage")
            {
                activeImage = VideoImageForImageField;
                VideoImagePreviewRunning = true;
            }

            if (Wizard.CurrentPage.Name == "ImageFieldPreviewPage")
            {
                AcquisitionOCTModel.Instance.Device.SLD_On = true;
                Description = "In the next step, the image field will be calibrated.\nPlease make sure that you can see the surface of the sample and that it is located in the center of the picture.";
                // Next stays disabled until drawSurfaceInPreview sees a passing preview check.
                ImageFieldPreviewPage.CanSelectNextPage = false;
                ImageFieldOkay = StepState.Current;
                double x = 0;
                double y = 0;
                // Converts the three target points VisCal found in the camera frame into scan
                // positions that seed the hole positions; needs VisCal and currentImage from
                // earlier pages.
                Probe.CameraPixelToPosition(currentImage, (int)VisCal.P0.X, (int)VisCal.P0.Y, out x, out y);
                imageFieldCalibration.HolePosY[0] = y;
                imageFieldCalibration.HolePosX[0] = x;

                Probe.CameraPixelToPosition(currentImage, (int)VisCal.P1.X, (int)VisCal.P1.Y, out x, out y);
                imageFieldCalibration.HolePosY[1] = y;
                imageFieldCalibration.HolePosX[1] = x;

                Probe.CameraPixelToPosition(currentImage, (int)VisCal.P2.X, (int)VisCal.P2.Y, out x, out y);
                imageFieldCalibration.HolePosY[2] = y;
                imageFieldCalibration.HolePosX[2] = x;
                imageFieldCalibration.PreviewDrawSurface = () => { drawSurfaceInPreview(); };
                ImageFieldPreviewDisplay.Data = imageFieldCalibration.PreviewDisplayData;
                ColorMap colorMap = new ColorMap(ColorScheme.ColorSchemeGrayscale, false);
                ImageFieldPreviewDisplay.ColorScheme = colorMap;
                // Preview colors span the device's configured signal amplitude range in dB.
                ImageFieldPreviewDisplay.ColorRange = new SpectralRadarBase.Range(AcquisitionOCTModel.Instance.Device.SignalAmplitudeLow_dB, AcquisitionOCTModel.Instance.Device.SignalAmplitudeHigh_dB);
                // Starts the preview loop; the next page change clears Running and joins it.
                imageFieldCalibration.Running = true;
            }

            if (Wizard.CurrentPage.Name == "ImageFieldPage")
            {
                Description = "Performing image field calibration ... (it takes a little while)";
                ImageFieldPage.CanSelectNextPage = false;
                performImageFieldCalibration();
            }
        }


        /// <summary>
        /// Called from worker threads: converts the frame to a bitmap and freezes it so the UI
        /// thread may use it, then queues the assignment at Render priority. imageData must be a
        /// ColoredData.
        /// </summary>
        public void VideoImageUpdate(System.Windows.Controls.Image img, object imageData)
        {
            ColoredData cdata = (imageData as ColoredData);
            BitmapSource bitmapImage = cdata.ToBitmap(true);

            bitmapImage.Freeze();

            this.Dispatcher.BeginInvoke(
                DispatcherPriority.Render,
                (Action)(() => { img.Source = bitmapImage; }));
        }

        /// <summary>
        /// P/Invoke declarations for the native library, using Cdecl and ANSI strings; with
        /// ThrowOnUnmappableChar, a character with no ANSI mapping raises an exception instead of
        /// being replaced. Output strings go into a caller-sized StringBuilder whose capacity is
        /// passed as the length.
        /// </summary>
        private class NativeMethods
        {
            [DllImport("SpectralRadar.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            internal static extern int getNumberOfAvailableProbes();

            [DllImport("SpectralRadar.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            internal static extern void getAvailableProbe(int index, [MarshalAs(UnmanagedType.LPStr)]string ProbeName, int NameLength);

            [DllImport("SpectralRadar.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            internal static extern int getNumberOfCompatibleObjectives([MarshalAs(UnmanagedType.LPStr)]string ProbeName);

            [DllImport("SpectralRadar.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            internal static extern void getCompatibleObjective(int index, [MarshalAs(UnmanagedType.LPStr)]string ProbeName, [MarshalAs(UnmanagedType.LPStr)]StringBuilder Objective, int NameLength);

            [DllImport("SpectralRadar.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            internal static extern void getObjectiveDisplayName([MarshalAs(UnmanagedType.LPStr)]string ObjectiveName, [MarshalAs(UnmanagedType.LPStr)]StringBuilder DisplayName, int NameLength);

            [DllImport("SpectralRadar.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            internal static extern void getProbeDisplayName([MarshalAs(UnmanagedType.LPStr)]string ProbeName, [MarshalAs(UnmanagedType.LPStr)]StringBuilder DisplayName, int NameLength);

        }
    }
}
