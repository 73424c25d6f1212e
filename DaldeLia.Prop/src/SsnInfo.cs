namespace DaldeLia.Prop;

using System;

/// <summary>Ergebnis der SSN-Auflösung.</summary>
public sealed record SsnInfo(double Ssn, SsnSource Source, DateTime? DataTimeUtc,
                             DateTime? FetchedUtc, string Note);
