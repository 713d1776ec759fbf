// Stand-in for Windows.Devices.Radios: the one Bluetooth radio of the simulated PC.
using Windows.Foundation;

namespace Windows.Devices.Radios;

public enum RadioState
{
    Unknown,
    On,
    Off,
    Disabled,
}

public sealed class Radio
{
    internal Radio() => LantaLin.Stubs.SimulatedBluetooth.RadioChanged += () =>
        LantaLin.Stubs.SimulatedBluetooth.Post(() => StateChanged?.Invoke(this, this));

    public RadioState State => LantaLin.Stubs.SimulatedBluetooth.RadioOn ? RadioState.On : RadioState.Off;

    public event TypedEventHandler<Radio, object>? StateChanged;
}
