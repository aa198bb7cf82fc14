/*
 * Starts the audio engine muted on the one driver whose name contains "Solid State Logic", lets it
 * run for two seconds, and writes a JSON report of frames, latencies, callback load and output
 * peak to the given path. Returns 0 on pass, and 1 on failure or on any exception.
 */
using System; using System.IO; using System.Linq; using System.Text.Json; using System.Threading;
using SyreLor.Audio; using SyreLor.Dsp;
namespace SyreLor.Verification;
public static class HardwareProbe
{
    public static int Run(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var engine = new AudioEngine();
        try
        {
            // SingleOrDefault throws if more than one name matches and returns null if none do,
            // which triggers the explicit error; both cases end in the catch.
            string driver = AudioEngine.Drivers().SingleOrDefault(s=>s.Contains("Solid State Logic",StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Exactly one SSL ASIO driver required");
            engine.Start(driver,0,0,0,new Settings{Muted=true});
            Thread.Sleep(2000);
            var chain=engine.Chain;
            // A pass needs callbacks to have produced frames, output at or below -120 dB while
            // muted, and no chain fault or engine failure.
            bool pass=chain.Frames>0 && chain.OutputPeakDb<=-120 && !chain.Faulted && engine.Failure is null;
            var result=new{UtcStarted=DateTime.UtcNow,Pass=pass,Driver=driver,SampleRate=chain.SampleRate,
                Frames=chain.Frames,BufferFrames=engine.BufferFrames,InputLatency=engine.InputLatency,OutputLatency=engine.OutputLatency,
                CallbackLoad=engine.CallbackLoad,Overruns=engine.CallbackOverruns,OutputPeakDb=chain.OutputPeakDb,
                Muted=true,HardwareAnalogPathVerified=false,Failure=engine.Failure,
                Limitation="Muted callback probe only; analog signal path, audibility, modulation and sustained dropout performance not established"};
            engine.Stop(); File.WriteAllText(path,JsonSerializer.Serialize(result,new JsonSerializerOptions{WriteIndented=true}));
            return pass?0:1;
        }
        catch(Exception e)
        {
            // The output directory was created before the try, so the failure report can still be
            // written there.
            File.WriteAllText(path,JsonSerializer.Serialize(new{UtcStarted=DateTime.UtcNow,Pass=false,HardwareAnalogPathVerified=false,Failure=e.Message,Limitation="Hardware path unverified; DSP and offline checks remain separate"},new JsonSerializerOptions{WriteIndented=true}));
            return 1;
        }
    }
}
