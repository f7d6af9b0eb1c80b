// Stand-in for the OCT display library's OpenGL render loop; there is no OpenGL here, displays render with WPF bitmaps.
using System;

namespace SpectralRadarControls
{
    /// <summary>
    /// Nothing renders through the loop, so no render error is ever reported and the callback is not kept.
    /// </summary>
    public static class OpenGLControlLoop
    {
        public static void prepare(Action<string> onError)
        {
        }

        public static void finish()
        {
        }
    }
}
