namespace DaldeLia.Core.Display;

/// <summary>Ширина RX-полосы раздельно для split и обычного приёма:
/// в split действует SplitHz, иначе NormalHz; Set пишет в текущий слот.</summary>
public sealed class SplitRxBandwidth
{
    /// <summary>Ширина RX-окна при split по умолчанию, Гц.</summary>
    public const int DefaultSplitHz = 200;

    public bool InSplit { get; private set; }

    /// <summary>Действующая ширина, Гц.</summary>
    public int EffectiveHz => InSplit ? SplitHz : NormalHz;

    /// <summary>Включить/выключить split; true — если действующая ширина изменилась.</summary>
    public bool SetSplit(bool on)
    {
        // Nothing changes when the state is already as requested.
        if (on == InSplit) return false;
        int prev = EffectiveHz;
        InSplit = on;
        // Each mode keeps its own width. The result is true only if the two slots differ, e.g. 500
        // and 200.
        return EffectiveHz != prev;
    }

    /// <summary>Записать ширину в текущий слот (split или обычный).</summary>
    public void Set(int hz)
    { if (InSplit) SplitHz = hz; else NormalHz = hz; }

    /// <summary>
    /// Changing SplitHz or NormalHz while the other mode is active does not change EffectiveHz
    /// until SetSplit switches.
    /// </summary>
    public int NormalHz { get; set; } = 500;
    public int SplitHz { get; set; } = DefaultSplitHz;
}
