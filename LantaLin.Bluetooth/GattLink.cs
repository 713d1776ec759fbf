using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace LantaLin.Bluetooth;

/// <summary>How a write to the printer went.</summary>
internal enum Written
{
    Done,

    /// <summary>The handle was disposed under the write: the services must be read again.</summary>
    Disposed,

    /// <summary>The write wasn't acknowledged; it may be tried again.</summary>
    Unacknowledged,
}

/// <summary>
/// The open GATT connection to one printer: service 0xAE30, whose characteristic 0xAE01 takes
/// command packets, 0xAE02 notifies the replies and 0xAE03 takes print rows.
/// </summary>
internal sealed class GattLink : IDisposable
{
    private static readonly Guid Service = BluetoothUuidHelper.FromShortId(0xAE30);
    private static readonly Guid CommandId = BluetoothUuidHelper.FromShortId(0xAE01);
    private static readonly Guid NotifyId = BluetoothUuidHelper.FromShortId(0xAE02);
    private static readonly Guid RowsId = BluetoothUuidHelper.FromShortId(0xAE03);

    /// <summary>The ATT header a write spends out of the PDU.</summary>
    private const int WriteHeader = 3;

    private readonly BluetoothLEDevice device;
    private readonly Action<GattLink, byte[]> received;
    private readonly Action<GattLink, bool> connectionChanged;
    private readonly Action<string> log;
    private readonly Lock state = new();
    private GattSession? session;
    private GattDeviceService? service;
    private GattCharacteristic? command;
    private GattCharacteristic? notify;
    private GattCharacteristic? rows;
    private bool disposed;

    private GattLink(BluetoothLEDevice device, Action<GattLink, byte[]> received, Action<GattLink, bool> connectionChanged, Action<string> log)
    {
        this.device = device;
        this.received = received;
        this.connectionChanged = connectionChanged;
        this.log = log;
        device.ConnectionStatusChanged += OnConnectionStatusChanged;
    }

    /// <summary>Whether Windows says the printer is connected.</summary>
    public bool IsConnected
    {
        get
        {
            try
            {
                return !disposed && device.ConnectionStatus == BluetoothConnectionStatus.Connected;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }
    }

    /// <summary>The longest write the link takes, in bytes.</summary>
    public int MaxWrite { get; private set; } = 20;

    /// <summary>Opens the printer at <paramref name="address"/> and reads its services; null when it can't be opened.</summary>
    public static async Task<GattLink?> OpenAsync(
        ulong address,
        BluetoothAddressType? type,
        Action<GattLink, byte[]> received,
        Action<GattLink, bool> connectionChanged,
        Action<string> log,
        CancellationToken cancellation)
    {
        BluetoothLEDevice? device;
        try
        {
            device = type is { } known
                ? await BluetoothLEDevice.FromBluetoothAddressAsync(address, known)
                : await BluetoothLEDevice.FromBluetoothAddressAsync(address);
        }
        catch (Exception exception)
        {
            log("Windows couldn't open it: " + Words.Of(exception));
            return null;
        }

        if (device is null)
        {
            log("Windows doesn't know a printer at " + Words.Show(address));
            return null;
        }

        var link = new GattLink(device, received, connectionChanged, log);
        if (cancellation.IsCancellationRequested || !await link.ReadServicesAsync())
        {
            link.Dispose();
            cancellation.ThrowIfCancellationRequested();
            return null;
        }

        return link;
    }

    /// <summary>Reads the services again, after Windows connected the printer again by itself.</summary>
    public async Task<bool> RefreshAsync(CancellationToken cancellation)
    {
        Release();
        return !cancellation.IsCancellationRequested && await ReadServicesAsync();
    }

    /// <summary>Writes a command packet to 0xAE01, without a response: the printer refuses a write with one.</summary>
    public Task<Written> SendAsync(byte[] bytes) => WriteAsync(command, bytes, GattWriteOption.WriteWithoutResponse);

    /// <summary>Writes a piece of a print row to 0xAE03, without a response.</summary>
    public Task<Written> WriteRowAsync(byte[] bytes) => WriteAsync(rows, bytes, GattWriteOption.WriteWithoutResponse);

    /// <summary>
    /// The size of the pieces a row of <paramref name="rowBytes"/> is written in: the whole row
    /// when a write takes it, otherwise as few pieces as the link allows, of equal size.
    /// </summary>
    public static int PieceSize(int rowBytes, int maxWrite)
    {
        var pieces = (rowBytes + Math.Max(1, maxWrite) - 1) / Math.Max(1, maxWrite);
        return (rowBytes + pieces - 1) / pieces;
    }

    private async Task<bool> ReadServicesAsync()
    {
        try
        {
            var opened = await GattSession.FromDeviceIdAsync(device.BluetoothDeviceId);
            opened.MaintainConnection = true;
            using (state.EnterScope())
            {
                session = opened;
            }

            var services = await device.GetGattServicesForUuidAsync(Service, BluetoothCacheMode.Uncached);
            if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
            {
                log($"No printer service: {services.Status}");
                return false;
            }

            var found = services.Services[0];
            using (state.EnterScope())
            {
                service = found;
            }

            var characteristics = await found.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
            if (characteristics.Status != GattCommunicationStatus.Success)
            {
                log($"Couldn't read its characteristics: {characteristics.Status}");
                return false;
            }

            GattCharacteristic? Find(Guid id) => characteristics.Characteristics.FirstOrDefault(each => each.Uuid == id);
            var (newCommand, newNotify, newRows) = (Find(CommandId), Find(NotifyId), Find(RowsId));
            if (newCommand is null || newNotify is null || newRows is null)
            {
                log("It lacks a printer characteristic");
                return false;
            }

            newNotify.ValueChanged += OnValueChanged;
            var subscribed = await newNotify.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (subscribed != GattCommunicationStatus.Success)
            {
                newNotify.ValueChanged -= OnValueChanged;
                log($"It wouldn't send its replies: {subscribed}");
                return false;
            }

            using (state.EnterScope())
            {
                (command, notify, rows) = (newCommand, newNotify, newRows);
                MaxWrite = Math.Max(20, opened.MaxPduSize - WriteHeader);
            }

            return true;
        }
        catch (Exception exception)
        {
            log("Couldn't read its services: " + Words.Of(exception));
            return false;
        }
    }

    private async Task<Written> WriteAsync(GattCharacteristic? characteristic, byte[] bytes, GattWriteOption option)
    {
        if (characteristic is null || disposed)
        {
            return Written.Disposed;
        }

        try
        {
            var result = await characteristic.WriteValueWithResultAsync(bytes.AsBuffer(), option);
            return result.Status == GattCommunicationStatus.Success ? Written.Done : Written.Unacknowledged;
        }
        catch (ObjectDisposedException)
        {
            return Written.Disposed;
        }
        catch (Exception exception)
        {
            log("A write failed: " + Words.Of(exception));
            return Written.Unacknowledged;
        }
    }

    private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args) =>
        received(this, args.CharacteristicValue.ToArray());

    private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args) =>
        connectionChanged(this, IsConnected);

    /// <summary>Lets go of the services, keeping the device.</summary>
    private void Release()
    {
        GattCharacteristic? oldNotify;
        GattDeviceService? oldService;
        GattSession? oldSession;
        using (state.EnterScope())
        {
            (oldNotify, oldService, oldSession) = (notify, service, session);
            (command, notify, rows, service, session) = (null, null, null, null, null);
        }

        if (oldNotify is not null)
        {
            oldNotify.ValueChanged -= OnValueChanged;
        }

        oldService?.Dispose();
        oldSession?.Dispose();
    }

    public void Dispose()
    {
        using (state.EnterScope())
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
        }

        device.ConnectionStatusChanged -= OnConnectionStatusChanged;
        Release();
        device.Dispose();
    }
}
