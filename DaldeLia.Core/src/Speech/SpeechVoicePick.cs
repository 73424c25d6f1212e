using System;
using System.Collections.Generic;
using System.Linq;

namespace DaldeLia.Core.Speech;

/// <summary>Pick an installed text-to-speech voice: the preferred voice name if it is installed,
/// else an en-US voice named Zira or David, else any en-US voice, else any English voice, else null.</summary>
public static class SpeechVoicePick
{
    public static string? Choose(IEnumerable<(string Name, string Culture)> installed, string? preferred)
    {
        // Nameless entries are dropped and a null culture becomes "", so the culture tests below
        // cannot throw.
        var list = installed.Where(v => !string.IsNullOrEmpty(v.Name))
                            .Select(v => (Name: v.Name, Culture: v.Culture ?? "")).ToList();
        if (!string.IsNullOrWhiteSpace(preferred))
        {
            var exact = list.FirstOrDefault(v => string.Equals(v.Name, preferred.Trim(), StringComparison.OrdinalIgnoreCase));
            // A miss returns the default tuple, whose Name is null.
            if (exact.Name is not null)
                return exact.Name;
        }
        var en = list.Where(v => v.Culture.Equals("en-US", StringComparison.OrdinalIgnoreCase)).ToList();
        // Substring match, Zira before David, in installed order.
        foreach (var want in new[] { "Zira", "David" })           // ZiraPro/DavidDesktop etc. included
        {
            var hit = en.FirstOrDefault(v => v.Name.Contains(want, StringComparison.OrdinalIgnoreCase));
            if (hit.Name is not null)
                return hit.Name;
        }
        if (en.Count > 0)
            return en[0].Name;
        // Any culture starting with "en"; none found returns null.
        var anyEn = list.FirstOrDefault(v => v.Culture.StartsWith("en", StringComparison.OrdinalIgnoreCase));
        return anyEn.Name;
    }
}
