// Stand-in for Windows.Devices.Bluetooth.GenericAttributeProfile: the printer's service and its
// characteristics. Handles belong to one connection of the printer: once it has connected again,
// the old ones are disposed.
using System.Runtime.InteropServices.WindowsRuntime;
using LantaLin.Stubs;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

public enum GattCommunicationStatus
{
    Success,
    Unreachable,
    ProtocolError,
    AccessDenied,
}

public enum GattWriteOption
{
    WriteWithResponse,
    WriteWithoutResponse,
}

public enum GattClientCharacteristicConfigurationDescriptorValue
{
    None,
    Notify,
    Indicate,
}

public sealed class GattSession : IDisposable
{
    private readonly SimulatedPrinter printer;

    private GattSession(SimulatedPrinter printer) => this.printer = printer;

    /// <summary>
    /// Setting this changes nothing in the stub. Windows keeps the link open while it is true.
    /// </summary>
    public bool MaintainConnection { get; set; }

    public ushort MaxPduSize => printer.MaxPduSize;

    public static Task<GattSession> FromDeviceIdAsync(BluetoothDeviceId id) => Task.FromResult(new GattSession(id.Printer));

    /// <summary>
    /// Disposing does nothing here. In Windows it releases the session and may let the link drop.
    /// </summary>
    public void Dispose()
    {
    }
}

public sealed record GattDeviceServicesResult(GattCommunicationStatus Status, IReadOnlyList<GattDeviceService> Services);

public sealed record GattCharacteristicsResult(GattCommunicationStatus Status, IReadOnlyList<GattCharacteristic> Characteristics);

public sealed record GattWriteResult(GattCommunicationStatus Status);

public sealed class GattValueChangedEventArgs(IBuffer value)
{
    public IBuffer CharacteristicValue { get; } = value;
}

public sealed class GattDeviceService : IDisposable
{
    private readonly SimulatedPrinter printer;
    private readonly int generation;

    internal GattDeviceService(SimulatedPrinter printer, int generation) => (this.printer, this.generation) = (printer, generation);

    /// <summary>
    /// The cache mode is ignored here. Windows may answer from its cache or ask the device.
    /// </summary>
    public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode mode)
    {
        printer.Check(generation);
        return Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Success,
            [.. SimulatedPrinter.Characteristics.Select(id => new GattCharacteristic(printer, generation, id))]));
    }

    public void Dispose()
    {
    }
}

public sealed class GattCharacteristic
{
    private readonly SimulatedPrinter printer;
    private readonly int generation;

    internal GattCharacteristic(SimulatedPrinter printer, int generation, Guid uuid) => (this.printer, this.generation, Uuid) = (printer, generation, uuid);

    public Guid Uuid { get; }

    public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

    public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value)
    {
        printer.Check(generation);
        if (!printer.IsConnected)
        {
            return Task.FromResult(GattCommunicationStatus.Unreachable);
        }

        printer.Subscribe(generation, bytes => SimulatedBluetooth.Post(() => ValueChanged?.Invoke(this, new GattValueChangedEventArgs(bytes.AsBuffer()))));
        return Task.FromResult(GattCommunicationStatus.Success);
    }

    /// <summary>
    /// Throws ObjectDisposedException on a handle of an earlier connection, as Windows does. The
    /// printer's 0xAE01 and 0xAE03 take writes without a response only: one with a response
    /// comes back as a protocol error.
    /// </summary>
    public Task<GattWriteResult> WriteValueWithResultAsync(IBuffer value, GattWriteOption option)
    {
        printer.Check(generation);
        if (option == GattWriteOption.WriteWithResponse && (Uuid == SimulatedPrinter.Commands || Uuid == SimulatedPrinter.RowData))
        {
            return Task.FromResult(new GattWriteResult(GattCommunicationStatus.ProtocolError));
        }

        return Task.FromResult(new GattWriteResult(printer.Write(Uuid, value.ToArray()) ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable));
    }
}
