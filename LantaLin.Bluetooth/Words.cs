using LantaLin.Core.Protocol;

namespace LantaLin.Bluetooth;

/// <summary>How things read in the log.</summary>
internal static class Words
{
    /// <summary>An exception for a log line: its message, kind and code.</summary>
    public static string Of(Exception exception) =>
        $"{exception.Message.Trim()} ({exception.GetType().Name}, 0x{exception.HResult:X8})";

    /// <summary>A Bluetooth address as it is written: six hex pairs with colons, most significant first.</summary>
    public static string Show(ulong address) =>
        string.Join(":", Enumerable.Range(0, 6).Select(index => ((byte)(address >> (8 * (5 - index)))).ToString("X2")));

    /// <summary>Bytes as spaced hex pairs.</summary>
    public static string Hex(byte[] bytes) => bytes.Length == 0 ? "(none)" : BitConverter.ToString(bytes).Replace('-', ' ');

    /// <summary>The log line for a status whose problem changed.</summary>
    public static string Problem(PrinterStatus status) => status.Problem switch
    {
        null => "No problem any more",
        PrinterProblem.NoPaper => "Out of paper, or its lid is open",
        PrinterProblem.Overheated => $"Overheated, printhead {status.Temperature} °C",
        PrinterProblem.LowBattery => $"Battery low, {status.Battery} %",
        _ => $"A problem the printer numbers {status.OtherCode}",
    };
}
