/*
 * Reads a mono or stereo PCM or float WAV as one averaged channel, and writes mono 32-bit float
 * WAV. Read keeps the last format and data chunk it finds. Render runs that signal through a
 * ProcessorChain and writes a temporary file, which replaces the output only if the chain reports
 * no fault.
 */
using System.IO;
using SyreLor.Dsp;
namespace SyreLor.Audio;
public static class WaveFile
{
    // Read 16/24/32-bit PCM or 32-bit float as mono average
    public static (int Rate, float[] Mono) Read(string path)
    {
        using var r=new BinaryReader(File.OpenRead(path));
        static string ReadTag(BinaryReader r)=>System.Text.Encoding.ASCII.GetString(r.ReadBytes(4));
        if(ReadTag(r)!="RIFF")throw new InvalidDataException("Expected RIFF WAV");r.ReadUInt32();if(ReadTag(r)!="WAVE")throw new InvalidDataException("Expected WAVE");
        ushort ch=0,fmt=0,bits=0;int rate=0,align=0;byte[]? data=null;
        while(r.BaseStream.Position+8<=r.BaseStream.Length){string id=ReadTag(r);uint size=r.ReadUInt32();long next=r.BaseStream.Position+size+(size&1);if(size>268435456U||next>r.BaseStream.Length+1)throw new InvalidDataException("WAV chunk truncated or exceeds 256 MB limit");
         // Only the first 16 bytes are read; any extension is skipped by the seek to next.
         if(id=="fmt "){if(size<16)throw new InvalidDataException("Invalid format chunk");fmt=r.ReadUInt16();ch=r.ReadUInt16();rate=r.ReadInt32();r.ReadUInt32();align=r.ReadUInt16();bits=r.ReadUInt16();}
         else if(id=="data")data=r.ReadBytes((int)size);
         r.BaseStream.Position=next;}
        if(data==null||ch<1||ch>2||!((fmt==1&&bits is 16 or 24 or 32)||(fmt==3&&bits==32)))throw new InvalidDataException("Use mono/stereo PCM16/24/32 or IEEE float32 WAV (not extensible/compressed)");
        // For example, stereo 24-bit needs an align of 6, and the data length must divide by it
        // evenly.
        int bytes=bits/8;if(align!=ch*bytes||data.Length%align!=0)throw new InvalidDataException("Invalid WAV block alignment");var mono=new float[data.Length/align];
        // Each format is scaled by 2^(bits-1) to about -1..1. The 24-bit shift sign-extends, so FF
        // FF FF gives -1/8388608. Channels are summed, then divided by ch.
        for(int i=0;i<mono.Length;i++){double a=0;for(int c=0;c<ch;c++){int p=(i*ch+c)*bytes;a+=fmt==3?BitConverter.ToSingle(data,p):bits==16?BitConverter.ToInt16(data,p)/32768.0:bits==32?BitConverter.ToInt32(data,p)/2147483648.0:((data[p]|data[p+1]<<8|data[p+2]<<16)<<8>>8)/8388608.0;}mono[i]=(float)(a/ch);if(!float.IsFinite(mono[i]))throw new InvalidDataException("WAV contains non-finite samples");}
        return(rate,mono);
    }
    /// <summary>
    /// Block align is 4 and the byte rate is rate*4; the RIFF size is 36 plus the data bytes.
    /// </summary>
    public static void Write(string path,int rate,ReadOnlySpan<float> samples){using var w=new BinaryWriter(File.Create(path));WriteTag("RIFF");w.Write(36+samples.Length*4);WriteTag("WAVE");WriteTag("fmt ");w.Write(16);w.Write((ushort)3);w.Write((ushort)1);w.Write(rate);w.Write(rate*4);w.Write((ushort)4);w.Write((ushort)32);WriteTag("data");w.Write(samples.Length*4);foreach(float x in samples)w.Write(x);
     void WriteTag(string s)=>w.Write(System.Text.Encoding.ASCII.GetBytes(s));}
    /// <summary>
    /// 600 samples run as blocks of 256, 256 and 88.
    /// </summary>
    public static void Render(string input,string output,Settings settings){if(Path.GetFullPath(input).Equals(Path.GetFullPath(output),StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Choose a different output path");var(rate,src)=Read(input);var chain=new ProcessorChain(rate,settings with{Muted=false});var dst=new float[src.Length];for(int i=0;i<src.Length;i+=256){int n=Math.Min(256,src.Length-i);chain.ProcessBlock(src.AsSpan(i,n),dst.AsSpan(i,n));}if(chain.Faulted)throw new InvalidDataException("DSP fault: output not written");
        string tmp=Path.GetFullPath(output)+"."+Guid.NewGuid().ToString("N")+".tmp";
        // If the move fails, the finally block deletes the leftover temp file.
        try{Write(tmp,rate,dst);File.Move(tmp,output,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
}
