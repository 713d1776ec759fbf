// Stand-in for Windows.Devices.Bluetooth.Advertisement: a watcher that hears the simulated
// printers advertising while it is started.
using LantaLin.Stubs;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth.Advertisement;

public enum BluetoothLEScanningMode
{
    Passive,
    Active,
}

public enum BluetoothLEAdvertisementWatcherStatus
{
    Created,
    Started,
    Stopping,
    Stopped,
    Aborted,
}

public sealed class BluetoothLEAdvertisement
{
    public string LocalName { get; init; } = "";
}

public sealed class BluetoothLEAdvertisementReceivedEventArgs
{
    public required BluetoothLEAdvertisement Advertisement { get; init; }

    public ulong BluetoothAddress { get; init; }

    public short RawSignalStrengthInDBm { get; init; }

    public BluetoothAddressType BluetoothAddressType { get; init; }
}

public sealed class BluetoothLEAdvertisementWatcher
{
    public BluetoothLEScanningMode ScanningMode { get; set; }

    public BluetoothLEAdvertisementWatcherStatus Status { get; private set; }

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

    /// <summary>Throws while stopping or started, as Windows does.</summary>
    public void Start()
    {
        if (Status is BluetoothLEAdvertisementWatcherStatus.Started or BluetoothLEAdvertisementWatcherStatus.Stopping)
        {
            throw new InvalidOperationException("The watcher is started already.");
        }

        Status = BluetoothLEAdvertisementWatcherStatus.Started;
        SimulatedBluetooth.Listen(this);
    }

    public void Stop()
    {
        // This stub moves Stop straight to Stopped. Windows passes through Stopping and raises a
        // Stopped event.
        Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
        SimulatedBluetooth.Unlisten(this);
    }

    /// <summary>
    /// Every advertisement here reports a public address type. Windows reports the type the device
    /// advertised.
    /// </summary>
    internal void Hear(SimulatedPrinter printer) => Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs
    {
        Advertisement = new BluetoothLEAdvertisement { LocalName = printer.Name },
        BluetoothAddress = printer.Address,
        RawSignalStrengthInDBm = (short)printer.Rssi,
        BluetoothAddressType = BluetoothAddressType.Public,
    });
}
