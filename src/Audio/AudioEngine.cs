/*
 * Opens an ASIO driver in duplex mode on one input and one output channel and runs every audio
 * block through a ProcessorChain inside the driver callback. Start may only run while stopped: it
 * builds the chain, wires the callback and the driver events, records buffer and latency figures,
 * then sets device and starts the driver. The callback publishes load, overruns, the last tick
 * time and any failure through volatile or interlocked writes, for another thread to poll. Stop
 * clears device first, so handlers that compare device with their own instance stop reporting.
 */
using System.Diagnostics;
using NAudio.Wave;

namespace SyreLor.Audio;

public sealed class AudioEngine : IDisposable
{
    private AsioDevice? device;
    public double CallbackLoad;
    public long CallbackOverruns;
    public string? Failure;
    private long lastCallbackTicks;
    public Dsp.ProcessorChain? Chain { get; private set; }
    public int BufferFrames { get; private set; }
    public int InputLatency { get; private set; }
    public int OutputLatency { get; private set; }
    /// <summary>
    /// True when no callback has stamped lastCallbackTicks for over two seconds; Start stamps it
    /// just before starting the driver so a fresh start is not reported as stalled.
    /// </summary>
    public bool CallbackStalled => Running && Stopwatch.GetElapsedTime(Volatile.Read(in lastCallbackTicks)).TotalSeconds > 2;
    public bool Running => device != null;

    public static string[] Drivers() => AsioDevice.GetDriverNames();

    public void Start(string driver, int inputChannel, int outputChannel, int rate, Dsp.Settings settings)
    {
        if (Running) throw new InvalidOperationException("Stop audio before changing device");
        Failure = null;
        CallbackOverruns = 0;
        CallbackLoad = 0;

        var opened = AsioDevice.Open(driver);
        try
        {
            // A rate of 0 means the driver's current sample rate is used, and the chain is built
            // for that rate.
            if (rate == 0) rate = opened.CurrentSampleRate;
            var chain = new Dsp.ProcessorChain(rate, settings);
            opened.InitDuplex(new AsioDuplexOptions { InputChannels = [inputChannel], OutputChannels = [outputChannel], SampleRate = rate, Processor = (in AsioProcessBuffers buffers) =>
            {
                var start = Stopwatch.GetTimestamp();
                Volatile.Write(ref lastCallbackTicks, start);
                try { chain.ProcessBlock(buffers.GetInput(0), buffers.GetOutput(0)); }
                catch (Exception e) { buffers.GetOutput(0).Clear(); Volatile.Write(ref Failure, e.Message); }
                // Load is processing time divided by block length: 256 frames at 48000 Hz last
                // about 5.33 ms, so 4 ms of work gives 0.75, and anything above 1 counts as an
                // overrun.
                var load = Stopwatch.GetElapsedTime(start).TotalSeconds / (buffers.Frames / (double)rate);
                Volatile.Write(ref CallbackLoad, load);
                if (load > 1) Interlocked.Increment(ref CallbackOverruns);
            }});
            // Handlers fire only while device is this instance, so a stopped or replaced driver
            // cannot overwrite Failure.
            opened.DriverResetRequest += (_, _) => { if (device == opened) Volatile.Write(ref Failure, "Driver reset requested. Stop audio, check SSL settings, then restart."); };
            opened.Stopped += (_, _) => { if (device == opened) Volatile.Write(ref Failure, "ASIO driver stopped. Restart after checking interface."); };
            BufferFrames = opened.FramesPerBuffer;
            InputLatency = opened.InputLatencySamples;
            OutputLatency = opened.OutputLatencySamples;
            // Set only after setup succeeds, so Running stays false if initialisation throws, and
            // the catch below disposes the half-opened driver.
            Chain = chain; device = opened;
            Volatile.Write(ref lastCallbackTicks, Stopwatch.GetTimestamp());
            opened.Start();
        }
        catch { device = null; Chain = null; opened.Dispose(); throw; }
    }

    public void ShowControlPanel() => (device ?? throw new InvalidOperationException("Start audio muted before opening driver panel")).ShowControlPanel();

    public void Stop()
    {
        // Clearing device first makes Running false and mutes the Stopped handler during shutdown;
        // when nothing is running, only Chain is cleared.
        var closing = device; device = null;
        if (closing != null) { try { closing.Stop(); } finally { closing.Dispose(); } }
        Chain = null;
    }

    public void Dispose() => Stop();
}
