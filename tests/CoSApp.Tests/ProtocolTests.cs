/*
 * Feeds raw lines to CoSA_protocol.GetData and checks the code it returns for each kind of line
 * and the values it leaves in Env. A settings line is read by how many fields follow its fixed
 * part, and the result must not depend on the current culture. getSplineTot and the tracking code
 * builder and decoder are checked against worked values. xUnit makes a new instance of this class
 * for each case, so every case starts from a fresh protocol.
 */
using System.Globalization;
using CoSAclass;
using Xunit;

namespace CoSApp.Tests;

/// <summary>The rules of CoSA_protocol that the pages rest on.</summary>
public class ProtocolTests
{
    private readonly CoSA_protocol protocol = new();

    [Fact]
    public void LiveFramesFillTheLiveValues()
    {
        Assert.Equal(0, protocol.GetData(Controller.Frame + "\r\n"));
        var env = protocol.Env;
        Assert.Equal((512, 1, 2, 300, 1234, 1, 120, 40, 30), (env.Abs, env.Trig, env.TrigC, env.Out, env.Hrs, env.Brake, env.BrakePot, env.SensPot, env.CurvePot));
        Assert.True(env.MinBit);
        Assert.False(env.MaxBit);

        // env was taken before this call and still shows the new values, so GetData updates the
        // same Env object in place.
        Assert.Equal(0, protocol.GetData("#;0080;0041;0260;0200;0700;01!\r\n"));
        Assert.Equal((80, 0, 41, 260, 200, 700), (env.Abs, env.Trig, env.Out, env.BrakePot, env.SensPot, env.CurvePot));
        Assert.True(env.MaxBit);
        Assert.False(env.MinBit);
    }

    [Theory]
    [InlineData("0001;0004;0050;FW12;0000", 1, 2, 50, "FW12")]
    [InlineData("0001;0002;FW11;0000", 1, 3, 7, "FW11")]
    [InlineData("0001;FW10;0000", 1, 1, 0, "FW10")]
    [InlineData("FW09;0000", 0, 1, 0, "FW09")]
    public void SettingsAreReadByTheirFieldCount(string tail, int dispMode, int responce, int initialForce, string fwRev)
    {
        // Preset so that the row whose tail has no initial force field shows that the old value is
        // kept.
        protocol.Env.InitialForce = 7;
        Assert.Equal(3, protocol.GetData("getSys=0100;0900;0000;0000;0000;0001;0003;0100;0120;0140;0160;1.5;0000;" + tail + "\r\n"));
        var env = protocol.Env;
        Assert.Equal((100, 900, 2, 3, 100, 120, 140, 160, 1.5f), (env.ThsMin, env.ThsMax, env.IIRcoef, env.CurveMap, env.SpLine1, env.SpLine2, env.SpLine3, env.SpLine4, env.SpTot));
        Assert.Equal((dispMode, responce, initialForce, fwRev), (env.DispMode, env.Responce, env.InitialForce, env.FwRev));
    }

    [Fact]
    public void SettingsReadTheSameWhereTheLocaleHasADecimalComma()
    {
        var culture = CultureInfo.CurrentCulture;
        // it-IT uses a comma as its decimal separator, but the dot in the settings line must still
        // read as 1.5.
        CultureInfo.CurrentCulture = new CultureInfo("it-IT");
        try
        {
            Assert.Equal(3, protocol.GetData(Controller.Settings + "\r\n"));
            Assert.Equal(1.5f, protocol.Env.SpTot);
        }
        finally
        {
            // Restored in finally, so a failed assert does not leave the comma culture for later
            // tests on this thread.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Theory]
    [InlineData("* CoSA - r.1.0 -1ABC\r\n", 5, true)]
    [InlineData("* CoSA - r.1.0 -0ABC\r\n", 5, false)]
    [InlineData("SM;2000\r\n", 6, false)]
    [InlineData("SB;800\r\n", 6, false)]
    [InlineData("DMP:0103;0225;0359;0487\r\n", 2, false)]
    [InlineData("ok\r\n", 1, false)]
    [InlineData("", 0, false)]
    [InlineData("<S>;0512;0001;0002;0300;00001234;0001;0120;0040;xxxx;100;0000;<E>\r\n", 1, false)]
    public void EachKindOfLineHasItsCode(string line, int code, bool extended)
    {
        Assert.Equal(code, protocol.GetData(line));
        Assert.Equal(extended, protocol.Env.Extended);
    }

    [Fact]
    public void SplineTotalWeighsEachSplineByItsSegment()
    {
        (protocol.Env.SpLine1, protocol.Env.SpLine2, protocol.Env.SpLine3, protocol.Env.SpLine4) = (100, 100, 100, 100);
        Assert.Equal(100f, protocol.getSplineTot(), 3);
        protocol.Env.SpLine1 = 200;
        // Raising only SpLine1 by 100 lifts the total by 15.4, not by the 25 a plain mean would
        // give.
        Assert.Equal(115.4f, protocol.getSplineTot(), 3);
    }

    [Fact]
    public void TrackingCodeRoundTripsAndBadDatesAreRejected()
    {
        uint code = protocol.BuildTracking(7, 2, 24, 3, 5);
        Assert.Equal(7483493u, code);
        // The arguments 7, 2, 24, 3 and 5 come back as PN#7, HW2 and the date 05-03-2024.
        Assert.Equal("PN#7 05-03-2024 - HW2\r\n", protocol.DecodeTrackingToString(code));
        // A month of 13 here, and a day of 32 below, build without complaint but decode to the
        // error text.
        Assert.Equal("Invalid tracking code", protocol.DecodeTrackingToString(protocol.BuildTracking(7, 2, 24, 13, 5)));
        Assert.Equal("Invalid tracking code", protocol.DecodeTrackingToString(protocol.BuildTracking(7, 2, 24, 3, 32)));
    }
}
