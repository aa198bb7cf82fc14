using System.Text;
using System.Text.Json;
using SyreLor.Audio;
using SyreLor.Dsp;
using SyreLor.Verification;

namespace SyreLor.Tests;

public sealed class JobTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so every test writes into a fresh directory; the
    /// recursive delete also removes whatever files the test left there.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("syrelor-").FullName;
    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public void SelfTestPassesEveryCheck()
    {
        string path = Path.Combine(directory, "self-check.json");
        Assert.Equal(0, SelfCheck.Run(path));
        var report = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        Assert.Equal(0, report.GetProperty("Failed").GetInt32());
        // The check's Name is passed as the failure message, so a failing entry is identified in
        // the test output.
        Assert.All(report.GetProperty("Results").EnumerateArray(), r => Assert.True(r.GetProperty("Passed").GetBoolean(), r.GetProperty("Name").GetString()));
    }

    [Fact]
    public void ProbeSslPassesWithFramesProcessed()
    {
        string path = Path.Combine(directory, "probe.json");
        Assert.Equal(0, HardwareProbe.Run(path));
        var report = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        Assert.True(report.GetProperty("Pass").GetBoolean());
        // A passing probe must also have run audio through, not just opened the driver.
        Assert.True(report.GetProperty("Frames").GetInt64() > 0);
    }

    [Fact]
    public void LiveAudioProcessesFramesUntilStopped()
    {
        using var engine = new AudioEngine();
        // The control panel needs a started device, so calling it first must throw.
        Assert.Throws<InvalidOperationException>(engine.ShowControlPanel);
        string driver = AudioEngine.Drivers().Single(d => d.Contains("Solid State", StringComparison.OrdinalIgnoreCase));
        engine.Start(driver, 0, 0, 48000, new Settings());
        var chain = engine.Chain!;
        // At 256 frames per buffer and 48000 Hz, 1024 frames is four callbacks, about 21 ms; the
        // 5000 ms limit only guards against a stalled thread.
        Assert.True(SpinWait.SpinUntil(() => chain.Frames >= 1024, 5000));
        Assert.Null(engine.Failure);
        // Starting an engine that is already running is refused rather than opening a second
        // device.
        Assert.Throws<InvalidOperationException>(() => engine.Start(driver, 0, 0, 48000, new Settings()));
        engine.ShowControlPanel();
        engine.Stop();
        Assert.False(engine.Running);
        Assert.Null(engine.Failure);
    }

    [Fact]
    public void StartThatFailsLeavesEngineStoppedAndRestartable()
    {
        using var engine = new AudioEngine();
        string driver = AudioEngine.Drivers().Single();
        // 22050 Hz is rejected, and the engine must be left with no chain so the next Start
        // succeeds.
        Assert.Throws<ArgumentException>(() => engine.Start(driver, 0, 0, 22050, new Settings()));
        Assert.False(engine.Running);
        Assert.Null(engine.Chain);
        engine.Start(driver, 0, 0, 0, new Settings());
        // A requested rate of 0 is expected to produce a chain at 48000 Hz.
        Assert.Equal(48000, engine.Chain!.SampleRate);
    }

    [Fact]
    public void RenderWritesFloatMonoOfSameLengthAndRate()
    {
        string input = Path.Combine(directory, "in.wav"), output = Path.Combine(directory, "out.wav");
        var data = new byte[1000 * 4];
        // Each 4-byte frame is a 16-bit stereo pair; only the left sample is set, so the right
        // channel stays silent.
        for (int i = 0; i < 1000; i++) BitConverter.GetBytes((short)(8000 * Math.Sin(i * 0.1))).CopyTo(data, i * 4);
        File.WriteAllBytes(input, Wav(1, 2, 16, 44100, data));
        WaveFile.Render(input, output, new Settings());
        var written = File.ReadAllBytes(output);
        // Offsets 20, 22 and 34 of the 44-byte header hold format tag, channel count and bits per
        // sample; tag 3 is IEEE float.
        Assert.Equal((3, 1, 32), (BitConverter.ToUInt16(written, 20), BitConverter.ToUInt16(written, 22), BitConverter.ToUInt16(written, 34)));
        var (rate, mono) = WaveFile.Read(output);
        Assert.Equal((44100, 1000), (rate, mono.Length));
        Assert.Contains(mono, v => v != 0);
        Assert.Throws<ArgumentException>(() => WaveFile.Render(input, input, new Settings()));
    }

    [Fact]
    public void ReadAveragesChannelsSignExtends24BitAndRejectsOtherFormats()
    {
        string path = Path.Combine(directory, "24.wav");
        // Left FF FF FF is -1, right 00 00 40 is 2^22; their mean is (2^22 - 1) / 2 / 2^23.
        File.WriteAllBytes(path, Wav(1, 2, 24, 48000, [0xFF, 0xFF, 0xFF, 0x00, 0x00, 0x40]));
        Assert.Equal((4194304 - 1) / 2.0 / 8388608, WaveFile.Read(path).Mono.Single());
        // Rejected in turn: 8-bit PCM, 3 data bytes that are not a whole 4-byte stereo frame, and
        // a header that does not start with RIFF.
        foreach (var bad in new[] { Wav(1, 1, 8, 48000, [1, 2]), Wav(1, 2, 16, 48000, [1, 2, 3]), Encoding.ASCII.GetBytes("RIFX0000WAVE") })
        {
            File.WriteAllBytes(path, bad);
            Assert.Throws<InvalidDataException>(() => WaveFile.Read(path));
        }
    }

    [Fact]
    public void PresetRoundTripKeepsValues()
    {
        var settings = new Settings { Muted = false, InputDb = 3.5, DeEssWideband = true, CrossoverLow = 300, Eq = [new(120, 4, 2), new(450, 0, 1), new(1800, -3, .7), new(3500, 0, 1)] };
        // Saved as SavePreset writes it, loaded as LoadPreset reads it.
        var options = new JsonSerializerOptions { WriteIndented = true };
        // Muted is flipped through a with-copy so the round trip proves a changed value survives.
        string json = JsonSerializer.Serialize(settings with { Muted = true }, options);
        var loaded = JsonSerializer.Deserialize<Settings>(json)!;
        loaded.Validate();
        Assert.True(loaded.Muted);
        // Re-serializing the loaded settings must give the identical JSON text.
        Assert.Equal(json, JsonSerializer.Serialize(loaded, options));
    }

    [Fact]
    public void PresetWithMissingOrNullBandsIsRejected()
    {
        foreach (var json in new[] { """{"Eq":null}""", """{"Compressor":[null,null,null]}""" })
            Assert.Throws<ArgumentException>(() => JsonSerializer.Deserialize<Settings>(json)!.Validate());
    }

    private static byte[] Wav(ushort format, ushort channels, ushort bits, int rate, byte[] data)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        // Block align is bytes per frame, e.g. 2 channels of 24 bits give 6.
        int align = channels * bits / 8;
        // The RIFF size counts everything after itself: 4 for WAVE, 24 for the fmt chunk and 8 for
        // the data header, hence 36 plus the data.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data.Length); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write(format); w.Write(channels); w.Write(rate); w.Write(rate * align); w.Write((ushort)align); w.Write(bits);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length); w.Write(data);
        w.Flush();
        return stream.ToArray();
    }
}
