/*
 * Draws a radio-propagation world map into a pixel array, as an azimuthal-equidistant disc centred
 * on the station (QTH) or as an equirectangular rectangle. Render builds a Layout from MakeLayout
 * plus any zoom and pan, then maps each pixel back to latitude and longitude with Unproject. It
 * shades each pixel by land fraction, darkens it by solar elevation from SubSolar, and blends in
 * coverage sampled by At from a 3° grid. Coastlines and the terminator are then projected forward
 * with Project and split into polylines by Lines. ClampView and ZoomAt keep zoom and pan within
 * bounds, and PropPlaceholder converts points to 6-character Maidenhead locators and compares them
 * with a fixed locator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace DaldeLia.App;

/// <summary>Spot med posisjon for kartet.</summary>
public readonly record struct PropSpot(string Call, double Hz, DateTime LastUtc, bool Cq,
                                       double Lat, double Lon, int Band, bool Rtty = false)
{
    /// <summary>Former: digi er kvadratiske, CW og fonie sirkler.</summary>
    public PropSpotShape Shape => Rtty ? PropSpotShape.Square : PropSpotShape.Circle;
}

/// <summary>Plassholder-locator JJ00XA.</summary>
public static class PropPlaceholder
{
    public const string Locator = "JJ00XA";

    /// <summary>
    /// Only the first six characters after trimming are compared, ignoring case, so a longer grid
    /// with a matching prefix also counts; null or shorter input gives false.
    /// </summary>
    public static bool IsLocator(string? grid)
    { return grid != null && grid.Trim().Length >= 6 && string.Equals(grid.Trim()[..6], Locator, StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// True for any point inside that subsquare; NaN or out-of-range points yield "" and never
    /// match.
    /// </summary>
    public static bool IsPoint(double lat, double lon) { return Locator6(lat, lon) == Locator; }

    /// <summary>6-tegns Maidenhead-locator for punktet.</summary>
    public static string Locator6(double lat, double lon)
    {
        // Latitude 90 and longitude 180 are excluded because they would give a field index of 18,
        // past the last field letter R.
        if (double.IsNaN(lat) || double.IsNaN(lon) || lat < -90 || lat >= 90 || lon < -180 || lon >= 180)
        { return ""; }
        double lo = lon + 180, la = lat + 90;
        // Fields are 20° of longitude by 10° of latitude, squares 2° by 1°, and subsquares 1/12°
        // by 1/24°. Example: lat 59.5, lon 10.75 gives fields 9,14, squares 5,9 and subsquares
        // 9,12, so "JO59JM".
        int field1 = (int)(lo / 20), field2 = (int)(la / 10);
        lo -= field1 * 20; la -= field2 * 10;
        int square1 = (int)(lo / 2), square2 = (int)la;
        lo -= square1 * 2; la -= square2;
        int sub1 = (int)(lo * 12), sub2 = (int)(la * 24);
        return new string(new[]
        {
            (char)('A' + field1), (char)('A' + field2),
            (char)('0' + square1), (char)('0' + square2),
            (char)('A' + Math.Min(23, sub1)), (char)('A' + Math.Min(23, sub2)),
        });
    }
}

/// <summary>Ren kartprojeksjon uten UI: bakgrunn, mørklaggrense og punktdiagram.</summary>
public static class PropMap
{
    /// <summary>
    /// Degrees-to-radians factor and mean Earth radius in kilometres.
    /// </summary>
    const double D2R = Math.PI / 180, Re = 6371;

    static int Rgb(int r, int g, int b) { return (r << 16) | (g << 8) | b; }

    /// <summary>Lys sjø mot brunlig land, samt 58/255 overlegg for mørket.</summary>
    static readonly int Ocean = Rgb(214, 230, 242), LandC = Rgb(236, 230, 210);
    /// <summary>
    /// Darkening fraction applied at full night, past -12° solar elevation.
    /// </summary>
    public const double NightAlpha = 58.0 / 255;
    public const double MaxZoom = 32;

    // ---- zoom og pan ---------------
    public static void ClampView(int w, int h, ref double z, ref double mx, ref double my)
    {
        // Zoom below about 1, or NaN, resets to the unzoomed view. Offsets are kept in [size -
        // z*size, 0] so the scaled image always fills the view; for example, w=800 and z=2 allow
        // mx from -800 to 0.
        if (double.IsNaN(z) || z < 1.0001) { z = 1; mx = 0; my = 0; return; }
        if (z > MaxZoom) z = MaxZoom;
        mx = Math.Min(0, Math.Max(w - z * w, mx));
        my = Math.Min(0, Math.Max(h - z * h, my));
    }

    public static void ZoomAt(int w, int h, double f, double px, double py, ref double z, ref double mx, ref double my)
    {
        // Base-image point under the cursor; the new offset is chosen so that the same point stays
        // under the cursor after scaling.
        double bx = (px - mx) / z, by = (py - my) / z;
        double nz = z * f;
        if (double.IsNaN(nz) || nz < 1.0001) nz = 1;
        if (nz > MaxZoom) nz = MaxZoom;
        // Nothing changes when the clamped zoom equals the current one, for example when zooming
        // in at MaxZoom.
        if (nz == z) return;
        double nmx = px - nz * bx, nmy = py - nz * by;
        ClampView(w, h, ref nz, ref nmx, ref nmy);
        z = nz; mx = nmx; my = nmy;
    }
    /// <summary>
    /// Short-path azimuth is normalised to [0,360) and long-path is its opposite. Long-path
    /// distance is the rest of the great circle: c = π/2 gives about 10007 km short and 30022 km
    /// long.
    /// </summary>
    public static void Target(double qLat, double qLon, double lat, double lon,
        out double azSp, out double azLp, out double kmSp, out double kmLp)
    {
        DistAz(qLat * D2R, qLon * D2R, lat * D2R, lon * D2R, out double c, out double azR);
        azSp = ((azR / D2R % 360) + 360) % 360;
        azLp = (azSp + 180) % 360;
        kmSp = c * Re;
        kmLp = (2 * Math.PI - c) * Re;
    }

    /// <summary>
    /// Azimuthal layouts use the disc centre Cx,Cy and radius R, where the rim is the antipode.
    /// Equirectangular layouts use the rectangle X0,Y0,Wd,Ht; base coordinates go to screen through
    /// Z, Mx and My.
    /// </summary>
    public readonly record struct Layout(bool Azi, double Cx, double Cy, double R, double X0, double Y0, double Wd, double Ht)
    {
        /// <summary>Zoom og forskyvning. Z=1 er uzoomet.</summary>
        public double Z { get; init; } = 1;
        public double Mx { get; init; }
        public double My { get; init; }

        /// <summary>
        /// A default Layout has Z of 0; the Z &gt; 0 test makes it act as unzoomed rather than
        /// collapsing every point onto the offset.
        /// </summary>
        public bool Zoomed => Z > 0 && (Z != 1 || Mx != 0 || My != 0);
        public double ScreenX(double xb) => Zoomed ? Z * xb + Mx : xb;
        public double ScreenY(double yb) => Zoomed ? Z * yb + My : yb;
        public double Scale => Zoomed ? Z : 1;
    }

    /// <summary>Layout for vald projeksjon (rasterskala, uten zoom).</summary>
    public static Layout MakeLayout(int w, int h, bool azi)
    {
        if (azi)
        {
            // Leaves an 8-pixel margin on each side, with a radius of at least 10.
            double R = Math.Max(10, (Math.Min(w, h) - 16) / 2.0);
            return new(true, w / 2.0, h / 2.0, R, 0, 0, 0, 0);
        }
        // Keeps a 2:1 rectangle that fits and is centred: w=800, h=300 gives Wd=568, Ht=284,
        // X0=116, Y0=8.
        double Wd = Math.Max(20, Math.Min(w - 16, 2 * (h - 16)));
        double Ht = Wd / 2;
        return new(false, 0, 0, 0, (w - Wd) / 2, (h - Ht) / 2, Wd, Ht);
    }

    /// <summary>
    /// Takes radians and returns the point reached from la1,lo1 along azimuth az after central
    /// angle c. The sine is clamped so rounding cannot make Asin return NaN, and lo2 is not
    /// wrapped, so callers normalise it.
    /// </summary>
    public static void Dest(double la1, double lo1, double az, double c,
                            out double la2, out double lo2)
    {
        double sa = Math.Sin(la1), ca = Math.Cos(la1), sc = Math.Sin(c), cc = Math.Cos(c);
        double la2Sin = sa * cc + ca * sc * Math.Cos(az);
        if (la2Sin > 1) la2Sin = 1; if (la2Sin < -1) la2Sin = -1;
        la2 = Math.Asin(la2Sin);
        lo2 = lo1 + Math.Atan2(Math.Sin(az) * sc * ca, cc - sa * la2Sin);
    }

    /// <summary>
    /// Central angle from the spherical law of cosines, clamped before Acos; az is the initial
    /// bearing, clockwise from north, in (-π,π].
    /// </summary>
    public static void DistAz(double la1, double lo1, double la2, double lo2, out double c, out double az)
    {
        double dlon = lo2 - lo1;
        double x = Math.Sin(la1) * Math.Sin(la2) + Math.Cos(la1) * Math.Cos(la2) * Math.Cos(dlon);
        if (x > 1) x = 1; if (x < -1) x = -1;
        c = Math.Acos(x);
        az = Math.Atan2(Math.Sin(dlon) * Math.Cos(la2), Math.Cos(la1) * Math.Sin(la2) - Math.Sin(la1) * Math.Cos(la2) * Math.Cos(dlon));
    }

    /// <summary>Solas deklinasjon og lengdegraden under sola (rad) ved øyeblikket. Forenklet
    /// almanakk.</summary>
    public static void SubSolar(DateTime utc, out double decl, out double ssLon)
    {
        // The OLE date plus 2415018.5 is the Julian date, so d is days since the J2000.0 epoch.
        // Mean longitude, mean anomaly, ecliptic longitude and obliquity give declination and
        // right ascension, and the subsolar longitude is right ascension minus sidereal time,
        // wrapped to [-180,180).
        double d = utc.ToOADate() + 2415018.5 - 2451545.0;
        double g = (280.460 + 0.9856474 * d) % 360;
        double mr = ((357.528 + 0.9856003 * d) % 360) * D2R;
        double lam = (g + 1.915 * Math.Sin(mr) + 0.020 * Math.Sin(2 * mr)) * D2R;
        double eps = (23.439 - 0.0000004 * d) * D2R;
        decl = Math.Asin(Math.Sin(eps) * Math.Sin(lam));
        double ra = Math.Atan2(Math.Cos(eps) * Math.Sin(lam), Math.Cos(lam)) / D2R;
        double gmst = (280.46061837 + 360.98564736629 * d) % 360;
        ssLon = ra - gmst;
        ssLon = ((ssLon + 540) % 360) - 180;
        ssLon *= D2R;
    }

    /// <summary>Projeksjon: asimutal rundt QTH eller ekvirektangulær; asimutalt gir
    /// false nær antipoden.</summary>
    public static bool Project(in Layout l, double qLat, double qLon,
                               double lat, double lon, out float x, out float y)
    {
        // Radius grows linearly with central angle, and north points up. x and y are still set
        // when the result is false, which happens within about 3° of the antipode.
        if (l.Azi)
        {
            DistAz(qLat * D2R, qLon * D2R, lat * D2R, lon * D2R, out double c, out double az);
            double rr = c / Math.PI * l.R;
            x = (float)l.ScreenX(l.Cx + rr * Math.Sin(az));
            y = (float)l.ScreenY(l.Cy - rr * Math.Cos(az));
            return c < Math.PI * 0.985; // < 177°
        }
        // Longitude -180 falls at X0 and latitude 90 at Y0; the result is always true, even off
        // the rectangle.
        x = (float)l.ScreenX(l.X0 + (lon + 180) / 360 * l.Wd);
        y = (float)l.ScreenY(l.Y0 + (90 - lat) / 180 * l.Ht);
        return true;
    }

    public static bool Unproject(in Layout l, double qLat, double qLon, double X, double Y,
                                 out double lat, out double lon)
    {
        // Undoes zoom and pan first, so the tests below work in base coordinates.
        if (l.Zoomed) { X = (X - l.Mx) / l.Z; Y = (Y - l.My) / l.Z; }
        if (l.Azi)
        {
            double dx = X - l.Cx, dy = Y - l.Cy, r = Math.Sqrt(dx * dx + dy * dy);
            if (r > l.R) { lat = lon = 0; return false; }
            // Atan2(dx,-dy) reverses Project's angle with north up, and r/R*π recovers the central
            // angle.
            Dest(qLat * D2R, qLon * D2R, Math.Atan2(dx, -dy), r / l.R * Math.PI, out double la, out double lo);
            lat = la / D2R; lon = ((lo / D2R + 540) % 360) - 180;
            return true;
        }
        if (X < l.X0 || X >= l.X0 + l.Wd || Y < l.Y0 || Y >= l.Y0 + l.Ht)
        { lat = lon = 0; return false; }
        lon = (X - l.X0) / l.Wd * 360 - 180;
        lat = 90 - (Y - l.Y0) / l.Ht * 180;
        return true;
    }

    /// <summary>Bilineært oppslag i 3°-rutenettet; NaN i et hjørne → NaN.</summary>
    public static double At(float[,] g, double lat, double lon)
    {
        // Row 0 is latitude 90 and row 60 is -90, and columns step 3° east from -180 with
        // wrap-around. Because j1 can reach 120, g needs at least 61 rows and 121 columns.
        // Example: lat 45, lon 10 reads row 15, blending columns 63 and 64 with weights 2/3 and
        // 1/3.
        double a = (90 - lat) / 3, o = (lon + 180) / 3;
        if (a < 0) a = 0; if (a > 60) a = 60;
        double b = ((o % 120) + 120) % 120;
        int i = (int)a, j = (int)b, i1 = Math.Min(60, i + 1), j1 = j + 1;
        double u = a - i, v = b - j;
        double q00 = g[i, j], q01 = g[i, j1], q10 = g[i1, j], q11 = g[i1, j1];
        if (double.IsNaN(q00) || double.IsNaN(q01) || double.IsNaN(q10) || double.IsNaN(q11))
            return double.NaN;
        return (q00 * (1 - v) + q01 * v) * (1 - u) + (q10 * (1 - v) + q11 * v) * u;
    }

    /// <summary>
    /// Lerp clamps t to [0,1]. Smooth rises from 0 at e0 to 1 at e1 along 3t²-2t³.
    /// </summary>
    static double Lerp(double a, double b, double t) { return a + (b - a) * (t < 0 ? 0 : t > 1 ? 1 : t); }
    static double Smooth(double e0, double e1, double x)
    { double t = (x - e0) / (e1 - e0); t = t < 0 ? 0 : t > 1 ? 1 : t; return t * t * (3 - 2 * t); }

    /// <summary>Tegner kartet: land og sjø, mørke etter gråsonen og dekning fra rutenettet,
    /// deretter kystlinjer, terminator og QTH.</summary>
    public static PropMapImage Render(float[,]? rel, int band, bool lp, bool azi, int W, int H,
                                      double qLat, double qLon, DateTime utc, PropLand land,
                                      Func<bool>? cancel = null,
                                      double zoom = 1, double mx = 0, double my = 0, bool grayline = true)
    {
        var img = new PropMapImage { W = W, H = H, Band = band, Lp = lp, Azi = azi,
            HasGrid = rel != null, NightUtc = utc, Px = new int[W * H] };
        var l = MakeLayout(W, H, azi);
        // Zoom is attached only when it differs from the default, so Zoomed stays false otherwise.
        if (zoom != 1 || mx != 0 || my != 0)
            l = l with { Z = zoom, Mx = mx, My = my };
        img.Lay = l;
        SubSolar(utc, out double decl, out double ssLon);
        double sd = Math.Sin(decl), cd = Math.Cos(decl), sx = cd * Math.Cos(ssLon), sy = cd * Math.Sin(ssLon);
        double sHalf = Math.Sin(-12 * D2R);                 // -12° skumringsgrense
        double qLatR = qLat * D2R, qLonR = qLon * D2R;
        double sqLat = Math.Sin(qLatR), cqLat = Math.Cos(qLatR);

        for (int sy2 = 0; sy2 < H; sy2++)
        {
            // Polled every 32 rows; a cancelled render returns with the rows not yet drawn left at
            // 0.
            if (cancel != null && (sy2 & 31) == 0 && cancel()) return img;
            for (int sx2 = 0; sx2 < W; sx2++)
            {
                // Pixels off the map stay 0, which is fully transparent.
                if (!Unproject(in l, qLat, qLon, sx2 + 0.5, sy2 + 0.5, out double lat, out double lon)) continue;
                double phi = lat * D2R, lambda = lon * D2R, sphi = Math.Sin(phi), cphi = Math.Cos(phi);
                double sun = sphi * sd + cphi * (Math.Cos(lambda) * sx + Math.Sin(lambda) * sy);
                double f = land?.Frac(lat, lon) ?? 0;
                double r = Lerp(Ocean >> 16 & 0xFF, LandC >> 16 & 0xFF, f);
                double g = Lerp(Ocean >> 8 & 0xFF, LandC >> 8 & 0xFF, f);
                double b = Lerp(Ocean & 0xFF, LandC & 0xFF, f);
                // Sun elevation of -6° gives k equal to half of NightAlpha, about 0.114.
                double k = !grayline ? 0 : sun >= 0 ? 0 : sun <= sHalf ? NightAlpha
                         : -Math.Asin(sun) / D2R / 12 * NightAlpha;   // mørkner lineært ned til -12°
                r *= 1 - k; g *= 1 - k; b *= 1 - k;
                if (rel != null)
                {
                    double w = PropMap.At(rel, lat, lon);
                    if (double.IsNaN(w)) w = 0;
                    // Great-circle angle from the QTH. Coverage fades out between 17000 and 19000
                    // km, and in long-path mode it also fades in only from 4000 to 7000 km.
                    double llat = sqLat * sphi + cqLat * cphi * Math.Cos(lambda - qLonR);
                    double dg = Math.Acos(Math.Max(-1, Math.Min(1, llat)));
                    // Values from 15 to 40 raise the overlay up to 0.55, and from 45 to 80 the
                    // colour moves from amber (224,160,0) to green (30,158,58).
                    double fade = 1 - Smooth(45, 80, w);
                    double bike = 0.55 * Smooth(15, 40, w) * (1 - Smooth(17000, 19000, dg * Re));
                    if (lp) bike *= Smooth(4000, 7000, dg * Re);
                    double rr = Lerp(30, 224, fade), rg = Lerp(158, 160, fade), rb = Lerp(58, 0, fade);
                    r = r * (1 - bike) + rr * bike; g = g * (1 - bike) + rg * bike; b = b * (1 - bike) + rb * bike;
                }
                // Opaque ARGB; all channels stay within 0–255 because the blends and k stay within
                // [0,1].
                img.Px[sy2 * W + sx2] = unchecked((int)0xFF000000) | ((int)r << 16) | ((int)g << 8) | (int)b;
            }
        }

        if (land != null)
        {
            foreach (var ring in land.Rings) Lines(img.Coast, in l, qLat, qLon, ring, closed: true);
        }
        // Terminator points lie 90° from the subsolar point, every 2° of azimuth; 181 lon,lat
        // pairs, the last repeating the first, so it is drawn open.
        var circ = new double[362];
        for (int i = 0; i <= 180; i++)
        {
            Dest(decl, ssLon, i * 2 * D2R, Math.PI / 2, out double tla, out double tlo);
            circ[2 * i] = ((tlo / D2R + 540) % 360) - 180;
            circ[2 * i + 1] = tla / D2R;
        }
        if (grayline) Lines(img.Terminator, in l, qLat, qLon, circ, closed: false);
        Project(in l, qLat, qLon, qLat, qLon, out img.QthX, out img.QthY);
        return img;
    }

    /// <summary>
    /// Writes flat x,y arrays and starts a new polyline at points that are not visible. In
    /// azimuthal mode a jump longer than 0.3 of the scaled radius also starts one (0.09 is 0.3
    /// squared), and in equirectangular mode a longitude change over 180° does.
    /// </summary>
    static void Lines(List<float[]> o, in Layout l, double qLat, double qLon, double[] lonlat, bool closed)
    {
        var pts = new List<float>();
        int n = lonlat.Length / 2;
        float px = 0, py = 0; bool vis = false; double plon = 0;
        // Closed rings revisit the first point through k % n.
        for (int k = 0; k <= (closed ? n : n - 1); k++)
        {
            int j = k % n;
            double lon = lonlat[2 * j], lat = lonlat[2 * j + 1];
            bool onScreen = Project(in l, qLat, qLon, lat, lon, out float x, out float y);
            bool start = !onScreen;
            if (vis && onScreen)
            {
                if (l.Azi)
                {
                    double dx = x - px, dy = y - py;
                    double big = l.R * l.Scale;
                    if (dx * dx + dy * dy > big * big * 0.09) start = true;
                }
                else if (Math.Abs(lon - plon) > 180) start = true; // Stillehavs-lang
            }
            if (start)
            {
                if (pts.Count > 2) o.Add(pts.ToArray());
                pts.Clear();
            }
            if (onScreen) { pts.Add(x); pts.Add(y); }
            px = x; py = y; vis = onScreen; plon = lon;
        }
        // Pieces with a single point are dropped, since counts are always even.
        if (pts.Count > 2) o.Add(pts.ToArray());
    }

    /// <summary>
    /// Rounds to a whole number using the invariant culture; NaN shows a dash.
    /// </summary>
    public static string Pct(double v) { return double.IsNaN(v) ? "–" : v.ToString("0", CultureInfo.InvariantCulture) + " %"; }
}
