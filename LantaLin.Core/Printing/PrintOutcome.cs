namespace LantaLin.Core.Printing;

/// <summary>How a print that went through ended.</summary>
public enum PrintOutcome
{
	/// <summary>
	/// There is no Failed member because Submit throws on failure instead.
	/// </summary>
	Printed,
	Simulated
}
