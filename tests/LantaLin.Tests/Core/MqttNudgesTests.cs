/*
 * Runs an in-process MQTTnet broker on a free loopback port to test MqttNudges. Start returns a
 * reader whose first event says whether the connection is Listening or NotListening. A message
 * published on the configured topic then arrives as a Nudge. Wrong credentials, and a broker URL
 * with no port, both end in NotListening.
 */
using System.Net;
using System.Net.Sockets;
using LantaLin.Core.Hub;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace LantaLin.Tests.Core;

public class MqttNudgesTests
{
    [Fact]
    public async Task APublishOnTheTopicRaisesANudgeAndAWrongPasswordIsRefused()
    {
        // Binding port 0 makes the system pick a free port. The listener is stopped so the broker
        // can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var options = new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build();
        using var broker = new MqttServerFactory().CreateMqttServer(options);
        // The broker accepts only the device/secret pair; anything else gets
        // BadUserNameOrPassword.
        broker.ValidatingConnectionAsync += check =>
        {
            if (check.UserName != "device" || check.Password != "secret") check.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            return Task.CompletedTask;
        };
        await broker.StartAsync();

        var nudges = new MqttNudges(new HubMqtt($"mqtt://127.0.0.1:{port}", "device", "secret", "devices/d1"));
        var events = nudges.Start();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        Assert.IsType<NudgeEvent.Listening>(await events.ReadAsync(timeout.Token));
        // The broker injects the message as if a client had published it on the device's topic.
        await broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(
            new MqttApplicationMessageBuilder().WithTopic("devices/d1").WithPayload("check").WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce).Build()));
        Assert.IsType<NudgeEvent.Nudge>(await events.ReadAsync(timeout.Token));
        nudges.Stop();

        var refused = new MqttNudges(new HubMqtt($"mqtt://127.0.0.1:{port}", "device", "wrong", "devices/d1"));
        var said = Assert.IsType<NudgeEvent.NotListening>(await refused.Start().ReadAsync(timeout.Token));
        // The NotListening reason carries the broker's refusal text.
        Assert.Contains("bad username or password", said.Reason);
        refused.Stop();
        Assert.IsType<NudgeEvent.NotListening>(await new MqttNudges(new HubMqtt("mqtt://example.com", "u", "p", "t")).Start().ReadAsync(timeout.Token));
        await broker.StopAsync();
    }
}
