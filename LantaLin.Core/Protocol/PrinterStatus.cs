namespace LantaLin.Core.Protocol;

/// <summary>
/// What the printer's status reply says. Byte 0 is the state,
/// 3 the battery percentage, 4 the printhead temperature in
/// degrees. Byte 6 says whether there is a problem, and when it
/// is set byte 7 names it.
/// </summary>
public sealed record PrinterStatus(
    PrinterState? State,
    int Battery,
    int Temperature,
    PrinterProblem? Problem)
{
    /// <summary>
    /// What a problem byte actually said, when <see cref="Problem"/>
    /// is <see cref="PrinterProblem.Other"/>. Zero otherwise.
    /// </summary>
    public byte OtherCode { get; init; }

    /// <summary>
    /// The printer reports no paper while it is not printing.
    /// </summary>
    public bool IsOutOfPaper => State != PrinterState.Printing && Problem == PrinterProblem.NoPaper;

    /// <summary>
    /// The status in the payload, or null when the payload is
    /// shorter than eight bytes.
    /// </summary>
    public static PrinterStatus? From(byte[] payload)
    {
        if (payload.Length < 8)
            return null;
        // A state byte above 3 gives a null State rather than a failed status.
        var state = payload[0] <= 3 ? (PrinterState)payload[0] : (PrinterState?)null;
        // When byte 6 is zero, byte 7 is not read.
        if (payload[6] == 0)
            return new PrinterStatus(state, payload[3], payload[4], null);
        // Codes 1 and 9 both count as no paper. Any unlisted code becomes Other, and its raw byte
        // is kept in OtherCode.
        var problem = payload[7] switch
        {
            1 or 9 => PrinterProblem.NoPaper,
            4 => PrinterProblem.Overheated,
            8 => PrinterProblem.LowBattery,
            _ => PrinterProblem.Other,
        };
        return new PrinterStatus(state, payload[3], payload[4], problem)
        {
            OtherCode = problem == PrinterProblem.Other ? payload[7] : (byte)0,
        };
    }
}
