/*
 * Tests the settings tab: loading defaults, the file save and load round trip, the telemetry view
 * switching, the 192-byte settings block with its CRC, and how the form maps to and from the
 * settings fields. Snapshot flattens the tab's editable controls into "Name=Value" lines, so two
 * form states compare as plain strings. Ui drives the form and answers its dialogs, and reaches
 * private members by name. Each file test writes to a unique temp path and deletes it in finally,
 * even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SM_MicroVario_Tool;
using Xunit;

/// <summary>Defaults, settings files, telemetry view (jobs 11 to 14) and the rules they rest on.</summary>
public class SettingsTests
{
    /// <summary>
    /// Only NumericUpDown, CheckBox and ComboBox controls produce an entry; the rest map to null
    /// and are filtered out. Entries are joined with "\n" in AllControls order, so the result is
    /// stable for a given form layout.
    /// </summary>
    static string Snapshot(Form form)
    {
        return string.Join("\n", AllControls(Ui.Find<TabPage>(form, "tabPageEinstellungen")).Select(c =>
            c is NumericUpDown ? c.Name + "=" + ((NumericUpDown)c).Value
            : c is CheckBox ? c.Name + "=" + ((CheckBox)c).Checked
            : c is ComboBox ? c.Name + "=" + c.Text : null).Where(x => x != null));
    }

    /// <summary>
    /// Walks the tree depth first, yielding each control before its own children, so nested group
    /// boxes are included.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Control> AllControls(Control c)
    {
        foreach (Control child in c.Controls)
        {
            yield return child;
            foreach (Control x in AllControls(child)) yield return x;
        }
    }

    static string TempFile()
    {
        // The "N" GUID format gives 32 hex digits with no hyphens, so parallel runs never share a
        // file.
        return Path.Combine(Path.GetTempPath(), "vario-" + Guid.NewGuid().ToString("N") + ".set");
    }

    [Fact]
    public void DefaultsLoadIntoTheForm()
    {
        using (var form = Ui.Start())
        {
            Ui.Click(form, "btnEinstDefault");
            Assert.Contains("Grundeinstellungen geladen", Ui.Memo(form));
            Assert.Equal("HoTT Vario", Ui.Find<ComboBox>(form, "comboBoxTelemetrie_Auswahl").Text);
            Assert.Equal("auf/ab", Ui.Find<ComboBox>(form, "comboBoxVarioTon").Text);
            Assert.Equal("mittel", Ui.Find<ComboBox>(form, "comboBoxVarioFilter").Text);
            Assert.True(Ui.Find<GroupBox>(form, "groupBoxAllgemein").Enabled);
        }
    }

    [Fact]
    public void DefaultsSavedToAFileAndLoadedGiveTheSameForm()
    {
        string file = TempFile();
        try
        {
            string saved;
            using (var form = Ui.Start())
            {
                Ui.Click(form, "btnEinstDefault");
                saved = Snapshot(form);
                // answered() reports how many dialogs were answered with this path and OK; the
                // save must raise exactly one.
                var answered = Ui.AnswerDialogs(file, DialogResult.OK);
                Ui.Click(form, "btnEinstDateiSpeichern");
                Assert.Equal(1, answered());
                // The saved file is just the raw block, matching the 192-byte struct size checked
                // in the block test.
                Assert.Equal(192, new FileInfo(file).Length);
                Assert.Equal(file, Ui.Field(form, "Name_Setup_Datei"));
            }
            using (var form = Ui.Start())
            {
                Ui.AnswerDialogs(file, DialogResult.OK);
                Ui.Click(form, "btnEinstDateiLaden");
                Assert.Contains(file, Ui.Memo(form));
                // the default climb threshold 0.0 lies below the range 1..50 (tenths) of putRanges:
                // readFields keeps it inside, so it comes back as 0.1; everything else as it was
                Assert.Equal(saved.Replace("numericUpDownVarioSchwelle_Steigen=0\n", "numericUpDownVarioSchwelle_Steigen=0.1\n"), Snapshot(form));
                Assert.True(Ui.Find<GroupBox>(form, "groupBoxTelemetrie_Auswahl").Enabled);
                // SteelBlue marks an unchanged state right after loading; the next test expects
                // Red once a value changes.
                Assert.Equal(System.Drawing.Color.SteelBlue, Ui.Find<Button>(form, "btnEinstSichern").BackColor);
            }
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void AChangedFormSavedAndLoadedComesBackAndTheTelemetryViewFollowsTheChoice()
    {
        string file = TempFile();
        try
        {
            using (var form = Ui.Start())
            {
                Ui.Click(form, "btnEinstDefault");
                Ui.AnswerDialogs(file, DialogResult.OK);
                Ui.Click(form, "btnEinstDateiSpeichern");
                Ui.Click(form, "btnEinstDateiLaden");                    // fills the form, change marks from now on
                Ui.ClickOn(Ui.Find<CheckBox>(form, "checkBoxSpeedMax"));
                // The click follows a load, so the save button turns red to show unsaved changes.
                Assert.Equal(System.Drawing.Color.Red, Ui.Find<Button>(form, "btnEinstSichern").BackColor);
                var telemetrie = Ui.Find<ComboBox>(form, "comboBoxTelemetrie_Auswahl");
                telemetrie.Text = "Jeti EX";
                Assert.True(Ui.Find<GroupBox>(form, "groupBoxJetiEXWerte").Visible);
                Assert.False(Ui.Find<GroupBox>(form, "groupBoxM_Link_Adressen").Visible);
                Assert.Equal(System.Drawing.Color.Red, Ui.Find<Button>(form, "btnEinstSichern").BackColor);
                Ui.ClickOn(Ui.Find<CheckBox>(form, "checkBoxJetiEX3"));
                // The label counts the active Jeti EX values; each of the two later clicks lowers
                // it by one, from 11 to 9.
                Assert.StartsWith("11 ", Ui.Find<Label>(form, "labelJetiEXWerteaktiviert").Text);
                Ui.ClickOn(Ui.Find<CheckBox>(form, "checkBoxJetiEX8"));
                Ui.ClickOn(Ui.Find<CheckBox>(form, "checkBoxJetiEX9"));
                Assert.StartsWith("9 ", Ui.Find<Label>(form, "labelJetiEXWerteaktiviert").Text);
                telemetrie.Text = "M-Link";
                Assert.True(Ui.Find<GroupBox>(form, "groupBoxM_Link_Adressen").Visible);
                Assert.False(Ui.Find<GroupBox>(form, "groupBoxJetiEXWerte").Visible);
                Ui.Find<ComboBox>(form, "comboBoxMLinkAdresseSpeed").Text = "12";
                Ui.Find<NumericUpDown>(form, "numericUpDownRxSpannung").Value = 5.2m;
                telemetrie.Text = "FrSky";
                Assert.True(Ui.Find<NumericUpDown>(form, "numericUpDownFrSky_Adresse").Visible);
                string saved = Snapshot(form);
                File.Delete(file);                                          // no overwrite question
                Ui.Click(form, "btnEinstDateiSpeichern");
                Ui.Click(form, "btnEinstDefault");
                // Loading defaults must really change the form, or the final equality would prove
                // nothing.
                Assert.NotEqual(saved, Snapshot(form));
                Ui.Click(form, "btnEinstDateiLaden");
                Assert.Equal(saved, Snapshot(form));
            }
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void Crc16CcittHasInitialValueZero()
    {
        var crc = new Crc16Ccitt(InitialCrcValue.Zeros);
        // With a zero initial value, "123456789" must give 0x31C3, and empty input must leave the
        // register at 0.
        Assert.Equal(0x31C3, crc.ComputeChecksum(System.Text.Encoding.ASCII.GetBytes("123456789")));
        Assert.Equal(0, crc.ComputeChecksum(new byte[0]));
    }

    [Fact]
    public void BlockIs192BytesWithItsChecksumLowByteFirstAndABadChecksumIsRefused()
    {
        Assert.Equal(192, Marshal.SizeOf(typeof(Einstellungen.struct_Einstellungen)));
        var einstellungen = new Einstellungen();
        byte[] block = new byte[192];
        // Bytes 0 and 1 hold 0x1234 low byte first, which proves the serial number is read
        // little-endian; byte 142 feeds the alarm field.
        block[0] = 0x34; block[1] = 0x12; block[142] = 0x0F; block[189] = 7;
        // The checksum covers bytes 0 to 189 and is stored low byte first in bytes 190 and 191.
        ushort crc = new Crc16Ccitt(InitialCrcValue.Zeros).ComputeChecksum(block.Take(190).ToArray());
        block[190] = (byte)crc; block[191] = (byte)(crc >> 8);
        Assert.NotNull(einstellungen.convert(einstellungen, block));
        Assert.Equal(0x1234, einstellungen.Einstellung.u16_Seriennummer);
        Assert.Equal(0x0F, einstellungen.Einstellung.u16_Telemetrie_Alarme);
        // write must reproduce the exact input block, checksum included.
        Assert.Equal(block, einstellungen.write(einstellungen));
        // Flipping one bit leaves the stored checksum stale, so convert must return null and raise
        // one message box.
        block[5] ^= 1;
        using (var form = Ui.Start())                                   // the checksum message box needs a window loop
        {
            var answered = Ui.AnswerDialogs(null, DialogResult.OK);
            Assert.Null(einstellungen.convert(einstellungen, block));
            Assert.Equal(1, answered());
        }
    }

    [Fact]
    public void FillAndReadUseTheSameBitsAndScalesAndKeepRanges()
    {
        var e = new Einstellungen().Einstellung;
        // The array fields get fixed lengths so the struct can be written into a block.
        e.i16_A = new short[17]; e.i16_B = new short[20]; e.C = new short[19];
        e.u8_SBUS_Startslot = new byte[8]; e.u8_M_Link_Adresse_frei = new byte[8];
        e.u16_Seriennummer = 777; e.u16_Telemetrie_Auswahl = 6; e.u16_Vario_Ton = 2; e.u16_Vario_Filter = 3;
        e.u16_Vario_Schwelle_Steigen = 15; e.u16_Vario_Schwelle_Sinken = 7; e.u16_Vario_Faktor = 5;
        e.u16_FrSky_Adresse = 9; e.u8_Sprache = 1; e.u8_sanftes_Nullen_aus = 1; e.u16_Rx_Steuerung = 1;
        e.u8_Totzone_HoTT_aus = 1; e.u8_fixe_Seriennummer = 1; e.u8_Robbe_T_Box = 0;
        // The alarm bits 0x10, 8 and 2 give 0x1A; the assertions below pin which speed checkboxes
        // these bits tick.
        e.u16_Telemetrie_Alarme = 0x10 | 8 | 2; e.i16_Hoehe_Alarm = 350; e.i16_Rx_Spannung_Alarm = 480;
        e.i16_Speed_Min_Alarm = 40; e.i16_Speed_Max_Alarm = 300;
        e.u32_Jeti_EX_Ausblenden = 1 | 4 | 4096; e.u8_Spektrum_Sensoren = 2 | 8; e.u8_Spektrum_Nummer = 5;
        e.u8_M_Link_Adresse_Vario = 3; e.u8_M_Link_Adresse_Hoehe = 16; e.u8_M_Link_Adresse_Hoehe_Max = 15;
        e.u8_M_Link_Adresse_Hoehengewinn = 0; e.u8_M_Link_Adresse_Speed = 16; e.u8_M_Link_Adresse_Speed_Max = 4;
        e.u8_M_Link_Adresse_Rx_Spannung = 16; e.u8_M_Link_Adresse_g_X = 9; e.u8_M_Link_Adresse_g_Y = 10; e.u8_M_Link_Adresse_g_Z = 11;
        using (var form = Ui.Start())
        {
            var einstellungen = (Einstellungen)Ui.Field(form, "myEinstellungen");
            einstellungen.Einstellung = e;
            // getEinstellungen is called through reflection with the written block and must accept
            // it.
            Assert.True((bool)Ui.Call(form, "getEinstellungen", einstellungen.write(einstellungen)));
            Assert.Equal("FrSky", Ui.Find<ComboBox>(form, "comboBoxTelemetrie_Auswahl").Text);
            // A stored 15 shows as 1.5 (tenths), and an Rx voltage of 480 shows as 4.8.
            Assert.Equal(1.5m, Ui.Find<NumericUpDown>(form, "numericUpDownVarioSchwelle_Steigen").Value);
            Assert.Equal(1.5m, Ui.Find<NumericUpDown>(form, "numericUpDownVario_Faktor").Value);
            Assert.Equal(4.8m, Ui.Find<NumericUpDown>(form, "numericUpDownRxSpannung").Value);
            // A set "Totzone aus" flag must show as an unticked dead-zone checkbox.
            Assert.False(Ui.Find<CheckBox>(form, "checkBoxHoTT_Totzone").Checked);
            Assert.True(Ui.Find<CheckBox>(form, "checkBoxSpeedMin").Checked);
            Assert.False(Ui.Find<CheckBox>(form, "checkBoxSpeedMax").Checked);
            Assert.False(Ui.Find<CheckBox>(form, "checkBoxJetiEX2").Checked);
            Assert.True(Ui.Find<CheckBox>(form, "checkBoxJetiEX1").Checked);
            Assert.False(Ui.Find<CheckBox>(form, "checkBoxSpektrum2").Checked);
            // M-Link address 16 shows as "--" instead of a number.
            Assert.Equal("--", Ui.Find<ComboBox>(form, "comboBoxMLinkAdresseHoehe").Text);
            // FrSky address 9 selects element 8 of FrSky_Adressen, so the index is one-based.
            Assert.Equal("ID (0x" + new Einstellungen().FrSky_Adressen[8].ToString("X2") + ")", Ui.Find<Label>(form, "labelFrSky_ID").Text);

            // readFields copies the form back into the settings, and the block it writes must
            // equal the original byte for byte.
            Ui.Call(form, "readFields");
            var back = einstellungen.Einstellung;
            Assert.Equal(einstellungen.write(einstellungen), new Func<byte[]>(() =>
            {
                var original = new Einstellungen { Einstellung = e };
                return original.write(original);
            })());
            // The serial number has no control on the form, yet it must survive the round trip.
            Assert.Equal(777, back.u16_Seriennummer);

            Ui.Find<NumericUpDown>(form, "numericUpDownVarioSchwelle_Steigen").Value = 0;    // below the range 1..50
            Ui.Call(form, "readFields");
            Assert.Equal(1, einstellungen.Einstellung.u16_Vario_Schwelle_Steigen);
        }
    }
}
