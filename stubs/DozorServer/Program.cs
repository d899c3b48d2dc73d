// Stand-in for the central-station "Dozor" server the ArmCross client logs into (the real one is not available).
// It does not command real alarm panels: devices, events and alarms live in memory, loaded from seed.json.
// Transport as the client's NetService expects it (../../shared notes: protocol.md): a raw "GET /?user=..&pass=md5hex"
// handshake answered in one write with the code last, then unmasked 0x81 text frames both ways and ping 89 01 01 -> 8A 01 01.
// Usage: DozorServer [port (9000)] [seed file (seed.json next to the program)]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace DozorServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9000;
            string seed = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "seed.json");
            var store = new Store(File.ReadAllText(seed));
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"DozorServer stand-in listening on 127.0.0.1:{port}, data from {seed}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new Connection(client, store).Run()) { IsBackground = true }.Start();
            }
        }
    }

    public class Connection
    {
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly Store store;

        public JsonObject User;

        public Connection(TcpClient client, Store store)
        {
            this.client = client;
            this.store = store;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                var head = new List<byte>();
                while (head.Count < 4 || head[^1] != '\n' || head[^2] != '\r' || head[^3] != '\n' || head[^4] != '\r')
                    head.Add(Read(1)[0]);
                int code = store.Login(Encoding.UTF8.GetString(head.ToArray()), out User);
                Write(Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {code}\r\n\r\n"));
                Console.WriteLine($"login {User?["login"]}: {code}");
                while (code == 1)
                {
                    byte b = Read(1)[0];
                    if (b == 0x89)
                    {
                        Read(2);
                        Write(new byte[] { 0x8A, 0x01, 0x01 });
                    }
                    else if (b == 0x81)
                    {
                        long length = Read(1)[0];
                        if (length == 0x7E) length = Number(Read(2));
                        else if (length == 0x7F) length = Number(Read(8));
                        // a network's round trip: the client keeps a request's id only after its Send returns
                        Thread.Sleep(15);
                        store.Handle(this, Encoding.UTF8.GetString(Read((int)length)));
                    }
                    else break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"connection closed: {e.Message}");
            }
            store.Leave(this);
            client.Close();
        }

        public void Send(string json)
        {
            byte[] payload = Encoding.UTF8.GetBytes(json);
            var frame = new List<byte> { 0x81 };
            if (payload.Length <= 125) frame.Add((byte)payload.Length);
            else if (payload.Length <= 0xFFFF) frame.AddRange(new byte[] { 0x7E, (byte)(payload.Length >> 8), (byte)payload.Length });
            else
            {
                frame.Add(0x7F);
                for (int i = 7; i >= 0; i--) frame.Add((byte)((long)payload.Length >> (8 * i)));
            }
            frame.AddRange(payload);
            Write(frame.ToArray());
        }

        private void Write(byte[] bytes)
        {
            lock (stream)
            {
                try
                {
                    stream.Write(bytes);
                }
                catch (Exception)
                {
                }
            }
        }

        private byte[] Read(int count)
        {
            var buffer = new byte[count];
            stream.ReadExactly(buffer);
            return buffer;
        }

        private static long Number(byte[] bigEndian) => bigEndian.Aggregate(0L, (n, b) => (n << 8) | b);
    }
}
