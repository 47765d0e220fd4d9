/*
 * These tests drive the modal item picker through its real message loop. WhenShown arms a WinForms
 * timer before ShowDialog blocks, and the timer's tick finds the visible form and acts on it as a
 * user would. Pick sets the list box selection and clicks the select button, finding both controls
 * by name. The tests check the dialog result and the chosen item and index. They check that
 * clicking with nothing selected raises a separate form and leaves the picker open. They also
 * check that a CSV with two side-by-side datasets offers each one as a numbered entry and reads
 * the one picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using BriraTia;
using Xunit;

/// <summary>
/// The dialog under an X display (xvfb-run). A WinForms timer acts for the user while the
/// dialog's own loop runs.
/// </summary>
public class ItemSelectionTests
{
    /// <summary>
    /// The timer must be started before ShowDialog, because ShowDialog blocks the test thread and
    /// the ticks then run inside the dialog's loop. It polls every 100 ms for a visible form of
    /// type T that passes match. It stops before calling act, so act runs only once even when act
    /// opens another modal form that keeps pumping ticks.
    /// </summary>
    private static void WhenShown<T>(Action<T> act, Func<T, bool> match = null) where T : Form
    {
        Timer timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f)));
            if (form == null)
                return;
            timer.Stop();
            act(form);
        };
        timer.Start();
    }

    /// <summary>
    /// Both controls are looked up by key in the form's top-level Controls collection. If a control
    /// is renamed or moved into a container, the lookup yields null and these lines throw.
    /// </summary>
    private static void Pick(ItemSelectionForm form, int index)
    {
        ((ListBox)form.Controls["itemlistBox"]).SelectedIndex = index;
        ((Button)form.Controls["buttonSelect"]).PerformClick();
    }

    [Fact]
    public void PickAnItem_ClosesWithOk()
    {
        using (ItemSelectionForm form = new ItemSelectionForm(new List<string> { "first", "second" }, "Pick one", "OK"))
        {
            WhenShown<ItemSelectionForm>(f => Pick(f, 1));
            Assert.Equal(DialogResult.OK, form.ShowDialog());
            Assert.Equal("second", form.SelectedItem);
            Assert.Equal(1, form.SelectedIndex);
            Assert.Equal("Pick one", form.Text);
        }
    }

    [Fact]
    public void NothingPicked_ShowsAMessageAndStaysOpen()
    {
        using (ItemSelectionForm form = new ItemSelectionForm(new List<string> { "first" }))
        {
            bool stillOpen = false;
            string message = null;
            WhenShown<ItemSelectionForm>(f =>
            {
                // The inner watcher is armed before the click because the click shows the message
                // box modally and blocks until it closes. The match excludes the picker itself,
                // which is also a visible Form.
                WhenShown<Form>(box =>
                {
                    message = box.Text;
                    box.Close();
                }, box => !(box is ItemSelectionForm));
                ((Button)f.Controls["buttonSelect"]).PerformClick();
                // Once the box is closed the click has returned, so Visible shows whether the
                // picker stayed open with nothing selected. Picking index 0 then ends ShowDialog
                // with OK.
                stillOpen = f.Visible;
                Assert.Equal(-1, f.SelectedIndex);
                Pick(f, 0);
            });
            Assert.Equal(DialogResult.OK, form.ShowDialog());
            Assert.True(stillOpen);
            Assert.NotNull(message);
            Assert.Equal("first", form.SelectedItem);
        }
    }

    [Fact]
    public void SideBySideDatasets_AskWhichToRead()
    {
        List<string> offered = null;
        // No picker is shown yet when the timer is armed. The test expects ReadCsv to open one,
        // and the tick records the offered labels before choosing the second dataset.
        WhenShown<ItemSelectionForm>(f =>
        {
            offered = ((ListBox)f.Controls["itemlistBox"]).Items.Cast<string>().ToList();
            Pick(f, 1);
        });
        Assert.True(CsvImportTests.ReadCsv(
            "***Scan Data***",
            "Wavelength (nm),Absorbance (AU),,Wavelength (nm),Reflectance (unitless),Sample Signal (unitless)",
            "900,0.2,,950,0.5,400",
            "1000,0.25,,1050,0.1,80"));
        Assert.Equal(new[] { "1. Wavelength (nm), Absorbance (AU)", "2. Wavelength (nm), Reflectance (unitless), Sample Signal (unitless)" }, offered);
        // The second block's columns are expected in Scan: wavelengths 950 and 1050, reflectance
        // 0.5 and 0.1, and signal 400 and 80. Absorbance at index 1 is 1 to 12 digits, matching
        // -log10(0.1).
        Assert.Equal(new[] { 950.0, 1050 }, Scan.WaveLength);
        Assert.Equal(new[] { 0.5, 0.1 }, Scan.Reflectance);
        Assert.Equal(1, Scan.Absorbance[1], 12);
        Assert.Equal(new[] { 400, 80 }, Scan.Intensity);
    }
}
