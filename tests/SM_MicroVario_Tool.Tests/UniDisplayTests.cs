/*
 * Drives the UniDisplay menu against a Sensor on its port and checks the four-line text display
 * after each button press or key. The first test walks the menu, edits a value, and then loads the
 * settings to confirm that the edited value arrives. The second test checks that key and button
 * input is refused before the display is started.
 */
using System.Windows.Forms;
using SM_MicroVario_Tool;
using Xunit;

public class UniDisplayTests
{
    [Fact]
    public void DisplayShowsTheMenuAndButtonsOrKeysChangeTheValue()
    {
        using (var sensor = new Sensor())
        using (var form = Ui.Start())
        {
            Ui.Find<TabControl>(form, "tabControl1").SelectedTab = Ui.Find<TabPage>(form, "tabPageCOM");
            Ui.Find<ComboBox>(form, "CCommPort").Text = sensor.Port;
            var display = Ui.Find<RichTextBox>(form, "textBox1");
            // Waits up to the limit of 10 for a four-line display whose second line starts with
            // the entry and whose third line, with trailing spaces trimmed, equals the value; on
            // failure it reports the display and the memo.
            void Shows(string entry, string value) =>
                Assert.True(Ui.WaitFor(() => display.Lines.Length == 4 && display.Lines[1].StartsWith(entry) && display.Lines[2].TrimEnd() == value, 10),
                    display.Text + "\n" + Ui.Memo(form));

            Ui.Click(form, "btnUniDisplay");
            Shows("1/3 Telemetrie", "  HoTT Vario");
            Assert.Equal("VarioSensor", display.Lines[0].TrimEnd());
            Ui.Click(form, "btnPlus");
            Shows("2/3 Vario-Ton", "  auf/ab");
            Ui.Click(form, "btnEnt");
            // After Ent, "> " marks the value as being edited, and Plus then changes the value
            // instead of moving the menu.
            Shows("2/3 Vario-Ton", "> auf/ab");
            Ui.Click(form, "btnPlus");
            Shows("2/3 Vario-Ton", "> auf");
            Ui.Click(form, "btnEsc");
            // Esc leaves editing but keeps the new value "auf".
            Shows("2/3 Vario-Ton", "  auf");
            Ui.Click(form, "btnMinus");
            Shows("1/3 Telemetrie", "  HoTT Vario");

            // Right/Add = Plus, Left/Subtract = Minus, Enter = Ent, Escape = Esc
            foreach (var step in new[] { (Keys.Right, "2/3 Vario-Ton", "  auf"), (Keys.Add, "3/3 Vario-Filter", "  mittel"),
                (Keys.Subtract, "2/3 Vario-Ton", "  auf"), (Keys.Enter, "2/3 Vario-Ton", "> auf"), (Keys.Right, "2/3 Vario-Ton", "> ab"),
                (Keys.Add, "2/3 Vario-Ton", "> aus"), (Keys.Left, "2/3 Vario-Ton", "> ab"), (Keys.Subtract, "2/3 Vario-Ton", "> auf"),
                (Keys.Escape, "2/3 Vario-Ton", "  auf") })
            {
                // Clearing the display first makes Shows wait for fresh output instead of matching
                // the previous screen.
                display.Text = "";
                // Ui.Key must report the key as handled while the COM tab is shown.
                Assert.True(Ui.Key(form, step.Item1));
                Shows(step.Item2, step.Item3);
            }
            Ui.Find<TabControl>(form, "tabControl1").SelectedTab = Ui.Find<TabPage>(form, "tabPageEinstellungen");
            Ui.Click(form, "btnEinstLaden");
            // Loading the settings must show "auf", so the value set on the display arrives in the
            // form.
            Assert.True(Ui.WaitFor(() => Ui.Find<ComboBox>(form, "comboBoxVarioTon").Text == "auf", 10), Ui.Memo(form));
        }
    }

    [Fact]
    public void KeysBeforeTheDisplayIsStartedAreRefused()
    {
        using (var sensor = new Sensor())
        using (var form = Ui.Start())
        {
            Assert.False(Ui.Key(form, Keys.Add));                      // another tab: the key is left alone
            Ui.Find<TabControl>(form, "tabControl1").SelectedTab = Ui.Find<TabPage>(form, "tabPageCOM");
            Ui.Find<ComboBox>(form, "CCommPort").Text = sensor.Port;
            Ui.Key(form, Keys.Right);
            Ui.Click(form, "btnEnt");
            // Pumping messages gives any timer or serial reaction time to happen before the
            // checks.
            Ui.Pump(0.3);
            Assert.Contains("Bitte zuerst das UniDisplay starten.", Ui.Memo(form));
            // The timer stays off and no serial port object exists, so the input opened no
            // connection.
            Assert.False(((Timer)Ui.Field(form, "timerSerial")).Enabled, Ui.Memo(form));
            Assert.Null(Ui.Field(form, "mySerialPort"));
            Assert.Equal("", Ui.Find<RichTextBox>(form, "textBox1").Text);
        }
    }
}
