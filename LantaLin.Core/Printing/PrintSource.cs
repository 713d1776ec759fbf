namespace LantaLin.Core.Printing;

/// <summary>Where a print job came from.</summary>
public enum PrintSource
{
	/// <summary>
	/// Stored by name in the history index, so renaming a member breaks old entries.
	/// </summary>
	Hub,
	Window
}
