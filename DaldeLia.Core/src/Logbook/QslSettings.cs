/*
 * Builds a QslAccess from stored AppSettings: each QSL service's on-switch, account names and
 * unprotected secrets. It also defines QslResult for reporting a submission's outcome.
 * QslSettings.From maps every null text setting to an empty string. That keeps the QslAccess
 * string members non-null, which ClubLogLogCall and ClubLogUsesToken rely on when they call Trim.
 */
using DaldeLia.Core.Host;
using DaldeLia.Core.Lookup;

namespace DaldeLia.Core.Logbook;

// The named shapes AppSettings lacks.
public static class QslSettings
{
	/// <summary>
	/// Each secret passes through SecretText.Unprotect, while plain text settings fall back to an
	/// empty string. Only the Club Log token is trimmed at this point.
	/// </summary>
	public static QslAccess From(AppSettings s) => new()
	{
		LotwOn = s.QslLotwOn,
		TqslPath = s.QslTqslPath ?? "",
		LotwLocation = s.QslLotwLocation ?? "",
		ClubLogOn = s.QslClubLogOn,
		ClubLogEmail = s.QslClubLogEmail ?? "",
		ClubLogPassword = SecretText.Unprotect(s.QslClubLogPassword),
		ClubLogCall = s.QslClubLogCall ?? "",
		ClubLogApiKey = SecretText.Unprotect(s.QslClubLogApiKey),
		EqslOn = s.QslEqslOn,
		EqslUser = s.QslEqslUser ?? "",
		EqslPassword = SecretText.Unprotect(s.QslEqslPassword),
		EqslNickname = s.QslEqslNickname ?? "",
		QrzOn = s.QslQrzOn,
		QrzApiKey = SecretText.Unprotect(s.QslQrzApiKey),
		HamQthOn = s.QslHamQthOn,
		HamQthUser = s.QslHamQthUser ?? "",
		HamQthPassword = SecretText.Unprotect(s.QslHamQthPassword),
		HamQthCall = s.QslHamQthCall ?? "",
		ClubLogToken = SecretText.Unprotect(s.QslClubLogToken).Trim(),
		LotwUser = s.QslLotwUser ?? "",
		LotwPassword = SecretText.Unprotect(s.QslLotwPassword),
		OwnCall = s.OwnCall ?? "",
	};
}

public sealed class QslAccess
{
	public bool LotwOn { get; set; }
	public bool ClubLogOn { get; set; }
	public bool EqslOn { get; set; }
	public bool QrzOn { get; set; }
	public bool HamQthOn { get; set; }

	/// <summary>
	/// Any service other than the four named ones falls to the default arm and reports HamQthOn, so
	/// a new QslService value reads the HamQTH switch until it gets its own arm.
	/// </summary>
	public bool On(QslService s) => s switch
	{
		QslService.Lotw => LotwOn,
		QslService.ClubLog => ClubLogOn,
		QslService.Eqsl => EqslOn,
		QslService.Qrz => QrzOn,
		_ => HamQthOn,
	};

	// Passwords, keys and the Club Log token -- what Diagnostics must never print.
	internal IEnumerable<string> Secrets() => new[]
	{
		ClubLogPassword, ClubLogApiKey, EqslPassword, QrzApiKey, HamQthPassword, ClubLogToken, LotwPassword,
	}.Where(s => s.Length >= 3);

	/// <summary>
	/// TqslPath and LotwLocation are copied as plain text, with no check here that the path or
	/// location exists.
	/// </summary>
	public string TqslPath { get; set; } = "";
	public string LotwLocation { get; set; } = "";

	public string ClubLogEmail { get; set; } = "";
	public string ClubLogPassword { get; set; } = "";
	public string ClubLogCall { get; set; } = "";
	public string ClubLogApiKey { get; set; } = "";
	// The Club Log call; a blank one falls back to the operator's general OwnCall.
	public string ClubLogLogCall
		=> (ClubLogCall.Trim().Length > 0 ? ClubLogCall : OwnCall).Trim().ToUpperInvariant();

	public string EqslUser { get; set; } = "";
	public string EqslPassword { get; set; } = "";
	public string EqslNickname { get; set; } = "";

	public string QrzApiKey { get; set; } = "";

	public string HamQthUser { get; set; } = "";
	public string HamQthPassword { get; set; } = "";
	public string HamQthCall { get; set; } = "";

	public string ClubLogToken { get; set; } = "";
	// True when a Club Log token is set.
	public bool ClubLogUsesToken => ClubLogToken.Trim().Length > 0;

	public string LotwUser { get; set; } = "";
	public string LotwPassword { get; set; } = "";
	public string OwnCall { get; set; } = "";
}

/// <summary>
/// Duplicate defaults to false, so only a duplicate outcome needs to set it; ClubLogQsoId stays
/// null unless a caller fills it.
/// </summary>
public sealed record QslResult(bool Ok, string Message, bool Duplicate = false)
{
	// Club Log id of the submitted QSO, when the endpoint returns it.
	public long? ClubLogQsoId { get; init; }
}
