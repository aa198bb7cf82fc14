/*
 * Draws the processor's meters and frequency plot in WPF. Meter shows one level or reduction value
 * as a captioned bar. AudioPlot copies the latest 4096 input and output samples from a
 * ProcessorChain, windows and transforms them, and overlays both spectra with a response computed
 * from Settings and the live dynamic EQ reduction. Callers push values through Update or Refresh,
 * each of which invalidates the element so that OnRender repaints it.
 */
using System.Windows;
using System.Windows.Media;
using System.Globalization;
using System.Numerics;

namespace SyreLor.Ui;

public static class Paint
{
    /// <summary>
    /// Frozen brushes are immutable, which lets WPF share them without change tracking.
    /// </summary>
    public static SolidColorBrush Brush(string hex) { var b=new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
    public static readonly Brush Background = Brush("#0C1119"), Panel = Brush("#141D29"), Border = Brush("#2B394B"), Text = Brush("#E5EDF6"), Muted = Brush("#91A4BC"), Cyan = Brush("#47DDD0"), Gold = Brush("#F0BB66");
    public static void Label(DrawingContext dc,string text,double x,double y,Brush brush,double size=11) => dc.DrawText(new FormattedText(text,CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),size,brush,1),new Point(x,y));
}

public sealed class Meter:FrameworkElement
{
    public double Value{get;private set;}=-120;
    public string Caption{get;}
    public bool Reduction{get;}
    public Meter(string caption,bool reduction=false){Caption=caption;Reduction=reduction;Height=55;MinWidth=120;}
    public void Update(double db){Value=db;InvalidateVisual();}
    protected override void OnRender(DrawingContext dc)
    {
        var width=Math.Max(1,ActualWidth-4);
        // Level meters span -60 to 0 dBFS and reduction meters span 0 to 18 dB; e.g. -15 dBFS
        // fills (−15+60)/60 = 75% of the bar.
        int min=Reduction?0:-60,max=Reduction?18:0;
        Paint.Label(dc,Caption,0,0,Paint.Muted,10);
        string value;
        // Levels at or below -100 dBFS print as −∞.
        if(!Reduction && Value <= -100)
        {value = "−∞ dBFS";}
        else
        {value=$"{Value:F1} {(Reduction?"dB":"dBFS")}";}
        Paint.Label(dc,value,Math.Max(0,width-78),0,Paint.Text,10);
        dc.DrawRoundedRectangle(Paint.Brush("#080D14"),null,new Rect(0,21,width,12),3,3);
        double fraction=Math.Clamp((Value-min)/(max-min),0,1);
        // Level bars turn gold above -9 dBFS and red above -1; reduction bars are always gold.
        Brush bar=Reduction ? Paint.Gold :
            Value > -1 ? Paint.Brush("#FF6B72") :
            Value > -9 ? Paint.Gold :
            Paint.Cyan;
        if(fraction>0)dc.DrawRoundedRectangle(bar,null,new Rect(0,21,width*fraction,12),3,3);
        // Four ticks label thirds of the range, e.g. -60, -40, -20 and 0 for levels.
        for(int i=0;i<=3;i++)
        {double x=width*i/3;dc.DrawLine(new Pen(Paint.Border,1),new Point(x,21),new Point(x,34));Paint.Label(dc,(min+(max-min)*i/3).ToString("F0"),Math.Clamp(x-8,0,Math.Max(0,width-20)),37,Paint.Muted,9);}
    }
}

public sealed class AudioPlot:FrameworkElement
{
    private const int Size=4096;
    private readonly Complex[] input=new Complex[Size],output=new Complex[Size];
    /// <summary>
    /// Hann window; its sum is (Size-1)/2, which SpectrumBinDb divides out.
    /// </summary>
    private readonly double[] window=Enumerable.Range(0,Size).Select(i=>.5-.5*Math.Cos(2*Math.PI*i/(Size-1))).ToArray();
    public Dsp.ProcessorChain? Chain{get;set;}
    public Dsp.Settings Settings{get;set;}=new();
    public int SampleRate{get;set;}=48_000;
    public AudioPlot(){Height=240;MinHeight=160;}
    public void Refresh()
    {
        if(Chain is { } c && c.Frames>=Size)
        {
            int end=c.HistoryPosition;
            // Walks all 4096 slots starting at HistoryPosition and wrapping with & (Size-1), which
            // also maps a negative index into range.
            for(int i=0;i<Size;i++)
            {input[i]=new(c.InputHistory[(end-Size+i)&(Size-1)]*window[i],0);output[i]=new(c.OutputHistory[(end-Size+i)&(Size-1)]*window[i],0);}
            Fft(input);Fft(output);
        }
        InvalidateVisual();
    }
    /// <summary>
    /// In-place radix-2 forward FFT: bit-reversal reordering, then butterflies of growing length;
    /// the array length must be a power of two.
    /// </summary>
    private static void Fft(Complex[] a)
    {
        for(int i=1,j=0;i<a.Length;i++)
        {
            int bit=a.Length>>1;
            for(;(j&bit)!=0;j^=bit,bit>>=1){}
            j^=bit;
            if(i<j)(a[i],a[j])=(a[j],a[i]);
        }
        for(int len=2;len<=a.Length;len<<=1)
        {
            var step=Complex.FromPolarCoordinates(1,-2*Math.PI/len);
            for(int i=0;i<a.Length;i+=len)
            {
                var w=Complex.One;
                for(int k=0;k<len/2;k++)
                {
                    var u=a[i+k];var v=a[i+k+len/2]*w;a[i+k]=u+v;a[i+k+len/2]=u-v;w*=step;
                }
            }
        }
    }
    /// <summary>
    /// Scaling by 2 over the window sum makes a sine of amplitude A at a bin centre read about
    /// Db(A).
    /// </summary>
    internal double SpectrumBinDb(bool post,int bin)=>Dsp.AudioMath.Db((2*(post?output:input)[bin].Magnitude)/((Size-1)/2.0));
    public double ResponseDb(double hz)
    {
        var s=Settings;
        if(s.ToneBypass)return 0;
        // Multiplies the linear magnitudes of each enabled section, then converts the product to
        // dB once.
        double gain=1;
        if(s.EqEnabled)
        {
            if(s.HighPassEnabled)gain*=Dsp.Coefficients.Design(Dsp.FilterKind.HighPass,SampleRate,s.HighPassHz,Math.Sqrt(.5),0).Magnitude(SampleRate,hz);
            if(s.LowPassEnabled)gain*=Dsp.Coefficients.Design(Dsp.FilterKind.LowPass,SampleRate,s.LowPassHz,Math.Sqrt(.5),0).Magnitude(SampleRate,hz);
            foreach(var b in s.Eq)gain*=Dsp.Coefficients.Design(Dsp.FilterKind.Peak,SampleRate,b.Frequency,b.Q,b.GainDb).Magnitude(SampleRate,hz);
        }
        // Dynamic bands use the reduction the chain currently reports, read with Volatile.Read;
        // all four bands are included.
        if(s.DynamicEnabled && Chain is { } c)
            for(int i=0;i<4;i++)
            {var b=s.Dynamic[i];gain*=Dsp.Coefficients.Design(Dsp.FilterKind.Peak,SampleRate,b.Frequency,b.Q,-Volatile.Read(in c.DynamicReductionDb[i])).Magnitude(SampleRate,hz);}
        return Dsp.AudioMath.Db(gain);
    }
    protected override void OnRender(DrawingContext dc)
    {
        double left=38,top=30,width=Math.Max(1,ActualWidth-83),height=Math.Max(1,ActualHeight-58);
        // X places 20 Hz to 20 kHz logarithmically, with about 632 Hz at mid-width; Y maps +18 to
        // -18 dB from top to bottom, clamping values outside that range.
        double X(double hz)=>left+Math.Log(hz/20)/Math.Log(1000)*width;double Y(double db)=>top+height*(18-Math.Clamp(db,-18,18))/36;
        dc.DrawRoundedRectangle(Paint.Panel,new Pen(Paint.Border,1),new Rect(0,0,Math.Max(1,ActualWidth),Math.Max(1,ActualHeight)),8,8);
        Paint.Label(dc,"EQ RESPONSE (target + measured dynamic reduction)",left,7,Paint.Gold,10);
        Paint.Label(dc,"SPECTRUM: PRE / POST",Math.Max(left,ActualWidth-210),7,Paint.Cyan,10);
        foreach(double hz in new[]{20,50,100,200,500,1000,2000,5000,10000,20000}){double x=X(hz);dc.DrawLine(new Pen(Paint.Border,.6),new Point(x,top),new Point(x,top+height));Paint.Label(dc,hz>=1000?$"{hz/1000:G}k":hz.ToString("F0"),x-9,top+height+5,Paint.Muted,9);}
        foreach(double db in new[]{-18,-12,-6,0,6,12,18}){double y=Y(db);dc.DrawLine(new Pen(Paint.Border,db==0?1.3:.5),new Point(left,y),new Point(left+width,y));Paint.Label(dc,db.ToString("+0;-0;0"),6,y-6,Paint.Muted,9);}
        // The right-hand labels are the spectrum scale, 0 to -90 dB.
        foreach(int db in new[]{0,-30,-60,-90})Paint.Label(dc,db.ToString(),left+width+6,top+height*-db/90.0-6,Paint.Muted,9);
        // Clipping keeps the curves inside the plot rectangle until Pop.
        dc.PushClip(new RectangleGeometry(new Rect(left,top,width,height)));
        {
        double Spec(Complex[] data,double hz)
        {
            // Takes the nearest bin, kept off DC and Nyquist; e.g. 1 kHz at 48 kHz is
            // 1000/48000·4096 ≈ 85.
            int bin=Math.Clamp((int)Math.Round(hz/SampleRate*Size),1,Size/2-1);
            double db=SpectrumBinDb(data==output,bin);
            return top+height*-Math.Clamp(db,-90,0)/90;
        }
        // Spectra are drawn only once enough history exists for a full transform.
        if(Chain is {} c && c.Frames>=Size)
        {
            PlotLine(hz=>Spec(input,hz),Paint.Brush("#5C718A"),1);
            PlotLine(hz=>Spec(output,hz),Paint.Cyan,1.2);
        }
        PlotLine(hz=>Y(ResponseDb(hz)),Paint.Gold,2);
        dc.Pop();
        }
        void PlotLine(Func<double,double>y,Brush color,double thickness)
        {
            var g=new StreamGeometry();
            using(var ctx=g.Open())
                for(int i=0;i<=(int)width;i++)
                {
                    // One point per pixel column; hz inverts X, so the line spans the whole plot
                    // width.
                    double hz=20*Math.Pow(1000,i/width);var p=new Point(left+i,y(hz));
                    if(i==0)ctx.BeginFigure(p,false,false);else ctx.LineTo(p,true,false);
                }
            dc.DrawGeometry(null,new Pen(color,thickness),g);
        }
    }
}
