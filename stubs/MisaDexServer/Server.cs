/*
 * A stand-in for the MisaDex server, not the real service, written from TunnelManager's own code so
 * that the client can connect and forward traffic on one machine. It answers the web API (POST
 * /api/connect, /api/heartbeat and /api/release with JSON bodies) and the tunnel port that carries
 * control and data channels, and opens each account's public TCP and/or UDP side. It binds
 * 127.0.0.1 only and keeps its accounts in memory.
 * Usage: MisaDexServer [api_port (default 5080)] [server_host given out (default 127.0.0.1)]
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MisaDexServer
{
    public static class Server
    {
        private class Account
        {
            public string Id;
            public string Token;
            public int Port;
            public TcpListener Tcp;
            public UdpClient Udp;
            public readonly List<Service> Services = new List<Service>();
            public readonly List<TcpClient> Channels = new List<TcpClient>();
        }

        private class Service
        {
            public Account Account;
            public bool IsTcp;
            public string Hash;
            public string Key;
            public TcpClient Control;
            public readonly Queue<TcpClient> Visitors = new Queue<TcpClient>();
            public NetworkStream UdpData;
            public bool UdpAsked;
            public readonly List<byte[]> Pending = new List<byte[]>();
        }

        private static readonly object Gate = new object();
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();
        private static readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
        // services by the SHA-256 of their name, and by the session key of their control channel
        private static readonly Dictionary<string, Service> ServicesByHash = new Dictionary<string, Service>();
        private static readonly Dictionary<string, Service> ServicesByKey = new Dictionary<string, Service>();
        private static string _serverHost;
        private static int _controlPort;

        public static void Main(string[] args)
        {
            int apiPort = args.Length > 0 ? int.Parse(args[0]) : 5080;
            Start(apiPort, args.Length > 1 ? args[1] : "127.0.0.1");
            Console.WriteLine($"MisaDex stub server: API at http://127.0.0.1:{apiPort}, tunnel port {_controlPort}");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int apiPort, string serverHost)
        {
            _serverHost = serverHost;
            var api = new TcpListener(IPAddress.Loopback, apiPort);
            api.Start();
            var tunnel = new TcpListener(IPAddress.Loopback, 0);
            tunnel.Start();
            _controlPort = ((IPEndPoint)tunnel.LocalEndpoint).Port;
            AcceptLoop(api, ServeApiAsync);
            AcceptLoop(tunnel, ServeTunnelAsync);
        }

        private static async void AcceptLoop(TcpListener listener, Func<TcpClient, Task> serve)
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    client.NoDelay = true;
                    _ = Task.Run(() => serve(client));
                }
            }
            catch { } // the listener was stopped
        }

        // ---- web API: one HTTP/1.1 request a connection ----

        private static async Task ServeApiAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var head = new List<byte>();
                    while (head.Count < 4 || Encoding.ASCII.GetString(head.ToArray(), head.Count - 4, 4) != "\r\n\r\n")
                    {
                        int b = stream.ReadByte();
                        if (b < 0) return;
                        head.Add((byte)b);
                    }
                    string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    int length = 0;
                    foreach (var line in lines)
                    {
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15).Trim());
                        if (line.StartsWith("Expect: 100-continue", StringComparison.OrdinalIgnoreCase)) await WriteAsync(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                    }
                    var body = new byte[length];
                    await ReadExactAsync(stream, body);
                    var request = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body)) ?? new Dictionary<string, object>();
                    int code;
                    object answer;
                    lock (Gate)
                    {
                        code = Handle(lines[0].Split(' ')[1], request, out answer);
                    }
                    byte[] json = Encoding.UTF8.GetBytes(Json.Serialize(answer));
                    await WriteAsync(stream, Encoding.ASCII.GetBytes($"HTTP/1.1 {code} {(code == 200 ? "OK" : "Error")}\r\nContent-Type: application/json\r\nContent-Length: {json.Length}\r\nConnection: close\r\n\r\n"));
                    await WriteAsync(stream, json);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"api request failed: {ex.Message}");
                }
            }
        }

        private static int Handle(string path, Dictionary<string, object> request, out object answer)
        {
            string clientId = request.TryGetValue("client_id", out var id) ? id as string : null;
            string token = request.TryGetValue("token", out var tok) ? tok as string : null;
            Accounts.TryGetValue(clientId ?? "", out var account);
            bool known = account != null && account.Token == token;
            answer = new Dictionary<string, object> { ["status"] = "error", ["message"] = "unknown client_id or wrong token" };

            if (path == "/api/connect")
            {
                if (clientId == null)
                {
                    account = new Account { Id = RandomHex(8), Token = RandomHex(16), Port = FreePort() };
                    Accounts[account.Id] = account;
                }
                else if (!known)
                {
                    return 200;
                }
                string protocol = request.TryGetValue("protocol", out var p) ? p as string : null;
                Open(account, (protocol ?? "both").ToLowerInvariant());
                answer = new Dictionary<string, object>
                {
                    ["status"] = "ok", ["client_id"] = account.Id, ["token"] = account.Token,
                    ["remote_port"] = account.Port, ["assigned_port"] = account.Port,
                    ["server_host"] = _serverHost, ["control_port"] = _controlPort, ["protocol"] = protocol
                };
                return 200;
            }
            if (path != "/api/heartbeat" && path != "/api/release")
            {
                answer = new Dictionary<string, object> { ["status"] = "error", ["message"] = "not found" };
                return 404;
            }
            if (!known) return 403;
            if (path == "/api/release") Close(account);
            answer = new Dictionary<string, object> { ["status"] = "ok" };
            return 200;
        }

        // ---- an account's public side ----

        private static void Open(Account account, string mode)
        {
            Close(account);
            bool both = mode == "both";
            if (both || mode == "tcp")
            {
                var service = AddService(account, both ? account.Id + "_tcp" : account.Id, true);
                account.Tcp = new TcpListener(IPAddress.Loopback, account.Port);
                account.Tcp.Start();
                AcceptLoop(account.Tcp, visitor =>
                {
                    lock (Gate)
                    {
                        account.Channels.Add(visitor);
                        service.Visitors.Enqueue(visitor);
                        Signal(service);
                    }
                    return Task.CompletedTask;
                });
            }
            if (both || mode == "udp")
            {
                var service = AddService(account, both ? account.Id + "_udp" : account.Id, false);
                account.Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, account.Port));
                ReceiveDatagrams(account.Udp, service);
            }
        }

        private static Service AddService(Account account, string name, bool isTcp)
        {
            var service = new Service { Account = account, IsTcp = isTcp, Hash = Hex(Sha256(Encoding.UTF8.GetBytes(name))) };
            ServicesByHash[service.Hash] = service;
            account.Services.Add(service);
            return service;
        }

        // Closes the public listeners and every control, data and visitor connection; the account stays.
        private static void Close(Account account)
        {
            account.Tcp?.Stop();
            account.Udp?.Close();
            account.Tcp = null;
            account.Udp = null;
            foreach (var channel in account.Channels) channel.Close();
            account.Channels.Clear();
            foreach (var service in account.Services)
            {
                ServicesByHash.Remove(service.Hash);
                if (service.Key != null) ServicesByKey.Remove(service.Key);
            }
            account.Services.Clear();
        }

        private static async void ReceiveDatagrams(UdpClient udp, Service service)
        {
            try
            {
                while (true)
                {
                    var datagram = await udp.ReceiveAsync();
                    // byte 12, u32 0, the sender's IPv4 address and port, the payload length, the payload
                    var frame = new byte[13 + datagram.Buffer.Length];
                    frame[0] = 12;
                    datagram.RemoteEndPoint.Address.GetAddressBytes().CopyTo(frame, 5);
                    BitConverter.GetBytes((ushort)datagram.RemoteEndPoint.Port).CopyTo(frame, 9);
                    BitConverter.GetBytes((ushort)datagram.Buffer.Length).CopyTo(frame, 11);
                    datagram.Buffer.CopyTo(frame, 13);
                    lock (Gate)
                    {
                        service.Pending.Add(frame);
                        FlushUdp(service);
                    }
                }
            }
            catch { } // closed by a release
        }

        // Sends the waiting datagrams over the udp data channel, or asks once for one when none is open.
        private static void FlushUdp(Service service)
        {
            if (service.Pending.Count == 0) return;
            if (service.UdpData == null)
            {
                if (!service.UdpAsked) service.UdpAsked = Signal(service);
                return;
            }
            var frames = service.Pending.ToArray();
            service.Pending.Clear();
            try
            {
                foreach (var frame in frames) service.UdpData.Write(frame, 0, frame.Length);
            }
            catch
            {
                service.UdpData = null;
                service.UdpAsked = false;
            }
        }

        // Asks the client for a data channel: u32 0 on the service's control channel, if one is up.
        private static bool Signal(Service service)
        {
            if (service.Control == null) return false;
            try
            {
                service.Control.GetStream().Write(new byte[4], 0, 4);
                return true;
            }
            catch
            {
                service.Control = null;
                return false;
            }
        }

        // ---- the tunnel port ----

        private static async Task ServeTunnelAsync(TcpClient client)
        {
            try
            {
                // u32 kind (0 control, 1 data), version byte 1, then the service hash or a session key
                var hello = new byte[37];
                var stream = client.GetStream();
                await ReadExactAsync(stream, hello);
                string id = BitConverter.ToString(hello, 5, 32).Replace("-", "");
                if (BitConverter.ToUInt32(hello, 0) == 0) await ServeControlAsync(client, stream, id);
                else await ServeDataAsync(client, stream, id);
            }
            catch { }
            client.Close();
        }

        private static async Task ServeControlAsync(TcpClient client, NetworkStream stream, string serviceHash)
        {
            var nonce = new byte[32];
            Rng.GetBytes(nonce);
            var challenge = new byte[37];
            challenge[4] = 1;
            nonce.CopyTo(challenge, 5);
            await WriteAsync(stream, challenge);
            var answer = new byte[32];
            await ReadExactAsync(stream, answer);

            Service service;
            lock (Gate)
            {
                ServicesByHash.TryGetValue(serviceHash, out service);
                bool valid = service != null
                    && Hex(answer) == Hex(Sha256(Encoding.UTF8.GetBytes(service.Account.Token).Concat(nonce).ToArray()));
                stream.Write(BitConverter.GetBytes(valid ? 0u : 1u), 0, 4);
                if (!valid) return;

                // a newer control channel replaces the older one
                service.Control?.Close();
                if (service.Key != null) ServicesByKey.Remove(service.Key);
                service.Control = client;
                service.Key = Hex(answer);
                ServicesByKey[service.Key] = service;
                service.Account.Channels.Add(client);
                for (int i = 0; i < service.Visitors.Count; i++) Signal(service);
                service.UdpAsked = false;
                FlushUdp(service);
            }
            while (await stream.ReadAsync(new byte[64], 0, 64) > 0) { }
            lock (Gate)
            {
                if (service.Control == client) service.Control = null;
            }
        }

        private static async Task ServeDataAsync(TcpClient client, NetworkStream stream, string key)
        {
            Service service;
            TcpClient visitor = null;
            lock (Gate)
            {
                if (!ServicesByKey.TryGetValue(key, out service)) return;
                if (service.IsTcp && service.Visitors.Count > 0) visitor = service.Visitors.Dequeue();
                // tcp: 0 when paired with the oldest waiting visitor; udp: 1
                stream.Write(BitConverter.GetBytes(service.IsTcp && visitor != null ? 0u : 1u), 0, 4);
                if (service.IsTcp && visitor == null) return;
                service.Account.Channels.Add(client);
                if (!service.IsTcp)
                {
                    service.UdpData = stream;
                    FlushUdp(service);
                }
            }

            try
            {
                if (visitor != null)
                {
                    var visitorStream = visitor.GetStream();
                    await Task.WhenAny(stream.CopyToAsync(visitorStream), visitorStream.CopyToAsync(stream));
                    return;
                }
                // datagrams back from the client, framed as they were sent, go out of the public UDP socket
                var type = new byte[1];
                while (await stream.ReadAsync(type, 0, 1) == 1)
                {
                    var header = new byte[type[0]];
                    await ReadExactAsync(stream, header);
                    if (header.Length < 12) continue;
                    var payload = new byte[BitConverter.ToUInt16(header, 10)];
                    await ReadExactAsync(stream, payload);
                    var to = new IPEndPoint(new IPAddress(header.Skip(4).Take(4).ToArray()), BitConverter.ToUInt16(header, 8));
                    await service.Account.Udp.SendAsync(payload, payload.Length, to);
                }
            }
            finally
            {
                visitor?.Close();
                lock (Gate)
                {
                    if (service.UdpData == stream)
                    {
                        service.UdpData = null;
                        service.UdpAsked = false;
                    }
                    service.Account.Channels.Remove(client);
                    service.Account.Channels.Remove(visitor);
                }
            }
        }

        // ---- helpers ----

        private static int FreePort()
        {
            while (true)
            {
                var tcp = new TcpListener(IPAddress.Loopback, 0);
                tcp.Start();
                int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
                try
                {
                    new UdpClient(new IPEndPoint(IPAddress.Loopback, port)).Close();
                    return port;
                }
                catch (SocketException) { }
                finally
                {
                    tcp.Stop();
                }
            }
        }

        private static async Task ReadExactAsync(NetworkStream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                n = await stream.ReadAsync(buffer, read, buffer.Length - read);
                if (n == 0) throw new System.IO.EndOfStreamException();
            }
        }

        private static Task WriteAsync(NetworkStream stream, byte[] data) => stream.WriteAsync(data, 0, data.Length);

        private static byte[] Sha256(byte[] data)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(data);
        }

        private static string Hex(byte[] data) => BitConverter.ToString(data).Replace("-", "");

        private static string RandomHex(int length)
        {
            var bytes = new byte[length];
            Rng.GetBytes(bytes);
            return Hex(bytes).ToLowerInvariant();
        }
    }
}
