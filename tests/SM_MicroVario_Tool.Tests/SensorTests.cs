/*
 * Tests the serial side of Form1 against Sensor processes on pseudo-terminals: the port scan,
 * reading the identification, reading and writing settings, retrying until the power is on with a
 * 15-second limit, a refused block, and a port that cannot be opened. After each exchange Idle
 * checks that the form has stopped its serial timer and released the port.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;
using SM_MicroVario_Tool;
using Xunit;

public class SensorTests
{
    static bool Idle(Form1 form)
    {
        var port = (SerialPort)Ui.Field(form, "mySerialPort");
        // Idle is true when timerSerial is stopped and mySerialPort is either null or closed.
        return !((Timer)Ui.Field(form, "timerSerial")).Enabled && (port == null || !port.IsOpen);
    }

    [Fact]
    public void ScanFindsTheSensorsPort()
    {
        // The sensor is reached through the given link path, which the scan must list.
        using (var sensor = new Sensor("--link /dev/ttyUSB97"))
        using (var form = Ui.Start())
        {
            Ui.Click(form, "btnCOM_Scannen");
            Assert.Contains("/dev/ttyUSB97", Ui.Find<ComboBox>(form, "CCommPort").Items.Cast<string>());
            Assert.Contains("/dev/ttyUSB97", Ui.Memo(form));
            Ui.Find<ComboBox>(form, "CCommPort").Text = "/dev/ttyUSB97";
            Ui.Click(form, "btnVerbinden");
            Assert.True(Ui.WaitFor(() => Ui.Memo(form).Contains("Sensor gefunden"), 5), Ui.Memo(form));
        }
    }

    [Fact]
    public void ConnectShowsTheSensorsIdentification()
    {
        // The serial number and firmware version given to the sensor appear in the identification
        // labels.
        using (var sensor = new Sensor("--serial 4321 --firmware 107"))
        using (var form = Ui.Start())
        {
            Ui.Find<ComboBox>(form, "CCommPort").Text = sensor.Port;
            Ui.Click(form, "btnVerbinden");
            Assert.True(Ui.WaitFor(() => Ui.Find<Label>(form, "label_Firmware_Version").Text.Contains("1.07"), 5), Ui.Memo(form));
            Assert.Contains("4321", Ui.Find<Label>(form, "label_Seriennummer").Text);
            Assert.Contains("VarioSensor", Ui.Find<Label>(form, "label_Geraet").Text);
        }
    }

    [Fact]
    public void ReadFillsTheFormAndWriteStoresAChange()
    {
        using (var sensor = new Sensor())
        using (var form = Ui.Start())
        {
            Ui.Find<ComboBox>(form, "CCommPort").Text = sensor.Port;
            Ui.Click(form, "btnEinstLaden");
            var telemetrie = Ui.Find<ComboBox>(form, "comboBoxTelemetrie_Auswahl");
            Assert.True(Ui.WaitFor(() => telemetrie.Text == "HoTT Vario", 5), Ui.Memo(form));
            telemetrie.Text = "Jeti EX";
            // A change marks the save button red; it turns SteelBlue again once the settings are
            // written.
            Assert.Equal(System.Drawing.Color.Red, Ui.Find<Button>(form, "btnEinstSichern").BackColor);
            Ui.Click(form, "btnEinstSichern");
            Assert.True(Ui.WaitFor(() => Ui.Find<Button>(form, "btnEinstSichern").BackColor == System.Drawing.Color.SteelBlue, 5), Ui.Memo(form));
            // Futaba is set first so that the wait only succeeds on a value read back from the
            // sensor.
            telemetrie.Text = "Futaba";
            Ui.Click(form, "btnEinstLaden");
            Assert.True(Ui.WaitFor(() => telemetrie.Text == "Jeti EX", 5), Ui.Memo(form));
            Assert.True(Idle(form));
            Assert.Contains("Einstellungen in den Sensor geschrieben", Ui.Memo(form));
        }
    }

    [Fact]
    public void SearchRepeatsUntilThePowerIsOnAndEndsAfter15SecondsWithoutAnswer()
    {
        // One sensor answers after 1.5 seconds; the other does not answer within the test.
        using (var late = new Sensor("--power-on-after 1.5"))
        using (var off = new Sensor("--power-on-after 600"))
        using (var form = Ui.Start())
        {
            var hint = Ui.Find<RichTextBox>(form, "richTextBox_Hinweis_Stromversorgung");
            Ui.Find<TabControl>(form, "tabControl1").SelectedTab = Ui.Find<TabPage>(form, "tabPageCOM");
            Ui.Find<ComboBox>(form, "CCommPort").Text = late.Port;
            Ui.Click(form, "btnVerbinden");
            // The power-supply hint appears while the form waits for an answer.
            Assert.True(Ui.WaitFor(() => hint.Visible, 1), Ui.Memo(form));
            Assert.True(Ui.WaitFor(() => Ui.Memo(form).Contains("Sensor gefunden"), 5), Ui.Memo(form));
            Assert.False(hint.Visible);
            // Exactly one power-supply line is logged, however many attempts are made.
            Assert.Single(Ui.Memo(form).Split('\n'), line => line.Contains("Stromversorgung"));

            Ui.Find<ComboBox>(form, "CCommPort").Text = off.Port;
            DateTime start = DateTime.Now;
            Ui.Click(form, "btnEinstLaden");
            Assert.True(Ui.WaitFor(() => Ui.Memo(form).Contains("Kein Sensor gefunden"), 20), Ui.Memo(form));
            // The search gives up after about 15 seconds.
            Assert.InRange((DateTime.Now - start).TotalSeconds, 14.5, 17);
            Assert.True(Idle(form));
            Assert.False(hint.Visible);
            Ui.Find<ComboBox>(form, "CCommPort").Text = late.Port;                 // the window still works
            Ui.Click(form, "btnVerbinden");
            // The memo then has more than five lines and ends with the device name.
            Assert.True(Ui.WaitFor(() => Ui.Memo(form).Split('\n').Length > 5 && Ui.Memo(form).TrimEnd().EndsWith("VarioSensor"), 5), Ui.Memo(form));
        }
    }

    [Fact]
    public void ABlockWithAWrongChecksumIsRefusedByTheSensor()
    {
        using (var sensor = new Sensor())
        using (var form = Ui.Start())
        {
            Ui.Find<ComboBox>(form, "CCommPort").Text = sensor.Port;
            Ui.Click(form, "btnEinstDefault");
            // Writing is sent from the timer, so the send buffer can still be changed after the
            // click returns; the next line flips a bit in byte 8.
            Ui.Click(form, "btnEinstSichern");
            ((byte[])Ui.Field(form, "Puffer_Einstellungen_Senden"))[8] ^= 1;      // spoilt on the way
            Assert.True(Ui.WaitFor(() => Ui.Memo(form).Contains("NAK"), 5), Ui.Memo(form));
            Assert.True(Idle(form));
            // After a NAK the form stops and does not report the settings as written.
            Assert.DoesNotContain("geschrieben", Ui.Memo(form));
        }
    }

    [Fact]
    public void APortThatCannotBeOpenedIsSaid()
    {
        using (var form = Ui.Start())
        {
            Ui.Find<ComboBox>(form, "CCommPort").Text = "/dev/ttyUSB-none";
            Ui.Click(form, "btnEinstLaden");
            // The failure names the port, and the form is left idle.
            Assert.Contains("/dev/ttyUSB-none", Ui.Memo(form));
            Assert.True(Idle(form));
        }
    }
}
