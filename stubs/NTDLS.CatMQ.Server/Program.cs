// Stand-in for the maker's CatMQ message broker program (not served by any registry): starts the broker of Broker.cs
// on a port and keeps it running until it is told to stop.
using System.Runtime.InteropServices;

namespace NTDLS.CatMQ.Server
{
    /// <summary>
    /// The broker: NTDLS.CatMQ.Server [port (45784)] [folder of the persistent queues (./queues)]. Stops on Ctrl+C or SIGTERM.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 45784;
            var folder = Path.GetFullPath(args.Length > 1 ? args[1] : "queues");

            var broker = new Broker(folder);
            broker.Start(port);
            Console.WriteLine($"The message broker listens on port {port}; its persistent queues are in {folder}.");

            using var stopping = new ManualResetEventSlim(false);
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, o => { o.Cancel = true; stopping.Set(); });
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, o => { o.Cancel = true; stopping.Set(); });
            stopping.Wait();
            broker.Stop();
        }
    }
}
