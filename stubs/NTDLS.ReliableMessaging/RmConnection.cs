// Stand-in for the maker's NTDLS.ReliableMessaging library: one TCP connection carrying length-framed JSON
// envelopes. Each frame is a 4-byte little-endian length and the envelope's UTF-8 JSON, passed through the
// cryptography provider.
using Newtonsoft.Json;
using System.Net.Sockets;

namespace NTDLS.ReliableMessaging
{
    internal enum RmKind
    {
        Query,
        Reply,
        Notification,
        Error
    }

    internal class RmEnvelope
    {
        public Guid Id { get; set; }
        public RmKind Kind { get; set; }
        /// <summary>The full name of the message's type (not assembly-qualified).</summary>
        public string TypeName { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
    }

    internal class RmConnection
    {
        private readonly TcpClient _tcpClient;
        private readonly NetworkStream _stream;
        private readonly object _writeLock = new();

        public RmConnection(TcpClient tcpClient, object? parameter)
        {
            _tcpClient = tcpClient;
            _tcpClient.NoDelay = true;
            _stream = tcpClient.GetStream();
            Context = new RmContext(Guid.NewGuid(), parameter);
        }

        public RmContext Context { get; }

        /// <summary>Read with <see cref="Receive"/> holding this lock, so the provider can be changed between frames.</summary>
        public object ReadLock { get; } = new();

        public IRmCryptographyProvider? CryptographyProvider { get; set; }

        public static RmEnvelope Wrap(RmKind kind, Guid id, object message) => new()
        {
            Id = id,
            Kind = kind,
            TypeName = message.GetType().FullName ?? string.Empty,
            Body = JsonConvert.SerializeObject(message)
        };

        public void Send(RmEnvelope envelope)
        {
            lock (_writeLock)
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(envelope));
                var provider = CryptographyProvider;
                if (provider != null)
                {
                    bytes = provider.Encrypt(Context, bytes);
                }
                _stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
            }
        }

        /// <summary>Reads one raw frame; null once the connection is closed.</summary>
        public byte[]? ReceiveFrame()
        {
            var header = ReadExactly(4);
            if (header == null)
            {
                return null;
            }
            int length = BitConverter.ToInt32(header, 0);
            if (length < 0)
            {
                throw new InvalidDataException("The frame length is not valid.");
            }
            return ReadExactly(length);
        }

        public RmEnvelope Open(byte[] frame)
        {
            var provider = CryptographyProvider;
            if (provider != null)
            {
                frame = provider.Decrypt(Context, frame);
            }
            return JsonConvert.DeserializeObject<RmEnvelope>(System.Text.Encoding.UTF8.GetString(frame))
                ?? throw new InvalidDataException("The frame holds no message.");
        }

        private byte[]? ReadExactly(int count)
        {
            var buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = _stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    return null;
                }
                offset += read;
            }
            return buffer;
        }

        public void Close()
        {
            try { _tcpClient.Close(); } catch { }
        }
    }
}
