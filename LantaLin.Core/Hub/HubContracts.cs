namespace LantaLin.Core.Hub
{
    using System.Text.Json;
    using System.Text.Json.Serialization;

    /// <summary>A directory person: display name, login, Authentik pk, and the
    /// Slack member id when one is set. The hub carries the int as text.</summary>
    public sealed record HubPerson(string Name, string Handle, string? Id = null, string? SlackId = null);

    /// <summary>The hub's MQTT endpoint, from <c>GET /api/me</c>.</summary>
    public sealed record HubMqtt(string Url, string Username, string Password, string Topic);

    /// <summary>The outcome of a completed link: the durable token, who it
    /// resolved to, and the MQTT endpoint when the hub had one configured.</summary>
    public sealed record HubLinked(string Token, HubPerson Person, string Hub, HubMqtt? Mqtt = null);

    /// <summary>The print sender as the hub resolved it, embedded per record and
    /// echoed by <c>/api/prints</c>. <see cref="Guest"/> is true when the job did
    /// not match a directory person and the hub attributed it to the agent owner; then
    /// Handle is the owner's login and Id/SlackId point at them. Null
    /// from a hub too old to send the block; consumers fall back to the
    /// stored token's person.</summary>
    public sealed record HubSender(string Name, string Handle, string? Id = null, string? SlackId = null, bool? Guest = null)
    {
        /// <summary>False when the field is absent (pre-guest hub, or a person match).</summary>
        [JsonIgnore]
        public bool IsGuest => Guest == true;
    }

    /// <summary>A printer the caller can target, as <c>GET /api/me</c> lists
    /// them: the agent token resolves to the person it was issued for, then to
    /// that user's directory, so this is exactly what the person picks at
    /// submit. Id is stable, Name is what the print queue calls it.</summary>
    public sealed record HubPrinterName(string Id, string Name);
}
