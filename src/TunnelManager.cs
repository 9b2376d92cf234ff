/*
 * Runs the client side of a port-forwarding tunnel: ConnectAsync registers with a web API over
 * HTTP, then starts background control channels that authenticate to the returned host over TCP.
 * On each signal from the server, a control channel opens a data channel that relays one TCP
 * connection, or a stream of UDP datagrams, to a service on the local loopback port. The state,
 * the active session, the heartbeat timer and one CancellationTokenSource are shared by all these
 * tasks, and cancelling that source in DisconnectAsync is what ends every channel. While
 * connected, a timer posts a heartbeat every minute. Progress and state changes leave only through
 * the OnLog and OnStateChanged events, which can be raised on background threads.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace MisaDex
{
    /// <summary>
    /// Holds at most one tunnel session at a time; ConnectAsync and DisconnectAsync move State
    /// through Connecting, Connected, Error, Disconnecting and Disconnected.
    /// </summary>
    public class TunnelManager
    {
        /// <summary>
        /// Read once, when the class is first used; if the environment variable is unset, the fixed
        /// default is used instead. The connect, heartbeat and release paths are appended to this
        /// base.
        /// </summary>
        private static readonly string ServerApiUrl = Environment.GetEnvironmentVariable("MISADEX_SERVER_URL") ?? "http://misadex.example";

        /// <summary>
        /// Shared by the connect, heartbeat and release calls, so the 15-second timeout set in the
        /// constructor applies to all three.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly JavaScriptSerializer _serializer;

        /// <summary>
        /// Created only after a successful registration; DisconnectAsync disposes it first, so no
        /// heartbeat is sent once a stop has begun.
        /// </summary>
        private Timer _heartbeatTimer;
        /// <summary>
        /// One source per session. Every control and data channel receives its token, so a single
        /// Cancel stops them all.
        /// </summary>
        private CancellationTokenSource _cts; // used to cancel tunnel channels

        // events to decouple UI updates from tool manager
        public event Action<string> OnLog;
        /// <summary>
        /// Raised from whichever thread changes the state, including background tasks, so UI
        /// subscribers must marshal to their own thread.
        /// </summary>
        public event Action<TunnelState> OnStateChanged;

        // current operating state and session data
        public TunnelState State { get; private set; }
        /// <summary>
        /// Set only after the server answers with status "ok"; DisconnectAsync always clears it
        /// back to null.
        /// </summary>
        public ConnectResponse ActiveSession { get; private set; }

        public TunnelManager()
        {
            State = TunnelState.Disconnected;
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(15) // tighter web api timeout
            };
            _serializer = new JavaScriptSerializer();
        }

        private void SetState(TunnelState newState)
        {
            // State is assigned before the event fires, so a handler that reads State sees the new
            // value.
            State = newState;
            OnStateChanged?.Invoke(newState);
        }

        private void Log(string message)
        {
            // Prefixes local wall-clock time, for example "[14:03:09] stopping tunnel...". Channel
            // tasks call this from thread-pool threads.
            string logLine = $"[{DateTime.Now:HH:mm:ss}] {message}";
            OnLog?.Invoke(logLine);
        }

        public async Task<ConnectResponse> ConnectAsync(int localPort, string protocol, string clientId, string token)
        {
            // A second call while a session is starting or running returns the current session
            // instead of starting another. During Connecting, that session can still be null.
            if (State == TunnelState.Connecting || State == TunnelState.Connected)
            {
                return ActiveSession;
            }

            SetState(TunnelState.Connecting);
            Log($"starting tunnel for local port {localPort} (protocol: {protocol})...");

            // Read by the finally block: any exit other than the successful return schedules a
            // cleanup.
            bool startupSuccess = false;

            try
            {
                // step 1: call server web api to register and reserve public ports
                Log("sending tunnel registration request (misadex.example)...");

                // Blank or whitespace-only credentials are sent as null rather than empty strings,
                // and non-blank ones are trimmed.
                var requestBody = new ConnectRequest
                {
                    client_id = string.IsNullOrWhiteSpace(clientId) ? null : clientId.Trim(),
                    token = string.IsNullOrWhiteSpace(token) ? null : token.Trim(),
                    local_port = localPort,
                    protocol = protocol
                };

                string jsonPayload = _serializer.Serialize(requestBody);
                var httpContent = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{ServerApiUrl}/api/connect", httpContent);
                string responseContent = await response.Content.ReadAsStringAsync();

                // A non-success HTTP status fails startup with the raw response body in the
                // message, before any JSON parsing is attempted.
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"server responded with error (http {(int)response.StatusCode}): {responseContent}");
                }

                var res = _serializer.Deserialize<ConnectResponse>(responseContent);
                // Even an HTTP 200 counts as a failure unless the parsed body says status "ok";
                // the server's message is used when present.
                if (res == null || res.status != "ok")
                {
                    string serverMessage = res != null && !string.IsNullOrEmpty(res.message) ? res.message : "unknown server response";
                    throw new Exception($"registration error: {serverMessage}");
                }

                ActiveSession = res;
                Log($"tunnel registered, public address: {res.server_host}:{res.remote_port}");
                Log($"account id: {res.client_id}");

                // step 2: initialize internal tunneling engine (c# native background streams)
                _cts = new CancellationTokenSource();
                // The token is captured once here, so every channel started below stops together
                // when this source is cancelled.
                var ct = _cts.Token;

                // A missing protocol in the server reply means both. The comparison is
                // case-insensitive, so "TCP" selects the TCP-only branch.
                string mode = (res.protocol ?? "both").ToLower();
                Log($"starting in-process tunneling engine...");

                if (mode == "both")
                {
                    // With both protocols, two independent control channels run, and their service
                    // names get "_tcp" and "_udp" suffixes. Single-protocol modes use the plain
                    // client id.
                    _ = Task.Run(() => RunControlChannel(res.server_host, res.control_port, $"{res.client_id}_tcp", res.token, localPort, isTcp: true, ct), ct);
                    _ = Task.Run(() => RunControlChannel(res.server_host, res.control_port, $"{res.client_id}_udp", res.token, localPort, isTcp: false, ct), ct);
                }
                else if (mode == "tcp")
                {
                    _ = Task.Run(() => RunControlChannel(res.server_host, res.control_port, res.client_id, res.token, localPort, isTcp: true, ct), ct);
                }
                else if (mode == "udp")
                {
                    _ = Task.Run(() => RunControlChannel(res.server_host, res.control_port, res.client_id, res.token, localPort, isTcp: false, ct), ct);
                }

                // setup heartbeat server every 60 seconds
                _heartbeatTimer = new Timer(async _ => await SendHeartbeatAsync(), null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));

                // The heartbeat timer just created first fires 60 seconds from now and then every
                // 60 seconds; SendHeartbeatAsync itself does nothing unless this Connected state
                // and a session are present.
                SetState(TunnelState.Connected);
                Log($"tunnel active and ready to forward traffic");

                startupSuccess = true;
                return res;
            }
            catch (Exception ex)
            {
                // The error is logged and the state set to Error before the exception is rethrown
                // to the caller.
                Log($"error during startup: {ex.Message.ToLowerInvariant()}");
                SetState(TunnelState.Error);
                throw;
            }
            finally
            {
                if (!startupSuccess)
                {
                    // Runs in the background without sending a release request. It moves the state
                    // from Error (or Connecting) through Disconnecting to Disconnected, and it
                    // disposes any timer or token source created before the failure.
                    _ = Task.Run(() => DisconnectAsync(false));
                }
            }
        }

        // ==========================================
        // IN-PROCESS TUNNEL CHANNEL ENGINE
        // ==========================================

        private async Task RunControlChannel(string host, int controlPort, string serviceName, string token, int localPort, bool isTcp, CancellationToken ct)
        {
            // Reconnect delay, doubled after each failed attempt and capped at 10 seconds: the
            // waits go 1s, 2s, 4s, 8s, 10s, 10s, and so on. A successful authorization resets it
            // to 1 second.
            int nextBackoffMs = 1000;

            // Each pass opens a fresh TCP connection, authenticates, and then reads signals until
            // the connection drops or the token is cancelled.
            while (!ct.IsCancellationRequested)
            {
                TcpClient controlClient = null;
                CancellationTokenRegistration closeOnCancel = default(CancellationTokenRegistration);
                try
                {
                    controlClient = new TcpClient();
                    closeOnCancel = ct.Register(controlClient.Close); // a pending read ignores ct
                    controlClient.NoDelay = true;
                    await controlClient.ConnectAsync(host, controlPort);
                    controlClient.NoDelay = true;
                    
                    var controlStream = controlClient.GetStream();

                    // 1. performs challenge-response authorization
                    byte[] serviceBytes = Encoding.UTF8.GetBytes(serviceName);
                    byte[] serviceHash;
                    // The service is identified by the 32-byte SHA-256 hash of its UTF-8 name, not
                    // by the name itself.
                    using (var sha = SHA256.Create())
                    {
                        serviceHash = sha.ComputeHash(serviceBytes);
                    }

                    // Opening frame of 37 bytes: a leading byte, four bytes, then the service hash
                    // at offset 5.
                    byte[] authRequest = new byte[1 + 4 + 32];
                    authRequest[0] = 0x00;
                    authRequest[1] = 0x00;
                    authRequest[2] = 0x00;
                    authRequest[3] = 0x00;
                    authRequest[4] = 0x01;
                    Buffer.BlockCopy(serviceHash, 0, authRequest, 5, 32);

                    await controlStream.WriteAsync(authRequest, 0, authRequest.Length, ct);
                    await controlStream.FlushAsync(ct);

                    byte[] challengeResponse = new byte[1 + 4 + 32];
                    // The server replies with a frame of the same 37-byte shape; only its last 32
                    // bytes, starting at offset 5, are used, as the challenge.
                    await ReadExactAsync(controlStream, challengeResponse, 37, ct);

                    byte[] serverChallenge = new byte[32];
                    Buffer.BlockCopy(challengeResponse, 5, serverChallenge, 0, 32);

                    byte[] tokenBytes = Encoding.UTF8.GetBytes(token);
                    // Session key is SHA-256 over the token's UTF-8 bytes followed by the 32-byte
                    // challenge. The same key authenticates every data channel this control
                    // connection starts.
                    byte[] combined = new byte[tokenBytes.Length + 32];
                    Buffer.BlockCopy(tokenBytes, 0, combined, 0, tokenBytes.Length);
                    Buffer.BlockCopy(serverChallenge, 0, combined, tokenBytes.Length, 32);

                    byte[] sessionKey;
                    using (var sha = SHA256.Create())
                    {
                        sessionKey = sha.ComputeHash(combined);
                    }

                    await controlStream.WriteAsync(sessionKey, 0, sessionKey.Length, ct);
                    await controlStream.FlushAsync(ct);

                    byte[] authAckHeader = new byte[4];
                    await ReadExactAsync(controlStream, authAckHeader, 4, ct);

                    // BitConverter uses the host's byte order. Any nonzero status throws, and the
                    // general catch below turns that into a logged reconnect.
                    uint statusCode = BitConverter.ToUInt32(authAckHeader, 0);
                    if (statusCode != 0)
                    {
                        throw new Exception($"server rejected service authorization {serviceName} (code: {statusCode})");
                    }

                    Log($"control channel ({(isTcp ? "tcp" : "udp")}) successfully connected to server");
                    nextBackoffMs = 1000; // reset backoff on successful connect

                    // 2. message loop waiting for signals
                    byte[] signal = new byte[4];
                    // Each signal is a 4-byte value. Zero starts a data channel, one is ignored,
                    // and other values are read and dropped.
                    while (!ct.IsCancellationRequested)
                    {
                        await ReadExactAsync(controlStream, signal, 4, ct);
                        uint sig = BitConverter.ToUInt32(signal, 0);

                        if (sig == 0) // signal: new connection waiting
                        {
                            // Each data-channel task gets its own copy of the key array.
                            var sessionKeyCopy = (byte[])sessionKey.Clone();

                            if (isTcp)
                            {
                                _ = Task.Run(() => RunDataChannelTcp(host, controlPort, sessionKeyCopy, localPort, ct), ct);
                            }
                            else
                            {
                                _ = Task.Run(() => RunDataChannelUdp(host, controlPort, sessionKeyCopy, localPort, ct), ct);
                            }
                        }
                        else if (sig == 1) // signal: heartbeat
                        {
                            // ignore silently
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the whole channel with no reconnect and no log line.
                    break;
                }
                catch (Exception ex)
                {
                    // A socket error raised because the cancel callback closed the client is
                    // treated as a stop, not as a failure.
                    if (ct.IsCancellationRequested) break;
                    Log($"channel ({(isTcp ? "tcp" : "udp")}) interrupted: {ex.Message.ToLowerInvariant()}. reconnecting in {nextBackoffMs / 1000}s...");
                }
                finally
                {
                    // The registration is disposed before the client is closed, so a later cancel
                    // no longer calls back into this client.
                    closeOnCancel.Dispose();
                    if (controlClient != null)
                    {
                        try { controlClient.Close(); } catch { }
                    }
                }

                if (ct.IsCancellationRequested) break;

                try
                {
                    // A cancel during the wait throws, and the catch below ends the loop. The
                    // doubling happens only after a full wait.
                    await Task.Delay(nextBackoffMs, ct);
                    nextBackoffMs = Math.Min(nextBackoffMs * 2, 10000);
                }
                catch
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Relays one TCP connection: it authenticates a new socket to the server's control port
        /// with the session key, then pipes bytes to and from the local service until either side
        /// ends.
        /// </summary>
        private async Task RunDataChannelTcp(string host, int controlPort, byte[] sessionKey, int localPort, CancellationToken ct)
        {
            TcpClient remoteClient = null;
            TcpClient targetClient = null;
            CancellationTokenRegistration closeOnCancel = default(CancellationTokenRegistration);

            try
            {
                remoteClient = new TcpClient();
                closeOnCancel = ct.Register(remoteClient.Close); // a pending read ignores ct
                remoteClient.NoDelay = true;
                await remoteClient.ConnectAsync(host, controlPort);
                remoteClient.NoDelay = true;

                var remoteStream = remoteClient.GetStream();

                // send data channel header
                byte[] dataHeader = new byte[1 + 4 + 32];
                // Data-channel frame has the same 37-byte shape as the control handshake. It
                // differs in its leading byte, and it carries the session key at offset 5.
                dataHeader[0] = 0x01;
                dataHeader[4] = 0x01;
                Buffer.BlockCopy(sessionKey, 0, dataHeader, 5, 32);

                await remoteStream.WriteAsync(dataHeader, 0, dataHeader.Length, ct);
                await remoteStream.FlushAsync(ct);

                // read upstream handshake status: 4-byte uint32 status code
                byte[] connectStatus = new byte[4];
                await ReadExactAsync(remoteStream, connectStatus, 4, ct);

                uint status = BitConverter.ToUInt32(connectStatus, 0);
                // A nonzero status ends this channel silently; the finally block still closes the
                // remote socket.
                if (status != 0)
                {
                    return;
                }

                // open connection to local service
                targetClient = new TcpClient();
                // The local service is always reached on the IPv4 loopback address. If it refuses
                // the connection, the exception is swallowed and the remote side is closed.
                targetClient.NoDelay = true;
                await targetClient.ConnectAsync("127.0.0.1", localPort);
                targetClient.NoDelay = true;

                var targetStream = targetClient.GetStream();

                // bidirectional copy
                var task1 = remoteStream.CopyToAsync(targetStream, 65536, ct);
                var task2 = targetStream.CopyToAsync(remoteStream, 65536, ct);

                // Waiting for either direction is enough: the finally block then closes both
                // sockets, which ends the other copy.
                await Task.WhenAny(task1, task2);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // quiet failure for normal close or timeout
            }
            finally
            {
                closeOnCancel.Dispose();
                if (targetClient != null)
                {
                    try { targetClient.Close(); } catch { }
                }
                if (remoteClient != null)
                {
                    try { remoteClient.Close(); } catch { }
                }
            }
        }

        /// <summary>
        /// Relays UDP over one TCP data connection. Datagrams from the server arrive framed with
        /// the remote sender's address, port and length and are sent to the local service. The
        /// local service's replies go back framed in the same way to the last remote sender seen.
        /// </summary>
        private async Task RunDataChannelUdp(string host, int controlPort, byte[] sessionKey, int localPort, CancellationToken ct)
        {
            TcpClient remoteClient = null;
            UdpClient localUdp = null;
            CancellationTokenRegistration closeOnCancel = default(CancellationTokenRegistration);

            try
            {
                remoteClient = new TcpClient();
                closeOnCancel = ct.Register(remoteClient.Close); // a pending read ignores ct
                remoteClient.NoDelay = true;
                await remoteClient.ConnectAsync(host, controlPort);
                remoteClient.NoDelay = true;

                var remoteStream = remoteClient.GetStream();

                // 1. initialization and data header
                byte[] dataHeader = new byte[1 + 4 + 32];
                dataHeader[0] = 0x01;
                dataHeader[4] = 0x01;
                Buffer.BlockCopy(sessionKey, 0, dataHeader, 5, 32);

                await remoteStream.WriteAsync(dataHeader, 0, dataHeader.Length, ct);
                await remoteStream.FlushAsync(ct);

                // 2. read the 4-byte handshake status
                byte[] udpReady = new byte[4];
                // Waits for the four status bytes before the UDP relay starts.
                await ReadExactAsync(remoteStream, udpReady, 4, ct);

                // Bound to an ephemeral loopback port. The local service's replies come back to
                // this socket, and the task below picks them up.
                localUdp = new UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
                var localEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, localPort);
                // Serializes writes to the TCP stream so that a header and its payload always go
                // out back to back.
                SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
                // Written by the TCP reading loop and read by the UDP task. Replies always go to
                // the most recent remote sender, and local datagrams that arrive before any server
                // packet are dropped.
                System.Net.IPEndPoint lastRemoteSender = null;

                var recvFromTcpTask = Task.Run(async () =>
                {
                    try
                    {
                        while (!ct.IsCancellationRequested)
                        {
                            var udpResult = await localUdp.ReceiveAsync();
                            var remoteEP = lastRemoteSender;
                            if (remoteEP != null && udpResult.Buffer != null && udpResult.Buffer.Length > 0)
                            {
                                byte[] addrBytes = remoteEP.Address.GetAddressBytes();
                                // Only IPv4 senders fit the 4-byte address field; replies to other
                                // address families are not forwarded.
                                if (addrBytes.Length == 4)
                                {
                                    // The 13-byte header is a leading byte of 12, meaning 12
                                    // header bytes follow: four zero bytes, the IPv4 address at
                                    // offset 5, the port at 9 and the payload length at 11. The
                                    // reading loop below parses the same layout.
                                    byte[] header = new byte[1 + 4 + 4 + 2 + 2];
                                    header[0] = 12;
                                    header[1] = 0x00;
                                    header[2] = 0x00;
                                    header[3] = 0x00;
                                    header[4] = 0x00;
                                    Buffer.BlockCopy(addrBytes, 0, header, 5, 4);

                                    byte[] portBytes = BitConverter.GetBytes((ushort)remoteEP.Port);
                                    header[9] = portBytes[0];
                                    header[10] = portBytes[1];

                                    // Length is cast to ushort, so it fits payloads up to 65535
                                    // bytes, which covers the largest IPv4 UDP datagram.
                                    byte[] lenBytes = BitConverter.GetBytes((ushort)udpResult.Buffer.Length);
                                    header[11] = lenBytes[0];
                                    header[12] = lenBytes[1];

                                    await sendLock.WaitAsync(ct);
                                    try
                                    {
                                        await remoteStream.WriteAsync(header, 0, header.Length, ct);
                                        await remoteStream.WriteAsync(udpResult.Buffer, 0, udpResult.Buffer.Length, ct);
                                        await remoteStream.FlushAsync(ct);
                                    }
                                    finally
                                    {
                                        sendLock.Release();
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }, ct);

                // recv from tcp (server) and send to local udp (local service)
                while (!ct.IsCancellationRequested)
                {
                    // The first byte of each frame gives how many header bytes follow; end of
                    // stream ends the relay.
                    int typeInt = remoteStream.ReadByte();
                    if (typeInt < 0) break;

                    byte type = (byte)typeInt;
                    byte[] fixedHeader = new byte[type];
                    await ReadExactAsync(remoteStream, fixedHeader, type, ct);

                    // Headers shorter than 12 bytes are consumed and ignored, so the stream stays
                    // aligned on frame boundaries. For a header of length 12, the address sits at
                    // header offset 4, the port at 8 and the payload length at 10.
                    if (type >= 12)
                    {
                        byte[] ipBytes = new byte[4];
                        Buffer.BlockCopy(fixedHeader, 4, ipBytes, 0, 4);
                        var remoteIP = new System.Net.IPAddress(ipBytes);
                        ushort remotePort = BitConverter.ToUInt16(fixedHeader, 8);
                        ushort dataLen = BitConverter.ToUInt16(fixedHeader, 10);

                        // Every server frame updates the reply target, so with several remote
                        // senders, replies follow whichever one sent last.
                        lastRemoteSender = new System.Net.IPEndPoint(remoteIP, remotePort);

                        byte[] dataBuf = new byte[dataLen];
                        await ReadExactAsync(remoteStream, dataBuf, dataLen, ct);

                        await localUdp.SendAsync(dataBuf, dataBuf.Length, localEndPoint);
                    }
                }

                localUdp.Close(); // ends the local receive, which would otherwise wait forever
                await recvFromTcpTask;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
            finally
            {
                closeOnCancel.Dispose();
                if (localUdp != null)
                {
                    try { localUdp.Close(); } catch { }
                }
                if (remoteClient != null)
                {
                    try { remoteClient.Close(); } catch { }
                }
            }
        }

        /// <summary>
        /// Reads until the buffer holds exactly count bytes, across as many partial reads as
        /// needed; a count of zero returns at once. A closed stream before that point throws
        /// EndOfStreamException, which makes a control channel reconnect.
        /// </summary>
        private static async Task ReadExactAsync(Stream stream, byte[] buffer, int count, CancellationToken ct)
        {
            int bytesRead = 0;
            while (bytesRead < count)
            {
                int read = await stream.ReadAsync(buffer, bytesRead, count - bytesRead, ct);
                if (read == 0) throw new EndOfStreamException();
                bytesRead += read;
            }
        }

        // sends periodic heartbeat to the server to keep state alive
        private async Task SendHeartbeatAsync()
        {
            // The timer can fire during a stop or before the session is set; this check makes
            // those ticks do nothing.
            if (ActiveSession == null || State != TunnelState.Connected) return;

            try
            {
                var hbBody = new HeartbeatRequest
                {
                    client_id = ActiveSession.client_id,
                    token = ActiveSession.token
                };

                string jsonPayload = _serializer.Serialize(hbBody);
                var httpContent = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{ServerApiUrl}/api/heartbeat", httpContent);
                // Only success is logged; a non-success status is ignored without a message.
                if (response.IsSuccessStatusCode)
                {
                    Log("heartbeat acknowledged by server");
                }
            }
            catch (Exception ex)
            {
                // Every failure is caught here, because this method runs from a timer callback
                // where an escaping exception would have no caller to receive it.
                Log($"heartbeat error: {ex.Message.ToLowerInvariant()}");
            }
        }

        // disconnects channel and cleans up
        public async Task DisconnectAsync(bool sendRelease)
        {
            // A repeated stop is a no-op. From any other state, the stop runs and ends in
            // Disconnected.
            if (State == TunnelState.Disconnected) return;
            SetState(TunnelState.Disconnecting);
            Log("stopping tunnel...");

            try
            {
                // 1. stop background timers
                if (_heartbeatTimer != null)
                {
                    _heartbeatTimer.Dispose();
                    _heartbeatTimer = null;
                }

                // 2. cancel data tasks
                if (_cts != null)
                {
                    // Cancelling fires each channel's close-on-cancel registration, which closes
                    // its socket, so pending reads fail and every loop exits.
                    try { _cts.Cancel(); } catch { }
                    _cts.Dispose();
                    _cts = null;
                }

                // 3. release ports on the server
                if (sendRelease && ActiveSession != null)
                {
                    try
                    {
                        var relBody = new ReleaseRequest
                        {
                            client_id = ActiveSession.client_id,
                            token = ActiveSession.token
                        };
                        string payload = _serializer.Serialize(relBody);
                        var content = new StringContent(payload, Encoding.UTF8, "application/json");

                        await _httpClient.PostAsync($"{ServerApiUrl}/api/release", content);
                        Log("server session released successfully");
                    }
                    catch (Exception ex)
                    {
                        Log($"failed to notify server of release: {ex.Message.ToLowerInvariant()}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"error during stop: {ex.Message.ToLowerInvariant()}");
            }
            finally
            {
                // Runs even if a cleanup step throws, so a later ConnectAsync always finds a
                // Disconnected state with no session.
                ActiveSession = null;
                SetState(TunnelState.Disconnected);
                Log("tunnel stopped");
            }
        }
    }
}
