using System;

namespace DaldeLia.App;

// One spot as reported by a reverse beacon network skimmer.
public readonly record struct RbnSpot(string Skimmer, double KHz, string Spotted, string Mode, int SnrDb, int Speed, string Unit, string Type, DateTime Utc, int Band);
