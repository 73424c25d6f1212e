namespace DaldeLia.Prop;

/// <summary>Rechenstunde: Jahr, Monat, Stunde 1…24 (24 = 00 UTC) und SSN (NaN = noch unbekannt).</summary>
public readonly record struct PropTime(int Year, int Month, int Hour, double Ssn);
