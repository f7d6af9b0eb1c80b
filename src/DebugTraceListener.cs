/*
 * Trace listener whose Write and WriteLine ignore every message they are given.
 */
using System.Diagnostics;

namespace RenbeVel
{
    public class DebugTraceListener : TraceListener
    {
        public override void Write(string message)
        {
            // Do nothing
        }

        public override void WriteLine(string message)
        {
            // Do nothing
        }
    }
}
