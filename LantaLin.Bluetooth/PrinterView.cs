/*
 * Immutable snapshot of one printer: identity, link, optional last-read status with its time, and
 * printing flag.
 */
using LantaLin.Core.Ports;
using LantaLin.Core.Protocol;

namespace LantaLin.Bluetooth;

public sealed record PrinterView(
    string Id,
    string Name,
    bool IsVirtual,
    PrinterLink Link,
    PrinterStatus? Status,
    DateTimeOffset? ReadAt,
    bool Printing);
