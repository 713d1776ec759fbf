/*
 * Names a kind of printer; the converter writes it to JSON as its name, not a number.
 */
using System.Text.Json.Serialization;

namespace LantaLin.Core.Protocol;

/// <summary>The kind of printer.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<PrinterKind>))]
public enum PrinterKind
{
	Bluetooth,
	Virtual
}
