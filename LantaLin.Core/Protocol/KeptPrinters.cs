using System.Text.Json.Serialization;

namespace LantaLin.Core.Protocol;

/// <summary>
/// One printer this PC keeps. Immutable: a change makes a new one, so a caller holding the old
/// one can compare.
/// </summary>
public sealed record KeptPrinter(string Id, string Name, ulong? Address, int Intensity, PrinterKind Kind)
{
    [JsonIgnore] public bool IsVirtual => Kind == PrinterKind.Virtual;
}

/// <summary>
/// The printers this PC keeps, in their order: the first is the default, the one prints that
/// name no printer go to. Names are how senders reach a printer, so no two share one, here or
/// on the owner's other devices.
/// </summary>
public sealed class KeptPrinters
{
    /// <summary>The most printers one PC keeps.</summary>
    public const int Most = 10;

    private readonly List<KeptPrinter> printers;

    public KeptPrinters(IReadOnlyList<KeptPrinter>? printers = null) => this.printers = [.. printers ?? []];

    public IReadOnlyList<KeptPrinter> Printers => printers;

    /// <summary>The printers kept elsewhere under the same account, whose names are taken too.</summary>
    public IReadOnlyList<Elsewhere> OnOtherDevices { get; set; } = [];

    [JsonIgnore] public IReadOnlyList<KeptPrinter> Bluetooth => [.. printers.Where(each => !each.IsVirtual)];

    [JsonIgnore] public KeptPrinter? Default => printers.FirstOrDefault();

    [JsonIgnore] public KeptPrinter? VirtualPrinter => printers.FirstOrDefault(each => each.IsVirtual);

    [JsonIgnore] public bool IsFull => printers.Count >= Most;

    public bool IsDefault(string id) => Default?.Id == id;

    public KeptPrinter? Printer(string id) => printers.FirstOrDefault(each => each.Id == id);

    /// <summary>Keeps a Bluetooth printer; null when full. An address kept already hands back that printer.</summary>
    public KeptPrinter? Add(string id, ulong address, int intensity)
    {
        if (printers.FirstOrDefault(each => each.Address == address) is { } known)
            return known;
        return Keep(new KeptPrinter(id, FreeName("Printer"), address, Math.Clamp(intensity, 0, 100), PrinterKind.Bluetooth));
    }

    /// <summary>Keeps the one virtual printer; null when full or when there is one already.</summary>
    public KeptPrinter? AddVirtual(string id) =>
        VirtualPrinter is null ? Keep(new KeptPrinter(id, FreeName("Screen"), null, 100, PrinterKind.Virtual)) : null;

    public void Forget(string id) => printers.RemoveAll(each => each.Id == id);

    /// <summary>Moves a printer to <paramref name="index"/>, kept within the list.</summary>
    public void Move(string id, int index)
    {
        if (Printer(id) is not { } printer)
            return;
        printers.Remove(printer);
        printers.Insert(Math.Clamp(index, 0, printers.Count), printer);
    }

    public void SetIntensity(string id, int value) => Replace(id, each => each with { Intensity = Math.Clamp(value, 0, 100) });

    /// <summary>What is wrong with giving printer <paramref name="id"/> this name, or null.</summary>
    public string? Problem(string id, string name)
    {
        name = name.Trim();
        if (name.Length == 0)
            return "A printer needs a name: senders reach it by its name.";
        if (printers.FirstOrDefault(each => each.Id != id && Same(each.Name, name)) is { } other)
            return $"Another printer here is called {other.Name}.";
        if (OnOtherDevices.FirstOrDefault(each => Same(each.Name, name)) is { } elsewhere)
            return $"Your printer on {elsewhere.On} is called {elsewhere.Name}.";
        return null;
    }

    /// <summary>False, and nothing changes, when there is no such printer or the name has a problem.</summary>
    public bool Rename(string id, string name)
    {
        if (Printer(id) is null || Problem(id, name) is not null)
            return false;
        Replace(id, each => each with { Name = name.Trim() });
        return true;
    }

    private KeptPrinter? Keep(KeptPrinter printer)
    {
        if (IsFull)
            return null;
        printers.Add(printer);
        return printer;
    }

    private void Replace(string id, Func<KeptPrinter, KeptPrinter> change)
    {
        var at = printers.FindIndex(each => each.Id == id);
        if (at >= 0)
            printers[at] = change(printers[at]);
    }

    /// <summary>The first of "Printer", "Printer 2", … that no printer has, here or elsewhere.</summary>
    private string FreeName(string stem)
    {
        for (var number = 1; ; number++)
        {
            var name = number == 1 ? stem : $"{stem} {number}";
            if (!printers.Any(each => Same(each.Name, name)) && !OnOtherDevices.Any(each => Same(each.Name, name)))
                return name;
        }
    }

    /// <summary>Senders type names in any case, so case doesn't tell two apart.</summary>
    private static bool Same(string one, string other) => string.Equals(one.Trim(), other.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>A printer the owner keeps on another device.</summary>
    public sealed record Elsewhere(string Name, string On);
}
