/*
 * Converts between PNG bytes and scanlines for images exactly 384 dots wide at one bit per pixel.
 * Rows walks the chunks, checks the header, joins the IDAT data and inflates it. It then undoes
 * each row's filter against the row above and maps every byte through Flipped. Encode runs the
 * other way: it maps bytes through Flipped, stores every row unfiltered, deflates the data and
 * wraps it in IHDR, IDAT and IEND chunks written by Chunk with Crc32. Flipped is its own inverse,
 * so one table serves both directions.
 */
namespace LantaLin.Core.Printing;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LantaLin.Core.Protocol;

/// <summary>Reads and writes 1-bit greyscale PNGs, 384 pixels wide.</summary>
public static class OneBitPng
{
  /// <summary>Bytes in one row of 384 dots.</summary>
  private const int RowBytes = Scanline.ByteCount;

  /// <summary>The eight bytes at the front of every png on the earth.</summary>
  private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

  /// <summary>Each byte with its bits reversed and inverted, between the PNG's packing and a scanline's.</summary>
  private static readonly byte[] Flipped =
    Enumerable.Range(0, 0x100).Select(value =>
    {
      // Bit n moves to bit 7 − n and then every bit inverts, so 0x01 becomes 0x80 and then 0x7F;
      // flipping 0x7F gives back 0x01.
      var inside = 0;
      for(var bit = 0; bit < 8; bit++)
        inside |= ((value >> bit) & 1) << (7 - bit);

      return (byte) ~inside;
    }).ToArray();

  /// <summary>The CRC-32 lookup table.</summary>
  private static readonly uint[] CrcTable =
    Enumerable.Range(0, 0x100).Select(index =>
    {
      // Reflected CRC-32 with polynomial 0xEDB88320, the one PNG chunks use; each entry is one
      // byte value shifted through eight steps.
      var crc = (uint) index;
      for(var bit = 0; bit < 8; bit++)
        crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;

      return crc;
    }).ToArray();

  /// <summary>Reads the rows out of a 1-bit greyscale PNG, 384 pixels wide.</summary>
  public static IReadOnlyList<Scanline> Rows(ReadOnlySpan<byte> png)
  {
    if(png.Length < 8 || !png[..8].SequenceEqual(Signature)) throw new FormatException("Not a PNG.");
    var height = 0;
    var haveHeader = false;
    using var data = new MemoryStream();

    var at = 8;
    // Each chunk carries 12 bytes of framing: 4 of length, 4 of type and 4 of CRC after its data.
    while(at + 12 <= png.Length)
    {
      var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(png[at..]);
      // Keeps the data and its CRC inside the buffer before slicing; the loop condition keeps the
      // right side from going negative.
      if(length > png.Length - at - 12) throw new FormatException("A chunk runs past the end.");

      var type = png.Slice(at + 4, 4);
      var chunk = png.Slice(at + 8, (int) length);
      // Other chunk types are stepped over, IDAT pieces are appended in order as one zlib stream,
      // and a second IHDR replaces the first one's height.
      if(type.SequenceEqual("IHDR"u8))
      {
        if(length != 13) throw new FormatException("A broken header.");
        var width = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(chunk);
        var rowCount = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(chunk[4..]);
        if(width != Scanline.Dots) throw new FormatException($"Not {Scanline.Dots} wide: {width}.");
        if(chunk[8] != 1 || chunk[9] != 0) throw new FormatException("Not 1-bit greyscale.");
        if(chunk[12] != 0) throw new FormatException("Interlaced.");
        if(rowCount == 0) throw new FormatException("Empty.");
        // PrintJob.MaxRows, 8000 rows, is a metre at eight rows a millimetre.
        if(rowCount > PrintJob.MaxRows) throw new FormatException("Longer than 1 m.");
        height = (int) rowCount;
        haveHeader = true;
      }
      else if(type.SequenceEqual("IDAT"u8)) data.Write(chunk);
      else if(type.SequenceEqual("IEND"u8)) break;

      at += 12 + (int) length;
    }

    if(!haveHeader) throw new FormatException("No header.");
    if(data.Length == 0) throw new FormatException("No image data.");

    // Each line inflates to a filter byte and 48 data bytes, so 100 rows need 4900 bytes;
    // ReadExactly fails on fewer and leaves any extra unread.
    var pictures = new byte[height * (RowBytes + 1)];
    data.Position = 0;
    try { using var zlib = new System.IO.Compression.ZLibStream(data, System.IO.Compression.CompressionMode.Decompress); zlib.ReadExactly(pictures); }
    catch(Exception exception) when(exception is InvalidDataException or EndOfStreamException) { throw new FormatException("The image data doesn't inflate.", exception); }

    // We unlace the rows' storing first, it needs the row just above it, then flip the bits round.
    var rows = new Scanline[height];
    // up holds the row last decoded and past the row being decoded; the swap at each row's top
    // reuses the older buffer, and both start as zeros, which stand for the row above the first.
    var up = new byte[RowBytes];
    var past = new byte[RowBytes];
    for(var row = 0; row < height; row++)
    {
      var filter = pictures[row * (RowBytes + 1)];
      var stored = pictures.AsSpan((row * (RowBytes + 1)) + 1, RowBytes);
      (past, up) = (up, past);

      for(var column = 0; column < RowBytes; column++)
      {
        // At one bit per pixel the left neighbour is the previous byte, already decoded into past.
        var left = column > 0 ? past[column - 1] : 0;
        var above = up[column];
        var upperLeft = column > 0 ? up[column - 1] : 0;
        // The byte cast wraps sums modulo 256: filter 1 with stored 0x05 and left 0xFE gives 0x03.
        // Filter 3 floors the average.
        past[column] = filter switch
        {
          0 => stored[column],
          1 => (byte)(stored[column] + left),
          2 => (byte)(stored[column] + above),
          3 => (byte)(stored[column] + ((left + above) / 2)),
          4 => (byte)(stored[column] + Paeth(left, above, upperLeft)),
          _ => throw new FormatException($"An unknown row filter, {filter}.")
        };
      }

      var packed = new byte[RowBytes];
      for(var b = 0; b < RowBytes; b++) packed[b] = Flipped[past[b]];
      rows[row] = Scanline.FromPacked(packed);
    }

    return rows;
  }

  /// <summary>Writes the rows as a 1-bit greyscale PNG.</summary>
  public static byte[] Encode(IReadOnlyList<Scanline> rows)
  {
    if(rows.Count == 0) throw new ArgumentException("No rows.", nameof(rows));
    // Filter bytes stay zero from creation, so every row goes out unfiltered.
    var pictures = new byte[rows.Count * (RowBytes + 1)];

    for(var row = 0; row < rows.Count; row++)
    {
      var line = rows[row].Bytes;
      for(var b = 0; b < RowBytes; b++) pictures[(row * (RowBytes + 1)) + 1 + b] = Flipped[line[b]];
    }

    using var data = new MemoryStream();
    // Disposing the ZLibStream flushes its last block; leaveOpen keeps data readable for ToArray.
    using(var zlib = new System.IO.Compression.ZLibStream(data, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true)) zlib.Write(pictures);

    var header = new byte[13];
    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(header, Scanline.Dots);
    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), (uint) rows.Count);
    header[8] = 1;              // One bit.
    header[9] = 0;              // Greyscale.
    header[10] = header[11] = header[12] = 0;

    using var png = new MemoryStream();
    png.Write(Signature);
    Chunk(png, "IHDR"u8, header);
    Chunk(png, "IDAT"u8, data.ToArray());
    Chunk(png, "IEND"u8, ReadOnlySpan<byte>.Empty);
    return png.ToArray();
  }

  /// <summary>Writes one chunk: its length, type, data and CRC.</summary>
  private static void Chunk(Stream png, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
  {
    Span<byte> number = stackalloc byte[4];
    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(number, (uint) data.Length);
    png.Write(number);
    png.Write(type);
    png.Write(data);
    // The CRC covers type then data but not length; Crc32(type) seeds the run over data.
    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(data, Crc32(type)) ^ 0xFFFFFFFF);
    png.Write(number);
  }

  private static uint Crc32(ReadOnlySpan<byte> bytes, uint crc = 0xFFFFFFFF)
  {
    foreach(var at in bytes) crc = CrcTable[(int) (crc ^ at) & 0xFF] ^ (crc >> 8);
    return crc;
  }

  /// <summary>The Paeth predictor: whichever neighbour is nearest to the guess.</summary>
  private static int Paeth(int a, int b, int c)
  {
    var guess = a + b - c;
    var left = Math.Abs(guess - a);
    var above = Math.Abs(guess - b);
    var upperLeft = Math.Abs(guess - c);
    // Ties go to left, then above: a=10, b=20, c=15 guesses 15, distances 5, 5 and 0, so c wins.
    return left <= above && left <= upperLeft ? a : above <= upperLeft ? b : c;
  }
}
