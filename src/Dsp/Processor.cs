/*
 * Runs blocks of one channel of float samples through a fixed chain: input gain, high-pass,
 * low-pass and four peaking EQ filters, four dynamic EQ bands, a multiband compressor and a
 * de-esser, then output gain, a limiter and mute. Each stage is crossfaded with its own input by a
 * smoothed blend, and a final tone blend mixes against the dry signal. Settings reach the audio
 * side by reference: SetSettings stores a validated copy, and ProcessBlock reconfigures at the
 * start of a block when that reference differs from the applied one. Meters, history rings and
 * reduction values are published with volatile writes after each block.
 */
using System;
using System.Threading;

namespace SyreLor.Dsp;

public sealed record EqBand(double Frequency, double GainDb = 0, double Q = 1);
public sealed record DynamicBand(double Frequency, double Q = 1.5, double ThresholdDb = -24, double Ratio = 2, double RangeDb = 6, double AttackMs = 10, double ReleaseMs = 120);
public sealed record CompressorBand(double ThresholdDb = -24, double Ratio = 2, double KneeDb = 6, double AttackMs = 10, double ReleaseMs = 150, double MakeupDb = 0);

public sealed class ProcessorChain
{
    public int SampleRate { get; }
    /// <summary>
    /// Count of samples written since start; the slot of the next sample is this value masked with
    /// 4095.
    /// </summary>
    public int HistoryPosition => Volatile.Read(in historyPosition);
    public long Frames => Interlocked.Read(in frames);
    /// <summary>
    /// Last settings object given to Configure; only a different object reference from SetSettings
    /// triggers reconfiguration.
    /// </summary>
    private Settings applied;
    private Settings requested = new();
    private readonly Biquad highPass = new();
    private readonly Biquad lowPass = new();
    private readonly Biquad[] eq = [new(), new(), new(), new()];
    private readonly DynamicEqBand[] dynamicBands;
    private readonly MultibandCompressor compressor;
    private readonly DeEsser deEsser;
    private readonly PeakLimiter limiter;
    private double inputGain;
    private double outputGain;
    private double inputTarget;
    private double outputTarget;
    private double muteGain;
    private double muteTarget;
    /// <summary>
    /// Slots are 0 EQ (with high and low pass), 1 dynamic EQ, 2 compressor, 3 de-esser, 4 whole
    /// tone path; 0 means bypassed, 1 fully processed.
    /// </summary>
    private readonly double[] blends = new double[5];
    private readonly double[] targets = new double[5];
    private double inputPeak;
    private double outputPeak;
    private double inputPower;
    private double outputPower;
    /// <summary>
    /// One-pole coefficients for 5 ms parameter smoothing, 300 ms peak decay and 50 ms power
    /// averaging.
    /// </summary>
    private readonly double smoothing;
    private readonly double peakDecay;
    private readonly double rmsDecay;
    /// <summary>
    /// Both rings are indexed with &amp; 4095, so their length must stay 4096.
    /// </summary>
    public readonly float[] InputHistory = new float[4096];
    public readonly float[] OutputHistory = new float[4096];
    public readonly double[] DynamicReductionDb = new double[4];
    public readonly double[] CompressorReductionDb = new double[3];
    public double InputPeakDb = -120, OutputPeakDb = -120, InputRmsDb = -120, OutputRmsDb = -120;
    public double DeEssReductionDb, LimiterReductionDb;
    public long InputOverloads;
    public bool Faulted;
    private int historyPosition;
    private long frames;

    public ProcessorChain(int sampleRate, Settings? settings = null)
    {
        if (sampleRate is not 44100 and not 48000 and not 88200 and not 96000 and not 176400 and not 192000)
            throw new ArgumentException("Unsupported sample rate");
        SampleRate = sampleRate;
        dynamicBands = [new(sampleRate), new(sampleRate), new(sampleRate), new(sampleRate)];
        compressor = new(sampleRate);
        deEsser = new(sampleRate);
        limiter = new(sampleRate);
        smoothing = AudioMath.TimeCoefficient(5, sampleRate);
        peakDecay = AudioMath.TimeCoefficient(300, sampleRate);
        rmsDecay = AudioMath.TimeCoefficient(50, sampleRate);
        // Validation must come before Configure, which indexes Eq and Dynamic up to 3.
        requested = settings ?? new Settings();
        requested.Validate();
        Configure(requested, true);
        InputPeakDb = OutputPeakDb = InputRmsDb = OutputRmsDb = -120;
    }

    public void SetSettings(Settings settings)
    {
        settings.Validate();
        // Cloning the arrays keeps later edits to the caller's arrays out of the settings the
        // audio path reads, since with copies array references only.
        Volatile.Write(ref requested, settings with { Eq = (EqBand[])settings.Eq.Clone(), Dynamic = (DynamicBand[])settings.Dynamic.Clone(), Compressor = (CompressorBand[])settings.Compressor.Clone() });
    }

    private void Configure(Settings s, bool initial)
    {
        // Coefficient ramp of 10 ms, e.g. 480 samples at 48000 Hz; the first configuration uses 0
        // so filters start on target.
        int ramp = initial ? 0 : (int)(SampleRate * 0.010);
        // A disabled filter gets identity coefficients through the same ramp, so toggling it
        // changes the sound gradually.
        highPass.Set(s.HighPassEnabled ? Coefficients.Design(FilterKind.HighPass, SampleRate, s.HighPassHz, Math.Sqrt(0.5), 0) : Coefficients.Identity, ramp);
        lowPass.Set(s.LowPassEnabled ? Coefficients.Design(FilterKind.LowPass, SampleRate, s.LowPassHz, Math.Sqrt(0.5), 0) : Coefficients.Identity, ramp);
        for (int i = 0; i < 4; i++)
        {
            EqBand band = s.Eq[i];
            eq[i].Set(Coefficients.Design(FilterKind.Peak, SampleRate, band.Frequency, band.Q, band.GainDb), ramp);
            dynamicBands[i].Configure(s.Dynamic[i], initial);
        }
        compressor.Configure(s, initial);
        deEsser.Configure(s, initial);
        limiter.Configure(s.CeilingDb, s.LimiterReleaseMs);
        // Only targets change here; ProcessBlock eases the live gains toward them.
        inputTarget = AudioMath.Gain(s.InputDb); outputTarget = AudioMath.Gain(s.OutputDb); muteTarget = s.Muted ? 0 : 1;
        targets[0] = s.EqEnabled ? 1 : 0; targets[1] = s.DynamicEnabled ? 1 : 0; targets[2] = s.CompressorEnabled ? 1 : 0; targets[3] = s.DeEssEnabled ? 1 : 0; targets[4] = s.ToneBypass ? 0 : 1;
        // On first configuration gains and blends jump straight to target instead of fading in
        // from zero.
        if (initial) { inputGain = inputTarget; outputGain = outputTarget; muteGain = muteTarget; targets.CopyTo(blends, 0); }
        applied = s;
    }

    public void ProcessBlock(ReadOnlySpan<float> input, Span<float> output)
    {
        if (input.Length != output.Length) throw new ArgumentException("Audio buffer lengths differ");
        // The whole block is checked first, so samples before a non-finite one never leave the chain.
        foreach (float sample in input) if (!float.IsFinite(sample)) Faulted = true;
        Settings current = Volatile.Read(in requested);
        // Reconfiguring once per block means a settings change takes effect at a block boundary.
        if (!ReferenceEquals(current, applied)) Configure(current, false);
        int position = historyPosition;
        for (int frame = 0; frame < input.Length; frame++)
        {
            double value = input[frame];
            if (!double.IsFinite(value)) { Faulted = true; value = 0; }
            if (Math.Abs(value) >= 1) InputOverloads++;
            // Each sample covers (1 - smoothing) of the remaining distance; with smoothing 0.9 a
            // step from 0 to 1 gives 0.1, 0.19, 0.271 and so on.
            inputGain = smoothing * inputGain + (1 - smoothing) * inputTarget;
            outputGain = smoothing * outputGain + (1 - smoothing) * outputTarget;
            muteGain = smoothing * muteGain + (1 - smoothing) * muteTarget;
            for (int i = 0; i < 5; i++) blends[i] = smoothing * blends[i] + (1 - smoothing) * targets[i];
            double dry = value * inputGain;
            double x = dry;
            double processed = lowPass.Process(highPass.Process(x));
            foreach (Biquad biquad in eq) processed = biquad.Process(processed);
            // Linear crossfade: blend 0 keeps x, blend 1 takes the processed value.
            x += blends[0] * (processed - x);
            // Resetting processed starts the dynamic bands from the EQ stage's blended output.
            processed = x;
            foreach (DynamicEqBand band in dynamicBands) processed = band.Process(processed);
            x += blends[1] * (processed - x);
            processed = compressor.Process(x);
            x += blends[2] * (processed - x);
            processed = deEsser.Process(x);
            x += blends[3] * (processed - x);
            // With blends[4] at 0 the result is the dry input after input gain, whatever the stage
            // blends are.
            x = dry + blends[4] * (x - dry);
            // Mute is applied after the limiter, so muting cannot change limiter gain reduction.
            x = limiter.Process(x * outputGain) * muteGain;
            if (!double.IsFinite(x)) Faulted = true;
            // Faulted is never cleared here, so after one non-finite value the whole block that
            // held it and every later sample are silent.
            if (Faulted) x = 0;
            output[frame] = (float)x;
            // Peak hold: the held value shrinks by peakDecay each sample unless the new sample is
            // larger.
            inputPeak = Math.Max(Math.Abs(dry), inputPeak * peakDecay);
            outputPeak = Math.Max(Math.Abs(x), outputPeak * peakDecay);
            inputPower = rmsDecay * inputPower + (1 - rmsDecay) * dry * dry;
            outputPower = rmsDecay * outputPower + (1 - rmsDecay) * x * x;
            InputHistory[position & 4095] = (float)dry;
            OutputHistory[position & 4095] = (float)x;
            position++;
        }
        Volatile.Write(ref historyPosition, position);
        Interlocked.Add(ref frames, input.Length);
        Volatile.Write(ref InputPeakDb, AudioMath.Db(inputPeak));
        Volatile.Write(ref OutputPeakDb, AudioMath.Db(outputPeak));
        // Power is a mean of squares, so 10 log10 equals 20 log10 of the RMS; the 1e-24 floor
        // limits the reading to -240 dB.
        Volatile.Write(ref InputRmsDb, 10 * Math.Log10(Math.Max(1e-24, inputPower)));
        Volatile.Write(ref OutputRmsDb, 10 * Math.Log10(Math.Max(1e-24, outputPower)));
        // Reductions are scaled by the current blends, so a bypassed stage reports 0 dB.
        for (int i = 0; i < 4; i++) Volatile.Write(ref DynamicReductionDb[i], dynamicBands[i].ReductionDb * blends[1] * blends[4]);
        for (int i = 0; i < 3; i++) Volatile.Write(ref CompressorReductionDb[i], compressor.Reduction(i) * blends[2] * blends[4]);
        Volatile.Write(ref DeEssReductionDb, deEsser.ReductionDb * blends[3] * blends[4]);
        // The limiter has no blend, so its reduction is reported as is.
        Volatile.Write(ref LimiterReductionDb, limiter.ReductionDb);
    }
}
