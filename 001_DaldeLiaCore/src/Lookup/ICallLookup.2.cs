using System.Threading;
using System.Threading.Tasks;

namespace DaldeLia.Core.Lookup;

/// <summary>
/// Abfrage eines Rufzeichens bei einem Online-Dienst.
/// </summary>
public interface ICallLookup : System.IDisposable
{
    string Source { get; }
    /// <summary>
    /// The token defaults to none, so callers may omit cancellation.
    /// </summary>
    Task<LookupResult> LookupAsync(string call, CancellationToken ct = default);
}
