namespace LantaLin.Core.Protocol;

/// <summary>
/// One print line: 48 bytes, the 384-dot paper width, packed
/// eight dots to a byte with the <b>first dot in the least
/// significant bit</b> of its byte.
/// </summary>
public sealed class Scanline : IEquatable<Scanline>
{
    /// <summary>
    /// Dots must stay ByteCount times eight.
    /// </summary>
    public const int Dots = 48 * 8;
    public const int ByteCount = 48;

    private readonly byte[] bytes;

    public ReadOnlySpan<byte> Bytes => bytes;

    public Scanline(Func<int, bool> isBlack)
    {
        bytes = new byte[ByteCount];
        for (var dot = 0; dot < Dots; dot++)
        {
            if (isBlack(dot))
                bytes[dot / 8] |= (byte)(1 << dot % 8);
        }
    }

    /// <summary>
    /// The array is used as given, which is why FromPacked passes a copy.
    /// </summary>
    private Scanline(byte[] packed) => bytes = packed;

    /// <summary>Null unless the span is the 48 bytes the format has.</summary>
    public static Scanline? FromPacked(ReadOnlySpan<byte> packed) =>
        packed.Length == ByteCount ? new Scanline(packed.ToArray()) : null;

    /// <summary>A line with no dot set.</summary>
    public static readonly Scanline Blank = new(_ => false);

    public bool IsBlank => !bytes.AsSpan().ContainsAnyExcept((byte)0);
    /// <summary>
    /// Returning a clone keeps callers from changing the line.
    /// </summary>
    public byte[] ToArray() => (byte[])bytes.Clone();

    public bool Equals(Scanline? other) => other is not null && bytes.AsSpan().SequenceEqual(other.bytes);
    public override bool Equals(object? obj) => Equals(obj as Scanline);
    /// <summary>
    /// Only the first and last bytes are hashed, so equal lines always hash equal.
    /// </summary>
    public override int GetHashCode() => bytes.Length == 0 ? 0 : HashCode.Combine(bytes[0], bytes[^1]);
}
