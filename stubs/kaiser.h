/* Kaiser-windowed sinc kernel table shared by the SDR stand-ins' resamplers. Beta 12.26 puts the stop
 * band about 120 dB down, below what a 16-bit output can show, so no image is left to find. */
#include <math.h>
#include <stdlib.h>

#define HALF 69          /* taps each side of the kernel (when not decimating): at beta 12.26 a transition
                          * about 0.06 of the input rate wide around the cutoff */

static double bessel_i0(double x)
{
    double s = 1, t = 1;
    for (int k = 1; k < 50 && t > 1e-12 * s; k++) { t *= (x / (2 * k)) * (x / (2 * k)); s += t; }
    return s;
}

/* nphase + 1 rows (fractional positions p / nphase) of 2 * half taps: cutoff fc (of the input rate),
 * Kaiser beta 12.26, each row normalised to unity gain. */
static float *kaiser_table(int nphase, int half, double fc)
{
    int ntaps = 2 * half;
    float *table = malloc(sizeof(float) * (nphase + 1) * ntaps);
    for (int p = 0; p <= nphase; p++) {
        double sum = 0, frac = (double)p / nphase;
        float *row = table + (size_t)p * ntaps;
        for (int k = 0; k < ntaps; k++) {
            double x = k - half + 1 - frac, u = x / (half + 1);
            double s = x == 0 ? 2 * fc : sin(2 * M_PI * fc * x) / (M_PI * x);
            row[k] = (float)(s * bessel_i0(12.26 * sqrt(fmax(0, 1 - u * u))) / bessel_i0(12.26));
            sum += row[k];
        }
        for (int k = 0; k < ntaps; k++) row[k] = (float)(row[k] / sum);
    }
    return table;
}
