/*
 * Starts the service manager, then blocks the main thread until SIGINT or SIGTERM arrives. After
 * that it stops the manager and shuts logging down last.
 */
using System.Runtime.InteropServices;

namespace NetProxy.Service
{
    public static class Program
    {
        /// <summary>
        /// Runs the service until Ctrl+C or SIGTERM.
        /// </summary>
        public static void Main()
        {
            var serviceManager = new NpServiceManager();
            serviceManager.Start();

            using var stopping = new ManualResetEventSlim(false);
            // Setting Cancel to true keeps the runtime from ending the process on the signal, so
            // Main can return from Wait and run the stop steps itself.
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, o => { o.Cancel = true; stopping.Set(); });
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, o => { o.Cancel = true; stopping.Set(); });
            stopping.Wait();

            serviceManager.Stop();
            Singletons.ShutdownLogging();
        }
    }
}
