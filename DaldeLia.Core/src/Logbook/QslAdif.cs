using System.Globalization;

namespace DaldeLia.Core.Logbook;

public static class QslAdif
{
	public const string PaperRcvd = "QSL_RCVD";
	public const string PaperRcvdDate = "QSLRDATE";

	/// <summary>
	/// ClubLog, QRZ and the fallback arm carry no received field and are marked UploadStyle. Any
	/// service not listed explicitly gets the HamQTH names.
	/// </summary>
	public static Map Of(QslService s) => s switch
	{
		QslService.Lotw => new(s, "LOTW_QSL_SENT", "LOTW_QSLSDATE", "LOTW_QSL_RCVD", "LOTW_QSLRDATE", false),
		QslService.Eqsl => new(s, "EQSL_QSL_SENT", "EQSL_QSLSDATE", "EQSL_QSL_RCVD", "EQSL_QSLRDATE", false),
		QslService.ClubLog => new(s, "CLUBLOG_QSO_UPLOAD_STATUS", "CLUBLOG_QSO_UPLOAD_DATE", null, null, true),
		QslService.Qrz => new(s, "QRZCOM_QSO_UPLOAD_STATUS", "QRZCOM_QSO_UPLOAD_DATE", null, null, true),
		_ => new(s, "HAMQTH_QSO_UPLOAD_STATUS", "HAMQTH_QSO_UPLOAD_DATE", null, null, true),
	};

	/// <summary>
	/// Only services with a received field, LoTW and eQSL here, can report a confirmation.
	/// </summary>
	public static bool CanConfirm(QslService s) => Of(s).Rcvd is not null;

	/// <summary>
	/// A missing key or null value reads as "". Values are trimmed and upper-cased, so " y "
	/// compares equal to "Y".
	/// </summary>
	static string V(IReadOnlyDictionary<string, string> f, string k)
		=> f.TryGetValue(k, out var s) ? (s ?? "").Trim().ToUpperInvariant() : "";

	/// <summary>
	/// ADIF date form: eight digits, year then month then day, fixed to the invariant culture.
	/// </summary>
	static string D(DateTime utc) => utc.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

	// Confirmed from the service's own Rcvd field; otherwise Sent decides.
	public static UploadState FromFields(IReadOnlyDictionary<string, string> f, QslService s)
	{
		var m = Of(s);
		// This is checked before Sent, so a Y or V in the received field confirms even when Sent
		// is blank.
		if (m.Rcvd is not null && (V(f, m.Rcvd) is "Y" or "V")) return UploadState.Confirmed;
		// Anything but Y in Sent reads as Never, including the requeue values Q and M.
		if (V(f, m.Sent) != "Y") return UploadState.Never;
		return UploadState.Ok;
	}

	// Stamps one service's block. Returns true when the record changed.
	public static bool Apply(IDictionary<string, string> f, QslService s, UploadState st, DateTime utc,
		bool modified = false)
	{
		var m = Of(s);
		// Missing keys and empty values read the same here. Removing an already-empty field
		// therefore counts as no change.
		var before = string.Join("|", Get(f, m.Sent), Get(f, m.SentDate),
			m.Rcvd is null ? "" : Get(f, m.Rcvd), m.RcvdDate is null ? "" : Get(f, m.RcvdDate));
		switch (st)
		{
			case UploadState.Ok:
				// Each Ok call moves the sent date to the stamp given.
				f[m.Sent] = "Y";
				f[m.SentDate] = D(utc);
				break;

			case UploadState.Confirmed:
				// A confirmation implies a send. An existing Y keeps its date, and an existing
				// date is never overwritten.
				if (Get(f, m.Sent).ToUpperInvariant() != "Y")
				{
					f[m.Sent] = "Y";
					if (Get(f, m.SentDate).Length == 0) f[m.SentDate] = D(utc);
				}
				// The received date is rewritten every call, so re-confirming on a later day
				// reports a change.
				if (m.Rcvd is not null) { f[m.Rcvd] = "Y"; f[m.RcvdDate!] = D(utc); }
				break;

			case UploadState.Never:
				// A proven send stays marked, and its date named the submission that
				// carried it. Only an edited record earns the route's requeue value.
				if (modified && Get(f, m.Sent).ToUpperInvariant() == "Y")
					f[m.Sent] = m.UploadStyle ? "M" : "Q";
				// An edited record also loses its confirmation, so it must be confirmed again.
				if (modified && m.Rcvd is not null) { f.Remove(m.Rcvd); f.Remove(m.RcvdDate!); }
				break;
		}
		var after = string.Join("|", Get(f, m.Sent), Get(f, m.SentDate),
			m.Rcvd is null ? "" : Get(f, m.Rcvd), m.RcvdDate is null ? "" : Get(f, m.RcvdDate));
		return before != after;
	}

	static string Get(IDictionary<string, string> f, string k) => f.TryGetValue(k, out var s) ? s ?? "" : "";

	// QSL_RCVD is a single per-record fact, not "per service".
	// Some logs write V for a direct/visual follow-up; treat it as received.
	public static bool PaperReceived(IReadOnlyDictionary<string, string> f)
	{
		var v = V(f, PaperRcvd);
		return v is "Y" or "V";
	}

	public static void SetPaper(IDictionary<string, string> f, bool received, DateTime utc)
	{
		if (received)
		{
			f[PaperRcvd] = "Y";
			f[PaperRcvdDate] = D(utc);
		}
		else
		{
			// Clearing writes an explicit "N" rather than removing the field, and drops the date.
			f[PaperRcvd] = "N";
			f.Remove(PaperRcvdDate);
		}
	}

	// Paper or LoTW, either ends the chase.
	public static bool Confirmed(LogQso q)
		=> q.Upload(QslService.Lotw).State == UploadState.Confirmed || PaperReceived(q.Fields);

	// One service's ADIF field names. Global QSL_RCVD stays outside here.
	public sealed record Map(QslService Service, string Sent, string SentDate,
		string? Rcvd, string? RcvdDate, bool UploadStyle);
}
