/*
 * Runs a chain of self-checks against the WPF HUD and throws an Exception naming the first
 * expectation that fails. Pure presentation and link helpers are checked first. The settings and
 * environment panels are then mounted on the given window's Panel content against a CheckRuntime,
 * whose Subscribers count shows whether handlers detach on removal. A second NativeHudWindow is
 * driven through its private ChangeMode method and shell/side fields by reflection, and its sizes
 * are measured at fixed delays during mode switches. The run ends by encoding an embedded image
 * and scanning loaded assemblies.
 */
using CodexHud.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace CodexHud.Wpf {
    internal static class WpfChecks {
        /// <summary>
        /// Depth-first pre-order walk of the visual tree that yields the root itself when it
        /// matches, then recurses into each child in index order. Only elements already in the
        /// visual tree are found, which is why the checks below wait before searching.
        /// </summary>
        private static IEnumerable<T> Children<T>(DependencyObject root) where T : DependencyObject {
            if (root is T hit) yield return hit;
            for (int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++)
                foreach (var child in Children<T>(VisualTreeHelper.GetChild(root,i)))
                    yield return child;
        }

        /// <summary>
        /// The window must be a NativeHudWindow, because ChangeMode is invoked on it by reflection,
        /// and its Content must be a Panel.
        /// </summary>
        public static async Task RunAsync(Window window){
            HudPresentation.Verify();
            // The same OFFLINE status must read as "loading" once passed through InitialState but
            // as "error" when passed raw.
            if (HudPresentation.Activity(HudPresentation.InitialState(new JObject{["status"]="OFFLINE"}))!="loading") throw new Exception("Startup must animate before state arrives");
            if (HudPresentation.Activity(new JObject{["status"]="OFFLINE"})!="error") throw new Exception("Connection failure must remain visible");
            // The claim link must end with a hudClaim fragment carrying the code.
            if (!SettingsPanel.ClaimLink("https://example.test/relay.php","TEST1234").EndsWith("#hudClaim=TEST1234")) throw new Exception("Claim QR contract mismatch");
            // A file: URL with the flag false must produce no pairing link at all.
            if (SettingsPanel.PairingLink("file:///secret","token",false)!=null) throw new Exception("Pairing URL protocol guard missing");
            var runtime=new CheckRuntime();
            if(!(window.Content is Panel surface)) throw new Exception("Missing native surface");
            typeof(NativeHudWindow).GetMethod("ChangeMode",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(window,new object[]{"detail",false});
            var view=SettingsPanel.Build(runtime,()=>{},_=>{});
            surface.Children.Add(view);
        // The delay lets layout and the template apply, so ActualWidth and template parts can be
        // measured.
        await Task.Delay(180);
            var scroll=(ScrollViewer)view;
            var scrollBar=(ScrollBar)scroll.Template.FindName("PART_VerticalScrollBar",scroll);
            // The 6.1 limit allows rounding over a 6-pixel bar. A missing bar is reported as
            // "missing".
            if(scrollBar==null || scrollBar.ActualWidth>6.1) throw new Exception("Settings scrollbar exceeds slim width: "+(scrollBar?.ActualWidth.ToString()??"missing"));
            // The bitmap is sized to the window at 96 DPI, but only the settings view is rendered
            // into it.
            var bitmap=new RenderTargetBitmap((int)window.ActualWidth,(int)window.ActualHeight,96,96,PixelFormats.Pbgra32); bitmap.Render(view);
            var encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // When TrialProgram.CheckOutput is null, the PNG goes to a docs folder four levels
            // above the base directory.
            var output=TrialProgram.CheckOutput??Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..","..","..","..","docs"));
            Directory.CreateDirectory(output); using(var stream=File.Create(Path.Combine(output,"wpf-settings.png"))) encoder.Save(stream);
            // Building the panel must add exactly one subscription to the runtime.
            if(runtime.Subscribers!=1) throw new Exception("Duplicate settings subscription");
            // Applies the ScrollBar style from the view's resources to a fresh bar, so its
            // declared Width of 6 and PART_Track can be checked apart from layout.
            var vertical=new ScrollBar(); vertical.Style=(Style)scroll.Resources[typeof(ScrollBar)]; vertical.ApplyTemplate();
            if(vertical.Width!=6 || vertical.Template.FindName("PART_Track",vertical)==null) throw new Exception("Native slim scroll track missing");
            // Sets the first slider in tree order. After 50 ms the runtime's opacity must equal
            // exactly .55 and at least one save must have happened.
            Children<Slider>(view).First().Value=.55; await Task.Delay(50);
            if(runtime.Settings.Value<double>("opacity")!=.55 || runtime.Saves==0) throw new Exception("Opacity persistence failed");
            // Buttons are located by their exact caption text.
            Children<Button>(view).First(button=>(string)button.Content=="生成二维码").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await Task.Delay(100);
            if(!Children<Image>(view).Any(image=>image.Source!=null)) throw new Exception("Native local QR not drawn");
            Children<Button>(view).First(button=>(string)button.Content=="生成认领码").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await Task.Delay(100);
            // The claim code must still appear in a TextBlock after the claim request completes.
            if(!Children<TextBlock>(view).Any(label=>label.Text.Contains("TEST1234"))) throw new Exception("Claim result lost after partial response");
            // Moving the expiry one second into the past and re-emitting the relay info must
            // disable the copy button.
            runtime.RelayInfo["claimExpiresAt"]=DateTimeOffset.UtcNow.ToUnixTimeSeconds()-1;
            runtime.Emit("hud-relay-info",runtime.RelayInfo); await Task.Delay(60);
            if(Children<Button>(view).First(button=>(string)button.Content=="复制").IsEnabled) throw new Exception("Expired claim still enabled");
            // Removing the view must bring Subscribers back to zero.
            surface.Children.Remove(view); await Task.Delay(60);
            if(runtime.Subscribers!=0) throw new Exception("Settings handler leak");
            // With no confirmed account, the environment view must not report a normal state.
            view=SettingsPanel.BuildEnvironment(runtime,()=>{}); surface.Children.Add(view); await Task.Delay(150);
            if(!Children<TextBlock>(view).Any(label=>label.Text.Contains("尚未确认"))) throw new Exception("Unknown account falsely reported normal");
            surface.Children.Remove(view); await Task.Delay(50);
            if(runtime.Subscribers!=0) throw new Exception("Environment handler leak");
            // The dock anchor (Top+180) differs from the plain y (Top+300), so the restored Top
            // shows which setting was used.
            runtime.Settings["viewMode"]="docked"; runtime.Settings["dockSide"]="left"; runtime.Settings["dockX"]=SystemParameters.WorkArea.Left; runtime.Settings["dockY"]=SystemParameters.WorkArea.Top+180;
            runtime.Settings["x"]=SystemParameters.WorkArea.Left + 100; runtime.Settings["y"]=SystemParameters.WorkArea.Top + 300;
            var probe=new NativeHudWindow(runtime); probe.Show(); await Task.Delay(120);
            if(Math.Abs(probe.Top-(SystemParameters.WorkArea.Top + 180))>1) throw new Exception("Saved dock anchor not restored");
            var changeMode=typeof(NativeHudWindow).GetMethod("ChangeMode",BindingFlags.Instance|BindingFlags.NonPublic);
            // After the 300 ms animation settles, the saved y must match the final Top and not a
            // value from partway through.
            changeMode.Invoke(probe,new object[]{"detail",true}); await Task.Delay(300);
            if(Math.Abs(runtime.Settings.Value<double>("y")-probe.Top)>1) throw new Exception("Animation saved interpolated Y");
            var shellField=typeof(NativeHudWindow).GetField("shell",BindingFlags.Instance|BindingFlags.NonPublic);
            var sideField=typeof(NativeHudWindow).GetField("side",BindingFlags.Instance|BindingFlags.NonPublic);
            // For each dock side, the collapsed shell must stay 78×12 when docked on top and 12×59
            // otherwise. It is sampled three times, 45 ms apart, while collapsing.
            foreach(var side in new[]{"left","right","top"}){
                sideField.SetValue(probe,side);
                changeMode.Invoke(probe,new object[]{"compact",false});
                await Task.Delay(30);
                changeMode.Invoke(probe,new object[]{"docked",true});
                for(int i=0;i<3;i++){
                    await Task.Delay(45);
                    var border=(Border)shellField.GetValue(probe);
                    if(Math.Abs(border.ActualWidth-(side=="top"?78:12))>1 || Math.Abs(border.ActualHeight-(side=="top"?12:59))>1) throw new Exception("Dock stretched during collapse: "+side);
                }
                await Task.Delay(110);
                // Right after peek starts, the shell must already have its final 70×168 size
                // rather than reflowing.
                changeMode.Invoke(probe,new object[]{"peek",true});
                await Task.Delay(45);
                var peekBorder=(Border)shellField.GetValue(probe);
                if(Math.Abs(peekBorder.ActualWidth-70)>1 || Math.Abs(peekBorder.ActualHeight-168)>1) throw new Exception("Compact layout reflow during reveal: "+side);
                await Task.Delay(230);
            }
            // Two start points are used, one near the bottom-right corner of the work area and one
            // near the top-left.
            var points=new[]{new Point(SystemParameters.WorkArea.Right-78,SystemParameters.WorkArea.Bottom-176),new Point(SystemParameters.WorkArea.Left+80,SystemParameters.WorkArea.Top+100)};
            foreach(var point in points){
                changeMode.Invoke(probe,new object[]{"compact",false}); probe.Left=point.X; probe.Top=point.Y; changeMode.Invoke(probe,new object[]{"detail",true});
                await Task.Delay(45);
                // Forty-five milliseconds into detail, the window must already be 360×548 with no
                // animated properties.
                if(Math.Abs(probe.Width-360)>1 || Math.Abs(probe.Height-548)>1 || probe.HasAnimatedProperties) throw new Exception("Detail still animates native window bounds");
                await Task.Delay(235);
                // The window is moved before collapsing. Compact must still return it to the point
                // it had before detail, and the saved compactX/compactY must stay at that point.
                probe.Left=SystemParameters.WorkArea.Left + 20; probe.Top=SystemParameters.WorkArea.Top + 20; changeMode.Invoke(probe,new object[]{"compact",true});
                await Task.Delay(45);
                if(Math.Abs(probe.Width-70)>1 || Math.Abs(probe.Height-168)>1 || probe.HasAnimatedProperties) throw new Exception("Detail collapse still resizes native window per frame");
                await Task.Delay(205);
                if(Math.Abs(probe.Left-point.X)>1 || Math.Abs(probe.Top-point.Y)>1) throw new Exception("Detail changed original compact position");
                if(Math.Abs(runtime.Settings.Value<double>("compactX")-point.X)>1 || Math.Abs(runtime.Settings.Value<double>("compactY")-point.Y)>1) throw new Exception("Detail overwrote saved compact position");
            }
            // Closing the probe window must release every runtime subscription.
            probe.Close(); await Task.Delay(50);
            if(runtime.Subscribers!=0) throw new Exception("Restored window handler leak");
            // Reads the embedded "NativePreview.WebP" resource fully into a byte array.
            byte[] source; using(var stream=typeof(WpfChecks).Assembly.GetManifestResourceStream("NativePreview.WebP")){if(stream==null) throw new Exception("Missing image fixture"); using(var memory=new MemoryStream()){stream.CopyTo(memory);source=memory.ToArray();}}
            var preview = NativePreviewEncoder.Encode(source);
            // The preview must fit in 512 KiB and begin with the JPEG start-of-image marker FF D8.
            if(preview.Length>512*1024 || preview[0]!=0xff || preview[1]!=0xd8) throw new Exception("WebP native preview failed");
            // Any loaded assembly whose name starts with Microsoft.Web.WebView2 fails the run.
            foreach(var assembly in AppDomain.CurrentDomain.GetAssemblies()) if(assembly.GetName().Name.StartsWith("Microsoft.Web.WebView2",StringComparison.Ordinal)) throw new Exception("Native UI loaded WebView2");
        }
    }
}
