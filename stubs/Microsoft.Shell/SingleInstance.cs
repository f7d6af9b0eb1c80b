// Stand-in for the shell's single-instance helper: the first launch runs the app, later launches forward their command line to it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    /// <summary>
    /// Implemented by the application class that receives the command lines of later launches.
    /// </summary>
    public interface ISingleInstanceApp
    {
        /// <summary>
        /// Called on the UI thread with a later launch's whole command line (args[0] is its executable).
        /// </summary>
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    /// <summary>
    /// Per-user single instance: a named mutex decides the first instance, which listens on a named
    /// pipe for the command lines of later launches.
    /// </summary>
    public static class SingleInstance<TApplication>
        where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex mutex;
        private static Thread serverThread;
        private static ManualResetEvent stopEvent;
        private static string pipeName;

        /// <summary>
        /// Returns true for the first instance (and starts its pipe server); otherwise sends this
        /// process's command line to the first instance and returns false.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            string name = uniqueName + Environment.UserName;
            pipeName = name + "." + Process.GetCurrentProcess().SessionId;
            bool createdNew;
            mutex = new Mutex(true, name, out createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                mutex = null;
                SendToFirstInstance(Environment.GetCommandLineArgs());
                return false;
            }
            stopEvent = new ManualResetEvent(false);
            serverThread = new Thread(Serve) { IsBackground = true, Name = "SingleInstance pipe server" };
            serverThread.Start();
            return true;
        }

        /// <summary>
        /// Stops the pipe server and releases the mutex (on the thread that called InitializeAsFirstInstance).
        /// </summary>
        public static void Cleanup()
        {
            if (stopEvent != null)
            {
                stopEvent.Set();
                serverThread.Join(1000);
                serverThread = null;
                stopEvent = null;
            }
            if (mutex != null)
            {
                mutex.ReleaseMutex();
                mutex.Dispose();
                mutex = null;
            }
        }

        private static void SendToFirstInstance(string[] args)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    client.Connect(2000);
                    var writer = new BinaryWriter(client);
                    writer.Write(args.Length);
                    foreach (string arg in args)
                    {
                        // File names are made absolute, as the first instance runs in another folder.
                        writer.Write(File.Exists(arg) ? Path.GetFullPath(arg) : arg);
                    }
                    writer.Flush();
                    client.WaitForPipeDrain();
                }
            }
            catch (TimeoutException)
            {
                // The first instance is not listening (hung or exiting): this launch is dropped.
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Server thread: accepts one client at a time and reads a count followed by that many strings.
        /// </summary>
        private static void Serve()
        {
            ManualResetEvent stop = stopEvent;
            while (!stop.WaitOne(0))
            {
                try
                {
                    using (var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        IAsyncResult pending = server.BeginWaitForConnection(null, null);
                        if (WaitHandle.WaitAny(new[] { pending.AsyncWaitHandle, stop }) == 1)
                        {
                            return;
                        }
                        server.EndWaitForConnection(pending);
                        var reader = new BinaryReader(server);
                        int count = reader.ReadInt32();
                        var args = new List<string>();
                        for (int i = 0; i < count && i < 1000; i++)
                        {
                            args.Add(reader.ReadString());
                        }
                        Deliver(args, stop);
                    }
                }
                catch (Exception)
                {
                    // A broken or garbled client, or a pipe that could not be created: this thread must
                    // not take the app down, so wait a little and listen again.
                    stop.WaitOne(200);
                }
            }
        }

        /// <summary>
        /// Queues the arguments to the application's dispatcher, waiting for the application object
        /// to exist if a launch arrives before it is created.
        /// </summary>
        private static void Deliver(IList<string> args, WaitHandle stop)
        {
            Application app = Application.Current;
            while (app == null && !stop.WaitOne(100))
            {
                app = Application.Current;
            }
            if (app != null)
            {
                app.Dispatcher.BeginInvoke((Action)(() => ((TApplication)app).SignalExternalCommandLineArgs(args)));
            }
        }
    }
}
