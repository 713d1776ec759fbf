namespace LantaLin.Core.Hub;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

/// <summary>
/// Listens for "go fetch" from the hub over MQTT: connects to the broker's port 8883,
/// speaks MQTT 3.1.1 at it by hand - CONNECT, SUBSCRIBE, then keeps the TCP
/// connection up with pings - and raises <see cref="NudgeEvent.Nudge"/> each time
/// the hub publishes on the shared topic.
/// </summary>
public sealed class MqttNudges : IHubNudges
{
    /// <summary>
    /// CONNACK return codes 1–5 of MQTT 3.1.1. Any other code is reported by its number.
    /// </summary>
    private static readonly Dictionary<byte, string> Refusals = new()
    {
        [1] = "unacceptable protocol version",
        [2] = "client ID rejected",
        [3] = "server unavailable",
        [4] = "bad username or password",
        [5] = "not authorised",
    };

    private readonly Endpoint endpoint;
    private readonly TimeSpan keepAlive;
    private readonly TimeSpan retryAfter;
    private readonly TimeSpan maximumRetry;
    private readonly TimeSpan stableAfter;
    private readonly TimeProvider time;
    private readonly Lock gate = new();
    private Channel<NudgeEvent>? events;
    private CancellationTokenSource? stopping;

    public MqttNudges(
        HubMqtt settings,
        TimeSpan? keepAlive = null,
        TimeSpan? retryAfter = null,
        TimeSpan? maximumRetry = null,
        TimeSpan? stableAfter = null,
        TimeProvider? time = null)
    {
        this.Settings = settings;
        this.endpoint = Endpoint.Parse(settings.Url);
        this.keepAlive = keepAlive ?? TimeSpan.FromSeconds(60);
        this.retryAfter = retryAfter ?? TimeSpan.FromSeconds(5);
        this.maximumRetry = maximumRetry ?? TimeSpan.FromMinutes(15);
        this.stableAfter = stableAfter ?? TimeSpan.FromSeconds(60);
        this.time = time ?? TimeProvider.System;
    }

    public HubMqtt Settings { get; }

    public ChannelReader<NudgeEvent> Start()
    {
        // Start creates a fresh channel and token each time it is called. Stop acts on the latest
        // pair.
        var channel = Channel.CreateUnbounded<NudgeEvent>(new UnboundedChannelOptions { SingleReader = true });
        var stop = new CancellationTokenSource();
        using (this.gate.EnterScope())
        {
            this.events = channel;
            this.stopping = stop;
        }

        if (this.endpoint is null)
        {
            // A bad address is known from the first moment - there's no point
            // retrying it, so say so once and stop.
            channel.Writer.TryWrite(new NudgeEvent.NotListening(
                "The hub's broker address isn't mqtts://."));
            channel.Writer.TryComplete();
        }
        else
        {
            // The run is not awaited. Its only output is what it writes to the channel.
            _ = Task.Run(() => this.RunAsync(this.endpoint, channel.Writer, stop.Token));
        }

        return channel.Reader;
    }

    public void Stop()
    {
        using (this.gate.EnterScope())
        {
            this.stopping?.Cancel();
            // Completing the writer ends the reader. Later TryWrite calls from the run loop then
            // return false and are dropped.
            this.events?.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Keeps a connection alive until <paramref name="stop"/> fires. A quiet
    /// connection hears nothing; the pings keep the broker from deciding it's gone.
    ///
    /// Failures aren't retried by whoever listens: the wait gets longer with each
    /// one (<see cref="retryAfter"/>, doubling, capped at
    /// <see cref="maximumRetry"/>) and a connection that stayed up for
    /// <see cref="stableAfter"/> counts as good news, so the count goes back to the
    /// start. A broker that refuses is different - nothing will go right on its
    /// own - so that backs off at the cap from the first repeat as well.
    ///
    /// The channel, unlike the socket, outlives the session: stopping the listener
    /// is what ends it.
    /// </summary>
    private async Task RunAsync(Endpoint endpoint, ChannelWriter<NudgeEvent> events, CancellationToken stop)
    {
        var failures = 0;
        while (!stop.IsCancellationRequested)
        {
            Drop drop;
            // The session is disposed before the wait, so no socket stays open during the backoff.
            using (var session = new Session(this, events))
            {
                drop = await session.RunAsync(endpoint, stop);
            }

            // After a stop no NotListening is written, and the loop ends without waiting.
            if (stop.IsCancellationRequested)
            {
                return;
            }

            events.TryWrite(new NudgeEvent.NotListening(drop.Reason));
            // Lasted is set only once the subscription was acknowledged. A connection that never
            // got that far always counts as one more failure. A stable one resets to 1, not 0, so
            // the next wait is exactly retryAfter.
            failures = drop.Lasted is { } lasted && lasted >= stableAfter ? 1 : failures + 1;
            if (drop.Refused)
            {
                failures = Math.Max(failures, 10);
            }

            // Wait is retryAfter × 2^(failures − 1), with the exponent capped at 20 so the product
            // stays finite. With the defaults that gives 5 s, 10 s, 20 s … 640 s, and then 1280 s,
            // which is cut to the 15-minute cap. A refusal forces failures to at least 10, which
            // gives 5 s × 512 = 2560 s, so it always waits the full cap.
            var pause = this.retryAfter * Math.Pow(2, Math.Min(failures - 1, 20));
            try
            {
                await Task.Delay(pause < this.maximumRetry ? pause : this.maximumRetry, this.time, stop);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>Where the broker is, lifted out of its <c>mqtts://</c> address.</summary>
    public sealed record Endpoint(string Host, int Port, bool Secure)
    {
        private static readonly string[] ThisComputer = ["localhost", "127.0.0.1", "::1"];

        /// <summary>
        /// Only <c>mqtts://</c> is spoken over the TLS listener, and over the open
        /// <c>mqtt://</c> one - which the broker still serves - only from the
        /// computer itself, where nobody is: a password crosses that wire in the
        /// clear, so the LAN is not enough. Anything else, and any address that
        /// isn't one, is no address at all.
        /// </summary>
        public static Endpoint? Parse(string text)
        {
            // Credentials come from the settings, so an address carrying its own user info is
            // refused.
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
                || uri.IdnHost.Length == 0
                || uri.UserInfo.Length > 0)
            {
                return null;
            }

            var host = uri.IdnHost;
            bool secure;
            if (uri.Scheme == "mqtts")
            {
                secure = true;
            }
            else if (uri.Scheme == "mqtt" && ThisComputer.Contains(host))
            {
                secure = false;
            }
            else
            {
                return null;
            }

            // Uri knows no default port for these schemes and reports -1. In that case 8883 is
            // used for TLS and 1883 for the open listener.
            return new Endpoint(host, uri.Port >= 0 ? uri.Port : (secure ? 8883 : 1883), secure);
        }
    }

    /// <summary>Why a connection finally stopped, and whether the broker was the cause.</summary>
    private sealed record Drop(string Reason, bool Refused, TimeSpan? Lasted);

    /// <summary>One connection's worth of MQTT, and everything holding it up.</summary>
    private sealed class Session(MqttNudges owner, ChannelWriter<NudgeEvent> events) : IDisposable
    {
        private readonly TcpClient tcp = new();
        private readonly CancellationTokenSource dropped = new();
        private readonly SemaphoreSlim writing = new(1, 1);
        private readonly List<byte> received = [];
        private readonly Lock gate = new();
        private SslStream? tls;
        private Stream? stream;
        private long lastHeard;
        private long? subscribedAt;
        private string? reason;
        private bool refused;

        public async Task<Drop> RunAsync(Endpoint endpoint, CancellationToken stop)
        {
            // If the subscription isn't acknowledged within a third of the
            // keep-alive, the connection is failed: the listener would be
            // advertising a guarantee it doesn't have.
            using var _ = owner.time.CreateTimer(static obj =>
            {
                var session = (Session)obj!;
                lock (session.gate)
                {
                    if (session.subscribedAt is not null)
                    {
                        return;
                    }
                }

                session.Fail("The broker didn't answer.");
            }, this, owner.keepAlive / 3, Timeout.InfiniteTimeSpan);

            // When stopped, say goodbye to the broker and drop the session.
            using var stopped = stop.Register(() => this.SayGoodbyeAsync());
            if (await this.ConnectAsync(endpoint))
            {
                // Set before pinging starts, so the first silence check measures from the moment
                // of connecting rather than from zero.
                lock (gate)
                {
                    lastHeard = owner.time.GetTimestamp();
                }

                // A fresh ID for each connection.
                var identifier = "lantalin-windows-" + Guid.NewGuid().ToString("N")[..12];
                // The CONNECT keep-alive field is a 16-bit count of seconds, so the value is
                // clamped to 0–65535. The default 60 s goes as 60.
                var seconds = (ushort)Math.Clamp(owner.keepAlive.TotalSeconds, 0, ushort.MaxValue);
                await this.SendAsync(MqttPacket.Connect(identifier, owner.Settings.Username, owner.Settings.Password, seconds));
                // Pings run alongside the receive loop. The receive loop only returns once the
                // connection is over.
                var pinging = this.PingAsync();
                await this.ReceiveAsync();
                // Cancels `dropped` so the ping loop ends. A reason already recorded is kept,
                // because the first reason wins.
                this.Fail("Stopped.");
                await pinging;
            }

            lock (this.gate)
            {
                return new Drop(
                    this.reason ?? "Stopped.",
                    this.refused,
                    this.subscribedAt is { } at ? owner.time.GetElapsedTime(at) : null);
            }
        }

        /// <summary>
        /// Tells the broker goodbye while the connection can still carry it, then
        /// ends the session.
        /// </summary>
        private async Task SayGoodbyeAsync()
        {
            bool open;
            lock (this.gate)
            {
                open = this.reason is null && this.stream is not null;
            }

            if (open)
            {
                // Bounded to two seconds, so the goodbye can never be what keeps
                // the process from leaving.
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await this.SendAsync(MqttPacket.Disconnect, limit.Token);
            }

            this.Fail("Stopped.");
        }

        private async Task<bool> ConnectAsync(Endpoint endpoint)
        {
            try
            {
                await tcp.ConnectAsync(endpoint.Host, endpoint.Port, dropped.Token);
                Stream open = tcp.GetStream();
                if (endpoint.Secure)
                {
                    tls = new SslStream(open);
                    await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = endpoint.Host }, dropped.Token);
                    open = tls;
                }

                lock (gate)
                {
                    stream = open;
                    // If a failure or stop arrived during the handshake, the stream is still
                    // recorded, but the session doesn't go on.
                    return reason is null;
                }
            }
            catch (OperationCanceledException)
            {
                // Only `dropped` cancels here, and only Fail cancels `dropped`, so a reason is
                // already recorded.
                return false;
            }
            catch (Exception exception)
            {
                this.Fail("Couldn't reach the broker: " + exception.Message);
                return false;
            }
        }

        private async Task ReceiveAsync()
        {
            var buffer = new byte[64 * 1024];
            try
            {
                while (true)
                {
                    var read = await stream!.ReadAsync(buffer, dropped.Token);
                    if (read == 0)
                    {
                        this.Fail("The broker closed the connection.");
                        return;
                    }

                    received.AddRange(buffer.AsSpan(0, read));
                    lock (gate)
                    {
                        // Any bytes count as hearing from the broker, not only ping replies.
                        lastHeard = owner.time.GetTimestamp();
                    }

                    if (await this.HandlePacketsAsync() is false)
                    {
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                this.Fail("Lost the broker: " + exception.Message);
            }
        }

        /// <summary>Returns <see langword="false"/> when the connection is over.</summary>
        private async Task<bool> HandlePacketsAsync()
        {
            while (true)
            {
                MqttPacket? packet;
                try
                {
                    packet = MqttPacket.Read(received);
                }
                catch (MqttPacket.Malformed)
                {
                    this.Fail("The broker sent something that isn't MQTT.");
                    return false;
                }

                // No whole packet is buffered yet, so the loop waits for more bytes.
                if (packet is null)
                {
                    return true;
                }

                switch (packet)
                {
                    case MqttPacket.ConnectAcknowledged { Code: 0 }:
                        await this.SendAsync(MqttPacket.Subscribe(owner.Settings.Topic, 1));
                        break;

                    case MqttPacket.ConnectAcknowledged refused:
                        this.Fail("The broker refused the login: " + (Refusals.GetValueOrDefault(refused.Code) ?? $"code {refused.Code}") + ".", refusedLogin: true);
                        return false;

                    // MQTT 3.1.1 SUBACK uses 0x80 for a failed subscription; lower values are the
                    // granted QoS.
                    case MqttPacket.SubscribeAcknowledged { Granted.Count: > 0 } ack when ack.Granted[0] < 128:
                        lock (this.gate)
                        {
                            subscribedAt = owner.time.GetTimestamp();
                        }

                        events.TryWrite(new NudgeEvent.Listening());
                        break;

                    case MqttPacket.SubscribeAcknowledged:
                        // A refused subscription is flagged like a refused login, so the retry
                        // waits the full cap.
                        this.Fail("The broker refused to let this PC listen for prints.", refusedLogin: true);
                        return false;

                    case MqttPacket.Publish publish:
                        // A packet ID is present only for QoS above 0. The acknowledgement goes
                        // out for every such publish, even one on another topic.
                        if (publish.PacketId is { } identifier)
                        {
                            await this.SendAsync(MqttPacket.PublishAcknowledgement(identifier));
                        }

                        // Only an exact match on the configured topic raises a nudge.
                        if (publish.Topic == owner.Settings.Topic)
                        {
                            events.TryWrite(new NudgeEvent.Nudge());
                        }

                        break;
                }

                // A send inside this loop can fail the session. This check stops any further
                // packets from being handled after that.
                lock (gate)
                {
                    if (reason is not null)
                    {
                        return false;
                    }
                }
            }
        }

        private async Task PingAsync()
        {
            try
            {
                // With the default 60 s keep-alive, a ping goes out every 45 s.
                using var timer = new PeriodicTimer(owner.keepAlive * 3 / 4, owner.time);
                while (await timer.WaitForNextTickAsync(dropped.Token))
                {
                    // Silence beyond 1.5 × keep-alive (90 s by default) ends the session. The long
                    // is read with Volatile.Read rather than under the gate.
                    if (owner.time.GetElapsedTime(Volatile.Read(ref lastHeard)) > owner.keepAlive * 3 / 2)
                    {
                        this.Fail("The broker stopped answering.");
                        return;
                    }

                    await this.SendAsync(MqttPacket.Ping);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task SendAsync(byte[] packet, CancellationToken? cancellation = null)
        {
            // The goodbye passes its own two-second token, so it still goes out even though
            // `dropped` is about to be cancelled.
            var token = cancellation ?? dropped.Token;
            Stream? open;
            lock (gate)
            {
                open = stream;
            }

            // Nothing is connected yet, so the packet is dropped silently.
            if (open is null)
            {
                return;
            }

            try
            {
                // Subscribe, acknowledgements, pings and the goodbye can be sent from different
                // tasks. This one-at-a-time gate keeps their bytes from interleaving on the
                // stream.
                await writing.WaitAsync(token);
                try
                {
                    await open.WriteAsync(packet, token);
                    await open.FlushAsync(token);
                }
                finally
                {
                    writing.Release();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                this.Fail("Lost the broker: " + exception.Message);
            }
        }

        /// <summary>
        /// First reason wins - "Stopped." on top of a real failure would hide it -
        /// and the socket closes, which is how every send and read stops waiting.
        /// </summary>
        private void Fail(string why, bool refusedLogin = false)
        {
            lock (this.gate)
            {
                if (this.reason is not null)
                {
                    return;
                }

                this.reason = why;
                this.refused = refusedLogin;
            }

            // Called outside the gate, so callbacks registered on the token never run while the
            // gate is held.
            dropped.Cancel();
        }

        public void Dispose()
        {
            tls?.Dispose();
            tcp.Dispose();
        }
    }
}
