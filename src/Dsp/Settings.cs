/*
 * Holds every setting of the processing chain as an immutable record, with defaults that start
 * muted at an output of -12 dB. Validate checks the schema version, the band array lengths and
 * null entries. It then checks that each number is finite and inside a fixed range, and throws
 * ArgumentException naming the first value that fails.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyreLor.Dsp;

public sealed record Settings
{
    /// <summary>
    /// Validate accepts only version 1, and checks it before any field.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public double InputDb { get; init; }
    public double OutputDb { get; init; } = -12;
    public bool Muted { get; init; } = true;
    public bool ToneBypass { get; init; }
    public bool EqEnabled { get; init; } = true;
    public bool DynamicEnabled { get; init; } = true;
    public bool CompressorEnabled { get; init; } = true;
    public bool DeEssEnabled { get; init; } = true;
    public bool HighPassEnabled { get; init; } = true;
    public bool LowPassEnabled { get; init; } = true;
    public double HighPassHz { get; init; } = 70;
    public double LowPassHz { get; init; } = 8000;
    /// <summary>
    /// Validate requires exactly four EQ bands, four dynamic bands and three compressor bands; a
    /// longer or shorter array is rejected rather than trimmed.
    /// </summary>
    public EqBand[] Eq { get; init; } = [new(150, 0, 1), new(450, 0, 1), new(1800, 0, 1), new(3500, 0, 1)];
    public DynamicBand[] Dynamic { get; init; } = [new(180, 1.5, -24, 2, 6, 10, 120), new(500, 1.5, -24, 2, 6, 10, 120), new(2200, 1.5, -24, 2, 6, 10, 120), new(4500, 1.5, -24, 2, 6, 10, 120)];
    /// <summary>
    /// The ranges for CrossoverLow (80 to 1000) and CrossoverHigh (1200 to 8000) do not overlap, so
    /// after validation the low crossover always lies below the high one.
    /// </summary>
    public double CrossoverLow { get; init; } = 250;
    public double CrossoverHigh { get; init; } = 2500;
    public CompressorBand[] Compressor { get; init; } = [new(-24, 2, 6, 10, 150, 0), new(-24, 2, 6, 10, 150, 0), new(-24, 2, 6, 10, 150, 0)];
    public double DeEssHz { get; init; } = 4500;
    public double DeEssThresholdDb { get; init; } = -24;
    public double DeEssRatio { get; init; } = 4;
    public double DeEssRangeDb { get; init; } = 6;
    public double DeEssAttackMs { get; init; } = 1;
    public double DeEssReleaseMs { get; init; } = 70;
    public bool DeEssWideband { get; init; }
    public double CeilingDb { get; init; } = -1;
    public double LimiterReleaseMs { get; init; } = 80;

    public void Validate()
    {
        if (SchemaVersion != 1) throw new ArgumentException("Unsupported preset schema");
        // The property pattern also fails on a null array, so a missing band list reports the
        // length message instead of throwing NullReferenceException.
        if (Eq is not { Length: 4 } || Dynamic is not { Length: 4 } || Compressor is not { Length: 3 }) throw new ArgumentException("Preset requires 4 EQ, 4 dynamic EQ and 3 compressor bands");
        Range(InputDb, -24, 24, nameof(InputDb));
        Range(OutputDb, -60, 12, nameof(OutputDb));
        // HighPassHz tops out at 1000 and LowPassHz starts at 1000, so a validated high-pass
        // cutoff never exceeds the low-pass cutoff, though both may equal 1000.
        Range(HighPassHz, 20, 1000, nameof(HighPassHz));
        Range(LowPassHz, 1000, 20000, nameof(LowPassHz));
        Range(CrossoverLow, 80, 1000, nameof(CrossoverLow));
        Range(CrossoverHigh, 1200, 8000, nameof(CrossoverHigh));
        foreach (var band in Eq)
        {
            // Null entries are checked before their fields are read, so a preset with a null band
            // gets an ArgumentException rather than a NullReferenceException.
            if (band is null) throw new ArgumentException("Null EQ band");
            Range(band.Frequency, 20, 20000, "EQ frequency");
            Range(band.GainDb, -18, 18, "EQ gain");
            Range(band.Q, .2, 10, "EQ Q");
        }
        foreach (var band in Dynamic)
        {
            if (band is null) throw new ArgumentException("Null dynamic band");
            Range(band.Frequency, 20, 20000, "Dynamic frequency");
            Range(band.Q, .2, 10, "Dynamic Q");
            Range(band.ThresholdDb, -60, 0, "Dynamic threshold");
            Range(band.Ratio, 1, 10, "Dynamic ratio");
            Range(band.RangeDb, 0, 18, "Dynamic range");
            Range(band.AttackMs, .1, 200, "Dynamic attack");
            Range(band.ReleaseMs, 10, 1500, "Dynamic release");
        }
        foreach (var band in Compressor)
        {
            if (band is null) throw new ArgumentException("Null compressor band");
            Range(band.ThresholdDb, -60, 0, "Compressor threshold");
            Range(band.Ratio, 1, 10, "Compressor ratio");
            Range(band.KneeDb, 0, 18, "Compressor knee");
            Range(band.AttackMs, .1, 200, "Compressor attack");
            Range(band.ReleaseMs, 10, 1500, "Compressor release");
            Range(band.MakeupDb, -12, 18, "Compressor makeup");
        }
        Range(DeEssHz, 1000, 12000, nameof(DeEssHz));
        Range(DeEssThresholdDb, -60, 0, nameof(DeEssThresholdDb));
        Range(DeEssRatio, 1, 10, nameof(DeEssRatio));
        Range(DeEssRangeDb, 0, 18, nameof(DeEssRangeDb));
        Range(DeEssAttackMs, .1, 200, nameof(DeEssAttackMs));
        Range(DeEssReleaseMs, 10, 1500, nameof(DeEssReleaseMs));
        Range(CeilingDb, -18, 0, nameof(CeilingDb));
        Range(LimiterReleaseMs, 10, 1500, nameof(LimiterReleaseMs));
        // IsFinite is needed because NaN fails both comparisons and would otherwise pass; an EQ
        // gain of 20 throws "EQ gain: expected -18 to 18".
        static void Range(double x, double min, double max, string name) { if (!double.IsFinite(x) || x < min || x > max) throw new ArgumentException($"{name}: expected {min} to {max}"); }
    }
}
