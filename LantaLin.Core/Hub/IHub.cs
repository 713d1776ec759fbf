using System.Net.Http;
using System.Threading.Channels;
using LantaLin.Core.Printing;

namespace LantaLin.Core.Hub;

/// <summary>The seam where the hub meets the network.</summary>
public interface IHubTransport
{
	/// <summary>
	/// Every hub request passes through here, so tests can answer it without a network.
	/// </summary>
	Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation);
}

/// <summary>How the operator answered one nudge.</summary>
public enum HubDecision { Print, Deny, Always, Block }

/// <summary>How a nudge's whole run ended.</summary>
public enum HubOutcome { Printed, Simulated, Failed, Stopped }

/// <summary>The state of a printer as the hub sees it.</summary>
public enum HubPrinterState { Ready, NotNow, Gone }

/// <summary>The printer commands a hub nudge needs, behind a seam so the
/// hub can be tested without a real printer.</summary>
public interface IHubPrinter
{
	Task<IReadOnlyList<HubListedPrinter>> PrintersAsync();
	Task<HubPrinterState> StateAsync(string printer);
	/// <summary>
	/// Returns Printed or Simulated. A failed print throws instead.
	/// </summary>
	Task<PrintOutcome> PrintAsync(PrintJob job, CancellationToken cancellation);
}

/// <summary>The hub's nudge intake. Start hands out the queue of nudges;
/// Stop ends it.</summary>
public interface IHubNudges
{
	/// <summary>
	/// Nudges are read from the returned reader until Stop is called.
	/// </summary>
	ChannelReader<NudgeEvent> Start();
	void Stop();
}
