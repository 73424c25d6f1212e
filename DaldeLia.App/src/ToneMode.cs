/*
 * Declares four mode values, CW, CWR, USB and LSB, nothing more.
 */
namespace DaldeLia.App;

internal enum ToneMode { CW, CWR, USB, LSB }
