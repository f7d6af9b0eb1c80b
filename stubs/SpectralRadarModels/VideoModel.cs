// Stand-in for the device models library's live video model: camera frames of the device, as bitmaps.
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Media.Imaging;
using SpectralRadarCS;

namespace SpectralRadarModels
{
    /// <summary>
    /// Grabs about ten camera frames a second on a background thread, from construction until Dispose.
    /// </summary>
    public class VideoModel : INotifyPropertyChanged, IDisposable
    {
        private readonly OCTDevice device;
        private readonly Thread thread;
        private volatile bool running = true;

        public VideoModel(OCTDevice device)
        {
            this.device = device;
            this.thread = new Thread(this.FrameLoop) { IsBackground = true };
            this.thread.Start();
        }

        /// <summary>
        /// The latest frame, frozen so any thread can use it.
        /// </summary>
        public BitmapSource Frame { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void FrameLoop()
        {
            using (ColoredData image = new ColoredData())
            {
                while (this.running)
                {
                    this.device.GetCameraImage(image);
                    BitmapSource frame = image.ToBitmap(true);
                    frame.Freeze();
                    this.Frame = frame;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Frame"));
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            this.running = false;
            this.thread.Join();
        }
    }
}
