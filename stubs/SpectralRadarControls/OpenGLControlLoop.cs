// Stand-in for the OCT display library's OpenGL render loop; there is no OpenGL here, displays render with WPF bitmaps.
using System;

namespace SpectralRadarControls
{
    /// <summary>
    /// Keeps only the loop's state: prepared while it holds an error callback. Nothing renders
    /// through it, so no error is ever reported.
    /// </summary>
    public static class OpenGLControlLoop
    {
        private static Action<string> errorCallback;

        /// <summary>
        /// Marks the loop prepared and remembers where render errors would go.
        /// </summary>
        public static void prepare(Action<string> onError)
        {
            if (onError == null)
            {
                throw new ArgumentNullException("onError");
            }
            errorCallback = onError;
        }

        /// <summary>
        /// Releases the error callback; the loop is no longer prepared.
        /// </summary>
        public static void finish()
        {
            errorCallback = null;
        }
    }
}
