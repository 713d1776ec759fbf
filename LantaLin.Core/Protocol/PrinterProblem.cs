/*
 * Names four printer problems, numbered zero to three in declaration order.
 */
namespace LantaLin.Core.Protocol;

public enum PrinterProblem { NoPaper, Overheated, LowBattery, Other }
