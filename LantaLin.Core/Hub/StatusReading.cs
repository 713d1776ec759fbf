using LantaLin.Core.Protocol;

namespace LantaLin.Core.Hub;

/// <summary>What was read from a printer, and when.</summary>
/// <param name="Status">The status as read from the printer.</param>
/// <param name="ReadAt">When it was read, by the device's clock.</param>
public sealed record StatusReading(PrinterStatus Status, DateTimeOffset ReadAt);
