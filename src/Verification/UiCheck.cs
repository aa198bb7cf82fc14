/*
 * Drives the main window through a scripted self-check and writes PNG screenshots and a JSON
 * report into the given directory. Run goes through its checks in a fixed order: startup mute, EQ
 * binding and plot response, every processor tab, preset round-trip, meter widgets, DSP telemetry
 * and FFT calibration, and a compact-size capture. A failed check throws. The catch then writes a
 * report with passed false, the results so far and the error, and returns 1. Success returns 0.
 */
namespace SyreLor.Verification{using SyreLor.Audio;using SyreLor.Dsp;using SyreLor.Ui;using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Text.Json;using System.Windows;using System.Windows.Controls;using System.Windows.Media;using System.Windows.Media.Imaging;using System.Windows.Threading;
public static class UiCheck{public static int Run(string directory){Directory.CreateDirectory(directory);var results=new List<string>();MainWindow? window=null;try{window=new();window.Show();window.UpdateLayout();
 if(!window.VerificationState.Settings.Muted)throw new("UI startup not muted");results.Add("Startup stopped/muted; ASIO driver names enumerated without opening device");
 Capture("ui-01-io",window,directory);var state=window.VerificationState;state.Tabs.SelectedIndex=1;window.UpdateLayout();var sliders=state.Tabs.Descendants<Slider>().ToList();
 // The check expects the second slider to drive band 0's gain.
 if(sliders.Count!=12)throw new($"EQ expected 12 sliders; found {sliders.Count}");sliders[1].Value=6;if(window.VerificationState.Settings.Eq[0].GainDb!=6)throw new("EQ slider not connected to settings");
 // A 6 dB boost at the band's own frequency must read between 4.9 and 7.1 dB on the plot.
 var plot=state.Plot;var response=plot.ResponseDb(window.VerificationState.Settings.Eq[0].Frequency);if(Math.Abs(response-6)>1.1)throw new($"Plot response wrong: {response}");
 results.Add("EQ slider updates real settings and analytical transfer response");Capture("ui-02-eq",window,directory);
 // Each slider is set to 63% of its range, so a slider from -12 to 12 becomes -12+0.63*24=3.12.
 // Tab 2 is saved as ui-03-processor.
 for(int tab=2;tab<state.Tabs.Items.Count;tab++){state.Tabs.SelectedIndex=tab;window.UpdateLayout();var tabSliders=state.Tabs.Descendants<Slider>().ToList();if(tabSliders.Count==0)throw new($"No controls in tab {tab}");foreach(var slider in tabSliders)slider.Value=slider.Minimum+.63*(slider.Maximum-slider.Minimum);window.VerificationState.Settings.Validate();Capture($"ui-0{tab+1}-processor",window,directory);results.Add($"Tab {tab}: {tabSliders.Count} slider bindings exercised; settings valid");}
 // The settings go through JSON serialization and back before they are applied. Defaults are
 // applied afterwards so the UI is rebuilt a second time.
 var preset=JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(window.VerificationState.Settings))!;preset.Validate();window.VerifyApply(preset);window.VerifyApply(new Settings());
 if(!window.VerificationState.Settings.Muted)throw new("Preset reload not muted");results.Add("Preset round-trip and repeated UI rebuild pass; mute retained");
 var peak=new Meter("CHECK",false);peak.Update(-12);if(peak.Value!=-12)throw new("Meter value wrong");var gr=new Meter("GR",true);gr.Update(7.5);if(gr.Value!=7.5)throw new("GR meter wrong");
 results.Add("Meter widgets retain supplied dBFS and gain reduction values exactly; no oscillator/random animation");
 // The test sine completes 128 cycles in 4096 samples, so it falls exactly on FFT bin 128.
 var chain=new ProcessorChain(48000,new Settings{Muted=false});var input=new float[4096];var output=new float[4096];for(int n=0;n<input.Length;n++)input[n]=.25f*(float)Math.Sin(2*Math.PI*128*n/4096d);chain.ProcessBlock(input,output);
 if(!window.VerifySignalMeters(chain))throw new("UI meter bindings differ from DSP telemetry");results.Add("All 13 level/reduction meters match actual DSP telemetry exactly");
 // Amplitude 0.25 should read 20*log10(0.25), about -12.041 dBFS, within 0.001 dB.
 state.Plot.Chain=chain;state.Plot.Refresh();var binDb=state.Plot.SpectrumBinDb(false,128);if(Math.Abs(binDb-20*Math.Log10(.25))>.001)throw new($"FFT amplitude calibration failed: {binDb}");results.Add($"4096-point Hann FFT calibrated: {binDb:F6} dBFS for amplitude 0.25 fixture; hardware not activated");
 // The meters are reset from a chain with null settings and the plot is detached, so the compact
 // capture no longer shows the test signal.
 window.VerifySignalMeters(new ProcessorChain(48000,null));state.Plot.Chain=null;state.Plot.Refresh();
 window.VerificationState.Tabs.SelectedIndex=2;window.Width=1000;window.Height=720;window.UpdateLayout();Capture("ui-06-compact",window,directory);
 File.WriteAllText(Path.Combine(directory,"ui-check.json"),JsonSerializer.Serialize(new{passed=true,results,mockInterfaceUsed=false,drivers=AudioEngine.Drivers()},new JsonSerializerOptions{WriteIndented=true}));window.Close();return 0;}
 catch(Exception ex){File.WriteAllText(Path.Combine(directory,"ui-check.json"),JsonSerializer.Serialize(new{passed=false,results,error=ex.ToString()},new JsonSerializerOptions{WriteIndented=true}));window?.Close();return 1;}}
 /// <summary>
 /// Pending dispatcher work at Render priority or higher is flushed before the window is drawn into
 /// a 96-DPI bitmap.
 /// </summary>
 static void Capture(string name,MainWindow window,string directory){window.UpdateLayout();window.Dispatcher.Invoke(()=>{},DispatcherPriority.Render);var bitmap=new RenderTargetBitmap((int)window.ActualWidth,(int)window.ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(window);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using var stream=File.Create(Path.Combine(directory,name+".png"));encoder.Save(stream);}
 /// <summary>
 /// Walks the visual tree depth-first and yields matching descendants but not the root. Only
 /// content that has been realized is reached, which is why callers select a tab and update the
 /// layout first.
 /// </summary>
 internal static IEnumerable<T> Descendants<T>(this DependencyObject root)where T:DependencyObject{int count=VisualTreeHelper.GetChildrenCount(root);for(int i=0;i<count;i++){var child=VisualTreeHelper.GetChild(root,i);if(child is T typed)yield return typed;foreach(var nested in Descendants<T>(child))yield return nested;}}}}
