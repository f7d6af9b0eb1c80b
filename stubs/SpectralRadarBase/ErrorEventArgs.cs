// Stand-in for the device base library's error event arguments: a message and optional details.
using System;

namespace SpectralRadarBase
{
    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string text) : this(text, "")
        {
        }

        public ErrorEventArgs(string text, string details)
        {
            this.Text = text;
            this.Details = details;
        }

        public string Text { get; private set; }

        public string Details { get; private set; }
    }
}
