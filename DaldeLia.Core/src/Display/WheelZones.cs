namespace DaldeLia.Core.Display;

/// <summary>Зоны колеса мыши: TX, RX+TX, спан, полоса.</summary>
public enum WheelZone { Tx = 2, Trx = 3, Span = 1, Bandwidth = 0, Waterfall = 4 }

/// <summary>Выбор зоны колеса: полоса ТЧ (Bandwidth), водопад (Waterfall),
/// спектроскоп (Span); иначе при split — Tx, вне split на шкале — Trx, вне шкалы — Span.</summary>
public static class WheelZones
{
    /// <summary>
    /// The order sets priority: the bandwidth bar wins over the waterfall and scope, and both win
    /// over split.
    /// </summary>
    public static WheelZone Zone(bool split, bool inBandwidthBar, bool inWaterfall, bool inScope, bool inScale)
        => inBandwidthBar ? WheelZone.Bandwidth
         : inWaterfall ? WheelZone.Waterfall
         : inScope ? WheelZone.Span
         : split ? WheelZone.Tx           // split: колесо двигает TX
         : !inScale ? WheelZone.Span
         : WheelZone.Trx;                 // вне split: колесо на шкале двигает RX
}
