/*
 * Tests the firmware tab end to end: choosing and checking a firmware file, splitting it into
 * CRC-guarded pages, programming it into a Sensor process, searching a folder for a newer file,
 * and the silent update at connect. Files are built in memory by File_ and written to FwFile or to
 * the Firmware folder beside the program assembly. xUnit creates a new instance for each test and
 * calls Dispose afterwards, so each test starts without these files. The Ui helpers drive the form
 * as a user would, and tests in the assembly do not run in parallel.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using SM_MicroVario_Tool;
using Xunit;

public class FirmwareTests : IDisposable
{
    static readonly string FwFile = Path.Combine(Path.GetTempPath(), "vario-test-firmware.bin");
    static readonly string Folder = Path.Combine(Path.GetDirectoryName(typeof(Form1).Assembly.Location), "Firmware");

    /// <summary>Firmware file: name (32 bytes, zero-padded), version (UInt16), image.</summary>
    static byte[] File_(string name, ushort version, int imageLength)
    {
        // The header is 34 bytes: 32 for the name and 2 for the version.
        var b = new byte[34 + imageLength];
        // A name shorter than 32 bytes leaves zeros after it, and an empty name leaves the whole
        // name field zero.
        Encoding.ASCII.GetBytes(name).CopyTo(b, 0);
        // BitConverter writes in the machine's byte order.
        BitConverter.GetBytes(version).CopyTo(b, 32);
        // The image bytes vary by position, so a misplaced page shows up in the comparisons.
        for (int i = 0; i < imageLength; i++) b[34 + i] = (byte)(i * 7 + 3);
        return b;
    }

    public void Dispose()
    {
        // The folder is removed with everything the search tests put into it.
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        File.Delete(FwFile);
    }

    // The update tab is shown: PerformClick does nothing on a hidden button.
    static Form1 Start()
    {
        var form = Ui.Start();
        Ui.Find<TabControl>(form, "tabControl1").SelectedTab = Ui.Find<TabPage>(form, "tabPageUpdate");
        return form;
    }

    static void Choose(Form1 form, byte[] content)
    {
        File.WriteAllBytes(FwFile, content);
        // The answering timer must be running before the click, because the file dialog blocks
        // until the timer fills in the name and presses OK.
        Ui.AnswerDialogs(FwFile, DialogResult.OK);
        Ui.Click(form, "BPicSource");
    }

    static void Connect(Form1 form, string version)
    {
        var label = Ui.Find<Label>(form, "label_Firmware_Version");
        // Clearing the label lets the wait succeed only on text from this connection.
        label.Text = "";
        Ui.Click(form, "btnVerbinden");
        Assert.True(Ui.WaitFor(() => label.Text.Contains(version), 10), Ui.Memo(form));
    }

    [Fact]
    public void ChoosingAFileShowsItsHeader()
    {
        using (var form = Start())
        {
            Choose(form, File_("VarioSensor", 107, 100));
            Assert.Equal(FwFile, Ui.Find<TextBox>(form, "EPicSource").Text);
            Assert.Equal("VarioSensor", Ui.Find<Label>(form, "label_Datei_Geraete_String").Text);
            // Version 107 is shown as 1.07, that is, the value divided by 100 with two decimals.
            Assert.Equal("1.07", Ui.Find<Label>(form, "label_Datei_Version").Text);
        }
    }

    [Fact]
    public void AShortFileOrAnEmptyNameIsRefused()
    {
        using (var form = Start())
        {
            // Twenty bytes is shorter than the 34-byte header, and the next file has an all-zero
            // name; each refusal logs one line, and the path box stays empty.
            Choose(form, new byte[20]);
            Choose(form, File_("", 107, 100));
            Assert.Equal(2, Ui.Memo(form).Split('\n').Count(l => l.Contains("Keine gültige Firmware-Datei: " + FwFile)));
            Assert.Equal("", Ui.Find<TextBox>(form, "EPicSource").Text);
        }
    }

    [Fact]
    public void PagesArePaddedNumberedAndGuardedByCrc()
    {
        using (var form = Start())
        {
            // The whole file is 258 * 64 + 10 bytes, so page 258 holds the last 10 bytes and 54
            // bytes of 0xFF padding.
            byte[] data = File_("VarioSensor", 107, 258 * 64 + 10 - 34);
            // Setting the private field directly skips the file dialog.
            typeof(Form1).GetField("Firmware_Daten", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(form, data);
            var page = (byte[])Ui.Call(form, "Firmware_Seite", 258);
            // A page begins with its number, low byte first: 258 is 0x0102, sent as 0x02, 0x01.
            Assert.Equal(new byte[] { 0x02, 0x01 }, page.Take(2));
            // Pages are cut from the whole file, header included, 64 bytes to a page.
            Assert.Equal(data.Skip(258 * 64).Concat(Enumerable.Repeat((byte)0xFF, 54)), page.Skip(2).Take(64));
            ushort crc = new Crc16Ccitt(InitialCrcValue.Zeros).ComputeChecksum(page.Take(66).ToArray());
            // The CRC covers the 2-byte number and the 64 data bytes and follows them low byte
            // first, making 68 bytes in all.
            Assert.Equal(new[] { (byte)crc, (byte)(crc >> 8) }, page.Skip(66));
        }
    }

    [Fact]
    public void ProgrammingSendsTheFileAndTheSensorRunsTheNewVersion()
    {
        // The sensor starts at version 1.05, so reading 1.07 after programming shows that the new
        // image is running.
        using (var sensor = new Sensor("--firmware 105"))
        using (var form = Start())
        {
            Ui.Find<ComboBox>(form, "CCommPort").Text = sensor.Port;
            Choose(form, File_("VarioSensor", 107, 300));   // 334 bytes: 6 pages, the last one padded
            Ui.Click(form, "button_Programmieren");
            Assert.True(Ui.WaitFor(() => Ui.Memo(form).Contains("Firmware erfolgreich programmiert."), 10), Ui.Memo(form));
            var bar = Ui.Find<ProgressBar>(form, "progressBar1");
            // After the last page the bar is full.
            Assert.Equal(bar.Maximum, bar.Value);
            Assert.Equal("100 %", Ui.Find<Label>(form, "label_Prozent").Text);
            Connect(form, "1.07");
        }
    }

    [Fact]
    public void AMissingFileIsSaidAndNothingIsSent()
    {
        using (var sensor = new Sensor())
        using (var form = Start())
        {
            Ui.Find<ComboBox>(form, "CCommPort").Text = sensor.Port;
            Choose(form, File_("VarioSensor", 107, 100));
            // Deleting the file after choosing it checks that programming reads the file again and
            // refuses a missing one.
            File.Delete(FwFile);
            Ui.Click(form, "button_Programmieren");
            Assert.Contains("Keine gültige Firmware-Datei: " + FwFile, Ui.Memo(form));
            // The pause gives a timer-driven transfer time to start, if one had been started.
            Ui.Pump(0.3);
            Assert.False(((Timer)Ui.Field(form, "timerSerial")).Enabled, Ui.Memo(form));
            // No serial port was created, so nothing was sent.
            Assert.Null(Ui.Field(form, "mySerialPort"));
        }
    }

    [Fact]
    public void SearchPicksTheNewestFileOfTheSensor()
    {
        using (var sensor = new Sensor("--firmware 105"))
        using (var form = Start())
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(Path.Combine(Folder, "a.bin"), File_("VarioSensor", 106, 100));
            // This file has a higher version but another device name, so it must be passed over.
            File.WriteAllBytes(Path.Combine(Folder, "b.bin"), File_("OtherSensor", 300, 100));
            File.WriteAllBytes(Path.Combine(Folder, "c.bin"), File_("VarioSensor", 108, 100));
            Ui.Find<ComboBox>(form, "CCommPort").Text = sensor.Port;
            // Connecting first makes the sensor's version known for the comparison.
            Connect(form, "1.05");
            Ui.Click(form, "btnSearchFirmwareUpdate");
            Assert.True(Ui.Memo(form).Contains("Neuere Firmware 1.08 gefunden (Sensor: 1.05)"), Ui.Memo(form));
            Assert.Equal(Path.Combine(Folder, "c.bin"), Ui.Find<TextBox>(form, "EPicSource").Text);
            Assert.Equal("VarioSensor", Ui.Find<Label>(form, "label_Datei_Geraete_String").Text);
            Assert.Equal("1.08", Ui.Find<Label>(form, "label_Datei_Version").Text);
        }
    }

    [Fact]
    public void SilentUpdateProgramsAndWritesTheDefaults()
    {
        // With firmware update set to "ja", connecting to a sensor that has an older version than
        // a file in the folder leads to one question.
        using (var sensor = new Sensor("--firmware 105"))
        using (var form = Ui.Start(firmwareUpdate: "ja"))
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(Path.Combine(Folder, "new.bin"), File_("VarioSensor", 107, 300));
            Ui.Find<ComboBox>(form, "CCommPort").Text = sensor.Port;
            var telemetrie = Ui.Find<ComboBox>(form, "comboBoxTelemetrie_Auswahl");
            Ui.Click(form, "btnEinstLaden");
            // The sensor starts with HoTT Vario.
            Assert.True(Ui.WaitFor(() => telemetrie.Text == "HoTT Vario", 10), Ui.Memo(form));
            telemetrie.Text = "Jeti EX";
            Ui.Click(form, "btnEinstSichern");
            Assert.True(Ui.WaitFor(() => Ui.Memo(form).Contains("Einstellungen in den Sensor geschrieben."), 10), Ui.Memo(form));
            // A null file name suffices here, since only a message box is expected and it is
            // answered Yes.
            var answered = Ui.AnswerDialogs(null, DialogResult.Yes);
            Ui.Click(form, "btnVerbinden");
            Assert.True(Ui.WaitFor(() => Ui.Memo(form).Contains("Firmware-Update abgeschlossen"), 15), Ui.Memo(form));
            // Exactly one question was asked.
            Assert.Equal(1, answered());
            Assert.False((bool)Ui.Field(form, "Silent_update"));
            Ui.Find<CheckBox>(form, "checkBoxSearchForFirmwareUpdate").Checked = false;   // no second question
            Connect(form, "1.07");
            // After the update, the sensor reports HoTT Vario again instead of the Jeti EX written
            // before; Futaba is set first so the wait can only succeed on a real reload.
            telemetrie.Text = "Futaba";
            Ui.Click(form, "btnEinstLaden");
            Assert.True(Ui.WaitFor(() => telemetrie.Text == "HoTT Vario", 10), Ui.Memo(form));
        }
    }
}
