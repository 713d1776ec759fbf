// Stand-in for Windows.Devices.Bluetooth: the adapter, and a device opened by its address, whose
// link is the simulated printer's.
using LantaLin.Stubs;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth;

public enum BluetoothAddressType
{
    Public,
    Random,
    Unspecified,
}

public enum BluetoothConnectionStatus
{
    Disconnected,
    Connected,
}

public enum BluetoothCacheMode
{
    Cached,
    Uncached,
}

public static class BluetoothUuidHelper
{
    /// <summary>A 16-bit id on the Bluetooth base UUID.</summary>
    public static Guid FromShortId(uint shortId) => new($"{shortId:x8}-0000-1000-8000-00805f9b34fb");
}

public sealed class BluetoothDeviceId
{
    internal BluetoothDeviceId(SimulatedPrinter printer) => Printer = printer;

    internal SimulatedPrinter Printer { get; }

    public string Id => "BluetoothLE#" + Printer.Address.ToString("x12");
}

public sealed class BluetoothAdapter
{
    public bool IsLowEnergySupported => true;

    public static Task<BluetoothAdapter?> GetDefaultAsync() =>
        Task.FromResult(SimulatedBluetooth.HasRadio ? new BluetoothAdapter() : null);

    public Task<Radio> GetRadioAsync() => Task.FromResult(new Radio());
}

public sealed class BluetoothLEDevice : IDisposable
{
    private readonly SimulatedPrinter printer;
    private int disposed;

    private BluetoothLEDevice(SimulatedPrinter printer)
    {
        this.printer = printer;
        BluetoothDeviceId = new BluetoothDeviceId(printer);
        printer.LinkChanged += OnLinkChanged;
        printer.Hold();
    }

    public BluetoothDeviceId BluetoothDeviceId { get; }

    public BluetoothConnectionStatus ConnectionStatus =>
        printer.IsConnected ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

    public event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged;

    /// <summary>Null when no printer has that address, or the radio is off.</summary>
    public static Task<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong address) =>
        Task.FromResult(SimulatedBluetooth.At(address) is { } printer && SimulatedBluetooth.RadioOn ? new BluetoothLEDevice(printer) : null);

    public static Task<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong address, BluetoothAddressType type) =>
        FromBluetoothAddressAsync(address);

    /// <summary>Asking for services connects, as on Windows: unreachable when the printer is off or out of the radio's reach.</summary>
    public async Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid service, BluetoothCacheMode mode)
    {
        await Task.Delay(SimulatedBluetooth.ConnectTakes);
        if (printer.Connect() is not { } generation)
        {
            return new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, []);
        }

        return new GattDeviceServicesResult(GattCommunicationStatus.Success,
            service == SimulatedPrinter.Service ? [new GattDeviceService(printer, generation)] : []);
    }

    private void OnLinkChanged() => SimulatedBluetooth.Post(() => ConnectionStatusChanged?.Invoke(this, this));

    /// <summary>Closing the last device opened on the printer ends its link, as on Windows: it advertises again.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        printer.LinkChanged -= OnLinkChanged;
        printer.LetGo();
    }
}
