/*
 * Draws the HUD's small animated indicators directly in OnRender. A shared base class owns a timer
 * of about 30 ticks per second that runs while the element is loaded and repaints only when the
 * subclass reports an animated state. The base also supplies elapsed-time, brush and arc helpers.
 * The ring gauge, badge, bar trio and dock bar each keep an activity string such as idle, working
 * or loading. Each works out its motion from the elapsed seconds and takes its quota colours from
 * HudPresentation.QuotaColor.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;

namespace CodexHud.Wpf
{
    public abstract class AnimatedDrawing : FrameworkElement
    {
        /// <summary>
        /// Animation phases are computed from this start time on every repaint, so motion follows
        /// wall time even when timer ticks arrive late.
        /// </summary>
        protected readonly DateTime Started = DateTime.UtcNow;
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        protected AnimatedDrawing()
        {
            // Ticks keep firing in non-animated states but do not repaint. State changes repaint
            // through the subclasses' own InvalidateVisual calls.
            timer.Tick += (_, __) => { if (IsAnimated) InvalidateVisual(); };
            Loaded += (_, __) => timer.Start();
            Unloaded += (_, __) => timer.Stop();
        }
        protected abstract bool IsAnimated { get; }
        protected double Seconds => (DateTime.UtcNow - Started).TotalSeconds;
        protected static SolidColorBrush ColorBrush(string color) { return (SolidColorBrush)new BrushConverter().ConvertFromString(color); }
        /// <summary>
        /// Angles are in degrees from the positive X axis and grow clockwise on screen, so -90 is
        /// the top of the circle.
        /// </summary>
        protected static void Arc(DrawingContext drawing, Point center, double radius, double start, double length, Pen pen)
        {
            // A full 360-degree sweep would end on its own start point and draw nothing, so the
            // length is kept just inside 0 to 360. Lengths over 180 set the large-arc flag below.
            length = Math.Min(359.99, Math.Max(.01, length));
            Func<double, Point> point = angle => new Point(center.X + radius * Math.Cos(angle * Math.PI / 180), center.Y + radius * Math.Sin(angle * Math.PI / 180));
            var geometry = new StreamGeometry();
            using (var context = geometry.Open()) {
                context.BeginFigure(point(start), false, false);
                context.ArcTo(point(start + length), new Size(radius, radius), 0, length > 180, SweepDirection.Clockwise, true, false);
            }
            geometry.Freeze();
            drawing.DrawGeometry(null, pen, geometry);
        }
    }

    public sealed class QuotaDrawing : AnimatedDrawing
    {
        public static readonly DependencyProperty PercentageProperty = DependencyProperty.Register("Percentage", typeof(double), typeof(QuotaDrawing), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double Percentage { get { return (double)GetValue(PercentageProperty); } set { SetValue(PercentageProperty, value); } }
        private string activity = "idle";
        private double? target;
        protected override bool IsAnimated { get { return activity == "working" || activity == "loading"; } }
        /// <summary>
        /// Only a changed value restarts the 450 ms ease-out animation, so repeated identical
        /// updates do not restart the sweep. A null value animates the sweep toward 0 while the
        /// text shows a dash.
        /// </summary>
        public void Update(double? value, string mode)
        {
            activity = mode;
            if (target != value) {
                target = value;
                BeginAnimation(PercentageProperty, new DoubleAnimation(value ?? 0, TimeSpan.FromMilliseconds(450)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
            InvalidateVisual();
        }
        protected override void OnRender(DrawingContext drawing)
        {
            if (ActualWidth < 12 || ActualHeight < 12) return;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            // The 6-pixel margin keeps the 4-pixel ring stroke and the working arc inside the
            // element. That arc sits at radius+4 and uses a 2-pixel pen.
            var radius = Math.Min(ActualWidth, ActualHeight) / 2 - 6;
            drawing.DrawEllipse(ColorBrush("#101823"), new Pen(ColorBrush("#293844"), 4), center, radius, radius);
            // Colour and text come from target, not the animated Percentage, so they change at
            // once while the sweep catches up.
            var color = activity == "loading" ? "#60A5FA" : HudPresentation.QuotaColor(target);
            // While loading, a 70-degree segment spins from the top at 342 degrees per second.
            // Otherwise the percentage is scaled to degrees: 65 gives a 234-degree clockwise sweep
            // from the top.
            Arc(drawing, center, radius, activity == "loading" ? (Seconds * 342 - 90) : -90, activity == "loading" ? 70 : Percentage * 3.6, new Pen(ColorBrush(color), 4));
            if (activity == "working") Arc(drawing, center, radius + 4, Seconds * 248, 80, new Pen(ColorBrush("#38BDF8"), 2));
            var text = new FormattedText(activity == "loading" && target == null ? "•••" : target == null ? "—" : Math.Round(target.Value) + "%", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Semibold"), ActualWidth > 80 ? 24 : 12, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            drawing.DrawText(text, new Point(center.X - text.Width / 2, center.Y - text.Height / 2));
        }
    }

    public sealed class ActivityBadge : AnimatedDrawing
    {
        private string activity = "idle";
        public string Activity { get { return activity; } set { activity = value; InvalidateVisual(); } }
        protected override bool IsAnimated { get { return activity == "working" || activity == "loading"; } }
        protected override void OnRender(DrawingContext drawing)
        {
            if (ActualWidth < 10 || ActualHeight < 10) return;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            // The 4-pixel margin keeps the halo at radius+3 and its 1.5-pixel arc inside the
            // bounds.
            var radius = Math.Min(ActualWidth, ActualHeight) / 2 - 4;
            if (IsAnimated) {
                // Alpha swings between 15 and 65 with the sine, so the byte cast never wraps.
                var pulse = (byte)(40 + 25 * Math.Sin(Seconds * 3.5));
                drawing.DrawEllipse(new SolidColorBrush(Color.FromArgb(pulse, 56, 189, 248)), null, center, radius + 3, radius + 3);
                Arc(drawing, center, radius + 3, Seconds * 248, 110, new Pen(ColorBrush("#38BDF8"), 1.5));
            }
            var brush = new RadialGradientBrush(ColorBrush("#7DD3FC").Color, ColorBrush("#2563EB").Color) { GradientOrigin = new Point(.3, .25) };
            drawing.DrawEllipse(brush, null, center, radius, radius);
            var text = new FormattedText("C", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Semibold"), 12, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            drawing.DrawText(text, new Point(center.X - text.Width / 2, center.Y - text.Height / 2));
            // Only attention, error and idle get a corner dot. Working, loading and any other
            // value show none.
            string markerColor = activity == "attention" ? "#F59E0B" : activity == "error" ? "#FB7185" : activity == "idle" ? "#22C55E" : null;
            if (markerColor != null) drawing.DrawEllipse(ColorBrush(markerColor), new Pen(ColorBrush("#0B1019"), 1.5), new Point(center.X + radius - 1, center.Y + radius - 1), 3, 3);
        }
    }

    public sealed class WorkBars : AnimatedDrawing
    {
        private string activity = "idle";
        public string Activity { get { return activity; } set { activity = value; InvalidateVisual(); } }
        protected override bool IsAnimated { get { return activity == "working"; } }
        protected override void OnRender(DrawingContext drawing)
        {
            if (!IsAnimated) return;
            for (int i = 0; i < 3; i++) {
                // Each bar's height runs from 3 to 11 pixels. Each bar lags its left neighbour by
                // 0.8 radians, so the peak travels rightward across the bars at x 2, 6 and 10.
                var height = 3 + (Math.Sin(Seconds * 6 - i * .8) + 1) * 4;
                drawing.DrawRoundedRectangle(ColorBrush("#38BDF8"), null, new Rect(2 + i * 4, (ActualHeight - height) / 2, 2, height), 1, 1);
            }
        }
    }

    public sealed class DockDrawing : AnimatedDrawing
    {
        private string activity = "idle";
        private double? percent;
        /// <summary>
        /// Plain property: changing it does not trigger a repaint by itself.
        /// </summary>
        public bool Horizontal { get; set; }
        protected override bool IsAnimated { get { return activity == "working" || activity == "loading"; } }
        /// <summary>
        /// Unlike QuotaDrawing, new values show on the next repaint with no tween.
        /// </summary>
        public void Update(double? value, string mode) { percent = value; activity = mode; InvalidateVisual(); }
        protected override void OnRender(DrawingContext drawing)
        {
            if (ActualWidth < 1 || ActualHeight < 1) return;
            var rect = new Rect(1, 1, Math.Max(1, ActualWidth - 2), Math.Max(1, ActualHeight - 2));
            // The rounded clip trims the fill's square ends and the sweeping highlight, which
            // starts and ends outside the bar. The clip is popped at the end of OnRender.
            drawing.PushClip(new RectangleGeometry(rect, 3, 3));
            drawing.DrawRoundedRectangle(ColorBrush("#25313E"), null, rect, 3, 3);
            var value = (percent ?? 0) / 100.0;
            // Horizontal bars fill from the left edge and vertical bars from the bottom. A null
            // percent draws no fill.
            var filled = Horizontal ? new Rect(rect.Left, rect.Top, rect.Width * value, rect.Height) : new Rect(rect.Left, rect.Bottom - rect.Height * value, rect.Width, rect.Height * value);
            drawing.DrawRoundedRectangle(ColorBrush(HudPresentation.QuotaColor(percent)), null, filled, 3, 3);
            if (IsAnimated) {
                // Progress repeats in [0, 1) every 1.55 s horizontally or 1.35 s vertically. The
                // extra 12 or 16 pixels let the highlight enter fully from one end and leave fully
                // past the other.
                var progress = (Seconds / (Horizontal ? 1.55 : 1.35)) % 1;
                var highlight = Horizontal ? new Rect(rect.Left + progress * (rect.Width + 12) - 12, rect.Top, 12, rect.Height) : new Rect(rect.Left, rect.Bottom - progress * (rect.Height + 16), rect.Width, 16);
                drawing.DrawRectangle(new SolidColorBrush(Color.FromArgb(180, 125, 211, 252)), null, highlight);
            }
            drawing.Pop();
        }
    }
}
