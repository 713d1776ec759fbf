namespace LantaLin.Core.Ports;

/// <summary>How a printer's link stands, as the printers list shows it.</summary>
public enum PrinterLink
{
    Off,
    Connecting,
    Connected
}
