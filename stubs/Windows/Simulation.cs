// Stand-in for what stands behind Windows' Bluetooth API: the PC's radio and MXW01 printers,
// simulated. Tests and tries set them up here: add a printer with a name, address and signal,
// set its paper, battery and temperature, and read what it printed and how much it fed.
using System.Buffers.Binary;
using System.Threading.Channels;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace LantaLin.Stubs;

/// <summary>The simulated radio and the printers within its reach.</summary>
public static class SimulatedBluetooth
{
    private static readonly Lock gate = new();
    private static readonly List<SimulatedPrinter> printers = [];
    private static readonly List<BluetoothLEAdvertisementWatcher> watchers = [];
    private static readonly Channel<Action> events = Channel.CreateUnbounded<Action>(new UnboundedChannelOptions { SingleReader = true });
    private static bool radioOn = true;

    static SimulatedBluetooth()
    {
        // Windows raises its events on its own threads, one after another: so do these.
        _ = Task.Run(async () =>
        {
            await foreach (var each in events.Reader.ReadAllAsync())
            {
                try
                {
                    each();
                }
                catch (Exception)
                {
                    // A handler that throws doesn't stop the others.
                }
            }
        });
        _ = Task.Run(AdvertiseAsync);
    }

    /// <summary>How often each printer that is on and not connected advertises.</summary>
    public static TimeSpan AdvertiseEvery { get; set; } = TimeSpan.FromMilliseconds(100);

    /// <summary>How long connecting to a printer takes.</summary>
    public static TimeSpan ConnectTakes { get; set; } = TimeSpan.FromMilliseconds(20);

    /// <summary>Whether the PC has a Bluetooth LE radio at all; read when the program starts.</summary>
    public static bool HasRadio { get; set; } = true;

    /// <summary>Switching the radio off drops every printer's link.</summary>
    public static bool RadioOn
    {
        get
        {
            using (gate.EnterScope())
            {
                return radioOn;
            }
        }
        set
        {
            using (gate.EnterScope())
            {
                radioOn = value;
            }

            if (!value)
            {
                foreach (var printer in Printers)
                {
                    printer.Drop();
                }
            }

            RadioChanged?.Invoke();
        }
    }

    internal static event Action? RadioChanged;

    internal static IReadOnlyList<SimulatedPrinter> Printers
    {
        get
        {
            using (gate.EnterScope())
            {
                return [.. printers];
            }
        }
    }

    /// <summary>A printer, switched on, within reach.</summary>
    public static SimulatedPrinter AddPrinter(string name, ulong address, int rssi)
    {
        var printer = new SimulatedPrinter(name, address, rssi);
        using (gate.EnterScope())
        {
            printers.Add(printer);
        }

        return printer;
    }

    /// <summary>No printers, the radio on: as a new PC.</summary>
    public static void Reset()
    {
        foreach (var printer in Printers)
        {
            printer.IsOn = false;
        }

        using (gate.EnterScope())
        {
            printers.Clear();
        }

        HasRadio = true;
        RadioOn = true;
    }

    internal static SimulatedPrinter? At(ulong address) => Printers.LastOrDefault(each => each.Address == address);

    internal static void Post(Action action) => events.Writer.TryWrite(action);

    internal static void Listen(BluetoothLEAdvertisementWatcher watcher)
    {
        using (gate.EnterScope())
        {
            watchers.Add(watcher);
        }
    }

    internal static void Unlisten(BluetoothLEAdvertisementWatcher watcher)
    {
        using (gate.EnterScope())
        {
            watchers.Remove(watcher);
        }
    }

    private static async Task AdvertiseAsync()
    {
        while (true)
        {
            await Task.Delay(AdvertiseEvery);
            List<BluetoothLEAdvertisementWatcher> listening;
            using (gate.EnterScope())
            {
                listening = radioOn ? [.. watchers] : [];
            }

            foreach (var printer in Printers.Where(each => each.IsAdvertising))
            {
                foreach (var watcher in listening)
                {
                    Post(() => watcher.Hear(printer));
                }
            }
        }
    }
}

/// <summary>
/// One simulated MXW01: it answers the packets written to 0xAE01 on 0xAE02 from what it received
/// and its state, keeps the rows written to 0xAE03, and prints them at its own pace. Once its
/// buffer is full (AE 00) it throws away the rows written to it, until it has emptied (AE 10).
/// </summary>
public sealed class SimulatedPrinter
{
    internal static readonly Guid Service = BluetoothUuidHelper.FromShortId(0xAE30);
    internal static readonly Guid Commands = BluetoothUuidHelper.FromShortId(0xAE01);
    internal static readonly Guid Replies = BluetoothUuidHelper.FromShortId(0xAE02);
    internal static readonly Guid RowData = BluetoothUuidHelper.FromShortId(0xAE03);
    internal static readonly IReadOnlyList<Guid> Characteristics = [Commands, Replies, RowData];

    private const int RowBytes = 48;

    private readonly Lock gate = new();
    private readonly List<byte[]> rows = [];
    private readonly List<(int Generation, Action<byte[]> Notify)> subscribers = [];
    private readonly Queue<byte[]> buffer = new();
    private readonly List<byte> partial = [];
    private bool on = true;
    private bool connected;
    private int generation;
    private int paper = 100_000;
    private int devices;

    // The print under way: whether the rows are all sent, and whether it said its buffer is full.
    private bool printing;
    private bool flushed;
    private bool full;

    internal SimulatedPrinter(string name, ulong address, int rssi) => (Name, Address, Rssi) = (name, address, rssi);

    public string Name { get; }

    public ulong Address { get; }

    public int Rssi { get; set; }

    /// <summary>Switched off, it drops its link for good and stops advertising.</summary>
    public bool IsOn
    {
        get => on;
        set
        {
            on = value;
            if (!value)
            {
                Drop();
            }
        }
    }

    /// <summary>Rows of paper left; 0 is none (or the lid open).</summary>
    public int PaperRows
    {
        get { using (gate.EnterScope()) return paper; }
        set { using (gate.EnterScope()) paper = value; }
    }

    public int Battery { get; set; } = 90;

    public int Temperature { get; set; } = 30;

    /// <summary>How fast it prints the rows in its buffer.</summary>
    public int RowsPerSecond { get; set; } = 2000;

    /// <summary>How many rows its buffer holds before it says it is full.</summary>
    public int BufferRows { get; set; } = 1000;

    public ushort MaxPduSize { get; set; } = 247;

    /// <summary>The intensity it was last set to.</summary>
    public int Intensity { get; private set; }

    /// <summary>How much paper it has fed, in all.</summary>
    public int Fed { get; private set; }

    /// <summary>
    /// Every print row it kept, as it arrived: 48 bytes, the first dot in the lowest bit. Rows
    /// written while its buffer was full were thrown away.
    /// </summary>
    public IReadOnlyList<byte[]> Rows
    {
        get { using (gate.EnterScope()) return [.. rows]; }
    }

    public bool IsConnected
    {
        get { using (gate.EnterScope()) return connected; }
    }

    internal bool IsAdvertising => on && !IsConnected;

    internal event Action? LinkChanged;

    /// <summary>The link goes, as Windows reports it; the printer stays on and advertises.</summary>
    public void Drop()
    {
        using (gate.EnterScope())
        {
            if (!connected)
            {
                return;
            }

            connected = false;
            printing = false;
        }

        LinkChanged?.Invoke();
    }

    /// <summary>A device opened on it holds its link.</summary>
    internal void Hold()
    {
        using (gate.EnterScope())
        {
            devices++;
        }
    }

    /// <summary>A device closed: the last one ends the link.</summary>
    internal void LetGo()
    {
        bool last;
        using (gate.EnterScope())
        {
            last = --devices == 0;
        }

        if (last)
        {
            Drop();
        }
    }

    /// <summary>Windows connects it again by itself: the handles of the earlier connection are disposed.</summary>
    public void ComeBack() => Connect();

    /// <summary>Connects when it is on and the radio is, and hands back the connection's number.</summary>
    internal int? Connect()
    {
        if (!on || !SimulatedBluetooth.RadioOn)
        {
            return null;
        }

        int current;
        bool changed;
        using (gate.EnterScope())
        {
            changed = !connected;
            if (changed)
            {
                connected = true;
                generation++;
                subscribers.Clear();
            }

            current = generation;
        }

        if (changed)
        {
            LinkChanged?.Invoke();
        }

        return current;
    }

    internal void Check(int handles)
    {
        using (gate.EnterScope())
        {
            if (handles != generation)
            {
                throw new ObjectDisposedException("GattCharacteristic", "The object has been closed.");
            }
        }
    }

    internal void Subscribe(int handles, Action<byte[]> notify)
    {
        using (gate.EnterScope())
        {
            subscribers.Add((handles, notify));
        }
    }

    /// <summary>False when the printer isn't connected to take the write.</summary>
    internal bool Write(Guid characteristic, byte[] bytes)
    {
        using (gate.EnterScope())
        {
            if (!connected)
            {
                return false;
            }

            if (characteristic == RowData)
            {
                TakeRowBytes(bytes);
            }
            else if (characteristic == Commands && Unpack(bytes) is var (command, payload))
            {
                Obey(command, payload);
            }
        }

        return true;
    }

    /// <summary>The command and payload of a packet, or null when it isn't a whole one with its CRC right.</summary>
    private static (byte, byte[])? Unpack(byte[] bytes)
    {
        if (bytes.Length < 8 || bytes[0] != 0x22 || bytes[1] != 0x21)
        {
            return null;
        }

        int length = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(4));
        if (bytes.Length != length + 8 || bytes[^1] != 0xFF)
        {
            return null;
        }

        var payload = bytes[6..(6 + length)];
        return Crc8(payload) == bytes[^2] ? (bytes[2], payload) : null;
    }

    private void Obey(byte command, byte[] payload)
    {
        switch (command)
        {
            case 0xA1:
                Reply(0xA1, Status());
                break;
            case 0xB1:
                Reply(0xB1, [.. "1.9.3.1.1"u8, 0, 0]);
                break;
            case 0xA2 when payload.Length > 0:
                Intensity = payload[0];
                break;
            case 0xA3 when payload.Length >= 2:
                Fed += BinaryPrimitives.ReadUInt16LittleEndian(payload);
                break;
            case 0xA9 when payload.Length >= 2:
                if (paper == 0)
                {
                    Reply(0xA9, [0x01]);
                    break;
                }

                (printing, flushed, full) = (true, false, false);
                buffer.Clear();
                partial.Clear();
                Reply(0xA9, [0x00]);
                _ = Task.Run(PrintAsync);
                break;
            case 0xAD:
                flushed = true;
                break;
            case 0xAC:
                printing = false;
                Reply(0xAC, [0x00]);
                break;
        }
    }

    /// <summary>State, two bytes, battery, temperature, a byte, whether there is a problem and which.</summary>
    private byte[] Status()
    {
        var problem = paper == 0 ? 1 : Temperature >= 65 ? 4 : Battery < 15 ? 8 : 0;
        return [(byte)(printing ? 1 : 0), 0, 0, (byte)Battery, (byte)Temperature, 0, (byte)(problem == 0 ? 0 : 1), (byte)problem];
    }

    private void TakeRowBytes(byte[] bytes)
    {
        if (!printing)
        {
            return;
        }

        partial.AddRange(bytes);
        while (partial.Count >= RowBytes)
        {
            var row = partial.GetRange(0, RowBytes).ToArray();
            partial.RemoveRange(0, RowBytes);
            if (full)
            {
                continue;
            }

            rows.Add(row);
            buffer.Enqueue(row);
            if (buffer.Count >= BufferRows && !full)
            {
                full = true;
                Reply(0xAE, [0x00]);
            }
        }
    }

    /// <summary>Prints from the buffer at its pace until the print ends: finished, or stopped when the paper runs out.</summary>
    private async Task PrintAsync()
    {
        var owed = 0.0;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            await Task.Delay(5);
            using (gate.EnterScope())
            {
                if (!printing)
                {
                    return;
                }

                owed += clock.Elapsed.TotalSeconds * RowsPerSecond;
                clock.Restart();
                while (owed >= 1 && buffer.Count > 0)
                {
                    if (paper == 0)
                    {
                        printing = false;
                        Reply(0xAA, [0xFF]);
                        return;
                    }

                    buffer.Dequeue();
                    paper--;
                    owed--;
                }

                owed = Math.Min(owed, 1);
                if (full && buffer.Count == 0)
                {
                    full = false;
                    Reply(0xAE, [0x10]);
                }

                if (flushed && buffer.Count == 0)
                {
                    printing = false;
                    Reply(0xAA, [0x00]);
                    return;
                }
            }
        }
    }

    /// <summary>Notifies a reply on 0xAE02, in the frame the commands come in.</summary>
    private void Reply(byte command, byte[] payload)
    {
        byte[] bytes = [0x22, 0x21, command, 0x00, (byte)payload.Length, (byte)(payload.Length >> 8), .. payload, Crc8(payload), 0xFF];
        foreach (var (handles, notify) in subscribers)
        {
            if (handles == generation)
            {
                notify(bytes);
            }
        }
    }

    private static byte Crc8(byte[] bytes)
    {
        byte crc = 0;
        foreach (var each in bytes)
        {
            crc ^= each;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0x07) : (byte)(crc << 1);
            }
        }

        return crc;
    }
}
