/*
 * Records for hub data: prints with sender and expiry, check results splitting prints into ready
 * and waiting, pairing codes, other printers, and listed printers that build their own JSON
 * object.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace LantaLin.Core.Hub;

public sealed record HubPrint(string Id, HubSender From, int Rows, DateTimeOffset SentAt,
	DateTimeOffset ExpiresAt, HubPrinterName? Printer = null, string? Via = null, string? Title = null,
	string? Reason = null)
{
	[JsonIgnore]
	public string Sender => Via is null ? "From " + From.Name : "From " + From.Name + " via " + Via;
}

public sealed record HubCheck(IReadOnlyList<HubPrint> Ready, IReadOnlyList<HubPrint> Waiting,
	HubMqtt? Mqtt = null, IReadOnlyList<HubOtherPrinter>? OtherPrinters = null)
{
	/// <summary>
	/// JsonIgnore keeps MovedTo out of JSON, so only code setting it at init fills it.
	/// </summary>
	[JsonIgnore]
	public Uri? MovedTo { get; init; }
}

public sealed record HubOtherPrinter(string Name, string On, bool Board = false);

public sealed record HubPairingCode(string DeviceCode, string UserCode, string Url, int ExpiresIn, int Interval);

public sealed record HubListedPrinter
{
	public HubListedPrinter(string id, string name, bool isDefault, bool isVirtual = false, HubReading? reading = null)
	{
		Id = id;
		Name = name;
		IsDefault = isDefault;
		IsVirtual = isVirtual;
		// A virtual printer never keeps a reading, whatever is passed.
		Reading = isVirtual ? null : reading;
	}

	public string Id { get; }

	public string Name { get; }

	public bool IsDefault { get; }

	public bool IsVirtual { get; }

	public HubReading? Reading { get; }

	internal JsonObject Fields()
	{
		var fields = new JsonObject
		{
			["id"] = Id,
			["name"] = Name,
			["default"] = IsDefault,
		};
		// Optional keys are omitted rather than written as false or null.
		if (IsVirtual)
			fields["virtual"] = true;
		if (Reading is not null)
			fields["status"] = Reading.Fields();
		return fields;
	}
}
