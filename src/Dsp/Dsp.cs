/*
 * Per-sample mono processors: a peak EQ band whose cut follows a band-limited RMS level, a
 * three-band compressor, a de-esser and a peak limiter. Levels from RmsDetector or a peak envelope
 * go through a gain law, and Biquad filters built by Coefficients.Design shape the audio.
 * Configure must run before Process, since thresholds, time constants and coefficients are only
 * set there; its initial flag makes filters jump to new coefficients instead of ramping over about
 * 10 ms.
 */
using System.Numerics;

namespace SyreLor.Dsp;

public static class AudioMath
{
    public static double Db(double x) => 20 * Math.Log10(Math.Max(Math.Abs(x), 1e-12));
    public static double Gain(double db) => Math.Pow(10, db / 20);
    /// <summary>
    /// One-pole coefficient that reaches about 63% of a step in ms milliseconds; e.g. 5 ms at 48
    /// kHz is 240 samples, so exp(-1/240) ≈ 0.9958.
    /// </summary>
    public static double TimeCoefficient(double ms, double rate) => Math.Exp(-1 / (Math.Max(.01, ms) * .001 * rate));
    /// <summary>
    /// Quadratic soft knee centred on the threshold. E.g. threshold -20, ratio 4, knee 6: a level
    /// of -20 gives 0.75·9/12 = 0.5625 dB; a level of -10 lies above the knee and gives 7.5 dB.
    /// </summary>
    public static double Reduction(double levelDb, double threshold, double ratio, double knee)
    {
        double d = levelDb - threshold;
        if (knee > 0 && d > -knee / 2 && d < knee / 2) return (1 - 1 / ratio) * Math.Pow(d + knee / 2, 2) / (2 * knee);
        return Math.Max(0, d) * (1 - 1 / ratio);
    }
}
public sealed class GainComputer
{
    public double ReductionDb { get; private set; }
    private double threshold, ratio, knee, attack, release, range;
    public void Configure(double rate, double thresholdDb, double compressionRatio, double kneeDb, double attackMs, double releaseMs, double rangeDb = 120)
    { threshold = thresholdDb; ratio = compressionRatio; knee = kneeDb; attack = AudioMath.TimeCoefficient(attackMs, rate); release = AudioMath.TimeCoefficient(releaseMs, rate); range = rangeDb; }
    public double ProcessLevel(double levelDb)
    {
        double target = Math.Min(range, AudioMath.Reduction(levelDb, threshold, ratio, knee));
        // Reduction rises at the attack rate and recovers at the release rate; the range caps the
        // target, and the result is returned as a linear gain.
        double k = target > ReductionDb ? attack : release;
        ReductionDb = k * ReductionDb + (1 - k) * target;
        return AudioMath.Gain(-ReductionDb);
    }
}
public sealed class RmsDetector
{
    private double power;
    private readonly double k;
    public RmsDetector(double rate) { k = AudioMath.TimeCoefficient(5, rate); }
    /// <summary>
    /// Mean square with a 5 ms time constant; 10·log10 of power matches Db of an amplitude, so it
    /// compares directly with thresholds in dB.
    /// </summary>
    public double Process(double x) { power = k * power + (1 - k) * x * x; return 10 * Math.Log10(Math.Max(power, 1e-24)); }
}

public sealed class DynamicEqBand
{
    private readonly Biquad detector = new(), filter = new();
    private readonly RmsDetector rms;
    private readonly GainComputer gain;
    private double hz, q, previousDb;
    private int count;
    double rate;
    public DynamicEqBand(double rate) { this.rate = rate; rms = new(rate); gain = new(); }
    public double ReductionDb => gain.ReductionDb;
    public void Configure(DynamicBand b, bool initial)
    {
        hz = b.Frequency; q = b.Q;
        detector.Set(Coefficients.Design(FilterKind.BandPass, rate, hz, q), initial ? 0 : (int)(rate * .01));
        gain.Configure(rate, b.ThresholdDb, b.Ratio, 3, b.AttackMs, b.ReleaseMs, b.RangeDb);
        previousDb = gain.ReductionDb;
        // Starts the peak filter at the reduction already held, so reconfiguring does not drop the
        // cut.
        filter.Set(Coefficients.Design(FilterKind.Peak, rate, hz, q, -previousDb), initial ? 0 : 16);
        count = 0;
    }
    public double Process(double x)
    {
        gain.ProcessLevel(rms.Process(detector.Process(x)));
        // Redesigns the cut at most every 16 samples, and only when it moved by more than 1e-4 dB,
        // ramping across those 16 samples.
        if (count++ % 16 == 0 && Math.Abs(gain.ReductionDb - previousDb) > 1e-4)
        {
            previousDb = gain.ReductionDb;
            filter.Set(Coefficients.Design(FilterKind.Peak, rate, hz, q, -previousDb), 16);
        }
        return filter.Process(x);
    }
}
public sealed class MultibandCompressor
{
    private readonly Crossover first = new(), upper = new(), lowAlign = new();
    private readonly GainComputer[] gains = [new(), new(), new()];
    private readonly RmsDetector[] detectors;
    private readonly double[] makeup = new double[3], makeupTarget = new double[3];
    private readonly double makeupSmoothing;
    double rate;
    public MultibandCompressor(double rate)
    {
        this.rate=rate;
        detectors=[new(rate),new(rate),new(rate)];
        makeupSmoothing = AudioMath.TimeCoefficient(5,rate);}
    public double Reduction(int band) => gains[band].ReductionDb;
    public void Configure(Settings s, bool initial)
    {
        int ramp = initial ? 0 : (int)(rate * .01);
        first.Configure(rate, s.CrossoverLow, ramp); upper.Configure(rate, s.CrossoverHigh, ramp); lowAlign.Configure(rate, s.CrossoverHigh, ramp);
        for (int i = 0; i < 3; i++)
        {
            CompressorBand b = s.Compressor[i];
            makeupTarget[i] = AudioMath.Gain(b.MakeupDb);
            if (initial) makeup[i] = makeupTarget[i];
            gains[i].Configure(rate, b.ThresholdDb, b.Ratio, b.KneeDb, b.AttackMs, b.ReleaseMs);
        }
    }
    public double Process(double x)
    {
        // The low band is split again at the high crossover and summed, giving it the same
        // all-pass phase shift that the Linkwitz-Riley upper split gives mid and high, so the
        // three bands add back in phase.
        first.Split(x, out double low, out double rest); upper.Split(rest, out double mid, out double high); lowAlign.Split(low, out double lowMid, out double lowHigh); low = lowMid + lowHigh;
        // Makeup glides toward its target with a 5 ms coefficient so MakeupDb changes do not
        // click.
        for (int i = 0; i < 3; i++) makeup[i] = makeupSmoothing * makeup[i] + (1 - makeupSmoothing) * makeupTarget[i];
        return low * gains[0].ProcessLevel(detectors[0].Process(low)) * makeup[0]
            + mid * gains[1].ProcessLevel(detectors[1].Process(mid)) * makeup[1]
            + high * gains[2].ProcessLevel(detectors[2].Process(high)) * makeup[2];
    }
}
public sealed class DeEsser
{
    private readonly Crossover split = new();
    private readonly RmsDetector detector;
    private readonly GainComputer gain = new();
    private bool wideband;
    double rate;
    public DeEsser(double rate)
    {
        this.rate=rate;
        detector=new(rate);}
    public double ReductionDb => gain.ReductionDb;
    public void Configure(Settings s, bool initial)
    { split.Configure(rate, s.DeEssHz, initial ? 0 : (int)(rate * .01)); wideband = s.DeEssWideband; gain.Configure(rate, s.DeEssThresholdDb, s.DeEssRatio, 3, s.DeEssAttackMs, s.DeEssReleaseMs, s.DeEssRangeDb); }
    /// <summary>
    /// Only the band above DeEssHz is measured; wideband mode applies the gain to the whole sample,
    /// otherwise only to the high band.
    /// </summary>
    public double Process(double x) { split.Split(x, out double low, out double high); double amount = gain.ProcessLevel(detector.Process(high)); return wideband ? x * amount : low + high * amount; }
}
public sealed class PeakLimiter
{
    public double ReductionDb { get; private set; }
    private double envelope, release, ceiling;
    double rate;
    public PeakLimiter(double rate) { this.rate = rate; }
    public void Configure(double ceilingDb, double releaseMs) { ceiling = AudioMath.Gain(ceilingDb); release = AudioMath.TimeCoefficient(releaseMs, rate); }
    public double Process(double x)
    {
        // Absolute-peak detector: catches every sample.
        envelope = Math.Max(Math.Abs(x), envelope * release);
        // E.g. a ceiling of -1 dB (0.891) and a sample of 1.2 give gain ≈ 0.743, reported as about
        // 2.6 dB of reduction.
        double gain=envelope>ceiling?ceiling/envelope:1;
        ReductionDb=-AudioMath.Db(gain);return Math.Clamp(x*gain,-ceiling,ceiling);
    }
}

// Normalized direct-form I biquad shared by every filter.
public readonly record struct Coefficients(double B0,double B1,double B2,double A1,double A2)
{
    public static Coefficients Identity=>new(1,0,0,0,0);
    public static Coefficients Design(FilterKind kind,double rate,double hz,double q,double gainDb=0)
    {
        hz=Math.Clamp(hz,5,rate*.45); // keep the frequency below Nyquist
        // A is the square root of the linear gain, so a Peak filter reaches gainDb at hz and is
        // flat when gainDb is 0; the band-pass peaks at 0 dB.
        double w=2*Math.PI*hz/rate,c=Math.Cos(w),a=Math.Sin(w)/(2*q),A=Math.Pow(10,gainDb/40),b0,b1,b2,a0,a1,a2;
        if(kind==FilterKind.Peak)
        {
            b0=1+a*A;b1=-2*c;b2=1-a*A;a0=1+a/A;a1=-2*c;a2=1-a/A;
        }else
        {
            a0=1+a;a1=-2*c;a2=1-a;
            if(kind==FilterKind.LowPass){b0=(1-c)/2;b1=1-c;b2=b0;}
            else if(kind==FilterKind.HighPass){b0=(1+c)/2;b1=-(1+c);b2=b0;}
            else {b0=a;b1=0;b2=-a;}
        }
        return new(b0/a0,b1/a0,b2/a0,a1/a0,a2/a0);
    }
    public double Magnitude(double rate,double hz)
    {
        // z is e^(-jω), i.e. z⁻¹, so this evaluates the normalized transfer function on the unit
        // circle and returns a linear magnitude.
        var z=Complex.FromPolarCoordinates(1,-2*Math.PI*hz/rate);
        return((B0+B1*z+B2*z*z)/(1+A1*z+A2*z*z)).Magnitude;
    }
}
public sealed class Biquad
{
    public Coefficients Coefficients{get;private set;}=Coefficients.Identity;
    private Coefficients target=Coefficients.Identity,step;
    private int remaining;
    private double x1,x2,y1,y2;
    /// <summary>
    /// Ramps each coefficient linearly from its current value, even mid-ramp, to c; zero or fewer
    /// samples applies c at once.
    /// </summary>
    public void Set(Coefficients c,int rampSamples=0)
    {
        target=c;
        remaining=rampSamples;
        if(remaining<=0)
        {Coefficients=c;return;}
        var from=Coefficients;
        int n=remaining;
        step=new((c.B0-from.B0)/n,(c.B1-from.B1)/n,(c.B2-from.B2)/n,(c.A1-from.A1)/n,(c.A2-from.A2)/n);
    }
    public double Process(double x)
    {
        if(remaining>0)
        {
            var current=Coefficients;
            // The last step assigns the target itself, so rounding in the summed steps cannot
            // leave it off target.
            Coefficients=--remaining==0?target:new(current.B0+step.B0,current.B1+step.B1,current.B2+step.B2,current.A1+step.A1,current.A2+step.A2);
        }
        var c=Coefficients;
        // Tiny feedback values are stored as zero so decaying tails avoid slow denormal
        // arithmetic.
        double y=c.B0*x+c.B1*x1+c.B2*x2-c.A1*y1-c.A2*y2;x2=x1;x1=x;y2=y1;y1=Math.Abs(y)<1e-30?0:y;
        return y;
    }
    public void Reset()=>x1=x2=y1=y2=0;
}
public sealed class Crossover
{
    private readonly Biquad l1=new(),l2=new(),h1=new(),h2=new();
    public void Configure(double rate,double hz,int ramp=0)
    {
        // Q = √0.5 is a Butterworth section; two cascaded per side give fourth-order outputs, each
        // -6 dB at hz.
        var low=Coefficients.Design(FilterKind.LowPass,rate,hz,Math.Sqrt(.5));
        var high=Coefficients.Design(FilterKind.HighPass,rate,hz,Math.Sqrt(.5));
        l1.Set(low,ramp);l2.Set(low,ramp);h1.Set(high,ramp);h2.Set(high,ramp);
    }
    public void Split(double x,out double low,out double high)
    {low=l2.Process(l1.Process(x));high=h2.Process(h1.Process(x));}
}
