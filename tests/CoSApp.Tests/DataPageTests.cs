/*
 * Tests how DataPage reads, edits and writes the controller settings. Opening the page must send
 * getsys, and the entries and pickers then show the answer. Write, a change of map and Read each
 * send their own command lines. Each test opens the page afresh on a connected controller, and
 * Dispose closes it.
 */
using Xunit;

namespace CoSApp.Tests;

/// <summary>DataPage as MainPage pushes it, with the controller on the wire.</summary>
public class DataPageTests : IDisposable
{
    private readonly Controller controller = Controller.Connected();
    private readonly DataPage page;

    public DataPageTests()
    {
        // Only the lines received after this count are checked, so the lines of the connect
        // exchange are left out.
        int opened = controller.Received.Count;
        page = TheApp.Open<DataPage>("DatPage");
        controller.Expect(opened, "getsys");
        Controller.Quiet();
        // DataEntry8 showing 50 is the sign that the getsys answer has been put into the form.
        TheApp.Eventually(() => TheApp.Text(page, "DataEntry8") == "50", "the settings");
    }

    public void Dispose() => TheApp.Close();

    private int Selected(string picker) => TheApp.OnMain(() => page.FindByName<Picker>(picker).SelectedIndex);

    [Fact]
    public void ReadFillsTheFormAndASplineChangeRecomputesSpLinePercent()
    {
        Assert.Equal(new[] { "100", "900", "100", "120", "140", "160", "129.28", "0" },
            new[] { "DataEntry1", "DataEntry2", "DataEntry3", "DataEntry4", "DataEntry5", "DataEntry12", "DataEntry6", "DataEntry10" }.Select(n => TheApp.Text(page, n)));
        Assert.Equal(new[] { 3, 2, 1, 2 }, new[] { "comboBoxPicker", "comboBoxPicker2", "comboBoxPicker3", "comboDrag" }.Select(Selected));

        TheApp.OnMain(() => page.FindByName<Entry>("DataEntry3").Text = "200");
        // Setting DataEntry3 to 200 changes DataEntry6 at once from 129.28 to 144.68, with no new
        // read.
        Assert.Equal("144.68", TheApp.Text(page, "DataEntry6"));
    }

    [Fact]
    public void WriteSendsTheEditedSettingsWithTheInitialForceKeptOrClamped()
    {
        int mark = controller.Received.Count;
        TheApp.OnMain(() =>
        {
            page.FindByName<Picker>("comboDrag").SelectedIndex = 0;
            page.FindByName<Picker>("comboBoxPicker3").SelectedIndex = 0;
        });
        // Write is clicked twice. An empty initial force goes out as 0050, the value that was
        // read. A force of 100 goes out as 0075, the most allowed.
        foreach (var force in new[] { "", "100" })
            TheApp.OnMain(() =>
            {
                page.FindByName<Entry>("DataEntry8").Text = force;
                page.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Write").SendClicked();
            });
        controller.Expect(mark, "setsys=0100;0900;0004;;0003;0100;0120;0140;0160;0000;0004;0050;",
            "setsys=0100;0900;0004;;0003;0100;0120;0140;0160;0000;0004;0075;");
    }

    [Fact]
    public void NewMapIsSentThenReadBackWithoutSendingTheMapReadBack()
    {
        int mark = controller.Received.Count, output = TheApp.Output.Count;
        TheApp.OnMain(() =>
        {
            page.FindByName<Picker>("comboBoxPicker").SelectedIndex = 5;
            Thread.Sleep(300);   // the main thread is busy when the answer arrives
        });
        // Choosing index 5 sends set_00=0, then set_04 with the index as two digits, then getsys
        // to read the result.
        controller.Expect(mark, "set_00=0", "set_04=05", "getsys");
        Assert.Contains("Toast: map changed", TheApp.Output.Since(output));

        // The read-back reports map 3, which sets the picker back to index 3. The page must not
        // take that change as a user's choice and send set_04=03.
        TheApp.Eventually(() => Selected("comboBoxPicker") == 3, "the map read back");
        TheApp.OnMain(() => page.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Read").SendClicked());
        // Read only adds another getsys.
        controller.Expect(mark, "set_04=05", "getsys", "getsys");
        Assert.DoesNotContain("set_04=03", controller.Received.Skip(mark));
    }

    [Fact]
    public void ReadingGoesOnWhenThePageIsShownAgain()
    {
        TheApp.OnMain(() => page.FindByName<Entry>("DataEntry1").Text = "1");
        // An entry edited to 1 is replaced by the value read again after the page is left and
        // shown again, which shows that reading did not stop.
        TheApp.AwayAndBack();
        TheApp.Eventually(() => TheApp.Text(page, "DataEntry1") == "100", "the settings read again");
    }
}
