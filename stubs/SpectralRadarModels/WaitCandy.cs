// Stand-in for the device models library's busy indicator ("wait candy"): a small window with the current message.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SpectralRadarModels
{
    /// <summary>
    /// One busy message, shown from WaitCandyModel.Show, or from construction, until Dispose or WaitCandyModel.Relax.
    /// </summary>
    public class WaitCandyPresenter : IDisposable
    {
        private string message;

        /// <summary>
        /// A message that is shown at once.
        /// </summary>
        public WaitCandyPresenter(string message) : this(message, false, null, true)
        {
        }

        /// <param name="topmost">Keeps the indicator above all other windows.</param>
        /// <param name="owner">Window the indicator is centred on; null centres it on the screen.</param>
        /// <param name="show">Shows it at once; otherwise WaitCandyModel.Show does.</param>
        public WaitCandyPresenter(string message, bool topmost, Window owner = null, bool show = false)
        {
            this.message = message;
            this.Topmost = topmost;
            this.Owner = owner;
            if (show)
            {
                WaitCandyModel.Show(this);
            }
        }

        public bool Topmost { get; private set; }

        public Window Owner { get; private set; }

        /// <summary>
        /// Can be set from any thread; the indicator shows the new text.
        /// </summary>
        public string Message
        {
            get
            {
                return this.message;
            }
            set
            {
                this.message = value;
                WaitCandyModel.Update();
            }
        }

        public void Dispose()
        {
            WaitCandyModel.Relax(this);
        }
    }

    /// <summary>
    /// Shows the newest active presenter's message in one indicator window on the UI thread.
    /// </summary>
    public static class WaitCandyModel
    {
        private static readonly List<WaitCandyPresenter> presenters = new List<WaitCandyPresenter>();
        private static Window window;

        public static void Show(WaitCandyPresenter presenter)
        {
            lock (presenters)
            {
                if (!presenters.Contains(presenter))
                {
                    presenters.Add(presenter);
                }
            }
            Update();
        }

        public static void Relax(WaitCandyPresenter presenter)
        {
            lock (presenters)
            {
                presenters.Remove(presenter);
            }
            Update();
        }

        internal static void Update()
        {
            if (Application.Current == null)
            {
                return;
            }
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                WaitCandyPresenter current;
                lock (presenters)
                {
                    current = presenters.LastOrDefault();
                }
                if (current == null)
                {
                    if (window != null)
                    {
                        window.Close();
                        window = null;
                    }
                    return;
                }
                if (window == null)
                {
                    window = new Window
                    {
                        WindowStyle = WindowStyle.None,
                        ResizeMode = ResizeMode.NoResize,
                        SizeToContent = SizeToContent.WidthAndHeight,
                        ShowInTaskbar = false,
                        ShowActivated = false,
                        Content = new TextBlock { Margin = new Thickness(20) }
                    };
                }
                if (current.Owner != null && current.Owner.IsLoaded)
                {
                    window.Owner = current.Owner;
                    window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else
                {
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                window.Topmost = current.Topmost;
                ((TextBlock)window.Content).Text = String.IsNullOrEmpty(current.Message) ? "Please wait ..." : current.Message;
                window.Show();
            }));
        }
    }
}
