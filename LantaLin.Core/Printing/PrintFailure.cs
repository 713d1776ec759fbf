namespace LantaLin.Core.Printing;

public sealed partial class PrintFailure
{
  /// <summary>A failure for <paramref name="why"/>; the rows and the printer only go into the words.</summary>
  public PrintFailure(Reason why, int rows = 0, string? printer = null) : base(Words(why, rows, printer)) => Why = why;
}
