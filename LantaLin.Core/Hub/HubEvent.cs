namespace LantaLin.Core.Hub;

using System.Collections.Generic;

/// <summary>What the hub reports.</summary>
public abstract record HubEvent
{
  /// <summary>The prints waiting: all of them, and the ones that are new.</summary>
  public sealed record Waiting(IReadOnlyList<HubPrint> All, IReadOnlyList<HubPrint> New) : HubEvent;
  public sealed record Printed(HubPrint Print, bool Simulated) : HubEvent;
  /// <summary>
  /// Record equality compares these lists by reference, not by their items.
  /// </summary>
  public sealed record OtherPrinters(IReadOnlyList<HubOtherPrinter> Printers) : HubEvent;
}
