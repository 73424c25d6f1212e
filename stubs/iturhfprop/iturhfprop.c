/* Stand-in for the ITU-R P.533 engine ITURHFProp (not available here).
 *
 * Usage like the engine:  iturhfprop [-s] input.in output.out
 * Reads the area input file written by DaldeLia.Prop.P533Input (Path.L_tx.*, Path.year/month/hour, Path.SSN,
 * Path.frequency, Path.txpower in dB(1 kW), TXGOS, Path.BW, Path.SNRr, Path.ManMadeNoise, Path.SorL,
 * UL/LR corners, latinc/lnginc) and computes for every grid point and frequency a basic circuit reliability and
 * a median SNR with a simple physical model, not P.533:
 *   - foF2 at the path's control points from SSN and the solar zenith angle (month, hour);
 *   - MUF of a hop from foF2 and the hop length (F2 layer at 350 km, factor at most 3.3);
 *   - free-space loss over the ray path, D-layer absorption by day ~ 1/f^2 per hop, 2 dB per ground reflection;
 *   - man-made noise after ITU-R P.372 (Fam = c - d log f) in the given bandwidth.
 *   BCR = P(MUF > f) * P(SNR > SNRr), both normal distributions.
 * Output: the engine's report layout as P533Output.Parse reads it ("Column n: ..." header, then
 * "month, hour, MHz, lat, lon, BCR, SNR" lines).
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define D2R (M_PI / 180.0)
#define RE 6371.0

static double txlat, txlng, txgos, txpow = -10, bw = 500, snrr = 6, ssn = 50;
static double ullat = 90, ullng = -180, lrlat = -90, lrlng = 180, latinc = 15, lnginc = 15;
static int year = 2025, month = 1, hour = 12, lp = 0, nf = 0;
static double frq[32];
static char noise[32] = "RURAL";

static double phi(double x) { return 0.5 * erfc(-x / sqrt(2.0)); }

static void quoted(const char *v, char *out, size_t n) {
    const char *a = strchr(v, '"'), *b = a ? strrchr(v, '"') : NULL;
    if (a && b > a) { size_t k = (size_t)(b - a - 1); if (k >= n) k = n - 1; memcpy(out, a + 1, k); out[k] = 0; }
}

/* Point at fraction t along the great circle from (la1,lo1) to (la2,lo2), radians; long path goes the other way. */
static void along(double la1, double lo1, double la2, double lo2, double dist, double t, double *la, double *lo) {
    double az = atan2(sin(lo2 - lo1) * cos(la2), cos(la1) * sin(la2) - sin(la1) * cos(la2) * cos(lo2 - lo1));
    if (lp) az += M_PI;
    double s = t * dist / RE;
    *la = asin(sin(la1) * cos(s) + cos(la1) * sin(s) * cos(az));
    *lo = lo1 + atan2(sin(az) * sin(s) * cos(la1), cos(s) - sin(la1) * sin(*la));
}

static double foF2(double la, double lo) {
    double decl = -23.44 * D2R * cos(2 * M_PI * (month - 0.5 + 10.0 / 30.0) / 12.0);
    double sublo = (12.0 - (hour % 24)) * 15.0 * D2R;
    double cz = sin(la) * sin(decl) + cos(la) * cos(decl) * cos(lo - sublo);
    double day = 1.0 / (1.0 + exp(-12.0 * (cz + 0.05)));
    double r = ssn < 0 ? 0 : ssn;
    return (3.0 + 0.012 * r) + day * (3.5 + 0.045 * r) * (0.6 + 0.4 * fabs(cos(la)));
}

static double fam(double f) {
    double c = 67.2, d = 27.7;                                /* rural */
    if (!strcmp(noise, "CITY")) c = 76.8;
    else if (!strcmp(noise, "RESIDENTIAL")) c = 72.5;
    else if (!strcmp(noise, "QUIETRURAL")) { c = 53.6; d = 28.6; }
    else if (!strcmp(noise, "QUIET")) { c = 52.0; d = 23.0; }
    else if (!strcmp(noise, "NOISY")) c = 83.0;
    return c - d * log10(f);
}

int main(int argc, char **argv) {
    const char *in = NULL, *out = NULL;
    for (int i = 1; i < argc; i++) {
        if (argv[i][0] == '-') continue;
        if (!in) in = argv[i]; else if (!out) out = argv[i];
    }
    if (!in || !out) { fprintf(stderr, "usage: iturhfprop [-s] input output\n"); return 2; }
    FILE *fi = fopen(in, "r");
    if (!fi) { fprintf(stderr, "cannot read %s\n", in); return 3; }
    char line[1024], v[64];
    while (fgets(line, sizeof line, fi)) {
        char key[64]; const char *val;
        if (sscanf(line, "%63s", key) != 1) continue;
        val = line + strlen(key);
        if (!strcmp(key, "Path.L_tx.lat")) txlat = atof(val);
        else if (!strcmp(key, "Path.L_tx.lng")) txlng = atof(val);
        else if (!strcmp(key, "TXGOS")) txgos = atof(val);
        else if (!strcmp(key, "Path.year")) year = atoi(val);
        else if (!strcmp(key, "Path.month")) month = atoi(val);
        else if (!strcmp(key, "Path.hour")) hour = atoi(val);
        else if (!strcmp(key, "Path.SSN")) ssn = atof(val);
        else if (!strcmp(key, "Path.txpower")) txpow = atof(val);
        else if (!strcmp(key, "Path.BW")) bw = atof(val);
        else if (!strcmp(key, "Path.SNRr")) snrr = atof(val);
        else if (!strcmp(key, "Path.ManMadeNoise")) quoted(val, noise, sizeof noise);
        else if (!strcmp(key, "Path.SorL")) { v[0] = 0; quoted(val, v, sizeof v); lp = !strcmp(v, "LONGPATH"); }
        else if (!strcmp(key, "UL.lat")) ullat = atof(val);
        else if (!strcmp(key, "UL.lng")) ullng = atof(val);
        else if (!strcmp(key, "LR.lat")) lrlat = atof(val);
        else if (!strcmp(key, "LR.lng")) lrlng = atof(val);
        else if (!strcmp(key, "latinc")) latinc = atof(val);
        else if (!strcmp(key, "lnginc")) lnginc = atof(val);
        else if (!strcmp(key, "Path.frequency")) {
            char *p = (char *)val;
            while (nf < 32) {
                char *e; double f = strtod(p, &e);
                if (e == p) break;
                frq[nf++] = f; p = e;
                while (*p == ',' || *p == ' ') p++;
            }
        }
    }
    fclose(fi);
    if (nf == 0 || latinc <= 0 || lnginc <= 0 || month < 1 || month > 12 || hour < 1 || hour > 24) {
        fprintf(stderr, "input incomplete: frequency, month, hour or increments\n");
        return 4;
    }
    FILE *fo = fopen(out, "w");
    if (!fo) { fprintf(stderr, "cannot write %s\n", out); return 5; }
    fprintf(fo, "********************************************************************************\n");
    fprintf(fo, " ITURHFProp stand-in (simple model) %s %d/%d hour %d SSN %.0f\n", lp ? "LONGPATH" : "SHORTPATH", month, year, hour, ssn);
    fprintf(fo, "********************************************************************************\n");
    fprintf(fo, "Column 1: Month\nColumn 2: Hour (UTC)\nColumn 3: Frequency (MHz)\nColumn 4: Rx latitude (deg)\n");
    fprintf(fo, "Column 5: Rx longitude (deg)\nColumn 6: BCR - Basic circuit reliability (%%)\n");
    fprintf(fo, "Column 7: SNR - Median signal-to-noise ratio (dB)\n");
    fprintf(fo, "********************************************************************************\n");

    int nr = (int)floor((ullat - lrlat) / latinc + 0.5) + 1, nc = (int)floor((lrlng - ullng) / lnginc + 0.5) + 1;
    double la1 = txlat * D2R, lo1 = txlng * D2R;
    for (int r = 0; r < nr; r++) {
        double lat = ullat - r * latinc;
        for (int c = 0; c < nc; c++) {
            double lng = ullng + c * lnginc, la2 = lat * D2R, lo2 = lng * D2R;
            double cs = sin(la1) * sin(la2) + cos(la1) * cos(la2) * cos(lo2 - lo1);
            double d = RE * acos(cs > 1 ? 1 : cs < -1 ? -1 : cs);
            if (lp) d = 2 * M_PI * RE - d;
            if (d < 50) d = 50;
            int hops = (int)ceil(d / 4000.0);
            double hop = d / hops;
            /* control points: 1/4 and 3/4 of the path (one at the middle for a single hop) */
            double muf = 1e9, dayabs = 0;
            for (int k = 0; k < (hops > 1 ? 2 : 1); k++) {
                double t = hops > 1 ? 0.25 + 0.5 * k : 0.5, cla, clo;
                along(la1, lo1, la2, lo2, d, t, &cla, &clo);
                double fo = foF2(cla, clo);
                double m = sqrt(1 + pow(hop / 2 / 350.0, 2));
                if (m > 3.3) m = 3.3;
                if (fo * m < muf) muf = fo * m;
                double decl = -23.44 * D2R * cos(2 * M_PI * (month - 0.5 + 10.0 / 30.0) / 12.0);
                double cz = sin(cla) * sin(decl) + cos(cla) * cos(decl) * cos(clo - (12.0 - (hour % 24)) * 15.0 * D2R);
                dayabs += (cz > 0 ? pow(cz, 0.7) : 0) / (hops > 1 ? 2 : 1);
            }
            double ray = sqrt(d * d + pow(2 * 350.0 * hops, 2));
            for (int i = 0; i < nf; i++) {
                double f = frq[i];
                double loss = 32.45 + 20 * log10(f) + 20 * log10(ray)
                            + hops * (dayabs * (1 + 0.01 * ssn) * 400.0 / (f * f + 0.5) + 2.0);
                if (f > muf) loss += 30.0 * (f / muf - 1.0);
                double prx = txpow + 30 + txgos - loss;           /* dBW */
                double noisew = fam(f) + 10 * log10(bw) - 204.0;  /* dBW */
                double snr = prx - noisew;
                double bcr = 100.0 * phi((muf - f) / (0.15 * muf)) * phi((snr - snrr) / 8.0);
                fprintf(fo, "%02d, %02d, %6.3f, %7.2f, %7.2f, %5.1f, %6.1f\n", month, hour, f, lat, lng, bcr, snr);
            }
        }
    }
    fclose(fo);
    return 1000;                                  /* RTN_MAINOK, as the engine ends */
}
