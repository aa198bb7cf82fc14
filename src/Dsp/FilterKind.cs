/*
 * Lists four filter shapes: peak, low-pass, high-pass and band-pass.
 */
namespace SyreLor.Dsp;

public enum FilterKind{Peak,LowPass,HighPass,BandPass}
