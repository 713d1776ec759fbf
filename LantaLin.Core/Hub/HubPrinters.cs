using LantaLin.Core.Protocol;

namespace LantaLin.Core.Hub;

/// <summary>The kept printers of this device as they are reported to the hub.</summary>
public static class HubPrinters
{
    /// <param name="kept">The printers kept on this device.</param>
    /// <param name="readings">The latest readings, by printer.</param>
    /// <param name="now">The device's time now.</param>
    public static IReadOnlyList<HubListedPrinter> Listed(KeptPrinters kept, IReadOnlyDictionary<string, StatusReading> readings, DateTimeOffset now)
    {
        // Printers keep the order of the kept list; one with no reading is listed with a null
        // reading, and readings of printers not kept are ignored.
        return [.. kept.Printers.Select(
            printer => new HubListedPrinter(
                printer.Id,
                printer.Name,
                kept.IsDefault(printer.Id),
                printer.IsVirtual,
                readings.TryGetValue(printer.Id, out StatusReading? reading) ? HubReading.From(reading.Status, reading.ReadAt, now) : null))];
    }
}
