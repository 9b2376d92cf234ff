/*
 * Supplies what the tunnel tests run against. It starts the stub server once, runs an echo service
 * that answers TCP and UDP on one shared port number, and provides TCP and UDP visitors that send
 * text and read the echo back. It also probes whether a UDP port is free and polls for a
 * condition. The echo port is what the tests pass to TunnelManager as the local port, so public
 * traffic must cross the tunnel to reach it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace MisaDex.Tests
{
    /// <summary>
    /// What the tunnel tests run against: the stub server on the port that test.runsettings gives
    /// MISADEX_SERVER_URL, a local echo service on one port for TCP and UDP, and a visitor.
    /// </summary>
    internal static class Local
    {
        /// <summary>
        /// Lazy runs the start once per test process, so every test class can call StartStub
        /// without binding the API port twice. A missing variable makes new Uri throw, and Lazy
        /// then rethrows that same exception on each later read of Value.
        /// </summary>
        private static readonly Lazy<bool> Stub = new Lazy<bool>(() =>
        {
            MisaDexServer.Server.Start(new Uri(Environment.GetEnvironmentVariable("MISADEX_SERVER_URL")).Port, "127.0.0.1");
            return true;
        });

        public static void StartStub() => _ = Stub.Value;

        /// <summary>
        /// Takes a free TCP port from the system and keeps it only if UDP can bind the same number;
        /// otherwise it stops that listener and tries another. This gives the both-protocol test
        /// one port for each kind of traffic.
        /// </summary>
        public static int StartEcho()
        {
            while (true)
            {
                var tcp = new TcpListener(IPAddress.Loopback, 0);
                tcp.Start();
                int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
                UdpClient udp;
                try
                {
                    udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
                }
                catch (SocketException)
                {
                    tcp.Stop();
                    continue;
                }
                Task.Run(async () =>
                {
                    while (true)
                    {
                        var client = await tcp.AcceptTcpClientAsync();
                        // Each accepted connection writes back what it reads until the peer
                        // closes.
                        _ = client.GetStream().CopyToAsync(client.GetStream());
                    }
                });
                Task.Run(async () =>
                {
                    while (true)
                    {
                        var datagram = await udp.ReceiveAsync();
                        // Replies to whichever endpoint sent the datagram, so through the tunnel
                        // the echo goes back to the tunnel's socket.
                        await udp.SendAsync(datagram.Buffer, datagram.Buffer.Length, datagram.RemoteEndPoint);
                    }
                });
                return port;
            }
        }

        public static Task<string> TcpVisitAsync(string host, int port, string text) => Task.Run(() =>
        {
            using (var visitor = new TcpClient(host, port))
            {
                var stream = visitor.GetStream();
                stream.ReadTimeout = 10000;
                var data = Encoding.UTF8.GetBytes(text);
                stream.Write(data, 0, data.Length);
                int read = 0;
                // Reads until as many bytes have come back as were sent, or until the peer closes
                // (n becomes 0). n starts at 1 so that the first pass runs. For "first visitor"
                // (13 bytes) it stops at 13. A missing echo throws an IOException after the 10 s
                // ReadTimeout.
                for (int n = 1; read < data.Length && n > 0; read += n) n = stream.Read(data, read, data.Length - read);
                return Encoding.UTF8.GetString(data, 0, read);
            }
        });

        public static string UdpVisit(UdpClient visitor, string host, int port, string text)
        {
            visitor.Client.ReceiveTimeout = 10000;
            var data = Encoding.UTF8.GetBytes(text);
            visitor.Send(data, data.Length, host, port);
            IPEndPoint from = null;
            // Receive throws a SocketException after 10 s without a datagram, and it accepts the
            // reply from any sender.
            return Encoding.UTF8.GetString(visitor.Receive(ref from));
        }

        // Sends a datagram to the public port and returns the port that the tunnel's local UDP socket
        // delivered it to the service from.
        public static int UdpChannelPort(UdpClient visitor, UdpClient service, ConnectResponse session)
        {
            service.Client.ReceiveTimeout = 10000;
            visitor.Send(new byte[] { 1 }, 1, session.server_host, session.remote_port);
            IPEndPoint from = null;
            service.Receive(ref from);
            return from.Port;
        }

        // Mono's UdpClient binds with SO_REUSEADDR, so the check binds a socket that does not.
        public static bool UdpPortIsFree(int port)
        {
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                    socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
                }
                return true;
            }
            catch (SocketException)
            {
                // A failed bind is taken to mean some socket still holds the port.
                return false;
            }
        }

        public static async Task WaitUntil(Func<bool> condition, int seconds = 10)
        {
            // Polls every 50 ms and returns either when the condition holds or when time runs out,
            // without failing. That is why callers assert the condition again afterwards.
            for (var end = DateTime.Now.AddSeconds(seconds); !condition() && DateTime.Now < end; ) await Task.Delay(50);
        }
    }
}
