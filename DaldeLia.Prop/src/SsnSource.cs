namespace DaldeLia.Prop;

/// <summary>Herkunft eines SSN-Werts.</summary>
public enum SsnSource
{
    /// <summary>
    /// Default carries DefaultSsn with null data and fetch times.
    /// </summary>
    Live,
    Cache,
    Default,
}
