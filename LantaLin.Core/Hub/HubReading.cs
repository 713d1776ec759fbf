using LantaLin.Core.Protocol;

namespace LantaLin.Core.Hub;

/// <summary>How long ago the hub last saw the printer, and what the printer said.</summary>
public sealed record HubReading(bool Paper, bool LowBattery, int Temperature, bool Overheated,
    int SecondsAgo)
{
    /// <summary>
    /// Only one Problem value is read, so at most one of no paper, low battery and overheated is
    /// set. SecondsAgo is floored and clamped at zero: 2.9 s gives 2, and a readAt later than now
    /// gives 0.
    /// </summary>
    public static HubReading From(PrinterStatus status, DateTimeOffset readAt, DateTimeOffset now) =>
        new(Paper:      status.Problem != PrinterProblem.NoPaper,
            LowBattery: status.Problem == PrinterProblem.LowBattery,
            Temperature: status.Temperature,
            Overheated: status.Problem == PrinterProblem.Overheated,
            SecondsAgo: (int)Math.Max(0, Math.Floor((now - readAt).TotalSeconds)));

    /// <summary>What the hub's own display can tell someone standing at the printer.</summary>
    public Shown WhatTheHubShows =>
        new(OutOfPaper:   !Paper,
            LowBattery:   LowBattery,
            Heat:         PrintheadHeat.RangeOf(Temperature, Overheated));

    /// <summary>The reading as named fields.</summary>
    internal System.Text.Json.Nodes.JsonObject Fields() =>
        new()
        {
            ["paper"]       = Paper,
            ["lowBattery"]  = LowBattery,
            ["temperature"] = Temperature,
            ["overheated"]  = Overheated,
            ["secondsAgo"]  = SecondsAgo,
        };

    public sealed record Shown(bool OutOfPaper, bool LowBattery, PrintheadHeat.Range Heat);
}
