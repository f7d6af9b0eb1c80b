// Stand-in for the OCT display library's live video control: the device camera with scan line and crosshair overlays.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SpectralRadarModels;

namespace SpectralRadarControls
{
    /// <summary>
    /// Shows Model.Frame live, with an optional scan line across the middle and crosshair at the centre.
    /// </summary>
    public class VideoCameraControl : UserControl
    {
        #region Dependency properties

        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            "Model", typeof(VideoModel), typeof(VideoCameraControl), new PropertyMetadata(null, OnModelChanged));

        public static readonly DependencyProperty ShowScanLineProperty = DependencyProperty.Register(
            "ShowScanLine", typeof(bool), typeof(VideoCameraControl), new PropertyMetadata(false, OnOverlayChanged));

        public static readonly DependencyProperty ShowCrosshairProperty = DependencyProperty.Register(
            "ShowCrosshair", typeof(bool), typeof(VideoCameraControl), new PropertyMetadata(false, OnOverlayChanged));

        public VideoModel Model
        {
            get { return (VideoModel)this.GetValue(ModelProperty); }
            set { this.SetValue(ModelProperty, value); }
        }

        public bool ShowScanLine
        {
            get { return (bool)this.GetValue(ShowScanLineProperty); }
            set { this.SetValue(ShowScanLineProperty, value); }
        }

        public bool ShowCrosshair
        {
            get { return (bool)this.GetValue(ShowCrosshairProperty); }
            set { this.SetValue(ShowCrosshairProperty, value); }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Half the length of a crosshair arm, in pixels.
        /// </summary>
        private const double CrosshairArm = 20.0;

        private readonly Image image = new Image { Stretch = Stretch.Uniform };
        private readonly Line scanLine = new Line { Stroke = Brushes.Red };
        private readonly Line crossH = new Line { Stroke = Brushes.Lime };
        private readonly Line crossV = new Line { Stroke = Brushes.Lime };

        #endregion

        public VideoCameraControl()
        {
            // The centred grid takes the frame's size; the overlay canvas covers it.
            Canvas overlay = new Canvas();
            overlay.Children.Add(this.scanLine);
            overlay.Children.Add(this.crossH);
            overlay.Children.Add(this.crossV);
            overlay.SizeChanged += (s, e) => this.PlaceLines(e.NewSize);
            Grid frame = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            frame.Children.Add(this.image);
            frame.Children.Add(overlay);
            this.Content = frame;
            this.UpdateOverlay();
        }

        #region Helpers

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            VideoCameraControl control = (VideoCameraControl)d;
            VideoModel old = e.OldValue as VideoModel;
            if (old != null)
            {
                old.PropertyChanged -= control.OnModelPropertyChanged;
            }
            VideoModel model = e.NewValue as VideoModel;
            if (model != null)
            {
                model.PropertyChanged += control.OnModelPropertyChanged;
            }
            control.ShowFrame();
        }

        private static void OnOverlayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((VideoCameraControl)d).UpdateOverlay();
        }

        /// <summary>
        /// Raised on the model's frame thread; the frame is shown on the UI thread.
        /// </summary>
        private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "Frame")
            {
                this.Dispatcher.BeginInvoke(new Action(this.ShowFrame));
            }
        }

        private void ShowFrame()
        {
            VideoModel model = this.Model;
            this.image.Source = model == null ? null : model.Frame;
        }

        private void UpdateOverlay()
        {
            this.scanLine.Visibility = this.ShowScanLine ? Visibility.Visible : Visibility.Collapsed;
            this.crossH.Visibility = this.ShowCrosshair ? Visibility.Visible : Visibility.Collapsed;
            this.crossV.Visibility = this.crossH.Visibility;
        }

        private void PlaceLines(Size size)
        {
            double midX = size.Width / 2.0;
            double midY = size.Height / 2.0;
            SetLine(this.scanLine, 0.0, midY, size.Width, midY);
            SetLine(this.crossH, midX - CrosshairArm, midY, midX + CrosshairArm, midY);
            SetLine(this.crossV, midX, midY - CrosshairArm, midX, midY + CrosshairArm);
        }

        private static void SetLine(Line line, double x1, double y1, double x2, double y2)
        {
            line.X1 = x1;
            line.Y1 = y1;
            line.X2 = x2;
            line.Y2 = y2;
        }

        #endregion
    }
}
