/*
 * Checks the two custom controls. The first is the colour converter, which runs from green through
 * yellow to red. The second is VerticalSlider, whose thumb offset follows Value and whose pan drag
 * sets Value within Minimum..Maximum.
 */
using CoSApp.Controls;
using Xunit;

namespace CoSApp.Tests;

public class ControlsTests
{
    [Fact]
    public void ConverterGoesFromGreenThroughYellowToRed()
    {
        var converter = new ValueToColorConverter();
        Color Convert(object value) => (Color)converter.Convert(value, typeof(Color), null, null);
        Assert.Equal(Color.FromRgb(0, 255, 0), Convert(1));
        Assert.Equal(Color.FromRgb(255, 255, 0), Convert(128));
        Assert.Equal(Color.FromRgb(255, 0, 0), Convert(255));
        // A double such as 12.5 is not mapped onto the scale and comes back Transparent.
        Assert.Equal(Colors.Transparent, Convert(12.5));
    }

    [Fact]
    public void VerticalSliderMovesItsThumbWithValueAndTakesValueFromADrag()
    {
        var slider = new VerticalSlider { Minimum = 0, Maximum = 100, Value = 25 };
        var thumb = slider.FindByName<BoxView>("Thumb");
        var touch = slider.FindByName<BoxView>("TouchLayer");
        thumb.Layout(new Rect(0, 0, 30, 20));
        slider.Layout(new Rect(0, 0, 40, 220));
        // The slider is 220 high and the thumb 20, which leaves a 200 track. Value 25 of 0..100
        // puts the thumb at (1 − 0.25) × 200 = 150, and Value 75 puts it at 50.
        Assert.Equal(150, thumb.TranslationY);

        slider.Value = 75;
        Assert.Equal(50, thumb.TranslationY);

        // Taps add no handlers of their own: a drag still moves the thumb once.
        var tap = touch.GestureRecognizers.OfType<TapGestureRecognizer>().Single();
        // SendTapped is not public, so reflection is used to fire two taps before the drag.
        var sendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        for (int i = 0; i < 2; i++)
            sendTapped.Invoke(tap, new object[] { touch, null });
        slider.Value = 25;
        var pan = (IPanGestureController)touch.GestureRecognizers.OfType<PanGestureRecognizer>().Single();
        pan.SendPanStarted(touch, 1);
        // The pan totals count from where the pan started, at offset 150 with Value 25. A drag of
        // −100 gives 50, which is Value 75. −500 is held at 0, which is Value 100, and +500 is
        // held at 200, which is Value 0.
        pan.SendPan(touch, 0, -100, 1);
        Assert.Equal((50.0, 75.0), (thumb.TranslationY, slider.Value));
        pan.SendPan(touch, 0, -500, 1);
        Assert.Equal((0.0, 100.0), (thumb.TranslationY, slider.Value));
        pan.SendPan(touch, 0, 500, 1);
        Assert.Equal((200.0, 0.0), (thumb.TranslationY, slider.Value));
    }
}
