namespace LantaLin.Core.Protocol;

/// <summary>
/// What the printhead's own temperature reading means for
/// printing: how much to lighten a print as it warms, and when
/// it is too hot to go on.
/// </summary>
public static class PrintheadHeat
{
    /// <summary>
    /// The reading at or above which the print intensity falls
    /// to nothing.
    /// </summary>
    public const int PaperDarkens = 85;

    /// <summary>The too-hot line the firmware reports at or over.</summary>
    public const int TooHot = 65;

    /// <summary>
    /// The setting, clamped to 0..100, scaled down linearly as
    /// the reading climbs from <see cref="Cool"/> to
    /// <see cref="PaperDarkens"/>. Without a plausible reading
    /// the clamped setting is used as it is.
    /// </summary>
    public static int Intensity(int setting, int? temperature)
    {
        setting = Math.Clamp(setting, 0, 100);
        // A reading outside 0..120 counts as no reading.
        if (temperature is null || !Plausible(temperature.Value))
            return setting;
        // 60 is the span from Cool to PaperDarkens. For example, a setting of 80 at 55 degrees
        // gives (85 - 55) / 60 = 0.5, so the intensity is 40.
        double fraction = (PaperDarkens - temperature.Value) / 60d;
        // Midpoints round up, so a setting of 5 at 55 degrees gives 2.5, which becomes 3.
        return (int)Math.Round(setting * Math.Clamp(fraction, 0d, 1d), MidpointRounding.AwayFromZero);
    }

    /// <summary>At or below this reading the setting prints at full strength.</summary>
    public const int Cool = 25;

    /// <summary>
    /// Whether a plausible reading is at or over <see cref="TooHot"/>.
    /// </summary>
    public static bool MustCool(int? temperature) =>
        temperature is int reading && Plausible(reading) && reading >= TooHot;

    private static bool Plausible(int temperature) => temperature >= 0 && temperature <= 120;

    /// <summary>The longest anyone would hold a delivery waiting on the printhead, 120 seconds.</summary>
    public static readonly TimeSpan LongestWait = TimeSpan.FromSeconds(120);

    /// <summary>
    /// A word for a range.
    /// </summary>
    public static string Name(Range range) => range switch
    {
        Range.Normal => "normal",
        Range.Warm => "warm",
        Range.Hot => "hot",
        _ => "too-hot",
    };

    /// <summary>
    /// RangeOf splits at 40, 55 and TooHot, so 54 is Warm and 55 is Hot.
    /// </summary>
    public enum Range
    {
        Normal,
        Warm,
        Hot,
        TooHot,
    }

    /// <summary>The range a reading falls in, and TooHot whenever the printer says it overheated.</summary>
    public static Range RangeOf(int temperature, bool overheated = false) =>
        temperature >= TooHot || overheated ? Range.TooHot
        : temperature >= 55 ? Range.Hot
        : temperature >= 40 ? Range.Warm
        : Range.Normal;
}
