/*
 * Describes the data-viewing entry of the mode list: the key "ModeOffline", a display name, a
 * description and a folder icon, with both processed and raw data supported. The main window looks
 * this entry up by that key, and its Mode setter treats the key as the switch to the active
 * offline dataset, so the string must match those lookups.
 */
using SpectralRadarBase;

using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenbeVel
{
    public partial class MainWindow
    {
        private class OfflineModeItem : BaseModeItem
        {
            public override String AcquisitionMode
            {
                get
                {
                    return "ModeOffline";
                }
            }

            public override String Name
            {
                get
                {
                    return "Data Viewing";
                }
            }

            public override String Description
            {
                get
                {
                    return "Select this mode to review and manage your OCT data.";
                }
            }

            private ImageSource icon = new BitmapImage(new Uri("pack://application:,,,/Icons/Mode - Folder.png"));
            public override ImageSource Icon
            {
                get
                {
                    return this.icon;
                }
            }

            /// <summary>
            /// Returning false keeps this entry out of the removal loop in
            /// ClearAcquisitionModeList, so data viewing stays in the list after the device is
            /// lost.
            /// </summary>
            public override Boolean IsAcquisitionMode
            {
                get
                {
                    return false;
                }
            }

            public override IList<String> SupportedAcquisitionModes
            {
                get
                {
                    // Each read builds a new list, so a caller that changes the returned list does
                    // not affect later reads.
                    return new List<String>() { "Mode3D" };
                }
            }

            public override IList<String> SupportedOCTSystems
            {
                get
                {
                    return new List<String>();
                }
            }

            public override Boolean SupportsProcessedData
            {
                get
                {
                    return true;
                }
            }

            public override Boolean SupportsRawData
            {
                get
                {
                    return true;
                }
            }
        }
    }
}
