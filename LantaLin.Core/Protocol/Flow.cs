/*
 * Names two flow-control signals and the two ways a print can end.
 */
namespace LantaLin.Core.Protocol;

public enum FlowControl
{
	Full,
	Emptied
}

public enum PrintEnd
{
	Finished,
	Stopped
}
