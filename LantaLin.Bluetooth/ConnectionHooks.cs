using System;

namespace LantaLin.Bluetooth;

/// <summary>
/// The hooks a printer connection needs to connect and report back.
/// Tests build one with fakes.
/// </summary>
/// <param name="Log"> Where log lines go. </param>
/// <param name="BluetoothOn"> Whether Bluetooth is switched on. </param>
/// <param name="Changed">
/// What to do with the connection so the UI can repaint.
/// </param>
/// <param name="Connected">
/// Called when a link goes live, so the view can voice the connect.
/// </param>
/// <param name="StatusArrived">
/// Called when a status reply lands.
/// </param>
sealed record ConnectionHooks(
  Action<string> Log,
  Func<bool> BluetoothOn,
  Action<PrinterConnection> Changed,
  Action<PrinterConnection> Connected,
  Action<PrinterConnection> StatusArrived);
