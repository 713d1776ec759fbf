using Windows.Devices.Bluetooth;
using Windows.Devices.Radios;

namespace LantaLin.Bluetooth;

/// <summary>The PC's Bluetooth radio: whether it is on, and word when that changes.</summary>
internal sealed class BluetoothRadio(Action<string> log) : IDisposable
{
    private readonly TaskCompletionSource known = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Radio? radio;
    private bool disposed;

    /// <summary>Raised when the radio goes on or off, and once its state is first known.</summary>
    public event Action? Changed;

    public bool IsOn
    {
        get
        {
            try
            {
                return radio?.State == RadioState.On;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>Done once the radio's state is first known: off when there is no radio.</summary>
    public Task Known => known.Task;

    public void Start() => _ = StartAsync();

    private async Task StartAsync()
    {
        try
        {
            var adapter = await BluetoothAdapter.GetDefaultAsync();
            var found = adapter is null || !adapter.IsLowEnergySupported ? null : await adapter.GetRadioAsync();
            if (found is not null && !disposed)
            {
                radio = found;
                found.StateChanged += OnStateChanged;
            }
        }
        catch (Exception exception)
        {
            log("Couldn't find the Bluetooth radio: " + Words.Of(exception));
        }

        log(radio is null ? "This PC has no Bluetooth LE radio" : $"Bluetooth is {(IsOn ? "on" : "off")}");
        known.TrySetResult();
        Changed?.Invoke();
    }

    private void OnStateChanged(Radio sender, object args)
    {
        log($"Bluetooth is {(IsOn ? "on" : "off")}");
        Changed?.Invoke();
    }

    public void Dispose()
    {
        disposed = true;
        if (radio is { } open)
        {
            open.StateChanged -= OnStateChanged;
        }

        known.TrySetResult();
    }
}
