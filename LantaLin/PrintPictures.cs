using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LantaLin.Core.Protocol;

namespace LantaLin;

/// <summary>Prints as pictures: on the screen, in a saved file, on the clipboard and in a toast.</summary>
internal static class PrintPictures
{
    /// <summary>The colour of the paper.</summary>
    public static Color Paper { get; } = Color.FromRgb(0xFB, 0xF9, 0xF4);

    /// <summary>The rows' dots in black on <paramref name="background"/>, each dot <paramref name="pixels"/> pixels square.</summary>
    public static BitmapSource From(IReadOnlyList<Scanline> rows, int pixels, Color background)
    {
        var width = Scanline.Dots * pixels;
        var height = Math.Max(1, rows.Count) * pixels;
        var bgra = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            var row = rows.Count == 0 ? Scanline.Blank : rows[y / pixels];
            for (var x = 0; x < width; x++)
            {
                var dot = x / pixels;
                var black = (row.Bytes[dot / 8] & (1 << dot % 8)) != 0;
                var at = (y * width + x) * 4;
                (bgra[at], bgra[at + 1], bgra[at + 2], bgra[at + 3]) = black
                    ? ((byte)0, (byte)0, (byte)0, (byte)255)
                    : (background.B, background.G, background.R, background.A);
            }
        }

        var picture = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, width * 4);
        // Frozen, so the threads the hub's prints arrive on can use it too.
        picture.Freeze();
        return picture;
    }

    public static byte[] Png(BitmapSource picture)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(picture));
        using var bytes = new MemoryStream();
        encoder.Save(bytes);
        return bytes.ToArray();
    }

    /// <summary>A file name for a saved print: when it came, who sent it and its title.</summary>
    public static string Name(DateTimeOffset when, string? sender, string title)
    {
        var name = $"{when.ToLocalTime():yyyy-MM-dd HH.mm} {(sender is null ? "" : sender + " - ")}{title}";
        return string.Concat(name.Select(each => Path.GetInvalidFileNameChars().Contains(each) ? '-' : each)).Trim() + ".png";
    }

    /// <summary>A path in <paramref name="folder"/> not yet taken: the name, or the name with a number.</summary>
    public static string FreePath(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        for (var number = 2; File.Exists(path); number++)
        {
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({number}){Path.GetExtension(name)}");
        }

        return path;
    }
}
