/* Kaiser-windowed sinc kernel table shared by the SDR stand-ins' resamplers. */
#include <math.h>
#include <stdlib.h>

static double bessel_i0(double x)
{
    double s = 1, t = 1;
    for (int k = 1; k < 50 && t > 1e-12 * s; k++) { t *= (x / (2 * k)) * (x / (2 * k)); s += t; }
    return s;
}

/* nphase + 1 rows (fractional positions p / nphase) of 2 * half taps: cutoff fc (of the input rate),
 * Kaiser beta 5.65, each row normalised to unity gain. */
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
            row[k] = (float)(s * bessel_i0(5.65 * sqrt(fmax(0, 1 - u * u))) / bessel_i0(5.65));
            sum += row[k];
        }
        for (int k = 0; k < ntaps; k++) row[k] = (float)(row[k] / sum);
    }
    return table;
}
