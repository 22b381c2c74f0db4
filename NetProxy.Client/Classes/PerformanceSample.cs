namespace NetProxy.Client.Classes
{
    /// <summary>
    /// The rates of one proxy (or of all) at one moment: bytes a second each way, and the open connections.
    /// </summary>
    public class PerformanceSample
    {
        public PerformanceSample(DateTime time, double sendRate, double receiveRate, int connections)
        {
            Time = time;
            SendRate = sendRate;
            ReceiveRate = receiveRate;
            Connections = connections;
        }

        public DateTime Time { get; }
        public double SendRate { get; }
        public double ReceiveRate { get; }
        public int Connections { get; }
    }
}
