/*
 * Wraps an active BLE advertisement watcher. Start and Stop run under one lock, so two callers
 * never drive the watcher at once. Each advertisement whose local name matches PrinterName reaches
 * the heard callback as a HeardPrinter. A failure to start or stop goes to the log callback
 * instead of the caller. Dispose stops the watcher, bars any later Start and unhooks the handler.
 */
using LantaLin.Core.Protocol;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace LantaLin.Bluetooth;

/// <summary>A printer heard advertising: its name, address, signal and address type.</summary>
internal sealed record HeardPrinter(string Name, ulong Address, int Rssi, BluetoothAddressType Type);

/// <summary>
/// Hears BLE advertisements and hands on those whose name is a printer's (<see cref="PrinterName"/>).
/// </summary>
internal sealed class PrinterScanner : IDisposable
{
    private readonly BluetoothLEAdvertisementWatcher watcher = new() { ScanningMode = BluetoothLEScanningMode.Active };
    private readonly Action<HeardPrinter> heard;
    private readonly Action<string> log;
    private readonly Lock gate = new();
    private bool disposed;

    public PrinterScanner(Action<HeardPrinter> heard, Action<string> log)
    {
        this.heard = heard;
        this.log = log;
        watcher.Received += OnReceived;
    }

    /// <summary>Starts hearing; does nothing while it is hearing already.</summary>
    public void Start()
    {
        using (gate.EnterScope())
        {
            // Starting the watcher while it is started or stopping throws, so both cases are
            // skipped. Once disposed, Start never starts it again.
            if (disposed || watcher.Status is BluetoothLEAdvertisementWatcherStatus.Started or BluetoothLEAdvertisementWatcherStatus.Stopping)
            {
                return;
            }

            try
            {
                watcher.Start();
            }
            catch (Exception exception)
            {
                log("Couldn't start hearing printers: " + Words.Of(exception));
            }
        }
    }

    /// <summary>Stops hearing; does nothing while it isn't.</summary>
    public void Stop()
    {
        using (gate.EnterScope())
        {
            // Only a started watcher is stopped. Created, stopped or aborted ones are left alone.
            if (watcher.Status != BluetoothLEAdvertisementWatcherStatus.Started)
            {
                return;
            }

            try
            {
                watcher.Stop();
            }
            catch (Exception exception)
            {
                log("Couldn't stop hearing printers: " + Words.Of(exception));
            }
        }
    }

    private void OnReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
    {
        var name = args.Advertisement.LocalName;
        // Advertisements without a name are dropped before matching, so PrinterName.Matches never
        // sees an empty name.
        if (!string.IsNullOrEmpty(name) && PrinterName.Matches(name))
        {
            heard(new HeardPrinter(name, args.BluetoothAddress, args.RawSignalStrengthInDBm, args.BluetoothAddressType));
        }
    }

    public void Dispose()
    {
        // Stop takes and releases the lock on its own before disposed is set here.
        Stop();
        using (gate.EnterScope())
        {
            disposed = true;
        }

        watcher.Received -= OnReceived;
    }
}
