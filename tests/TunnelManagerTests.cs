using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace MisaDex.Tests
{
    public class TunnelManagerTests
    {
        public TunnelManagerTests()
        {
            Local.StartStub();
        }

        [Fact]
        public async Task TcpTunnelForwardsEachVisitorUntilDisconnect()
        {
            int localPort = Local.StartEcho();
            var manager = new TunnelManager();
            var session = await manager.ConnectAsync(localPort, "tcp", null, null);

            Assert.Equal(TunnelState.Connected, manager.State);
            Assert.Same(session, manager.ActiveSession);
            Assert.NotEmpty(session.client_id);
            Assert.NotEmpty(session.token);
            Assert.True(session.remote_port > 0);

            var echoes = await Task.WhenAll(
                Local.TcpVisitAsync(session.server_host, session.remote_port, "first visitor"),
                Local.TcpVisitAsync(session.server_host, session.remote_port, "second visitor"));
            Assert.Equal(new[] { "first visitor", "second visitor" }, echoes);

            await manager.DisconnectAsync(true);
            Assert.Equal(TunnelState.Disconnected, manager.State);
            Assert.Null(manager.ActiveSession);
            Assert.Throws<SocketException>(() => new TcpClient(session.server_host, session.remote_port));
        }

        [Fact]
        public async Task AccountKeepsItsPortAndAWrongTokenIsRefused()
        {
            var manager = new TunnelManager();
            var first = await manager.ConnectAsync(8080, "tcp", null, null);
            await manager.DisconnectAsync(true);

            var again = await manager.ConnectAsync(8080, "tcp", first.client_id, first.token);
            Assert.Equal(first.client_id, again.client_id);
            Assert.Equal(first.remote_port, again.remote_port);
            await manager.DisconnectAsync(true);

            var error = await Assert.ThrowsAnyAsync<Exception>(() => manager.ConnectAsync(8080, "tcp", first.client_id, "wrong"));
            Assert.Contains("unknown client_id or wrong token", error.Message);
            await Local.WaitUntil(() => manager.State == TunnelState.Disconnected);
            Assert.Equal(TunnelState.Disconnected, manager.State);
        }
    }
}
