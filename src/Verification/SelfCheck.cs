/*
 * Runs a fixed series of numeric checks on the audio processing code and writes the results as an
 * indented JSON report to `destination`. It returns exit code 0 when every check passes and 1
 * otherwise. Each check is a lambda passed to the local `Test`, which records its returned
 * evidence string or the exception it throws. The assertions `Require` and `Close` signal failure
 * by throwing. Most tone checks drive a per-sample process function through `Measure`, which
 * compares output and input RMS over the second half of a sine. Each check builds its own
 * processors, so the checks share only the `results` list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using SyreLor.Audio;
using SyreLor.Dsp;

namespace SyreLor.Verification;

/// <summary>
/// Checks run in the order they are called, and each check's outcome is stored in `results` before
/// the next one starts.
/// </summary>
public static class SelfCheck
{
    /// <summary>
    /// Returns 0 only if all recorded results passed. The report is written before returning, even
    /// when some checks fail.
    /// </summary>
    public static int Run(string destination)
    {
        var results = new List<Result>();
        // Every rate-dependent check is repeated at each of these sample rates, so a design that
        // is only correct at 44.1 or 48 kHz fails at the higher rates.
        foreach (var rate in new[] { 44100, 48000, 88200, 96000, 176400, 192000 })
        {
            foreach (var gain in new[] { -12.0, 6.0, 12.0 })
                Test($"EQ centre gain {gain} dB @ {rate}", () =>
                {
                    var filter = new Biquad();
                    var c = Coefficients.Design(FilterKind.Peak, rate, 1000, 2, gain);
                    filter.Set(c, 0);
                    double measured = Measure(filter.Process, rate, 1000);
                    // The simulated gain at the peak frequency must match the requested gain
                    // within 0.005 dB. The analytic magnitude on the next line has no settling or
                    // windowing error, so it gets the much tighter 1e-6 dB tolerance.
                    Close(measured, gain, 0.005);
                    Close(AudioMath.Db(c.Magnitude(rate, 1000)), gain, 1e-6);
                    return $"Measured {measured:F6} dB; target {gain:F2}; tolerance 0.005 dB";
                });
            Test($"High-pass cutoff and slope @ {rate}", () =>
            {
                var filter = new Biquad();
                // A Q of √0.5 is the Butterworth value, so the response at the cutoff is
                // 10·log10(0.5) ≈ -3.0103 dB, which is the value checked below.
                filter.Set(Coefficients.Design(FilterKind.HighPass, rate, 100, Math.Sqrt(0.5), 0), 0);
                double cutoff = Measure(filter.Process, rate, 100);
                // This reuses the same filter, so it starts from the state left by the 100 Hz run;
                // the one-second warm-up absorbs that. 10 Hz is a decade below the cutoff, where a
                // second-order slope of about 40 dB per decade must give more than 39 dB of
                // rejection.
                double rejection = Measure(filter.Process, rate, 10, 0.1, 1.0);
                Close(cutoff, -3.0103, 0.005);
                Require(rejection < -39, "High-pass rejection too small");
                return $"Cutoff {cutoff:F6} dB; 10 Hz rejection {rejection:F3} dB";
            });
            Test($"Low-pass cutoff @ {rate}", () =>
            {
                var filter = new Biquad();
                filter.Set(Coefficients.Design(FilterKind.LowPass, rate, 3000, Math.Sqrt(0.5), 0), 0);
                double measured = Measure(filter.Process, rate, 3000);
                Close(measured, -3.0103, 0.005);
                return $"{measured:F6} dB at 3 kHz";
            });
            Test($"LR4 crossover reconstruction sweep @ {rate}", () =>
            {
                // The tones cover both sides of the crossover region, so any dip or bump where the
                // bands overlap shows up as magnitude error.
                var frequencies = new[] { 40, 80, 150, 250, 450, 1000, 2000, 2500, 4000, 8000, 16000 };
                double worst = 0;
                foreach (double hz in frequencies)
                {
                    // A fresh compressor per tone keeps envelope and filter state from one
                    // frequency from leaking into the next measurement.
                    var multiband = new MultibandCompressor(rate);
                    multiband.Configure(Dry() with { Compressor = new[]
                    {
                        new CompressorBand(-24, 1, 6, 10, 150, 0),
                        new CompressorBand(-24, 1, 6, 10, 150, 0),
                        new CompressorBand(-24, 1, 6, 10, 150, 0)
                    }}, true);
                    // `Measure` returns the output level relative to the input in dB, so a perfect
                    // magnitude reconstruction gives 0 and the absolute value is the error.
                    double error = Measure(multiband.Process, rate, hz);
                    worst = Math.Max(worst, Math.Abs(error));
                }
                Require(worst < 0.015, $"Reconstruction error {worst} dB");
                // Only magnitude is compared; the summed bands keep an all-pass phase response, so
                // a sample-by-sample comparison with the dry input would not hold.
                return $"11 tones, max magnitude error {worst:F8} dB (phase is all-pass, not dry identity)";
            });
            Test($"Dynamic EQ range and centre attenuation @ {rate}", () =>
            {
                var dynamic = new DynamicEqBand(rate);
                dynamic.Configure(new DynamicBand(1000, 2, -40, 4, 6, 1, 50), true);
                // The louder 0.3-amplitude tone and the one-second warm-up let the detector settle
                // fully before measuring. The band must then cut the 1 kHz centre by 6 dB, and the
                // reduction meter must read the same 6 dB.
                double centre = Measure(dynamic.Process, rate, 1000, 0.3, 1);
                Close(centre, -6, 0.02);
                Close(dynamic.ReductionDb, 6, 0.001);
                return $"Centre attenuation {centre:F5} dB; range meter {dynamic.ReductionDb:F5} dB";
            });
            Test($"Dynamic EQ distant frequency preserved @ {rate}", () =>
            {
                var dynamic = new DynamicEqBand(rate);
                dynamic.Configure(new DynamicBand(5000, 3, -20, 4, 9, 1, 50), true);
                // A 100 Hz tone lies far below a 5 kHz band, so the band must pass it at 0 dB.
                double distant = Measure(dynamic.Process, rate, 100);
                Close(distant, 0, 0.005);
                return $"100 Hz through 5 kHz dynamic band: {distant:F6} dB";
            });
            Test($"De-esser high band attenuation @ {rate}", () =>
            {
                var de = new DeEsser(rate);
                de.Configure(Dry() with { DeEssHz = 3000, DeEssThresholdDb = -45, DeEssRangeDb = 8, DeEssAttackMs = 1 }, true);
                // A 10 kHz tone sits well above the 3 kHz split. It must be attenuated by close to
                // the 8 dB range, and the meter must read 8 dB within 0.01.
                double high = Measure(de.Process, rate, 10000, 0.4, 1.0);
                Require(high < -7.5 && high > -8.2, $"De-essing {high} dB");
                Close(de.ReductionDb, 8, 0.01);
                return $"10 kHz attenuation {high:F5} dB; gain reduction {de.ReductionDb:F4} dB";
            });
            Test($"De-esser low frequency preserved @ {rate}", () =>
            {
                var de = new DeEsser(rate);
                de.Configure(Dry() with { DeEssHz = 3000, DeEssThresholdDb = -24 }, true);
                // A 250 Hz tone lies below the 3 kHz de-ess frequency and must pass unchanged.
                double low = Measure(de.Process, rate, 250, 0.3, 0.5);
                Close(low, 0, 0.005);
                return $"250 Hz gain {low:F7} dB";
            });
        }
        Test("Gain computer hard knee ratios", () =>
        {
            foreach (double ratio in new[] { 1, 2, 4, 10 })
            {
                // A level of -6 against a threshold of -24 overshoots by 18 dB, so the reduction
                // is 18·(1−1/ratio). For example, 4:1 gives 13.5 dB and 1:1 gives 0. A level below
                // the threshold must give no reduction.
                Close(AudioMath.Reduction(-6, -24, ratio, 0), 18.0 * (1 - 1 / ratio), 1e-10);
                Close(AudioMath.Reduction(-40, -24, ratio, 0), 0, 1e-10);
            }
            return "1:1, 2:1, 4:1, 10:1; above/below threshold";
        });
        Test("Soft knee boundary continuity", () =>
        {
            // With a 6 dB knee around -24, the knee spans -27 to -21. At -27 the reduction is 0.
            // At -21 it equals the hard-knee value 3·(1−1/4) = 2.25. At the centre the quadratic
            // curve gives 0.75·3²/(2·6) = 0.5625.
            Close(AudioMath.Reduction(-27, -24, 4, 6), 0, 1e-9);
            Close(AudioMath.Reduction(-21, -24, 4, 6), 2.25, 1e-9);
            Close(AudioMath.Reduction(-24, -24, 4, 6), 0.5625, 1e-9);
            return "Both boundaries and knee centre exact";
        });
        Test("Attack and release time constants", () =>
        {
            var computer = new GainComputer();
            computer.Configure(48000, -24, 4, 0, 10, 100, 120);
            // At 48 kHz, 480 samples is 10 ms, one attack time constant. A level of -8 overshoots
            // -24 by 16 dB, so the 4:1 target is 12 dB, and a one-pole approach reaches
            // 12·(1−e⁻¹).
            for (int i = 0; i < 480; ++i) computer.ProcessLevel(-8);
            Close(computer.ReductionDb, 12 * (1 - Math.Exp(-1)), 1e-9);
            double attacked = computer.ReductionDb;
            // 4800 samples is 100 ms, one release time constant. At -120 the target is 0, so the
            // reduction must fall to e⁻¹ of its attacked value.
            for (int i = 0; i < 4800; ++i) computer.ProcessLevel(-120);
            Close(computer.ReductionDb, attacked * Math.Exp(-1), 1e-9);
            return $"10 ms attack {attacked:F8} dB; 100 ms release {computer.ReductionDb:F8} dB; detector adds separate 5 ms RMS response";
        });
        Test("Multiband actual RMS compression", () =>
        {
            var multiband = new MultibandCompressor(48000);
            multiband.Configure(Dry() with { Compressor = new[]
            {
                new CompressorBand(-24, 4, 0, 1, 50, 0),
                new CompressorBand(-24, 4, 0, 1, 50, 0),
                new CompressorBand(-24, 4, 0, 1, 50, 0)
            }}, true);
            // A sine of amplitude 0.5 has an RMS of about -9.03 dBFS, roughly 15 dB above the -24
            // threshold. At 4:1 this gives about 11.2 dB of reduction, which falls inside the
            // accepted -10 to -12.5 window.
            double low = Measure(multiband.Process, 48000, 60, 0.5, 2.0);
            Require(low < -10 && low > -12.5, $"Actual low-band attenuation {low}");
            return $"60 Hz tone attenuation {low:F4} dB; low-band GR {multiband.Reduction(0):F4} dB";
        });
        Test("Dynamic EQ frequency change with existing reduction", () =>
        {
            var dynamic = new DynamicEqBand(48000);
            dynamic.Configure(new DynamicBand(1000, 3, -60, 4, 6, 1, 50), true);
            // The first run builds up reduction at 1 kHz. The band is then moved to 5 kHz with a
            // `false` second argument, and the new centre must still reach the full 6 dB cut.
            Measure(dynamic.Process, 48000, 1000, 0.5, 1.0);
            dynamic.Configure(new DynamicBand(5000, 3, -60, 4, 6, 1, 50), false);
            double centre = Measure(dynamic.Process, 48000, 5000, 0.5, 1.0);
            Close(centre, -6, 0.02);
            return $"Moved active band from 1 kHz to 5 kHz: new centre attenuation {centre:F6} dB";
        });
        Test("Split-band and wideband de-essing on mixed signal", () =>
        {
            // Each call measures one tone's component in the processed two-tone mix. Split-band
            // mode must leave 250 Hz alone and cut 10 kHz by 8 dB, while wideband mode must cut
            // both by 8 dB.
            double splitLow = MixedDeEssTone(false, 250), splitHigh = MixedDeEssTone(false, 10000);
            double wideLow = MixedDeEssTone(true, 250), wideHigh = MixedDeEssTone(true, 10000);
            Close(splitLow, 0, 0.02);
            // The split high band gets a looser 0.2 dB tolerance, unlike the other three values
            // checked here.
            Close(splitHigh, -8, 0.2);
            Close(wideLow, -8, 0.02);
            Close(wideHigh, -8, 0.02);
            return $"Split low/high {splitLow:F4}/{splitHigh:F4} dB; wide low/high {wideLow:F4}/{wideHigh:F4} dB";
        });
        Test("Silence produces silence with active processors", () =>
        {
            // Apart from `Muted`, the settings keep their defaults, so whatever stages are enabled
            // by default are running. Silence in must still give exact zeros and no fault.
            var chain = new ProcessorChain(48000, new Settings { Muted = false });
            var silence = new float[48000];
            var output = new float[48000];
            chain.ProcessBlock(silence, output);
            Require(output.All(v => v == 0) && !chain.Faulted, "Processors generate audio from silence");
            return "48000 samples exactly zero; no injected noise";
        });
        Test("Limiter sample ceiling and finite output", () =>
        {
            var limiter = new PeakLimiter(48000);
            limiter.Configure(-1, 80);
            double max = 0;
            for (int i = 0; i < 100000; ++i)
                max = Math.Max(max, Math.Abs(limiter.Process(4 * Math.Sin(i * 0.719))));
            Close(AudioMath.Db(max), -1, 1e-9);
            return $"100000 overdriven samples; max {AudioMath.Db(max):F9} dBFS (sample-peak, not true-peak)";
        });
        Test("Default startup mute", () =>
        {
            // With null settings, the chain must output silence even for a constant 0.5 input.
            var chain = new ProcessorChain(48000, null);
            var input = Enumerable.Repeat(0.5f, 1024).ToArray();
            var output = new float[1024];
            chain.ProcessBlock(input, output);
            Require(output.All(v => v == 0), "Startup output not silent");
            return "All 1024 samples exactly zero";
        });
        Test("Neutral chain identity and calibrated meters", () =>
        {
            var chain = new ProcessorChain(48000, Dry());
            var input = new float[48000];
            var output = new float[input.Length];
            for (int i = 0; i < input.Length; ++i)
                input[i] = 0.5f * (float)Math.Sin(2 * Math.PI * 1000 * i / 48000);
            chain.ProcessBlock(input, output);
            // With every stage disabled, the output must match the input exactly as float values,
            // not just within a tolerance.
            Require(input.SequenceEqual(output), "Disabled chain changes signal");
            Close(chain.InputPeakDb, -6.0206, 0.03);
            Close(chain.OutputPeakDb, -6.0206, 0.03);
            Close(chain.InputRmsDb, -9.0309, 0.03);
            Close(chain.OutputRmsDb, -9.0309, 0.03);
            return $"Bit-identical float pass-through; peak {chain.OutputPeakDb:F4}, RMS {chain.OutputRmsDb:F4} dBFS";
        });
        Test("Actual chain EQ and signal order", () =>
        {
            var settings = Dry() with { EqEnabled = true, Eq = new[]
            {
                new EqBand(1000, 6, 1), new EqBand(2000,0,1), new EqBand(3000,0,1), new EqBand(4000,0,1)
            }};
            var chain = new ProcessorChain(48000, settings);
            var input = new float[48000];
            var output = new float[input.Length];
            for (int i = 0; i < input.Length; ++i) input[i] = 0.1f * (float)Math.Sin(2 * Math.PI * 1000 * i / 48000);
            chain.ProcessBlock(input, output);
            double sumIn = 0, sumOut = 0;
            // Only the second half (from sample 24000) is summed so the filter's start-up
            // transient is excluded. The energy ratio at 1 kHz must show the first band's +6 dB.
            for (int i = 24000; i < input.Length; ++i) { sumIn += input[i] * input[i]; sumOut += output[i] * output[i]; }
            double result = 10 * Math.Log10(sumOut / sumIn);
            Close(result, 6, 0.005);
            return $"EQ enabled in full chain: {result:F6} dB at 1 kHz";
        });
        Test("Output trim before limiter", () =>
        {
            // A DC input of 0.9 boosted by 24 dB of input and 12 dB of output gain is far above
            // full scale. The output maximum must still sit exactly at the -3 dBFS ceiling.
            var chain = new ProcessorChain(48000, Dry() with { InputDb = 24, OutputDb = 12, CeilingDb = -3 });
            var input = Enumerable.Repeat(0.9f, 48000).ToArray();
            var output = new float[input.Length];
            chain.ProcessBlock(input, output);
            Close(AudioMath.Db(output.Max()), -3, 0.00001);
            return $"Full-chain output {AudioMath.Db(output.Max()):F6} dBFS";
        });
        Test("NaN input latches silence", () =>
        {
            var chain = new ProcessorChain(48000, Dry());
            // The NaN is in the middle of the block, yet every output sample, including the one
            // before it, must be zero, and the chain must report `Faulted`.
            var input = new[] { 0.5f, float.NaN, 0.5f };
            var output = new float[3];
            chain.ProcessBlock(input, output);
            Require(output.All(v => v == 0) && chain.Faulted, "NaN was not quarantined");
            return "Pre-block and full DSP output set to zero";
        });
        Test("Settings reject invalid numbers and structures", () =>
        {
            // Each of these settings contains one invalid field. Only an `ArgumentException` (or a
            // derived type) counts as a rejection; any other exception escapes to `Test` and fails
            // the check.
            var bad = new[]
            {
                new Settings { InputDb = double.NaN },
                new Settings { Eq = [] },
                new Settings { CeilingDb = 1 },
                new Settings { CrossoverLow = 2000 },
                new Settings { SchemaVersion = 9 },
                new Settings { DeEssHz = double.PositiveInfinity }
            };
            int rejected = 0;
            foreach (var item in bad)
            {
                try { item.Validate(); }
                catch (ArgumentException) { ++rejected; }
            }
            Require(rejected == bad.Length, $"Rejected {rejected}/{bad.Length} invalid settings");
            return $"{bad.Length} invalid settings rejected";
        });
        Test("Block-size invariance", () =>
        {
            // Both chains share the same settings object, so only the block sizes differ between
            // them.
            var settings = new Settings { Muted = false };
            var one = new ProcessorChain(48000, settings);
            var split = new ProcessorChain(48000, settings);
            var input = new float[48000];
            var wholeOut = new float[input.Length];
            var splitOut = new float[input.Length];
            for (int i = 0; i < input.Length; ++i)
                input[i] = 0.4f * (float)(Math.Sin(i * 0.2) + 0.2 * Math.Sin(i * 0.79));
            one.ProcessBlock(input, wholeOut);
            // 257 does not divide 48000: the loop makes 186 full blocks and a final block of 198
            // frames, so odd boundaries are exercised.
            for (int start = 0; start < input.Length; start += 257)
            {
                int count = Math.Min(257, input.Length - start);
                split.ProcessBlock(input.AsSpan(start, count), splitOut.AsSpan(start, count));
            }
            Require(wholeOut.SequenceEqual(splitOut), "Buffer boundaries change DSP output");
            return "48000-frame block matches 257-frame blocks bit for bit";
        });
        Test("Parameter changes remain finite and bounded", () =>
        {
            var chain = new ProcessorChain(48000, Dry());
            var input = new float[128];
            var output = new float[128];
            double peak = 0;
            // Every round flips the gains, crossovers and a steep ±18 dB EQ band between extremes,
            // and then processes one 128-sample block.
            for (int round = 0; round < 400; ++round)
            {
                var s = new Settings
                {
                    Muted = false,
                    InputDb = round % 2 == 0 ? 24 : -24,
                    OutputDb = 12,
                    CrossoverLow = round % 2 == 0 ? 80 : 1000,
                    CrossoverHigh = round % 2 == 0 ? 1200 : 8000,
                    Eq = new[] { new EqBand(1000, round % 2 == 0 ? 18 : -18, 10), new EqBand(200,0,1), new EqBand(2000,0,1), new EqBand(5000,0,1) }
                };
                chain.SetSettings(s);
                for (int i = 0; i < input.Length; ++i)
                    input[i] = 0.8f * (float)Math.Sin((i + round * 128) * 0.45);
                chain.ProcessBlock(input, output);
                foreach (float sample in output)
                {
                    Require(float.IsFinite(sample), "Non-finite output during change");
                    peak = Math.Max(peak, Math.Abs(sample));
                }
            }
            // The peak across all rounds must stay at or below -1 dBFS in linear terms, plus 1e-7,
            // with no fault latched.
            Require(!chain.Faulted && peak <= AudioMath.Gain(-1) + 0.0000001, "Parameter change escaped ceiling");
            return $"400 parameter updates; sample peak {AudioMath.Db(peak):F6} dBFS";
        });
        Test("Steady-state DSP allocation and throughput", () =>
        {
            var chain = new ProcessorChain(48000, new Settings { Muted = false });
            var input = Enumerable.Repeat(0.1f, 256).ToArray();
            var output = new float[256];
            // A hundred untimed warm-up blocks come first, so any first-use allocation stays out
            // of the measured window.
            for (int i = 0; i < 100; ++i) chain.ProcessBlock(input, output);
            long start = Stopwatch.GetTimestamp();
            long allocationBefore = GC.GetAllocatedBytesForCurrentThread();
            for (int i = 0; i < 1000; ++i) chain.ProcessBlock(input, output);
            long allocated = GC.GetAllocatedBytesForCurrentThread() - allocationBefore;
            double elapsed = Stopwatch.GetElapsedTime(start).TotalSeconds;
            // 1000 blocks of 256 frames at 48 kHz is about 5.333 s of audio. The processing must
            // finish in less wall time than that and allocate zero bytes on this thread.
            double audio = 256.0 * 1000 / 48000;
            Require(allocated == 0, $"DSP allocated {allocated} bytes");
            Require(elapsed < audio, "DSP slower than real time");
            return $"{allocated} bytes allocated; {audio:F3} s audio in {elapsed:F3} s; {100 * elapsed / audio:F2}% of one real-time thread (synthetic, not hardware latency)";
        });
        Test("WAV round trip through identical DSP", () =>
        {
            // The WAV fixtures are written next to the report, in the same directory.
            string directory = Path.GetDirectoryName(Path.GetFullPath(destination))!;
            Directory.CreateDirectory(directory);
            string input = Path.Combine(directory, "fixture-input.wav");
            string output = Path.Combine(directory, "fixture-processed.wav");
            var fixture = new float[48000];
            for (int i = 0; i < fixture.Length; ++i)
                fixture[i] = 0.1f * (float)Math.Sin(i * 2 * Math.PI * 1000 / 48000);
            WaveFile.Write(input, 48000, fixture);
            var settings = Dry() with { OutputDb = -6 };
            WaveFile.Render(input, output, settings);
            var (rate, processed) = WaveFile.Read(output);
            Require(rate == 48000 && processed.Length == fixture.Length, "WAV dimensions changed");
            // Index 12012 is 250.25 periods of the 1 kHz tone, a quarter cycle in, so the fixture
            // sample there is the 0.1 peak and the ratio avoids dividing by a near-zero sample.
            Close(processed[12012] / fixture[12012], AudioMath.Gain(-6), 0.000001);
            return "Float32 WAV, 48000 Hz mono, -6 dB trim verified; fixtures retained";
        });
        var report = new
        {
            GeneratedUtc = DateTime.UtcNow,
            Passed = results.Count(r => r.Passed),
            Failed = results.Count(r => !r.Passed),
            HardwareVerified = false,
            Results = results
        };
        // The report's directory must exist before writing. This call does not depend on any
        // earlier check having created it.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        File.WriteAllText(destination, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        return results.All(r => r.Passed) ? 0 : 1;

        // On success, the lambda's returned string becomes the evidence. On any exception, the
        // full exception text is stored instead and the check is marked failed.
        void Test(string name, Func<string> test)
        {
            try { results.Add(new Result(name, true, test())); }
            catch (Exception error) { results.Add(new Result(name, false, error.ToString())); }
        }
    }

    internal static void Require(bool ok, string message)
    {
        // The thrown exception is caught by `Test`, so its message becomes the failure evidence.
        if (!ok) throw new InvalidOperationException(message);
    }

    internal static void Close(double actual, double expected, double tolerance)
    {
        // The tolerance is inclusive. A NaN `actual` makes the comparison false, so it always
        // fails.
        Require(Math.Abs(actual - expected) <= tolerance, $"Actual {actual:G10}, expected {expected:G10}, tolerance {tolerance}");
    }

    /// <summary>
    /// Runs 2·warm samples of a sine and sums squares only over the second half, returning the
    /// output-to-input power ratio in dB. For example, 48000 Hz and 0.5 s give 24000 warm-up
    /// samples and 48000 in total. The process function keeps its state across calls, so repeated
    /// measurements on one processor continue from the earlier run.
    /// </summary>
    internal static double Measure(Func<double, double> process, int rate, double hz, double amplitude = 0.1, double seconds = 0.5)
    {
        int warm = (int)(rate * seconds);
        double inputSquare = 0, outputSquare = 0;
        for (int i = 0; i < warm * 2; ++i)
        {
            double input = amplitude * Math.Sin(2 * Math.PI * hz * i / rate);
            double output = process(input);
            // Any non-finite sample stops the measurement immediately with a failure, rather than
            // letting it poison the sums.
            Require(double.IsFinite(output), "Non-finite output");
            if (i >= warm)
            {
                inputSquare += input * input;
                outputSquare += output * output;
            }
        }
        return 10 * Math.Log10(outputSquare / inputSquare);
    }

    /// <summary>
    /// Disables every processing stage and sets 0 dB output and a 0 dBFS ceiling. Tests build on
    /// this with `with` to enable just the stage they check.
    /// </summary>
    internal static Settings Dry() => new()
    {
        Muted = false, OutputDb = 0, HighPassEnabled = false, EqEnabled = false,
        DynamicEnabled = false, CompressorEnabled = false, DeEssEnabled = false, CeilingDb = 0
    };

    /// <summary>
    /// Feeds a mix of 0.2-amplitude 250 Hz and 10 kHz sines and measures one frequency's component
    /// by correlating the second second of output with its sine and cosine. Those 48000 samples
    /// hold exactly 250 or 10000 whole cycles, so the other tone cancels out. The amplitude
    /// estimate 2·√(I²+Q²)/48000 is divided by 0.2 to give dB relative to the input tone.
    /// </summary>
    internal static double MixedDeEssTone(bool wide, double frequency)
    {
        var de = new DeEsser(48000);
        de.Configure(Dry() with { DeEssHz = 3000, DeEssThresholdDb = -45, DeEssRatio = 10, DeEssRangeDb = 8, DeEssWideband = wide }, true);
        double inPhase = 0, quadrature = 0;
        for (int i = 0; i < 96000; ++i)
        {
            double a = 0.2 * Math.Sin(250.0 / 48000 * 2 * Math.PI * i);
            double b = 0.2 * Math.Sin(10000.0 / 48000 * 2 * Math.PI * i);
            double output = de.Process(a + b);
            double phase = 2 * Math.PI * frequency * i / 48000;
            if (i >= 48000) { inPhase += output * Math.Sin(phase); quadrature += output * Math.Cos(phase); }
        }
        return AudioMath.Db(2 * Math.Sqrt(inPhase * inPhase + quadrature * quadrature) / 48000 / 0.2);
    }

    /// <summary>
    /// One entry per check in the JSON report. `Evidence` holds either the success summary or the
    /// exception text.
    /// </summary>
    private sealed record Result(string Name, bool Passed, string Evidence);
}
