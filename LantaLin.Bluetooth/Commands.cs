using System.Buffers.Binary;

namespace LantaLin.Bluetooth;

/// <summary>
/// One command to the printer. Encoded as <c>22 21</c>, the command, <c>00</c>, the payload's
/// length as two bytes little-endian, the payload, a CRC-8 of the payload and <c>FF</c>.
/// </summary>
internal sealed record Packet(byte Command, byte[] Payload)
{
    public byte[] Encoded()
    {
        var bytes = new byte[Payload.Length + 8];
        bytes[0] = 0x22;
        bytes[1] = 0x21;
        bytes[2] = Command;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(4), (ushort)Payload.Length);
        Payload.CopyTo(bytes, 6);
        bytes[^2] = Crc8(Payload);
        bytes[^1] = 0xFF;
        return bytes;
    }

    /// <summary>CRC-8 with polynomial 0x07 and initial value 0, as the printer checks it.</summary>
    internal static byte Crc8(ReadOnlySpan<byte> bytes)
    {
        byte crc = 0;
        foreach (var each in bytes)
        {
            crc ^= each;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0x07) : (byte)(crc << 1);
        }
        return crc;
    }
}

/// <summary>The commands the MXW01 takes on characteristic 0xAE01.</summary>
internal static class Commands
{
    /// <summary>How the rows of a print are laid out: 00, one bit a dot.</summary>
    public enum PrintMode : byte
    {
        ThermalTransfer = 0x00,
    }

    public static Packet GetStatus() => new(0xA1, [0x00]);

    public static Packet GetVersion() => new(0xB1, [0x00]);

    /// <summary>Feeds paper out by <paramref name="amount"/>.</summary>
    public static Packet EjectPaper(ushort amount) => new(0xA3, LittleEndian(amount));

    /// <summary>How dark the print comes out, 0 to 100.</summary>
    public static Packet PrintIntensity(int intensity) => new(0xA2, [(byte)Math.Clamp(intensity, 0, 100)]);

    /// <summary>Asks to print <paramref name="rows"/> rows, which then follow on 0xAE03.</summary>
    public static Packet Print(ushort rows, PrintMode mode) => new(0xA9, [.. LittleEndian(rows), 0x30, (byte)mode]);

    /// <summary>Says the rows are all sent, so the last of them print.</summary>
    public static Packet Flush() => new(0xAD, [0x00]);

    public static Packet Cancel() => new(0xAC, [0x00]);

    private static byte[] LittleEndian(ushort value) => [(byte)value, (byte)(value >> 8)];
}
