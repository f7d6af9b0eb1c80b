/*
 * Maps a VolumeViewModes value to Visibility. Elements are shown only for the en-face intensity
 * mode, or, with InvertVisibility set, for every mode except it. Conversion back is not supported.
 */
using System;
using System.Windows.Data;
using SpectralRadarControls;
using System.Windows;
using System.Globalization;

namespace RenbeVel
{
    [ValueConversion(typeof(VolumeViewModes), typeof(Visibility))]
    public class VolumeViewModeVisibilityConverter : IValueConverter
    {
        #region Properties

        /// <summary>
        /// When true, the two results are swapped.
        /// </summary>
        private bool m_InvertVisibility;
        public bool InvertVisibility
        {
            get { return m_InvertVisibility; }
            set{ m_InvertVisibility = value;}
        }

        #endregion

        #region Methods
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (InvertVisibility)
            {
                // With inversion on, VIEWMODE_ENFACE_INTENSITY collapses the element and any other
                // mode shows it.
                if ((VolumeViewModes)value == VolumeViewModes.VIEWMODE_ENFACE_INTENSITY)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
            else
            {
                if ((VolumeViewModes)value == VolumeViewModes.VIEWMODE_ENFACE_INTENSITY)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The converter works one way only, so a two-way binding that writes back throws here.
            throw new NotSupportedException();
        }

        #endregion
    }
}
