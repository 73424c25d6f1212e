using System.Numerics;

namespace DaldeLia.Core.Display;

/// <summary>
/// Буфер истории водопада. Колонки — байты в пиксельной (dB) шкале
/// (-2 дБ ↔ 0, +62 дБ ↔ 255), хранятся в кольце. Раскраска — на выводе через LUT.
/// </summary>
public sealed class WaterfallHistory
{
    /// <summary>Низ шкалы: уровень -2 дБ ↔ байт 0.</summary>
    public const float LoDb = -2f;
    /// <summary>Байтов на 1 дБ.</summary>
    public const float StepsPerDb = 4f;

    private byte[] _data = Array.Empty<byte>();
    private float[] _acc = Array.Empty<float>();
    /// <summary>
    /// _head = -1 marks an empty ring. The first Commit moves it to slot 0.
    /// </summary>
    private int _bins, _cols, _cap, _count, _head = -1;
    private double _firstBinHz, _binHz;

    /// <summary>Накопление и отрисовка включены.</summary>
    public bool Enabled { get; set; } = true;

    public int Bins => _bins;
    /// <summary>Видимые колонки (ширина вида).</summary>
    public int Columns => _cols;
    /// <summary>Ёмкость кольца (колонок), может превышать Columns.</summary>
    public int Capacity => _cap;
    /// <summary>Накопленных колонок (до ёмкости).</summary>
    public int Count => _count;
    public long Bytes => _data.LongLength;

    /// <summary>Подогнать геометрию (ширина вида / число бинов и частотная шкала /
    /// запас capacity). При смене бинов или шкалы наполнение сбрасывается;
    /// рост capacity переаллоцирует и сохраняет наполнение.</summary>
    public void Ensure(int columns, int bins, double firstBinHz, double binHz, int capacity = 0)
    {
        int need = Math.Max(columns, capacity);
        // Any change to the bin grid resets the history, because stored bytes belong to the old
        // frequency grid.
        if (bins != _bins || firstBinHz != _firstBinHz || binHz != _binHz)
        {
            _bins = bins; _firstBinHz = firstBinHz; _binHz = binHz;
            _cols = columns; _cap = need;
            long sz = (long)need * bins;
            // The buffer only grows and is reused when large enough, so Bytes can exceed Capacity
            // × Bins.
            if (_data.LongLength < sz) _data = new byte[sz];
            if (_acc.Length < bins) _acc = new float[bins];
            _head = -1; _count = 0;
            return;
        }
        _cols = columns;
        // Capacity never shrinks. A smaller need keeps the ring and its content.
        if (need <= _cap) return;
        var grown = new byte[(long)need * bins];
        for (int age = 0; age < _count; age++)                       // линейно: 0=старейшая
        {
            // This unrolls the ring oldest-first into slots 0..count-1, so _head = count-1 points
            // at the newest afterwards. Example: cap 4, head 1, full ring: slots 1,0,3,2 go to
            // 3,2,1,0.
            int src = ((_head - age) % _cap + _cap) % _cap;          // age 0 = newest
            int dst = _count - 1 - age;
            Array.Copy(_data, (long)src * bins, grown, (long)dst * bins, bins);
        }
        _data = grown; _cap = need; _head = _count - 1;
    }

    /// <summary>Сдвиг истории на deltaHz: байты каждой колонки сдвигаются на
    /// round(deltaHz/binHz) бинов, освободившиеся обнуляются; сдвиг на всю ширину и больше — сброс.</summary>
    public void ShiftHz(double deltaHz)
    {
        if (_bins == 0 || _count == 0 || _binHz <= 0) return;
        // Positive delta moves content toward lower bins. Example: binHz 10 and delta 31 Hz give d
        // = 3.
        int d = (int)Math.Round(deltaHz / _binHz);
        if (d == 0) return;
        // A shift of the full width or more would leave no valid bins, so the history is cleared.
        if (Math.Abs(d) >= _bins) { _head = -1; _count = 0; return; }
        for (int age = 0; age < _count; age++)
        {
            int start = ((_head - age) % _cap + _cap) % _cap * _bins;
            var c = _data.AsSpan(start, _bins);
            if (d > 0)
            {
                // Span.CopyTo handles the overlapping source and destination.
                c.Slice(d).CopyTo(c);                                // хвост влево на d
                c.Slice(_bins - d).Clear();
            }
            else
            {
                c.Slice(0, _bins + d).CopyTo(c.Slice(-d));           // голова вправо на |d|
                c.Slice(0, -d).Clear();
            }
        }
    }

    /// <summary>Накопить спектр в одну колонку: пик по бинам acc = max(acc, rel);
    /// <paramref name="first"/> — начать новую колонку.</summary>
    public void Accumulate(float[] rel, int n, bool first)
    {
        // A spectrum of another length is dropped, e.g. while geometry is changing.
        if (!Enabled || n != _bins) return;
        var acc = _acc.AsSpan(0, n);
        var src = rel.AsSpan(0, n);
        // The first spectrum is copied rather than max-ed, so the new column does not inherit the
        // previous column's peaks.
        if (first) { src.CopyTo(acc); return; }
        int i = 0;
        int w = Vector<float>.Count;
        // Vector-wide chunks come first, and the scalar loop below finishes the remainder.
        for (; i <= n - w; i += w)
            Vector.Max(new Vector<float>(rel, i), new Vector<float>(_acc, i)).CopyTo(_acc, i);
        for (; i < n; i++) if (src[i] > acc[i]) acc[i] = src[i];
    }

    /// <summary>Записать накопленную колонку в кольцо байтами (пиксельная шкала).</summary>
    public void Commit(int col)
    {
        if (!Enabled || col < 0 || _cap == 0 || _bins == 0) return;
        _head = (_head + 1) % _cap;
        // Once the ring is full, the oldest column is overwritten.
        if (_count < _cap) _count++;
        var colSpan = _data.AsSpan(_head * _bins, _bins);
        var acc = _acc;
        for (int b = 0; b < colSpan.Length; b++)
        {
            // Byte = (dB + 2) × 4. Example: -2 dB gives 0, 0 dB gives 8, 62 dB gives 256, which is
            // clamped to 255.
            float v = (acc[b] - LoDb) * StepsPerDb;
            colSpan[b] = v <= 0 || float.IsNaN(v) ? (byte)0 : v >= 255 ? (byte)255 : (byte)v;   // NaN не падает в палитру
        }
    }

    /// <summary>Колонка age есть в буфере (0 = самая новая).</summary>
    public bool HasColumn(int age) => (uint)age < (uint)_count;
    public void Clear() { _head = -1; _count = 0; }

    /// <summary>LUT 256 → цвет: байт k (k/4 дБ над низом шкалы) масштабируется к палитре
    /// по размаху rangeDb (не менее 5 дБ), с ограничением краями палитры.</summary>
    public static void BuildLut(int[] lut256, int[] palette, double rangeDb)
    {
        int top = palette.Length - 1;
        // Example: a 256-colour palette with rangeDb 20 gives scale 12.75, so byte 40 (10 dB) maps
        // to index 127. The 5 dB floor limits how steep the scale can get.
        float scale = top / (float)Math.Max(5.0, rangeDb);
        for (int k = 0; k < 256; k++)
        {
            int p = (int)(k / 4f * scale);
            lut256[k] = palette[p < 0 ? 0 : p > top ? top : p];
        }
    }

    /// <summary>Развёртка колонок в пиксели: по строкам — интерполяция соседних бинов
    /// или максимум по полосе бинов, затем LUT; вне спектра — gray.
    /// <paramref name="newestX"/> &lt; 0 — новейшая колонка слева в x=0 по порядку возраста,
    /// иначе колонки идут по кругу от newestX (<paramref name="olderLeft"/> — старее влево).
    /// Возвращает число отрисованных колонок.</summary>
    public int Render(Span<int> pix, int strideInts, int width, int height,
                      int[] k0, int[] k1, float[] frac, bool[] interp, bool[] outside, int[] lut, int gray,
                      int newestX = -1, bool olderLeft = false)
    {
        if (!Enabled || _bins == 0 || _count == 0) return 0;
        int painted = 0;
        int bins = _bins;
        var data = _data;
        for (int x = 0; x < width; x++)
        {
            // With newestX < 0, x = 0 shows the newest stored column and older columns follow to
            // the right. An x at or beyond count has no column and is skipped. Otherwise age is the
            // distance from newestX, wrapping at width.
            int age = newestX < 0 ? x
                    : olderLeft ? ((newestX - x) % width + width) % width
                                : ((x - newestX) % width + width) % width;
            // Pixels in skipped columns keep whatever the buffer already held.
            if ((uint)age >= (uint)_count) continue;             // колонки нет — пропуск
            int colStart = ((_head - age) % _cap + _cap) % _cap * bins;
            for (int y = 0; y < height; y++)
            {
                int k;
                if (outside[y]) k = gray;                        // вне спектра: серый
                else if (interp[y])
                {
                    int a = data[colStart + k0[y]], b = data[colStart + k1[y]];
                    // With frac in 0..1 the blended byte stays within 0..255, the LUT's range.
                    k = lut[(int)(a + (b - a) * frac[y])];
                }
                else
                {
                    int max = 0;                                 // несколько бинов на пиксель: максимум
                    // The bin range k0..k1 is inclusive.
                    for (int bi = colStart + k0[y], be = colStart + k1[y]; bi <= be; bi++)
                        if (data[bi] > max) max = data[bi];
                    k = lut[max];
                }
                // strideInts counts ints per row, not bytes.
                pix[y * strideInts + x] = k;
            }
            painted++;
        }
        return painted;
    }
}
