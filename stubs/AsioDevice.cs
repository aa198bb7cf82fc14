// Stand-in for NAudio.Asio's AsioDevice and the Solid State Logic ASIO driver, which these machines
// lack. It lists one driver, feeds silence as the microphone and discards the output, calling the
// processor once per buffer period from a background thread as a driver would. No hardware is touched.
using System.Diagnostics;

namespace NAudio.Wave;

public delegate void AsioProcessCallback(in AsioProcessBuffers buffers);

public sealed class AsioDuplexOptions
{
    public int[] InputChannels { get; init; } = [];
    public int[] OutputChannels { get; init; } = [];
    public int SampleRate { get; init; }
    public AsioProcessCallback? Processor { get; init; }
}

/// <summary>
/// One buffer per chosen channel; index i selects the i-th channel of the duplex options.
/// </summary>
public readonly struct AsioProcessBuffers(int frames, float[][] inputs, float[][] outputs)
{
    public int Frames => frames;
    public ReadOnlySpan<float> GetInput(int i) => inputs[i].AsSpan(0, frames);
    public Span<float> GetOutput(int i) => outputs[i].AsSpan(0, frames);
}

public sealed class AsioDevice : IDisposable
{
    private const string DriverName = "Solid State Logic ASIO (stand-in, no hardware)";
    private readonly string name;
    private AsioDuplexOptions? options;
    private Thread? thread;
    private volatile bool running;
    private AsioDevice(string name) { this.name = name; }
    public event EventHandler? DriverResetRequest;
    public event EventHandler? Stopped;
    public int CurrentSampleRate { get; private set; } = 48000;
    public int FramesPerBuffer => 256;
    public int InputLatencySamples => FramesPerBuffer;
    public int OutputLatencySamples => FramesPerBuffer;

    public static string[] GetDriverNames() => [DriverName];
    public static AsioDevice Open(string name) => name == DriverName ? new(name) : throw new ArgumentException($"ASIO driver not found: {name}");
    public void InitDuplex(AsioDuplexOptions duplex) { options = duplex; CurrentSampleRate = duplex.SampleRate; }

    public void Start()
    {
        var processor = options?.Processor ?? throw new InvalidOperationException("InitDuplex before Start");
        var buffers = new AsioProcessBuffers(FramesPerBuffer, [.. options.InputChannels.Select(_ => new float[FramesPerBuffer])], [.. options.OutputChannels.Select(_ => new float[FramesPerBuffer])]);
        long period = Stopwatch.Frequency * FramesPerBuffer / CurrentSampleRate;
        running = true;
        thread = new Thread(() =>
        {
            // Deadlines advance by whole periods, so a late wake-up does not slow the callback rate.
            for (long due = Stopwatch.GetTimestamp(); running; due += period)
            {
                processor(in buffers);
                long wait = (due + period - Stopwatch.GetTimestamp()) * 1000 / Stopwatch.Frequency;
                if (wait > 0) Thread.Sleep((int)wait);
            }
        }) { IsBackground = true, Name = "ASIO stand-in callback" };
        thread.Start();
    }

    public void Stop()
    {
        var active = thread;
        if (active == null) return;
        running = false; active.Join(); thread = null;
        Stopped?.Invoke(this, EventArgs.Empty);
    }

    public void ShowControlPanel() => Console.WriteLine($"{name}: {CurrentSampleRate} Hz, {FramesPerBuffer} frames per buffer");
    public void Dispose() => Stop();
}
