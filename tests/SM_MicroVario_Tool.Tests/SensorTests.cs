using System;
using System.Windows.Forms;
using SM_MicroVario_Tool;
using Xunit;

public class SensorTests
{
    [Fact]
    public void ConnectShowsTheSensorsIdentification()
    {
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
            Assert.Equal(System.Drawing.Color.Red, Ui.Find<Button>(form, "btnEinstSichern").BackColor);
            Ui.Click(form, "btnEinstSichern");
            Assert.True(Ui.WaitFor(() => Ui.Find<Button>(form, "btnEinstSichern").BackColor == System.Drawing.Color.SteelBlue, 5), Ui.Memo(form));
            telemetrie.Text = "Futaba";
            Ui.Click(form, "btnEinstLaden");
            Assert.True(Ui.WaitFor(() => telemetrie.Text == "Jeti EX", 5), Ui.Memo(form));
        }
    }
}
