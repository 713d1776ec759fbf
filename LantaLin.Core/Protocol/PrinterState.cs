/*
 * Printer states stored as a byte; Standby is zero and Ejecting is three.
 */
namespace LantaLin.Core.Protocol;

public enum PrinterState : byte
{
	Standby,
	Printing,
	Feeding,
	Ejecting
}
