using Microsoft.Win32;
using LantaLin.Core;

namespace LantaLin.Pages;

/// <summary>Whether LantaLin starts with Windows.</summary>
internal static class StartAtSignIn
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "LantaLin";

    /// <summary>
    /// The path is quoted so a folder with spaces still starts; --background is passed on every
    /// start at sign-in.
    /// </summary>
    private static string Command => "\"" + Environment.ProcessPath + "\" --background";

    public static bool IsOn
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key);
            // Only a string value counts as on.
            return key?.GetValue(Name) is string;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(Key);
            if (value)
            {
                key.SetValue(Name, Command);
            }
            else
            {
                // Turning it off when it is already off doesn't throw.
                key.DeleteValue(Name, throwOnMissingValue: false);
            }
        }
    }

    /// <summary>Switches it on the first time LantaLin starts; after that, rewrites an existing
    /// entry so it points at the program as it is now.</summary>
    public static void OnStart(AppSettings settings)
    {
        // The flag is saved before the entry is written, so only the very first start switches it
        // on. After that, the user's choice stands.
        if (!settings.AskedAtSignIn)
        {
            settings.AskedAtSignIn = true;
            settings.Save();
            IsOn = true;
        }
        else if (IsOn)
        {
            // Rewrites the entry so it follows the program if its path has changed.
            IsOn = true;
        }
    }
}
