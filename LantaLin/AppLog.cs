using System.IO;
using LantaLin.Core;

namespace LantaLin;

/// <summary>The log: time-stamped lines appended to log.txt in <see cref="Storage.Folder"/>.</summary>
internal static class AppLog
{
    private static readonly Lock Gate = new();

    public static void Line(string line)
    {
        using (Gate.EnterScope())
        {
            try
            {
                File.AppendAllText(Path.Combine(Storage.Folder, "log.txt"), $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
            catch (IOException)
            {
                // A log that can't be written mustn't stop what it was telling of.
            }
        }
    }
}

/// <summary>The hub's token for this PC, kept in <see cref="Storage.Folder"/>.</summary>
internal static class TokenStore
{
    private static string FilePath => Path.Combine(Storage.Folder, "token");

    public static string? Load()
    {
        try
        {
            return File.ReadAllText(FilePath).Trim() is { Length: > 0 } token ? token : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    public static void Save(string token) => File.WriteAllText(FilePath, token);

    public static void Delete() => File.Delete(FilePath);
}
