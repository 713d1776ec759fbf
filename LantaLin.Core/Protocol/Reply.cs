/*
 * Turns a raw reply frame into its command and a copied payload, checking the 22 21 header and the
 * stated length first; TryDecode yields null where Decode would throw.
 */
using System.Buffers.Binary;

namespace LantaLin.Core.Protocol;

/// <summary>
/// What the printer sends back: <c>22 21</c>, the command it
/// answers, a little-endian payload length at bytes 4 and 5,
/// and the payload.
/// </summary>
public sealed record Reply(byte Command, byte[] Payload)
{
    public static Reply Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 6)
            throw new ReplyException($"Too short: {bytes.Length} bytes.");
        if (bytes[0] != 0x22 || bytes[1] != 0x21)
            throw new ReplyException("Not 22 21.");
        // For example, bytes 4 and 5 reading 03 00 give 3, so the frame needs at least 9 bytes,
        // and anything past the payload is ignored.
        int length = BinaryPrimitives.ReadUInt16LittleEndian(bytes[4..]);
        if (bytes.Length < 6 + length)
            throw new ReplyException($"Says {length} bytes of payload, has {bytes.Length - 6}.");
        return new Reply(bytes[2], bytes.Slice(6, length).ToArray());
    }

    public static Reply? TryDecode(ReadOnlySpan<byte> bytes)
    {
        try
        {
            return Decode(bytes);
        }
        catch (ReplyException)
        {
            return null;
        }
    }

    /// <summary>
    /// Compares payload contents rather than array references, and the hash uses only values that
    /// equal replies share.
    /// </summary>
    public bool Equals(Reply? other) =>
        other is not null && Command == other.Command && Payload.AsSpan().SequenceEqual(other.Payload);
    public override int GetHashCode() => HashCode.Combine(Command, Payload.Length);
}

public sealed class ReplyException(string message) : Exception(message);
