/*
 * Drives TunnelManager end to end against the stub server and the local echo service. TCP, UDP and
 * both-protocol tunnels must carry visitors' data and their echoes. A release or a stop must close
 * the public port, end open visits and free the tunnel's local UDP socket. Saved credentials must
 * get the same port back, and a wrong token must fail and leave the manager disconnected.
 * HeartbeatTests sits in its own class and waits for the first heartbeat acknowledgement in the
 * log.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace MisaDex.Tests
{
    public class TunnelManagerTests
    {
        public TunnelManagerTests()
        {
            // xUnit builds the class for each test; only the first call starts the stub, and later
            // calls reuse it.
            Local.StartStub();
        }

        [Fact]
        public async Task TcpTunnelForwardsEachVisitorUntilDisconnect()
        {
            int localPort = Local.StartEcho();
            var manager = new TunnelManager();
            // With no client_id and no token, the stub creates a new account with a fresh port.
            var session = await manager.ConnectAsync(localPort, "tcp", null, null);

            Assert.Equal(TunnelState.Connected, manager.State);
            Assert.Same(session, manager.ActiveSession);
            Assert.NotEmpty(session.client_id);
            Assert.NotEmpty(session.token);
            Assert.True(session.remote_port > 0);

            // The two visitors connect at once, so each needs its own forwarded channel. WhenAll
            // keeps the results in call order, so the array matches whichever visit finishes
            // first.
            var echoes = await Task.WhenAll(
                Local.TcpVisitAsync(session.server_host, session.remote_port, "first visitor"),
                Local.TcpVisitAsync(session.server_host, session.remote_port, "second visitor"));
            Assert.Equal(new[] { "first visitor", "second visitor" }, echoes);

            await manager.DisconnectAsync(true);
            Assert.Equal(TunnelState.Disconnected, manager.State);
            Assert.Null(manager.ActiveSession);
            // After the release the stub stops the public listener, so a new connection is
            // expected to be refused.
            Assert.Throws<SocketException>(() => new TcpClient(session.server_host, session.remote_port));
        }

        [Fact]
        public async Task StoppingWithoutAReleaseEndsAnOpenTcpVisit()
        {
            int localPort = Local.StartEcho();
            var manager = new TunnelManager();
            var session = await manager.ConnectAsync(localPort, "tcp", null, null);
            using (var visitor = new TcpClient(session.server_host, session.remote_port))
            {
                var stream = visitor.GetStream();
                stream.ReadTimeout = 10000;
                stream.Write(new byte[] { 7 }, 0, 1);
                Assert.Equal(7, stream.ReadByte());
                // With false no release is sent, yet the open visit is expected to end: the
                // visitor reads end of stream (-1) instead of timing out.
                await manager.DisconnectAsync(false);
                Assert.Equal(-1, stream.ReadByte());
            }
        }

        [Fact]
        public async Task AccountKeepsItsPortAndAWrongTokenIsRefused()
        {
            var manager = new TunnelManager();
            var first = await manager.ConnectAsync(8080, "tcp", null, null);
            await manager.DisconnectAsync(true);

            // Passing the saved credentials reuses the account, and the stub keeps an account's
            // port, so both values must match.
            var again = await manager.ConnectAsync(8080, "tcp", first.client_id, first.token);
            Assert.Equal(first.client_id, again.client_id);
            Assert.Equal(first.remote_port, again.remote_port);
            await manager.DisconnectAsync(true);

            // The stub answers a wrong token with status 200 and an error body. The manager is
            // expected to raise an exception whose message carries that text.
            var error = await Assert.ThrowsAnyAsync<Exception>(() => manager.ConnectAsync(8080, "tcp", first.client_id, "wrong"));
            Assert.Contains("unknown client_id or wrong token", error.Message);
            // Polling first gives the manager time to reach Disconnected if it updates its state
            // after the exception reaches the test.
            await Local.WaitUntil(() => manager.State == TunnelState.Disconnected);
            Assert.Equal(TunnelState.Disconnected, manager.State);
        }

        [Fact]
        public async Task UdpTunnelCarriesEachDatagramAndItsEcho()
        {
            int localPort = Local.StartEcho();
            var manager = new TunnelManager();
            var session = await manager.ConnectAsync(localPort, "udp", null, null);

            using (var visitor = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // One visitor sends both datagrams from a single endpoint, so each echo must find
                // its way back to that same endpoint.
                Assert.Equal("first datagram", Local.UdpVisit(visitor, session.server_host, session.remote_port, "first datagram"));
                Assert.Equal("second datagram", Local.UdpVisit(visitor, session.server_host, session.remote_port, "second datagram"));
            }
            await manager.DisconnectAsync(true);
        }

        [Fact]
        public async Task UdpDataChannelFreesItsLocalSocketWhenTheServerClosesItOrTheTunnelStops()
        {
            var manager = new TunnelManager();
            // A bare UDP socket plays the service and never replies, so the test can read the port
            // of the tunnel's local socket that delivers to it.
            using (var service = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var visitor = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int servicePort = ((IPEndPoint)service.Client.LocalEndPoint).Port;
                var session = await manager.ConnectAsync(servicePort, "udp", null, null);

                // the server closes the data channel (a release from elsewhere) while the tunnel stays up
                int channelPort = Local.UdpChannelPort(visitor, service, session);
                using (var web = new WebClient())
                {
                    // The release goes straight to the stub's API with the session's credentials,
                    // not through the manager. The stub therefore closes every channel of the
                    // account while the manager still counts as connected.
                    await web.UploadStringTaskAsync(Environment.GetEnvironmentVariable("MISADEX_SERVER_URL") + "/api/release",
                        $"{{\"client_id\":\"{session.client_id}\",\"token\":\"{session.token}\"}}");
                }
                await Local.WaitUntil(() => Local.UdpPortIsFree(channelPort));
                Assert.True(Local.UdpPortIsFree(channelPort));
                Assert.Equal(TunnelState.Connected, manager.State);

                // the tunnel stops without a release while the data channel waits for the server
                await manager.DisconnectAsync(false);
                // Reconnecting with the same account gives a new data channel and a new local
                // socket, whose port is probed next.
                session = await manager.ConnectAsync(servicePort, "udp", session.client_id, session.token);
                channelPort = Local.UdpChannelPort(visitor, service, session);
                // This time only the client stops and the stub keeps its side open, so freeing the
                // socket must come from the manager alone.
                await manager.DisconnectAsync(false);
                await Local.WaitUntil(() => Local.UdpPortIsFree(channelPort));
                Assert.True(Local.UdpPortIsFree(channelPort));
            }
        }

        [Fact]
        public async Task BothCarriesTcpAndUdpOnOnePublicPort()
        {
            int localPort = Local.StartEcho();
            var manager = new TunnelManager();
            // With both, the stub opens a TCP listener and a UDP socket on the same port number,
            // each behind its own service.
            var session = await manager.ConnectAsync(localPort, "both", null, null);

            Assert.Equal("tcp visitor", await Local.TcpVisitAsync(session.server_host, session.remote_port, "tcp visitor"));
            using (var visitor = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                Assert.Equal("udp visitor", Local.UdpVisit(visitor, session.server_host, session.remote_port, "udp visitor"));
            }
            await manager.DisconnectAsync(true);
        }
    }

    // A class of its own, so that its minute runs beside the other tests.
    public class HeartbeatTests
    {
        /// <summary>
        /// Waits up to 75 seconds for a log line that ends in the acknowledgement text; the final
        /// assert fails if the line never came.
        /// </summary>
        [Fact]
        public async Task ServerAcknowledgesTheFirstHeartbeat()
        {
            Local.StartStub();
            var logs = new ConcurrentQueue<string>();
            var manager = new TunnelManager();
            // ConcurrentQueue accepts lines logged from other threads while WaitUntil reads them.
            manager.OnLog += logs.Enqueue;
            await manager.ConnectAsync(8080, "tcp", null, null);

            await Local.WaitUntil(() => logs.Any(line => line.EndsWith("heartbeat acknowledged by server")), 75);
            await manager.DisconnectAsync(true);
            Assert.Contains(logs, line => line.EndsWith("heartbeat acknowledged by server"));
        }
    }
}
