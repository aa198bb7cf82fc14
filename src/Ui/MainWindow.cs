/*
 * Builds the main window of a real-time voice processor: device selection, start/stop and mute
 * buttons, a response plot, level meters and tabbed parameter cards. Every parameter edit makes a
 * new Settings record with `with`, and Set validates it before handing it to the running chain and
 * the plot. BuildTabs rebuilds all cards from the current record, using the constructing flag so
 * Set ignores calls made while controls are being created. A 33 ms timer polls the engine for
 * failures and copies the chain's shared meter fields onto the meters. Output is forced muted on
 * start, stop, fault and preset load; presets are JSON files, and offline rendering runs on a
 * worker thread with a snapshot of the settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SyreLor.Audio;
using SyreLor.Dsp;
using Microsoft.Win32;

namespace SyreLor.Ui;

/// <summary>
/// The settings field is the single current parameter record; edits replace it rather than change
/// it. The dynamic meters (four) and compressor meters (three) are indexed to match the chain's
/// DynamicReductionDb and CompressorReductionDb arrays. The meter controls outlive tab rebuilds,
/// and the timer fires about 30 times a second.
/// </summary>
public sealed class MainWindow:Window{readonly AudioEngine engine=new();Settings settings=new();readonly AudioPlot plot=new();readonly Meter inputPeak=new("INPUT PEAK"),inputRms=new("INPUT RMS"),outputPeak=new("OUTPUT PEAK"),outputRms=new("OUTPUT RMS");readonly Meter[]dynamicMeters={new Meter("REDUCTION",true),new Meter("REDUCTION",true),new Meter("REDUCTION",true),new Meter("REDUCTION",true)},compressorMeters={new Meter("REDUCTION",true),new Meter("REDUCTION",true),new Meter("REDUCTION",true)};readonly Meter deEssMeter=new("DE-ESS REDUCTION",true),limiterMeter=new("LIMITER REDUCTION",true);readonly TextBlock status=Text("STOPPED · output muted",Paint.Gold,12),telemetry=Text("No audio device opened",Paint.Muted,11);readonly ComboBox drivers=new(){MinWidth=250},rates=new(){Width=95},inputs=new(){Width=70},outputs=new(){Width=70};readonly Button start=new(){Content="Start audio",MinWidth=110},mute=new(){Content="UNMUTE OUTPUT",MinWidth=150};readonly TabControl tabs=new();readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromMilliseconds(33)};bool constructing;

/// <summary>
/// The layout is built top-down in a DockPanel: each child except the tab control is docked to the
/// top, so the tabs, added last, fill the remaining height.
/// </summary>
public MainWindow(){Title="SYRELOR · Audio Processor";Width=1400;Height=980;MinWidth=1000;MinHeight=720;Background=Paint.Background;Foreground=Paint.Text;FontFamily=new FontFamily("Segoe UI");FontSize=12;InstallStyles();
var root=new DockPanel{Margin=new Thickness(24,16,24,18),LastChildFill=true};
var header=new Grid{Margin=new Thickness(0,0,0,14)};header.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
var title=new StackPanel();title.Children.Add(Text("SYRELOR  /  AUDIO PROCESSOR",Paint.Text,25));title.Children.Add(Text("NT2  /  SSL  /  VOICE PROCESSING CHAIN",Paint.Muted,10));header.Children.Add(title);
var presetButtons=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};presetButtons.Children.Add(Button("Save preset",SavePreset));presetButtons.Children.Add(Button("Load preset",LoadPreset));presetButtons.Children.Add(Button("Render WAV…",RenderWave));Grid.SetColumn(presetButtons,1);header.Children.Add(presetButtons);DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
var controls=new WrapPanel{Margin=new Thickness(0,0,0,10)};
// If driver enumeration throws, the list stays empty, SelectedIndex ends at -1 and the error is
// shown in the status line. The loop then overrides the default first entry with the last driver
// whose name contains a fixed substring, compared case-insensitively.
drivers.ToolTip="Installed ASIO drivers. Presence does not prove device is connected.";try{foreach(var d in AudioEngine.Drivers())drivers.Items.Add(d);}catch(Exception x){status.Text="Driver enumeration failed: "+x.Message;}drivers.SelectedIndex=drivers.Items.Count>0?0:-1;for(var i=0;i<drivers.Items.Count;i++)if(drivers.Items[i].ToString()?.Contains("Solid State",StringComparison.OrdinalIgnoreCase)==true)drivers.SelectedIndex=i;
// The channel lists hold 1-based numbers from 1 to 16; ToggleAudio subtracts 1 to get zero-based
// channel indices for the engine.
foreach(var r in new[]{44100,48000,96000})rates.Items.Add(r);rates.SelectedItem=48000;for(var c=1;c<=16;c++){inputs.Items.Add(c);outputs.Items.Add(c);}inputs.SelectedIndex=outputs.SelectedIndex=0;
// The control-panel button runs through Guard, so a driver error shows a warning dialog instead of
// escaping the click handler.
AddLabeled(controls,"ASIO DRIVER",drivers);AddLabeled(controls,"RATE / Hz",rates);AddLabeled(controls,"MIC IN",inputs);AddLabeled(controls,"RADIO OUT",outputs);start.Click+=(_,_)=>ToggleAudio();controls.Children.Add(start);mute.Click+=(_,_)=>ToggleMute();controls.Children.Add(mute);controls.Children.Add(Button("SSL panel",()=>Guard(engine.ShowControlPanel)));DockPanel.SetDock(controls,Dock.Top);root.Children.Add(controls);
var state=new StackPanel{Margin=new Thickness(0,0,0,10)};state.Children.Add(status);state.Children.Add(telemetry);DockPanel.SetDock(state,Dock.Top);root.Children.Add(state);
var signal=new Border{BorderBrush=Paint.Border,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(6),Padding=new Thickness(14,9,14,9),Margin=new Thickness(0,0,0,12),Background=Paint.Panel,Child=Text("01  INPUT TRIM     ›     02  FILTERS / EQ     ›     03  DYNAMIC EQ     ›     04  MULTIBAND     ›     05  DE-ESS     ›     06  OUTPUT TRIM / LIMITER",Paint.Cyan,11)};DockPanel.SetDock(signal,Dock.Top);root.Children.Add(signal);
DockPanel.SetDock(plot,Dock.Top);plot.Margin=new Thickness(0,0,0,12);root.Children.Add(plot);
var meters=new Grid{Margin=new Thickness(0,0,0,10)};var meterControls=new[]{inputPeak,inputRms,outputPeak,outputRms};for(var i=0;i<4;i++){meters.ColumnDefinitions.Add(new ColumnDefinition());meterControls[i].Margin=new Thickness(0,0,20,0);Grid.SetColumn(meterControls[i],i);meters.Children.Add(meterControls[i]);}DockPanel.SetDock(meters,Dock.Top);root.Children.Add(meters);
// BuildTabs must run after the tab control and all meter fields exist, because it places the
// shared meters into newly built cards.
root.Children.Add(tabs);Content=root;BuildTabs();
// A rate change only redraws the plot; while audio runs the rate list is disabled by RefreshState.
// On close the timer is stopped before the engine is disposed, so no tick polls a disposed engine.
// On resize, windows shorter than 850 px get a 130 px plot and taller ones a 220 px plot.
timer.Tick+=(_,_)=>UpdateMeters();timer.Start();rates.SelectionChanged+=(_,_)=>{if(rates.SelectedItem is int r){plot.SampleRate=r;plot.InvalidateVisual();}};Closing+=(_,_)=>{timer.Stop();engine.Dispose();};SizeChanged+=(_,_)=>{plot.MinHeight=100;plot.Height=ActualHeight<850?130:220;};}

/// <summary>
/// These styles are keyed by type, so they apply to every Button, ComboBox and TabItem in the
/// window, including controls that BuildTabs creates later.
/// </summary>
void InstallStyles(){var button=new Style(typeof(Button));button.Setters.Add(new Setter(Control.BackgroundProperty,Paint.Brush("#26374C")));button.Setters.Add(new Setter(Control.ForegroundProperty,Paint.Text));button.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(13,8,13,8)));button.Setters.Add(new Setter(Control.MarginProperty,new Thickness(4,5,4,5)));button.Setters.Add(new Setter(Control.BorderThicknessProperty,new Thickness(0)));Resources.Add(typeof(Button),button);var combo=new Style(typeof(ComboBox));combo.Setters.Add(new Setter(Control.ForegroundProperty,Brushes.Black));combo.Setters.Add(new Setter(FrameworkElement.MarginProperty,new Thickness(0,5,12,0)));Resources.Add(typeof(ComboBox),combo);var tab=new Style(typeof(TabItem));tab.Setters.Add(new Setter(Control.ForegroundProperty,Brushes.Black));tab.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(18,10,18,10)));Resources.Add(typeof(TabItem),tab);tabs.Background=Paint.Background;tabs.BorderBrush=Paint.Border;}
static TextBlock Text(string value,Brush? color=null,double size=12)=>new(){Text=value,Foreground=color??Paint.Text,FontSize=size,TextWrapping=TextWrapping.Wrap};
static Button Button(string caption,Action action){var b=new Button{Content=caption};b.Click+=(_,_)=>action();return b;}
static void AddLabeled(Panel panel,string label,FrameworkElement control){var p=new StackPanel{Margin=new Thickness(0,0,4,0),VerticalAlignment=VerticalAlignment.Center};p.Children.Add(Text(label,Paint.Muted,9));p.Children.Add(control);panel.Children.Add(p);}
/// <summary>
/// IsChecked is set before the handlers are attached, so creating the box never calls changed; only
/// later user toggles do.
/// </summary>
static CheckBox Toggle(string label,bool value,Action<bool> changed){var b=new CheckBox{Content=label,IsChecked=value,Foreground=Paint.Text,Margin=new Thickness(0,7,0,9)};b.Checked+=(_,_)=>changed(true);b.Unchecked+=(_,_)=>changed(false);return b;}
/// <summary>
/// Builds a labeled slider with a numeric text box. Both report logical values through changed.
/// When logarithmic is set, the slider works in log10 units, so a 20–20000 Hz range becomes
/// 1.301–4.301 and each decade gets equal travel.
/// </summary>
static FrameworkElement Number(string name,double initial,double min,double max,string unit,Action<double> changed,bool logarithmic=false)
{
    var panel=new StackPanel{Margin=new Thickness(0,2,0,3)};
    panel.Children.Add(Text(name,Paint.Muted,10));

    var row=new Grid();
    row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
    row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(82)});

    // Minimum, Maximum and Value are all set before ValueChanged is subscribed, so building the
    // slider does not call changed.
    var slider=new Slider{
        Minimum=Linear(min),
        Maximum=Linear(max),
        Value=Linear(initial),
        VerticalAlignment=VerticalAlignment.Center,
        Margin=new Thickness(0,0,10,0),
        ToolTip=$"{name}: {min}–{max} {unit}"
    };

    var box=new TextBox{
        Text=FormatValue(initial),
        Background=Paint.Background,
        Foreground=Paint.Text,
        BorderBrush=Paint.Border,
        Padding=new Thickness(4),
        ToolTip=$"{unit}; press Enter to apply. Range {min}–{max}."
    };

    // These automation names let screen readers announce the slider and the box.
    AutomationProperties.SetName(slider,name);
    AutomationProperties.SetName(box,name+" numeric value");
    Grid.SetColumn(box,1);
    row.Children.Add(slider);
    row.Children.Add(box);
    panel.Children.Add(row);

    // The text is parsed with the invariant culture, so "1.5" is accepted in any locale. It is
    // range-checked against the logical min and max, not the log10 slider units.
    void ApplyBox()
    {
        if(double.TryParse(box.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var parsed)
            && double.IsFinite(parsed)
            && parsed>=min
            && parsed<=max)
        {
            // Moving the slider fires ValueChanged, which rounds the value and calls changed
            // itself. The direct call after it runs last, so the stored value is the unrounded
            // parsed number. Example: entering 1000.4 Hz shows "1000" but stores 1000.4. If the
            // slider value does not change, only this second call happens.
            slider.Value=Linear(parsed);
            changed(parsed);
            // This restores the normal border after an earlier rejected entry turned it red.
            box.BorderBrush=Paint.Border;
        }
        else
        {
            // Restore the current control value; malformed entries cannot fault the DSP.
            box.BorderBrush=Paint.Brush("#FF6B72");
            // The current slider position, converted back to logical units, is the value that
            // remains in effect, so the box is reset to it.
            box.Text=FormatValue(Logical(slider.Value));
        }
    }

    slider.ValueChanged+=(_,_)=>{
        // Hz values round to whole numbers, others to two decimals. Example: a logarithmic slider
        // at 2.5 gives 10^2.5 = 316.23, stored as 316 Hz.
        var value=Math.Round(Logical(slider.Value),unit=="Hz"?0:2);
        box.Text=FormatValue(value);
        changed(value);
    };

    // Handled is set so the Enter key press goes no further once the value has been applied.
    box.KeyDown+=(_,e)=>{
        if(e.Key==Key.Enter)
        {
            ApplyBox();
            e.Handled=true;
        }
    };

    // Leaving the box also applies it, so an edit that was never confirmed with Enter is either
    // taken or reverted, not left showing a stale number.
    box.LostKeyboardFocus+=(_,_)=>ApplyBox();

    return panel;

    // Log10 needs a positive argument; every logarithmic Number call in this window passes a
    // minimum above zero (the lowest is 0.1).
    double Linear(double v)=>logarithmic ? Math.Log10(v) : v;
    double Logical(double v)=>logarithmic ? Math.Pow(10,v) : v;
    // The "0.0#" format shows one or two decimals, so 3 becomes "3.0" and 2.456 becomes "2.46".
    string FormatValue(double v)=>unit=="Hz" ? v.ToString("F0",CultureInfo.InvariantCulture) : v.ToString("0.0#",CultureInfo.InvariantCulture);
}
static StackPanel Card(string title,string subtitle){var p=new StackPanel{Margin=new Thickness(14),MinWidth=180};p.Children.Add(Text(title,Paint.Cyan,15));p.Children.Add(Text(subtitle,Paint.Muted,10));return p;}
/// <summary>
/// Each card gets one equal-width column. Horizontal scrolling is disabled, so the cards share the
/// tab's width and only vertical scrolling appears.
/// </summary>
void AddTab(string title,params StackPanel[] cards){var grid=new Grid{Background=Paint.Background};for(var i=0;i<cards.Length;i++){grid.ColumnDefinitions.Add(new ColumnDefinition());var border=new Border{Background=Paint.Panel,BorderBrush=Paint.Border,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),Margin=new Thickness(5,10,5,5),Child=cards[i]};Grid.SetColumn(border,i);grid.Children.Add(border);}tabs.Items.Add(new TabItem{Header=title,Content=new ScrollViewer{Content=grid,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled}});}
/// <summary>
/// Validation comes first. If it throws ArgumentException, nothing is stored, the chain and plot
/// keep the previous record and only the status line changes, even though the control still shows
/// the rejected value. Chain is null while audio is stopped, so only the field and the plot update
/// then. Other exception types are not caught here.
/// </summary>
void Set(Settings s){if(constructing)return;try{s.Validate();settings=s;engine.Chain?.SetSettings(s);plot.Settings=s;plot.InvalidateVisual();}catch(ArgumentException x){status.Text="Parameter rejected: "+x.Message;}}
/// <summary>
/// Each helper clones the band array before replacing one element, because `with` copies the record
/// shallowly; writing into the shared array would also change the current settings record before
/// Set had validated the new one.
/// </summary>
void Eq(int i,Func<EqBand,EqBand> update){var bands=(EqBand[])settings.Eq.Clone();bands[i]=update(bands[i]);Set(settings with{Eq=bands});} void Dynamic(int i,Func<DynamicBand,DynamicBand> update){var bands=(DynamicBand[])settings.Dynamic.Clone();bands[i]=update(bands[i]);Set(settings with{Dynamic=bands});} void Compression(int i,Func<CompressorBand,CompressorBand> update){var bands=(CompressorBand[])settings.Compressor.Clone();bands[i]=update(bands[i]);Set(settings with{Compressor=bands});}
/// <summary>
/// A WPF element can have only one logical parent, and the meters are reused in every rebuild, so
/// each is detached from its old card first. The selected tab index is saved before Items.Clear,
/// which resets the selection.
/// </summary>
void BuildTabs(){foreach(var meter in dynamicMeters.Concat(compressorMeters).Concat([deEssMeter,limiterMeter]))if(meter.Parent is Panel p)p.Children.Remove(meter);constructing=true;var index=tabs.SelectedIndex;tabs.Items.Clear();
// Each callback reads the settings field when it fires, not when the card is built, so successive
// edits build on the latest record.
var global=Card("Input / output","Mono microphone channel to selected mono radio output");global.Children.Add(Number("Input trim / dB",settings.InputDb,-24,24,"dB",v=>Set(settings with{InputDb=v})));global.Children.Add(Number("Output trim / dB",settings.OutputDb,-60,12,"dB",v=>Set(settings with{OutputDb=v})));global.Children.Add(Toggle("Bypass tone / dynamics",settings.ToneBypass,v=>Set(settings with{ToneBypass=v})));global.Children.Add(Text("Bypass retains input/output trim, final limiter and mute. No automatic gain or noise generation.",Paint.Muted,11));
var filters=Card("Bandwidth filters","Second-order Butterworth • 12 dB/octave");filters.Children.Add(Toggle("EQ / filters enabled",settings.EqEnabled,v=>Set(settings with{EqEnabled=v})));filters.Children.Add(Toggle("High-pass enabled",settings.HighPassEnabled,v=>Set(settings with{HighPassEnabled=v})));filters.Children.Add(Number("High-pass / Hz",settings.HighPassHz,20,1000,"Hz",v=>Set(settings with{HighPassHz=v}),true));filters.Children.Add(Toggle("Low-pass enabled",settings.LowPassEnabled,v=>Set(settings with{LowPassEnabled=v})));filters.Children.Add(Number("Low-pass / Hz",settings.LowPassHz,1000,20000,"Hz",v=>Set(settings with{LowPassHz=v}),true));
var limiter=Card("Final peak limiter","Sample-peak ceiling • always active • zero lookahead");limiter.Children.Add(Number("Ceiling / dBFS",settings.CeilingDb,-18,0,"dBFS",v=>Set(settings with{CeilingDb=v})));limiter.Children.Add(Number("Release / ms",settings.LimiterReleaseMs,10,1500,"ms",v=>Set(settings with{LimiterReleaseMs=v}),true));limiter.Children.Add(limiterMeter);limiter.Children.Add(Text("Controls digital sample peaks. Does not measure inter-sample peaks or radio modulation. Match SSL output to radio input separately.",Paint.Muted,11));
AddTab("I/O + filters",global,filters,limiter);
// The copy into i is needed because all iterations of a for loop share n; capturing n would make
// every callback see 4 and index out of range.
var eq=new StackPanel[4];for(var n=0;n<4;n++){var i=n;var band=settings.Eq[i];var card=Card($"EQ {i+1}","Parametric bell • gain / frequency / Q");card.Children.Add(Number("Frequency / Hz",band.Frequency,20,20000,"Hz",v=>Eq(i,b=>b with{Frequency=v}),true));card.Children.Add(Number("Gain / dB",band.GainDb,-18,18,"dB",v=>Eq(i,b=>b with{GainDb=v})));card.Children.Add(Number("Q",band.Q,.2,10,"Q",v=>Eq(i,b=>b with{Q=v}),true));eq[i]=card;}
AddTab("Parametric EQ",eq);
// Only the first card carries the shared Dynamic EQ enable toggle; the other three get an empty
// 36-pixel border in that slot.
var dynamic=new StackPanel[4];for(var n=0;n<4;n++){var i=n;var band=settings.Dynamic[i];var card=Card($"Dynamic EQ {i+1}","Band-limited RMS detector • downward gain");if(i==0)card.Children.Add(Toggle("Dynamic EQ enabled",settings.DynamicEnabled,v=>Set(settings with{DynamicEnabled=v})));else card.Children.Add(new Border{Height=36});card.Children.Add(Number("Frequency / Hz",band.Frequency,20,20000,"Hz",v=>Dynamic(i,b=>b with{Frequency=v}),true));card.Children.Add(Number("Q",band.Q,.2,10,"Q",v=>Dynamic(i,b=>b with{Q=v}),true));card.Children.Add(Number("Threshold / dBFS RMS",band.ThresholdDb,-60,0,"dBFS",v=>Dynamic(i,b=>b with{ThresholdDb=v})));card.Children.Add(Number("Ratio",band.Ratio,1,10,":1",v=>Dynamic(i,b=>b with{Ratio=v})));card.Children.Add(Number("Maximum reduction / dB",band.RangeDb,0,18,"dB",v=>Dynamic(i,b=>b with{RangeDb=v})));card.Children.Add(Number("Attack / ms",band.AttackMs,.1,200,"ms",v=>Dynamic(i,b=>b with{AttackMs=v}),true));card.Children.Add(Number("Release / ms",band.ReleaseMs,10,1500,"ms",v=>Dynamic(i,b=>b with{ReleaseMs=v}),true));card.Children.Add(dynamicMeters[i]);dynamic[i]=card;}
AddTab("Dynamic EQ",dynamic);
// Card 0 of this tab holds the crossover settings, so the three band cards fill slots 1 to 3.
var compressor=new StackPanel[4];var crossoverCard=Card("Crossovers","LR4 • 24 dB/octave • phase-aligned reconstruction");crossoverCard.Children.Add(Toggle("Multiband enabled",settings.CompressorEnabled,v=>Set(settings with{CompressorEnabled=v})));crossoverCard.Children.Add(Number("Low / mid boundary / Hz",settings.CrossoverLow,80,1000,"Hz",v=>Set(settings with{CrossoverLow=v}),true));crossoverCard.Children.Add(Number("Mid / high boundary / Hz",settings.CrossoverHigh,1200,8000,"Hz",v=>Set(settings with{CrossoverHigh=v}),true));crossoverCard.Children.Add(Text("RMS detector: 5 ms. Attack/release control gain smoothing. 1:1 with zero makeup gives flat magnitude, with crossover phase shift.",Paint.Muted,11));compressor[0]=crossoverCard;
// Band i drives Settings.Compressor[i] and compressorMeters[i], but its card goes into slot i+1.
var compressorNames=new[]{"Low band","Mid band","High band"};for(var n=0;n<3;n++){var i=n;var band=settings.Compressor[i];var card=Card(compressorNames[i],"Independent RMS compression");card.Children.Add(Number("Threshold / dBFS RMS",band.ThresholdDb,-60,0,"dBFS",v=>Compression(i,b=>b with{ThresholdDb=v})));card.Children.Add(Number("Ratio",band.Ratio,1,10,":1",v=>Compression(i,b=>b with{Ratio=v})));card.Children.Add(Number("Knee / dB",band.KneeDb,0,18,"dB",v=>Compression(i,b=>b with{KneeDb=v})));card.Children.Add(Number("Attack / ms",band.AttackMs,.1,200,"ms",v=>Compression(i,b=>b with{AttackMs=v}),true));card.Children.Add(Number("Release / ms",band.ReleaseMs,10,1500,"ms",v=>Compression(i,b=>b with{ReleaseMs=v}),true));card.Children.Add(Number("Makeup / dB",band.MakeupDb,-12,18,"dB",v=>Compression(i,b=>b with{MakeupDb=v})));card.Children.Add(compressorMeters[i]);compressor[i+1]=card;}
AddTab("Multiband",compressor);
var deEssCard=Card("De-esser","High-band RMS detector • LR4 split • fixed 3 dB knee");deEssCard.Children.Add(Toggle("De-esser enabled",settings.DeEssEnabled,v=>Set(settings with{DeEssEnabled=v})));deEssCard.Children.Add(Toggle("Wideband reduction (otherwise high band only)",settings.DeEssWideband,v=>Set(settings with{DeEssWideband=v})));deEssCard.Children.Add(Number("Split / detection frequency / Hz",settings.DeEssHz,1000,12000,"Hz",v=>Set(settings with{DeEssHz=v}),true));deEssCard.Children.Add(Number("Threshold / dBFS RMS",settings.DeEssThresholdDb,-60,0,"dBFS",v=>Set(settings with{DeEssThresholdDb=v})));deEssCard.Children.Add(Number("Ratio",settings.DeEssRatio,1,10,":1",v=>Set(settings with{DeEssRatio=v})));
var envelope=Card("Reduction envelope","Maximum reduction caps action; zero disables reduction");envelope.Children.Add(Number("Maximum reduction / dB",settings.DeEssRangeDb,0,18,"dB",v=>Set(settings with{DeEssRangeDb=v})));envelope.Children.Add(Number("Attack / ms",settings.DeEssAttackMs,.1,200,"ms",v=>Set(settings with{DeEssAttackMs=v}),true));envelope.Children.Add(Number("Release / ms",settings.DeEssReleaseMs,10,1500,"ms",v=>Set(settings with{DeEssReleaseMs=v}),true));envelope.Children.Add(deEssMeter);envelope.Children.Add(Text("Conventional high-frequency detector. No claim of linguistic or AI sibilance recognition. Tune using your own speech.",Paint.Muted,11));
AddTab("De-esser",deEssCard,envelope);
// On the first build the saved index is -1 and clamps to 0; after a rebuild the same tab stays
// selected. plot.Settings is set here because Set ignored every call while constructing was true,
// and the flag is cleared only at the very end.
tabs.SelectedIndex=Math.Clamp(index,0,tabs.Items.Count-1);plot.Settings=settings;constructing=false;}
/// <summary>
/// When stopping, the record is muted after the engine stops. When starting, it is muted before
/// Start, so the engine receives a muted record. The channel casts and driver check throw when
/// nothing is selected, and Guard turns that into a warning.
/// </summary>
void ToggleAudio(){if(engine.Running){Guard(engine.Stop);Set(settings with{Muted=true});RefreshState();return;}Guard(()=>{if(!(drivers.SelectedItem is string driver))throw new InvalidOperationException("No ASIO driver selected");Set(settings with{Muted=true});engine.Start(driver,(int)inputs.SelectedItem-1,(int)outputs.SelectedItem-1,(int)rates.SelectedItem,settings);RefreshState();});}
/// <summary>
/// Unmuting needs a running engine; while stopped the mute flag stays set.
/// </summary>
void ToggleMute(){if(!engine.Running){status.Text="Start audio first. Output always starts muted.";return;}Set(settings with{Muted=!settings.Muted});RefreshState();}
/// <summary>
/// Device, rate and channel lists are disabled while running, so an open stream's configuration
/// cannot be changed from the UI.
/// </summary>
void RefreshState(){var running=engine.Running;drivers.IsEnabled=rates.IsEnabled=inputs.IsEnabled=outputs.IsEnabled=!running;start.Content=running?"Stop audio":"Start audio";mute.Content=settings.Muted?"UNMUTE OUTPUT":"MUTE OUTPUT";mute.Background=settings.Muted?Paint.Brush("#805B28"):Paint.Brush("#7E3543");status.Text=running?(settings.Muted?"RUNNING · output MUTED":"RUNNING · output LIVE"):"STOPPED · output muted";
telemetry.Text=running?$"{engine.BufferFrames} frames/buffer • driver reports IN {engine.InputLatency} + OUT {engine.OutputLatency} samples • measured analog round-trip: not yet tested":"No audio device opened";}
void UpdateMeters()
{
    // A stalled callback is recorded as a Failure, so it goes through the same stop path as a
    // reported engine error.
    if(engine.CallbackStalled)engine.Failure="ASIO callbacks stalled for over two seconds.";
    var fault=engine.Failure;
    // The Running check makes the stop happen once; later ticks see a stopped engine and leave the
    // status message in place.
    if(fault!=null && engine.Running)
    {
        Guard(engine.Stop);
        Set(settings with{Muted=true});
        RefreshState();
        status.Text="AUDIO STOPPED: "+fault;
    }
    var c=engine.Chain;
    // After a chain fault, c is set to null so the meters and plot below show resting values
    // instead of the faulted chain's readings.
    if(c?.Faulted==true)
    {
        Guard(engine.Stop);
        Set(settings with{Muted=true});
        RefreshState();
        status.Text="DSP fault: stopped and muted. Restart required.";
        c=null;
    }

    DisplaySignal(c);

    // CallbackLoad is read as a fraction and shown as a percentage: 0.253 becomes "25.3%".
    if(engine.Running && c!=null)
        telemetry.Text=$"{engine.BufferFrames} frames • driver IN/OUT {engine.InputLatency}/{engine.OutputLatency} samples • callback {Volatile.Read(ref engine.CallbackLoad)*100:F1}% • callback overruns {engine.CallbackOverruns} • input overload samples {c.InputOverloads} • {c.Frames:N0} frames processed";
}
/// <summary>
/// With no chain, level meters show -120 dB and reduction meters show 0 dB. The chain fields are
/// updated concurrently with this UI code, so Volatile.Read fetches the latest stored value on each
/// tick.
/// </summary>
void DisplaySignal(ProcessorChain? c)
{
    inputPeak.Update(c==null?-120:Volatile.Read(ref c.InputPeakDb));
    inputRms.Update(c==null?-120:Volatile.Read(ref c.InputRmsDb));
    outputPeak.Update(c==null?-120:Volatile.Read(ref c.OutputPeakDb));
    outputRms.Update(c==null?-120:Volatile.Read(ref c.OutputRmsDb));
    for (var i=0;i<4;i++)dynamicMeters[i].Update(c==null?0:Volatile.Read(ref c.DynamicReductionDb[i]));
    for (var i=0;i<3;i++)compressorMeters[i].Update(c==null?0:Volatile.Read(ref c.CompressorReductionDb[i]));
    deEssMeter.Update(c==null?0:Volatile.Read(ref c.DeEssReductionDb));
    limiterMeter.Update(c==null?0:Volatile.Read(ref c.LimiterReductionDb));
    plot.Chain=c;
    if(c!=null)plot.SampleRate=c.SampleRate;
    plot.Refresh();
}
/// <summary>
/// Any exception from the action goes to the status line and to a modal warning owned by this
/// window; none propagates.
/// </summary>
void Guard(Action action){try{action();}catch(Exception x){status.Text=x.Message;MessageBox.Show(this,x.Message,"SYRELOR Audio",MessageBoxButton.OK,MessageBoxImage.Warning);}}
/// <summary>
/// The preset is always written with Muted set, so loading it can never go straight to live output.
/// </summary>
void SavePreset(){Guard(()=>{var d=new SaveFileDialog{Filter="SYRELOR preset (*.json)|*.json",FileName="voice-chain.json",InitialDirectory=AppContext.BaseDirectory};if(d.ShowDialog(this)==true)File.WriteAllText(d.FileName,JsonSerializer.Serialize(settings with{Muted=true},new JsonSerializerOptions{WriteIndented=true}));});}
void LoadPreset()
{
    Guard(()=>{
        var d=new OpenFileDialog{Filter="SYRELOR preset (*.json)|*.json",InitialDirectory=AppContext.BaseDirectory};
        if(d.ShowDialog(this)!=true)return;
        // The file size is checked before reading, limiting presets to 131072 bytes.
        if(new FileInfo(d.FileName).Length>128*1024)throw new InvalidDataException("Preset exceeds 128 KB");
        // A file holding only JSON null deserializes to null and is rejected as an empty preset.
        var loaded=JsonSerializer.Deserialize<Settings>(File.ReadAllText(d.FileName))??throw new InvalidDataException("Empty preset");
        // Validate before Set() so a crafted out-of-range field never reaches the processor.
        loaded.Validate();
        Set(loaded with{Muted=true});
        // The cards are rebuilt after Set so they show the loaded values. RefreshState rewrites
        // the status line, which the next line then extends.
        BuildTabs();
        RefreshState();
        status.Text+=" · preset loaded muted";
    });
}
/// <summary>
/// async void fits its use as a click handler; the try block catches every render failure, so no
/// exception escapes the await.
/// </summary>
async void RenderWave()
{
    // Rendering is refused while the hardware stream runs.
    if(engine.Running){status.Text="Stop audio before offline rendering.";return;}
    var open=new OpenFileDialog{Filter="PCM or float WAV (*.wav)|*.wav"};if(open.ShowDialog(this)!=true)return;
    var save=new SaveFileDialog{Filter="Float32 mono WAV (*.wav)|*.wav",FileName=Path.GetFileNameWithoutExtension(open.FileName)+"-processed.wav",InitialDirectory=Path.GetDirectoryName(open.FileName)};if(save.ShowDialog(this)!=true)return;
    // The whole window is disabled during the render, blocking parameter edits and a second render
    // until the finally block re-enables it.
    IsEnabled=false;status.Text="Rendering WAV through current chain (offline output unmuted; hardware closed)…";
    // The snapshot holds the record as it was when rendering started; later edits replace the
    // field and cloned arrays rather than changing this record, so the render is unaffected.
    try{var snapshot=settings;await Task.Run(()=>WaveFile.Render(open.FileName,save.FileName,snapshot));status.Text="Rendered mono WAV: "+save.FileName;}catch(Exception x){status.Text="Render failed: "+x.Message;}finally{IsEnabled=true;}}

/// <summary>
/// Exposes the current settings record, plot and tab control to internal verification code.
/// </summary>
internal (Settings Settings, AudioPlot Plot, TabControl Tabs) VerificationState=>(settings,plot,tabs);
/// <summary>
/// Applies a record the same way LoadPreset does, forced muted and with the cards rebuilt, but
/// without a file.
/// </summary>
internal void VerifyApply(Settings s){s.Validate();Set(s with{Muted=true});BuildTabs();RefreshState();}
/// <summary>
/// Feeds a chain to the meters and returns true only when each meter's Value exactly equals the
/// chain field it was given.
/// </summary>
internal bool VerifySignalMeters(ProcessorChain c)
{
    DisplaySignal(c);
    return inputPeak.Value==c.InputPeakDb &&
           inputRms.Value==c.InputRmsDb &&
           outputPeak.Value==c.OutputPeakDb &&
           outputRms.Value==c.OutputRmsDb &&
           dynamicMeters.Select((m,i)=>m.Value==c.DynamicReductionDb[i]).All(v=>v) &&
           compressorMeters.Select((m,i)=>m.Value==c.CompressorReductionDb[i]).All(v=>v) &&
           deEssMeter.Value==c.DeEssReductionDb &&
           limiterMeter.Value==c.LimiterReductionDb;
}
}
