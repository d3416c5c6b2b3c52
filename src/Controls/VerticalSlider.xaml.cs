/*
 * A vertical slider whose bindable Value sets how far the thumb is shifted down its track, with
 * Maximum at the top and Minimum at the bottom. Taps and pans on TouchLayer turn a vertical
 * position into Value. Changing Value, or the size of the control or thumb, moves the thumb again
 * through UpdateThumb. The two gradient colours repaint the background bar from bottom to top.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace CoSApp.Controls;

public partial class VerticalSlider : ContentView
{
    /// <summary>
    /// Two-way by default, so values set by taps and drags flow back to a bound source.
    /// </summary>
    public static readonly BindableProperty ValueProperty =
        BindableProperty.Create(nameof(Value), typeof(double), typeof(VerticalSlider), 0.0, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((VerticalSlider)b).UpdateThumb());

    /// <summary>
    /// Minimum and Maximum have no change callback, so changing them does not move the thumb until
    /// Value or a size changes.
    /// </summary>
    public static readonly BindableProperty MinimumProperty =
        BindableProperty.Create(nameof(Minimum), typeof(double), typeof(VerticalSlider), 0.0);

    public static readonly BindableProperty MaximumProperty =
        BindableProperty.Create(nameof(Maximum), typeof(double), typeof(VerticalSlider), 100.0);

    public static readonly BindableProperty GradientStartProperty =
        BindableProperty.Create(nameof(GradientStart), typeof(Color), typeof(VerticalSlider), Colors.Red,
        propertyChanged: (b, o, n) => ((VerticalSlider)b).UpdateBackground());

    public static readonly BindableProperty GradientEndProperty =
        BindableProperty.Create(nameof(GradientEnd), typeof(Color), typeof(VerticalSlider), Colors.Blue,
        propertyChanged: (b, o, n) => ((VerticalSlider)b).UpdateBackground());


    /// <summary>
    /// Thumb offset when the pan began; TotalY is measured from that starting point.
    /// </summary>
    private double _startY;

    public VerticalSlider()
    {
        InitializeComponent();

        // Runs after InitializeComponent because BackgroundBar is null before it. UpdateThumb
        // returns early while Height is still 0, so it runs again when the control or its thumb
        // gets its size.
        UpdateBackground();
        UpdateThumb();
        SizeChanged += (s, e) => UpdateThumb();
        Thumb.SizeChanged += (s, e) => UpdateThumb();
        var tap = new TapGestureRecognizer();
        tap.Tapped += OnTapped;
        TouchLayer.GestureRecognizers.Add(tap);

        var pan = new PanGestureRecognizer();
        pan.PanUpdated += OnPanUpdated;
        TouchLayer.GestureRecognizers.Add(pan);
    }
    private void OnTapped(object sender, TappedEventArgs e)
    {
        // A tap moves the thumb to where the track was touched; the pan added once in the
        // constructor handles drags.
        if (e.GetPosition(TouchLayer) is Point point)
            UpdateValueFromY(point.Y);
    }
    private void OnPanUpdated(object sender, PanUpdatedEventArgs e)
    {
        if (e.StatusType == GestureStatus.Started)
        {
            _startY = Thumb.TranslationY;
        }
        else if (e.StatusType == GestureStatus.Running)
        {
            // For example, a thumb at 50 dragged up by 20 (TotalY -20) lands at 30.
            double newY = _startY + e.TotalY;
            // The thumb's own height is taken off so it stays inside the control at both ends.
            double trackHeight = Height - Thumb.Height;

            newY = Math.Clamp(newY, 0, trackHeight);
            Thumb.TranslationY = newY;

            // Offset 0 is the top, or 100%. For example, on a 200 track an offset of 50 gives
            // 0.75, which is Value 75 on a 0–100 range.
            double percent = 1 - (newY / trackHeight);
            Value = Minimum + percent * (Maximum - Minimum);
        }
    }
    /// <summary>
    /// y is a TouchLayer position measured from the top, not yet corrected for the thumb's height.
    /// </summary>
    private void UpdateValueFromY(double y)
    {
        double trackHeight = Height - Thumb.Height;

        double percent = 1 - (y / trackHeight);
        // Taps above or below the usable track snap to Maximum or Minimum.
        percent = Math.Clamp(percent, 0, 1);

        Value = Minimum + percent * (Maximum - Minimum);

        UpdateThumb();
    }
    private void UpdateThumb()
    {
        if (Height <= 0)
            return;

        // Fraction of the range, from 0 at Minimum to 1 at Maximum.
        double percent = (Value - Minimum) / (Maximum - Minimum);

        double trackHeight = Height - Thumb.Height;

        // For example, Height 220, a thumb 20 high and percent 0.25 give 200 × 0.75 = 150 down
        // from the top.
        Thumb.TranslationY = trackHeight * (1 - percent);
    }
    private void UpdateBackground()
    {
        if (BackgroundBar == null)
            return;

        // StartPoint (0,1) to EndPoint (0,0) runs upward, so GradientStart is drawn at the Minimum
        // end and GradientEnd at the Maximum end.
        BackgroundBar.Background = new LinearGradientBrush
        {
            StartPoint = new Point(0, 1),
            EndPoint = new Point(0, 0),
            GradientStops = new GradientStopCollection
        {
            new GradientStop(GradientStart, 0.0f),
            new GradientStop(GradientEnd, 1.0f)
        }
        };
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public Color GradientStart
    {
        get => (Color)GetValue(GradientStartProperty);
        set => SetValue(GradientStartProperty, value);
    }

    public Color GradientEnd
    {
        get => (Color)GetValue(GradientEndProperty);
        set => SetValue(GradientEndProperty, value);
    }

}
