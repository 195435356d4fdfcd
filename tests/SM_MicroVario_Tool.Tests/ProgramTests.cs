/*
 * Tests start-up, the saved program settings, the language switch, the online update check and the
 * web link. Settings.Default is shared by all tests: Ui.Start overwrites its values, and tests
 * that close the form Reload what was saved to disk and call Reset in a finally block so later
 * tests start from the defaults.
 */
using System;
using System.IO;
using System.Windows.Forms;
using SM_MicroVario_Tool;
using SM_MicroVario_Tool.Properties;
using Xunit;

/// <summary>Start, program settings, program update and web link (jobs 1 to 6).</summary>
public class ProgramTests
{
    [Fact]
    public void StartShowsTheSavedPortTheInfoAndLocksTheSettings()
    {
        // The saved port is put into the port box at start.
        using (var form = Ui.Start(port: "/dev/ttyUSB42"))
        {
            Assert.Equal("/dev/ttyUSB42", Ui.Find<ComboBox>(form, "CCommPort").Text);
            Assert.Equal("Vario Sensor Tool", Ui.Find<Label>(form, "labelProductName").Text);
            Assert.Contains("1.0.0", Ui.Find<Label>(form, "labelVersion").Text);
            // The settings group stays disabled until settings have been read from a sensor.
            Assert.False(Ui.Find<GroupBox>(form, "groupBoxTelemetrie_Auswahl").Enabled);
            // An empty language setting gives language number 0.
            Assert.Equal(0, (int)Ui.Field(form, "Sprache"));
        }
    }

    [Fact]
    public void ClosingSavesPortAndUpdateSwitchesForTheNextStart()
    {
        using (var form = Ui.Start())
        {
            Ui.Find<ComboBox>(form, "CCommPort").Text = "/dev/ttyUSB43";
            Ui.Find<CheckBox>(form, "checkBoxSearchForFirmwareUpdate").Checked = true;
            Ui.Find<CheckBox>(form, "checkBoxSearchForOnlineUpdate").Checked = false;
            // Closing the form stores the port and both switches.
            form.Close();
        }
        // Reload reads back what Close saved to disk, not the values still in memory.
        Settings.Default.Reload();
        try
        {
            Assert.Equal("ja", Settings.Default.SearchForFirmwareUpdate);
            using (var form = Ui.Open())
            {
                Assert.Equal("/dev/ttyUSB43", Ui.Find<ComboBox>(form, "CCommPort").Text);
                Assert.True(Ui.Find<CheckBox>(form, "checkBoxSearchForFirmwareUpdate").Checked);
                Assert.False(Ui.Find<CheckBox>(form, "checkBoxSearchForOnlineUpdate").Checked);
            }
        }
        finally
        {
            // Reset restores and saves the defaults so the next test does not inherit the changed
            // port.
            Settings.Default.Reset();
        }
    }

    [Fact]
    public void EnglishChosenIsUsedFromTheNextStart()
    {
        using (var form = Ui.Start(language: "de"))
        {
            Assert.True(Ui.Find<RadioButton>(form, "radioButtonDeutsch").Checked);
            // With language "de" nothing is logged at start.
            Assert.Equal("", Ui.Memo(form));
            Ui.Find<RadioButton>(form, "radioButtonEnglisch").Checked = true;
            // Choosing English logs a line.
            Assert.Contains("Programmstart", Ui.Memo(form));
            form.Close();
        }
        Settings.Default.Reload();
        try
        {
            using (var form = Ui.Open())
            {
                // After a restart the saved English choice gives language number 1 and English
                // list texts.
                Assert.Equal(1, (int)Ui.Field(form, "Sprache"));
                Assert.Equal("please select!", Ui.Find<ComboBox>(form, "comboBoxTelemetrie_Auswahl").Items[0]);
                Ui.Click(form, "btnEinstDefault");
                Assert.Equal("up/dn", Ui.Find<ComboBox>(form, "comboBoxVarioTon").Text);
                // The defaults fill the boxes with English texts, including the device language.
                Assert.Equal("German", Ui.Find<ComboBox>(form, "comboBoxSprache").Text);
            }
        }
        finally
        {
            Settings.Default.Reset();
        }
    }

    [Fact]
    public void UpdateCheckTellsWhatItFound()
    {
        string dir = Path.Combine(Path.GetTempPath(), "vario-updates-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The update controller reads VARIO_UPDATE_URL in place of its update URL, so the check
        // reads version.txt from this temporary folder as a file URI.
        Environment.SetEnvironmentVariable("VARIO_UPDATE_URL", new Uri(dir).AbsoluteUri);
        try
        {
            // Version 0.1 is older than the running program.
            File.WriteAllText(Path.Combine(dir, "version.txt"), "0.1");
            using (var form = Ui.Start(onlineUpdate: "ja"))
            {
                Assert.Equal("", Ui.Memo(form));                       // at start: quiet when nothing newer
                Ui.Click(form, "btnRunUpdateInteractive");
                // A manual check reports when nothing newer exists.
                Assert.Contains("neuesten Stand", Ui.Memo(form));
            }
            // Version 99.1 is newer and is reported at start when online update is "ja".
            File.WriteAllText(Path.Combine(dir, "version.txt"), "99.1");
            using (var form = Ui.Start(onlineUpdate: "ja"))
            {
                Assert.Contains("99.1", Ui.Memo(form));
            }
            // Without version.txt the download fails, and a manual check reports the failure.
            File.Delete(Path.Combine(dir, "version.txt"));
            using (var form = Ui.Start())
            {
                Ui.Click(form, "btnRunUpdateInteractive");
                Assert.Contains("fehlgeschlagen", Ui.Memo(form));
            }
        }
        finally
        {
            // Clearing the variable keeps later tests from checking against this folder.
            Environment.SetEnvironmentVariable("VARIO_UPDATE_URL", null);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void WebLinkOpensTheAddressInTheBrowser()
    {
        string dir = Path.Combine(Path.GetTempPath(), "vario-browser-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string browser = Path.Combine(dir, "xdg-open");
        // The script named xdg-open writes its arguments to the file "opened".
        File.WriteAllText(browser, "#!/bin/sh\necho \"$@\" > \"" + dir + "/opened\"\n");
        System.Diagnostics.Process.Start("chmod", "+x " + browser).WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH");
        // Putting the folder first in PATH makes the script run when the link is opened.
        Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        try
        {
            using (var form = Ui.Start())
            {
                var link = Ui.Find<Label>(form, "SM_weblink");
                Ui.ClickOn(link);
                Assert.True(Ui.WaitFor(() => File.Exists(Path.Combine(dir, "opened")), 5), Ui.Memo(form));
                // The file can exist before echo has written into it, so the test waits a little
                // longer before reading.
                Ui.Pump(0.3);
                Assert.Equal(link.Text, File.ReadAllText(Path.Combine(dir, "opened")).Trim());
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(dir, true);
        }
    }
}
