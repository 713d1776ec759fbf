/*
 * Holds a job's rows with its title, source and optional sender and printer, checks the job before
 * printing, and carries the reasons a print can fail, each with a message. IsInvalidJob separates
 * reasons lying in the job from those at the printer or its connection.
 */
namespace LantaLin.Core.Printing;

using System;
using System.Collections.Generic;
using System.Linq;
using LantaLin.Core.Protocol;

/// <summary>A job to print.</summary>
public record PrintJob(string Title, IReadOnlyList<Scanline> Rows, PrintSource Source, string? Sender = null, string? Printer = null)
{
  /// <summary>One metre of paper, at eight rows a millimetre.</summary>
  public const int MaxRows = 8000;

  /// <summary>
  /// Eight rows to a millimetre: 800 rows give 100.0 mm.
  /// </summary>
  public double Millimetres => Rows.Count / 8.0;

  /// <summary>Throws <see cref="PrintFailure" /> if the job is empty, all white or too long.</summary>
  public void Validate()
  {
    // All is true for an empty list, so no rows also gives NothingToPrint; this check runs first,
    // so a too-long all-white job reports NothingToPrint.
    if(Rows.All(row => row.IsBlank)) throw new PrintFailure(PrintFailure.Reason.NothingToPrint);
    if(Rows.Count > MaxRows) throw new PrintFailure(PrintFailure.Reason.TooLong, Rows.Count);
  }
}

/// <summary>Why a print failed, with words for the user.</summary>
public sealed partial class PrintFailure : Exception
{
  public enum Reason { NothingToPrint, TooLong, NotConnected, Refused, LostConnection, NoCompletion, NoPaper, StoppedByPrinter, UnknownPrinter, NoPrinter }

  public Reason Why { get; }
  public bool IsInvalidJob => Why is Reason.NothingToPrint or Reason.TooLong or Reason.UnknownPrinter;

  /// <summary>
  /// rows / 8 is integer division, so 8004 rows read as 1000 mm. The final arm catches
  /// UnknownPrinter and any other value, and is the only one that uses printer.
  /// </summary>
  private static string Words(Reason why, int rows, string? printer) => why switch
  {
    Reason.NothingToPrint => "There's nothing to print: the job is empty or all white.",
    Reason.TooLong => $"The job is {rows} rows ({rows / 8} mm); the limit is {PrintJob.MaxRows} rows.",
    Reason.NotConnected => "The printer isn't connected. Is it switched on and nearby?",
    Reason.Refused => "The printer refused the print request. Check the paper and the battery.",
    Reason.LostConnection => "The printer disconnected in the middle of the print.",
    Reason.NoCompletion => "The printer never said the print finished. It may still have printed.",
    Reason.NoPaper => "The printer is out of paper, or its lid is open.",
    Reason.StoppedByPrinter => "The printer stopped the print: it ran out of paper, or its lid was opened. Load paper, close the lid and print again.",
    Reason.NoPrinter => "This PC has no printer yet: add one on the Printers page.",
    _ => $"This PC has no printer called {printer}."
  };
}
