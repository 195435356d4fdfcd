/*
 * Drives a sensor over a serial port from a Windows Forms window: it reads and writes the sensor's
 * settings block, programs firmware page by page, mirrors the sensor's four-line display, and
 * keeps application preferences in Properties.Settings. Each sensor job opens the port in
 * openSerialPort, stores its goal in Autoload_Wert and sends CP_LDR_Mode; timerSerial_Tick then
 * polls every 20 ms, resends that byte until an ACK-led identity arrives, and hands each complete
 * reply to the continuation in Antwort_erwartet. Sensor_Kennung picks the next request from
 * Autoload_Wert, and Anfrage chains further request and reply steps until a handler calls
 * Job_beenden. Settings move between myEinstellungen.Einstellung and the controls through
 * fillFields and readFields, while Events_starten keeps programmatic changes from being counted as
 * user edits. With Silent_update set, one chain runs firmware programming, a settings read, and
 * then a write of the default settings.
 */
using System.Management;
using System.IO.Ports;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using SM_MicroVario_Tool.Properties;
using System.Reflection;                                            // nötig für assembly
using System.Globalization;                                         // NumberStyles
using updateSystemDotNet.Controller;                                // AutoUpdater

namespace SM_MicroVario_Tool
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Persists the application preferences and does not send anything to the sensor.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)                                  // Wird aufgerufen, für alle Buttons, die nur Einstellungen speichern, nicht neu einlesen! 
        {
            saveConfiguration();                                                                // Änderungen anspeichern!!
        }//btnSave_Click

        private void initConfiguration()
        {
            // Called from the constructor after putRanges and before disableFields, so the stored
            // values are in place before any handler reads them.
            Settings Local_Settings = SM_MicroVario_Tool.Properties.Settings.Default;           // Initialisierung der Parameter mit den Ini Daten
            Name_Firmware_Datei = Local_Settings.PathToIni;
            Name_Setup_Datei = Local_Settings.PathToSetup;
            Port = Local_Settings.Port;
            // openSerialPort later takes the port from this combo box's text, not from the Port
            // field.
            CCommPort.Text = Port;
            // The two update flags are the strings "ja" or "nein"; a box is only ever switched on
            // here, so any other stored text leaves the designer's default state.
            myEinstellungen.SearchForOnlineUpdate = Local_Settings.SearchForOnlineUpdate;
            // check and activate "realtime online update check on startup" if combitable
            if (myEinstellungen.SearchForOnlineUpdate == "ja")
            {
                checkBoxSearchForOnlineUpdate.Checked = true;
            }
            myEinstellungen.SearchForFirmwareUpdate = Local_Settings.SearchForFirmwareUpdate;
            // check and activate "realtime firmware update check from sensor on startup!" if combitable
            if (myEinstellungen.SearchForFirmwareUpdate == "ja")
            {
                checkBoxSearchForFirmwareUpdate.Checked = true;
            }
            // Abfrage des gespeicherten Sprachangabe
            if (myEinstellungen.Language == "de") { radioButtonDeutsch.Checked = true; }
            if (myEinstellungen.Language == "en") { radioButtonEnglisch.Checked = true; }
            // End Anforderung gespeicherter Sprachangabe
        }//initConfiguration

        //save Settings
        private void saveConfiguration()
        {
            Settings Local_Settings = SM_MicroVario_Tool.Properties.Settings.Default;
            // The port comes from the combo box text, so a port that was typed in but never opened
            // is still saved.
            Local_Settings.Port = CCommPort.Text;                                               // Alle Initialisierungsparameter in ?Ini Datei schreiben
            Local_Settings.PathToIni = Name_Firmware_Datei;
            Local_Settings.PathToSetup = Name_Setup_Datei;

            //send decision language for self-declaration
            Local_Settings.Language = myEinstellungen.Language;
            Local_Settings.SearchForOnlineUpdate = myEinstellungen.SearchForOnlineUpdate;
            Local_Settings.SearchForFirmwareUpdate = myEinstellungen.SearchForFirmwareUpdate;

            // Called from btnSave_Click and from Form1_FormClosing, so the values are written
            // whenever the window closes, including through Application.Exit.
            Local_Settings.Save();                                                              // and save!!

        }//saveConfiguration

        /* Via ? Check ob Puffer ein gültigen Einstellungsbloc enthält!
         * - Einstellung_Gueltig ist TRUE, wenn gültiger Einstellungsbloc eingelesen werden konnte!
         * - Ansonsten false 
         * - Parameter für Einstellungsbloc (Name Default) */
        private Boolean getEinstellungen(byte[] Puffer)
        {
            // convert returns null when the buffer is not a valid block; Einstellungen_empfangen
            // turns a false result into the checksum message, and btnEinstDateiLaden_Click ignores
            // it.
            var help = myEinstellungen.convert(myEinstellungen, Puffer);
            if (help != null)
            {
                // The groups are enabled before fillFields fills them; with Silent_update set,
                // fillFields changes nothing and only the enabling and button resets happen.
                enableFields();
                fillFields();
                // This reset has to come after fillFields: its closing calls of
                // numericUpDownChanged and CheckStateChanged set Changed and turn the save button
                // red, and without these lines a freshly read block would show as edited.
                myEinstellungen.Changed = false;
                btnEinstSichern.BackColor = System.Drawing.Color.SteelBlue;               //Button rückgängig machen
                btnEinstDateiSpeichern.Enabled = true;
                return true;                                                           // return ok
            }
            else
            {
                return false; //Fehler beim Einlesen der Datei!
            }
        }//getEinstellungen

        private string ConvertMlink(string p)
        {
            // Address 16 is the stored marker for "no address" and is shown as "--";
            // MLinkAdresseConvert maps "--" and "" back to 16. For example "16" becomes "--" and
            // "7" stays "7".
            if (p == "16") { return ("--"); }
            else
            {
                return (p);
            }
        }

        private string ConvertAutostartRx(string p)
        {
            if (p == "20")
            {
                // The stored value 20 is shown as the resource text E_RXein instead of a voltage;
                // AutostartRxConvert maps that text back to 20.
                return (AppResources.E_RXein);
            }
            else
            {
                return (Convert.ToString(Convert.ToDouble(p) / 10.0));
            }
        }

        private string convertVarioTon(UInt16 ton)
        {
            // Sprache picks the table row (0 German, 1 English) and the stored code picks the
            // column; a code outside the table throws IndexOutOfRangeException, which fillFields
            // catches and answers by loading and writing the defaults.
            return (myEinstellungen.Varioton[Sprache, ton]);
        }//convertVarioTon

        private string convertSprache(UInt16 auswahl)
        {
            return (myEinstellungen.Sprache[Sprache, auswahl]);
        }//convertSprache

        private string convertVarioFilter(UInt16 filter)
        {
            try
            {
                // Unlike the neighbouring lookups, an out-of-range filter code is caught here and
                // gives an empty combo box text, so it does not reach fillFields' catch block.
                return (myEinstellungen.Variofilter[Sprache, filter]);
            }
            catch
            {
                return ("");
            }
        }//convertVarioFilter

        private string convertVarioausbeiMotor(UInt16 modus)
        {
            // This table is indexed with the mode first and the language row second.
            return (myEinstellungen.VarioausbeiMotor[modus, Sprache]);
        }//convertVarioausbeiMotor

        private String convertMin_Max_per_Rx(UInt16 modus)
        {
            return (myEinstellungen.Min_Max_per_Rx[Sprache, modus]);
        }//convertMin_Max_per_Rx

        private string convertTelemetrie_Auswahl(UInt16 modus)
        {
            return (myEinstellungen.Telemetrie_Auswahl[Sprache, modus]);
        }//convertTelemetrie_Auswahl

        private string convertFrSky_Adresse(UInt16 modus)
        {
            try
            {
                // modus is 1-based: 1 reads FrSky_Adressen[0], and an entry of 27 would give "1B"
                // (two upper-case hex digits). A modus of 0 gives index -1, and that, or any index
                // past the end, is caught and yields "".
                return myEinstellungen.FrSky_Adressen[modus - 1].ToString("X2"); 
            }
            catch
            {
                return ""; 
            }                        
        }//convertFrSky_Adresse

        private String convertsanftesNullen(UInt16 modus)
        {
            return (myEinstellungen.sanftes_Nullen_aus[Sprache, modus]);
        }//convertsanftesNullen

        private void putRanges()
        {
            //minimum and maximum values
            var range = new MinMax(this.numericUpDownHoehe.Name, 10, 4000);
            // Ranges are keyed by control Name and hold stored units, after Bereich has scaled the
            // value: height 10..4000 with factor 1, Rx voltage 300..800 with factor 100 (3.00 to
            // 8.00 on screen), climb threshold 1..50 with factor 10 (0.1 to 5.0). Controls not
            // listed here are not clamped.
            _minmax.Add(range);
            range = new MinMax(this.numericUpDownRxSpannung.Name, 300, 800);
            _minmax.Add(range);
            range = new MinMax(this.numericUpDownVarioSchwelle_Steigen.Name, 1, 50);
            _minmax.Add(range);
        }//putRanges

        private void defaultEinstellungen()
        {
            // Sets controls only; the values reach myEinstellungen.Einstellung later, when
            // readFields runs in btnEinstSichern_Click or btnEinstDateiSpeichern_Click. Checking
            // every box in the Jeti and Spektrum groups clears their hide bits in readFields.
            foreach (Control crt in groupBoxJetiEXWerte.Controls)
            {
                if (crt is CheckBox)
                {
                    ((CheckBox)crt).Checked = true;
                }
            }
            foreach (Control crt in groupBoxSpektrumWerte.Controls)
            {
                if (crt is CheckBox)
                {
                    ((CheckBox)crt).Checked = true;
                }
            }
            numericUpDownFrSky_Adresse.Value = 22;
            numericUpDownSpektrumNummer.Value = 3;
            // A displayed 0 becomes 0 * 10 = 0 in readFields, which Bereich clamps to 1, the lower
            // limit from putRanges.
            numericUpDownVarioSchwelle_Steigen.Value = 0;
            numericUpDownVarioSchwelle_Sinken.Value = 0;
            // A factor of 1 is stored as (1 - 1) * 10 = 0.
            numericUpDownVario_Faktor.Value = 1;
            comboBoxSprache.Text = AppResources.E_Deutsch;
            comboBoxVarioTon.Text = AppResources.E_auf_ab;
            comboBoxVarioFilter.Text = AppResources.E_mittel;
            comboBoxsanftesNullen.Text = AppResources.E_ein;
            comboBoxMin_Max_per_Rx.Text = AppResources.E_aus;
            //test if comboBoxTelemetrie_Auswahl contains a selection
            if (comboBoxTelemetrie_Auswahl.Text == "" || comboBoxTelemetrie_Auswahl.Text == "bitte wählen!")
            {
                comboBoxTelemetrie_Auswahl.Text = "HoTT Vario";
            }
            // force "HoTT Vario" while Silent_update function
            if (Silent_update == true)
            {
                comboBoxTelemetrie_Auswahl.Text = "HoTT Vario";
            }
            checkBoxfixe_Seriennummer.Checked = true;
            checkBoxRobbe_T_Box.Checked = false;
            // Checked means the dead zone is active; readFields stores this as u8_Totzone_HoTT_aus
            // = 0.
            checkBoxHoTT_Totzone.Checked = true;
            checkBoxHoehe.Checked = false;
            checkBoxSpeedMin.Checked = false;
            checkBoxSpeedMax.Checked = false;
            checkBoxRxSpannung.Checked = false;
            numericUpDownHoehe.Value = 200;
            numericUpDownSpeedMin.Value = 30;
            numericUpDownSpeedMax.Value = 200;
            // 4.5 becomes 450 in readFields (factor 100), inside the 300..800 range.
            numericUpDownRxSpannung.Value = 4.5m;
            comboBoxMLinkAdresseVario.Text = "7";
            comboBoxMLinkAdresseHoehe.Text = "6";
            // "--" is written to the sensor as address 16 by MLinkAdresseConvert.
            comboBoxMLinkAdresseHoehe_Max.Text = "--";
            comboBoxMLinkAdresseHoehengewinn.Text = "--";
            comboBoxMLinkAdresseSpeed.Text = "--";
            comboBoxMLinkAdresseSpeed_Max.Text = "--";
            comboBoxMLinkAdresseRx_Spannung.Text = "--";
            comboBoxMLinkAdresseAccX.Text = "9";
            comboBoxMLinkAdresseAccY.Text = "10";
            comboBoxMLinkAdresseAccZ.Text = "11";
        }//defaultEinstellungen

        private void btnEinstSichern_Click(object sender, EventArgs e)
        {
            // The form is read back into the struct before serializing, so edits that have not
            // been saved yet are included.
            readFields();
            // A null buffer means the block could not be built; the message is shown and no port
            // is opened.
            Puffer_Einstellungen_Senden = myEinstellungen.write(myEinstellungen);
            if (Puffer_Einstellungen_Senden != null)
            {
                if (openSerialPort(57600))
                {
                    // Autoload_Wert is set only after openSerialPort succeeds, so a refusal
                    // because another job is running leaves that job's goal untouched. The block
                    // itself is sent later by Sensor_Kennung, after the sensor has identified
                    // itself.
                    Autoload_Wert = Autoload.AL_Suchen_Einstellungen_Schreiben;
                    Befehl_senden(Command.CP_LDR_Mode);
                }
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(AppResources.M_kann_Einstellungen_nicht_schreiben);
                return;
            }
        }//btnEinstSichern_Click

        private byte MLinkAdresseConvert(string p)
        {
            // The empty text is treated like "--" and stored as 16.
            if (p == "--" || p == "")
            {
                return 16;
            }
            else
            {
                // Any other text must be a number from 0 to 255; otherwise Convert.ToByte throws
                // FormatException or OverflowException out of readFields.
                return (Convert.ToByte(p));
            }
        }

        private UInt16 AutostartRxConvert(string p)
        {
            if (p == AppResources.E_RXein)
            {
                // The E_RXein text is stored as 20, the inverse of ConvertAutostartRx.
                return 20;
            }
            else
            {
                // Tenths are stored: "3.5" gives 35. Convert.ToUInt16 rounds the product, and text
                // that is not a number throws.
                return (Convert.ToUInt16(Convert.ToDouble(p) * 10));
            }
        }

        private UInt16 u16Convert(ComboBox cb, String[,] strings)
        {
            // Searches only the current language row, across all columns up to GetUpperBound(1);
            // the column index that matches is the stored code.
            for (int i = 0; i <= strings.GetUpperBound(1); i++)
            {
                if (strings[Sprache, i] == cb.Text)
                {
                    return ((UInt16)i);
                }
            }
            // Text that is found in no column, including an empty combo box, is stored as code 0.
            return (0);

        }//u16Convert

        /// <summary>
        /// Same lookup as u16Convert but as a byte. More than 256 columns would overflow the
        /// byte.
        /// </summary>
        private byte u8Convert(ComboBox cb, String[,] strings)
        {
            // Same row scan as u16Convert; text that does not match also gives 0.
            for (int i = 0; i <= strings.GetUpperBound(1); i++)
            {
                if (strings[Sprache, i] == cb.Text)
                {
                    return ((byte)i);
                }
            }
            return (0);
        }//u8Convert

        private void btnEinstDefault_Click(object sender, EventArgs e)
        {
            // Only the form changes; nothing reaches the sensor until btnEinstSichern is clicked.
            // The save button and the two groups are enabled here, so defaults can be sent without
            // reading a block first.
            defaultEinstellungen();
            MemoWrite(Memo1, AppResources.M_Grundeinstellungen_geladen);
            btnEinstSichern.Enabled = true;
            this.groupBoxAllgemein.Enabled = true;
            this.groupBoxAlarme.Enabled = true;

        }//btnEinstDefault_Click

        private void btnEinstLaden_Click(object sender, EventArgs e)
        {
            // After identification, Sensor_Kennung requests the block with CP_Einstellungen_Lesen,
            // and Einstellungen_empfangen receives it.
            if (openSerialPort(57600))
            {
                Autoload_Wert = Autoload.AL_Suchen_Einstellungen_Lesen;
                Befehl_senden(Command.CP_LDR_Mode);
            }
        }//btnEinstLaden_Click

        private void btnEinstAbbruch_Click(object sender, EventArgs e)
        {
            // Application.Exit raises FormClosing, so Form1_FormClosing still saves the
            // preferences and closes the port.
            Application.Exit();
        }//btnEinstAbbruch_Click

        private void textChanged(object sender, System.EventArgs e)
        {
            // Events_starten is false until the first fillFields and while fillFields runs, so
            // values set by code are not taken as user edits.
            if (Events_starten == true)
            {
                // The test compares the exact runtime type name, so subclasses of these controls
                // do not match. When fillFields calls this with the form as sender, no branch
                // matches and only the visibility refresh below runs.
                string typName = sender.GetType().ToString();
                // A TextBox only counts when its Modified flag is set; a MaskedTextBox only when
                // its mask is completely filled.
                if (typName == "System.Windows.Forms.TextBox" && ((TextBox)sender).Modified == true)
                {
                    myEinstellungen.Changed = true;
                    btnEinstSichern.BackColor = System.Drawing.Color.Red;
                }
                if (typName == "System.Windows.Forms.MaskedTextBox" && ((MaskedTextBox)sender).MaskFull == true)
                {
                    myEinstellungen.Changed = true;
                    btnEinstSichern.BackColor = System.Drawing.Color.Red;
                }
                if (typName == "System.Windows.Forms.ComboBox")
                {
                    myEinstellungen.Changed = true;
                    btnEinstSichern.BackColor = System.Drawing.Color.Red;
                }
                //Sensortyp wechseln? Mögliche EInstellungen prüfen
                labelFutabaSlots.Visible = false;
                // Every type-specific control is hidden first and then only the ones for the
                // current selection are shown again, so nothing stays visible from a previous
                // choice; text that matches no case leaves all of them hidden.
                groupBoxM_Link_Adressen.Visible = false;
                groupBoxJetiEXWerte.Visible = false;
                groupBoxSpektrumWerte.Visible = false;
                checkBoxfixe_Seriennummer.Visible = false;
                checkBoxRobbe_T_Box.Visible = false;
                numericUpDownFrSky_Adresse.Visible = false;
                labelFrSky_ID.Visible = false;
                checkBoxHoTT_Totzone.Visible = false; //HoTT Anzeige ausblenden

                switch (comboBoxTelemetrie_Auswahl.Text)
                {
                    case "Futaba":
                        labelFutabaSlots.Text = "Slots: ";
                        // Lists seven start slots from the last block read or loaded, not from the
                        // form; 0 and 255 are shown as "-". For example slots 3, 0, 255 and then
                        // four more zeros give "Slots: 3 | - | - | - | - | - | -", with a
                        // separator after all but the seventh.
                        for (int i = 0; i < 7; i++)
                        {
                            if (myEinstellungen.Einstellung.u8_SBUS_Startslot[i] != 0 && myEinstellungen.Einstellung.u8_SBUS_Startslot[i] != 255)
                            {
                                labelFutabaSlots.Text += myEinstellungen.Einstellung.u8_SBUS_Startslot[i].ToString();
                            }
                            else
                            {
                                labelFutabaSlots.Text += "-";
                            }
                            if (i < 6)
                            {
                                labelFutabaSlots.Text += " | ";
                            }
                        }
                        labelFutabaSlots.Visible = true;
                        checkBoxfixe_Seriennummer.Visible = true;
                        checkBoxRobbe_T_Box.Visible = true;

                        break;
                    case "Jeti EX":
                        groupBoxJetiEXWerte.Visible = true;
                        checkBoxfixe_Seriennummer.Visible = true;
                        break;
                    case "M-Link":
                        groupBoxM_Link_Adressen.Visible = true;
                        break;
                    case "FrSky":  
                        numericUpDownFrSky_Adresse.Visible = true;                        
                        labelFrSky_ID.Visible = true;
                        break;
                    case "Spektrum":
                        groupBoxSpektrumWerte.Visible = true;
                        break;
                    case "PowerBox":
                        // A zero address is replaced by P2BUS_SENSOR_RESET_ADDRESS (0x10, shown as
                        // "Adresse 16"). The struct is copied, changed and written back as a
                        // whole, and Changed is not set by this.
                        if (myEinstellungen.Einstellung.u8_P2Bus_Adresse == 0) //reset address if empty
                        {
                            Einstellungen.struct_Einstellungen Einstellung_temp = myEinstellungen.Einstellung;
                            Einstellung_temp.u8_P2Bus_Adresse = P2BUS_SENSOR_RESET_ADDRESS;
                            myEinstellungen.Einstellung = Einstellung_temp;
                        }

                        // labelFrSky_ID is reused for this address; numericUpDownChanged writes
                        // the ID format into the same label, so whichever handler runs last
                        // decides its text.
                        labelFrSky_ID.Text = "Adresse " + myEinstellungen.Einstellung.u8_P2Bus_Adresse.ToString();
                        labelFrSky_ID.Visible = true;
                        break;
                    case "HoTT Vario":
                        checkBoxHoTT_Totzone.Visible = true; //HoTT Anzeige einblenden
                        break;
                    case "HoTT GAM":
                        checkBoxHoTT_Totzone.Visible = true; //HoTT Anzeige einblenden
                        break;
                }
            }
        }//textChanged

        private void CheckStateChanged(object sender, System.EventArgs e)
        {
            if (Events_starten == true)
            {
                // Any checkbox change counts as an edit, even one outside the Jeti group.
                myEinstellungen.Changed = true;
                btnEinstSichern.BackColor = System.Drawing.Color.Red;
                //zähle, wieviele Jeti Werte angezikt wurden
                int aktiveWerte = 0;
                // Only the checkboxes in groupBoxJetiEXWerte are counted, and a checked box means
                // the value is shown.
                foreach (Control crt in groupBoxJetiEXWerte.Controls)
                {
                    if (crt is CheckBox)
                    {
                        CheckBox mycrt = crt as CheckBox;
                        if (mycrt.Checked == true)
                        {
                            aktiveWerte++;
                        }
                    }
                }
                // Plural text only for more than one: 12 gives "12 " plus M_Werte_aktiviert, while
                // 1 and 0 both use the singular M_Wert_aktiviert.
                labelJetiEXWerteaktiviert.Text = aktiveWerte.ToString() + " " + ((aktiveWerte > 1) ? AppResources.M_Werte_aktiviert : AppResources.M_Wert_aktiviert);
            }
        }//CheckStateChanged

        private void numericUpDownChanged(object sender, System.EventArgs e)
        {
            if (Events_starten == true)
            {
                myEinstellungen.Changed = true;
                btnEinstSichern.BackColor = System.Drawing.Color.Red;
                // The label is rebuilt after every numeric change, not just a change of the
                // address control; for a value of 1 it shows "ID (0x" followed by the hex of
                // FrSky_Adressen[0] and ")", and for 0 it shows "ID (0x)".
                labelFrSky_ID.Text = "ID (0x" + convertFrSky_Adresse((UInt16)numericUpDownFrSky_Adresse.Value) + ")";
            }
        }//numericUpDownChanged

        private Boolean getMinMax(string boxname, out int min, out int max)
        {
            // Linear search where the first entry with that name wins; with no entry, min and max
            // are 0 and false is returned, so Bereich does not clamp.
            foreach (MinMax crt in _minmax)
            {
                if (crt.Name == boxname)
                {
                    min = crt.Min;
                    max = crt.Max;
                    return true;
                }
            }
            min = 0;
            max = 0;
            return false;
        }//getMinMax

        private void disableFields()
        {
            // groupBoxSpektrumWerte is not in this list and keeps its own enabled state.
            this.groupBoxAllgemein.Enabled = false;
            this.groupBoxAlarme.Enabled = false;
            this.groupBoxM_Link_Adressen.Enabled = false;
            this.groupBoxTelemetrie_Auswahl.Enabled = false;
            this.groupBoxJetiEXWerte.Enabled = false;
        }//disableFields

        private void enableFields()
        {
            // Called from getEinstellungen once a valid block is available.
            this.groupBoxAllgemein.Enabled = true;
            this.groupBoxAlarme.Enabled = true;
            this.groupBoxM_Link_Adressen.Enabled = true;
            this.groupBoxTelemetrie_Auswahl.Enabled = true;
            this.groupBoxJetiEXWerte.Enabled = true;
        }//enableFields

        private void fillFields()
        {
            try
            {
                // if Silent_update, don't use the below settings
                if(Silent_update != true)
                {

                    // Events are switched off while fields are filled, so programmatic changes do
                    // not mark the settings as changed or turn the save button red. An exception
                    // skips the re-enable at the end; the catch block turns it back on.
                    Events_starten = false;
                    // An index outside a table throws and jumps to the catch block below.
                    comboBoxSprache.Text = convertSprache(myEinstellungen.Einstellung.u8_Sprache);
                    comboBoxMin_Max_per_Rx.Text = convertMin_Max_per_Rx(myEinstellungen.Einstellung.u16_Rx_Steuerung);
                    comboBoxTelemetrie_Auswahl.Text = convertTelemetrie_Auswahl(myEinstellungen.Einstellung.u16_Telemetrie_Auswahl);
                    // Stored tenths are shown as units: 15 becomes 1.5. A value outside the
                    // control's Minimum or Maximum makes the Value setter throw
                    // ArgumentOutOfRangeException, which also lands in the catch block.
                    numericUpDownVarioSchwelle_Steigen.Value = (decimal)(myEinstellungen.Einstellung.u16_Vario_Schwelle_Steigen * 0.1);
                    numericUpDownVarioSchwelle_Sinken.Value = (decimal)(myEinstellungen.Einstellung.u16_Vario_Schwelle_Sinken * 0.1);
                    // Stored tenths above 1: 0 shows 1.0 and 5 shows 1.5; readFields computes (1.5
                    // - 1) * 10 = 5 again.
                    numericUpDownVario_Faktor.Value = (decimal)(myEinstellungen.Einstellung.u16_Vario_Faktor * 0.1 + 1);
                    comboBoxVarioTon.Text = convertVarioTon(myEinstellungen.Einstellung.u16_Vario_Ton);
                    comboBoxVarioFilter.Text = convertVarioFilter(myEinstellungen.Einstellung.u16_Vario_Filter);
                    // Zero means no address is stored yet, so 20 is shown instead.
                    if (myEinstellungen.Einstellung.u16_FrSky_Adresse == 0)
                    {
                        numericUpDownFrSky_Adresse.Value = 20;  //default Adress
                    }
                    else
                    {
                        numericUpDownFrSky_Adresse.Value = myEinstellungen.Einstellung.u16_FrSky_Adresse;
                    }
                    comboBoxsanftesNullen.Text = convertsanftesNullen(myEinstellungen.Einstellung.u8_sanftes_Nullen_aus);
                    if (myEinstellungen.Einstellung.u8_fixe_Seriennummer == 1)
                    {
                        checkBoxfixe_Seriennummer.Checked = true;
                    }
                    else
                    {
                        checkBoxfixe_Seriennummer.Checked = false;
                    }

                    if (myEinstellungen.Einstellung.u8_Robbe_T_Box == 1)
                    {
                        checkBoxRobbe_T_Box.Checked = true;
                    }
                    else
                    {
                        checkBoxRobbe_T_Box.Checked = false;
                    }
                    // Inverted: the stored flag means "dead zone off", so 1 leaves the box
                    // unchecked.
                    if (myEinstellungen.Einstellung.u8_Totzone_HoTT_aus == 1)
                    {
                        checkBoxHoTT_Totzone.Checked = false;
                    }
                    else
                    {
                        checkBoxHoTT_Totzone.Checked = true;
                    }
                    // The checks below are not in bit order.
                    if ((myEinstellungen.Einstellung.u16_Telemetrie_Alarme & (int)Einstellungen.TelemetrieAlarme.TEL_ALARM_HOEHE) > 0)
                    {
                        checkBoxHoehe.Checked = true;
                    }
                    else
                    {
                        checkBoxHoehe.Checked = false;
                    }
                    if ((myEinstellungen.Einstellung.u16_Telemetrie_Alarme & (int)Einstellungen.TelemetrieAlarme.TEL_ALARM_SPEED_MIN) > 0)
                    {
                        checkBoxSpeedMin.Checked = true;
                    }
                    else
                    {
                        checkBoxSpeedMin.Checked = false;
                    }
                    if ((myEinstellungen.Einstellung.u16_Telemetrie_Alarme & (int)Einstellungen.TelemetrieAlarme.TEL_ALARM_SPEED_MAX) > 0)
                    {
                        checkBoxSpeedMax.Checked = true;
                    }
                    else
                    {
                        checkBoxSpeedMax.Checked = false;
                    }
                    if ((myEinstellungen.Einstellung.u16_Telemetrie_Alarme & (int)Einstellungen.TelemetrieAlarme.TEL_ALARM_RX_SPANNUNG) > 0)
                    {
                        checkBoxRxSpannung.Checked = true;
                    }
                    else
                    {
                        checkBoxRxSpannung.Checked = false;

                    }
                    numericUpDownHoehe.Value = myEinstellungen.Einstellung.i16_Hoehe_Alarm;
                    // Zero speeds are shown as the defaults 30 and 200, so readFields then stores
                    // those numbers instead of 0.
                    if (myEinstellungen.Einstellung.i16_Speed_Min_Alarm == 0)
                    {
                        numericUpDownSpeedMin.Value = 30;
                    }
                    else
                    {
                        numericUpDownSpeedMin.Value = myEinstellungen.Einstellung.i16_Speed_Min_Alarm;
                    }
                    if (myEinstellungen.Einstellung.i16_Speed_Max_Alarm == 0)
                    {
                        numericUpDownSpeedMax.Value = 200;
                    }
                    else
                    {
                        numericUpDownSpeedMax.Value = myEinstellungen.Einstellung.i16_Speed_Max_Alarm;
                    }
                    // Hundredths of a volt: 450 is shown as 4.50.
                    numericUpDownRxSpannung.Value = (decimal)(myEinstellungen.Einstellung.i16_Rx_Spannung_Alarm * 0.01);
                    // The address is turned into text and 16 becomes "--" for each of the ten
                    // address combo boxes.
                    comboBoxMLinkAdresseVario.Text = ConvertMlink(myEinstellungen.Einstellung.u8_M_Link_Adresse_Vario.ToString());
                    comboBoxMLinkAdresseHoehe.Text = ConvertMlink(myEinstellungen.Einstellung.u8_M_Link_Adresse_Hoehe.ToString());
                    comboBoxMLinkAdresseHoehe_Max.Text = ConvertMlink(myEinstellungen.Einstellung.u8_M_Link_Adresse_Hoehe_Max.ToString());
                    comboBoxMLinkAdresseHoehengewinn.Text = ConvertMlink(myEinstellungen.Einstellung.u8_M_Link_Adresse_Hoehengewinn.ToString());
                    comboBoxMLinkAdresseSpeed.Text = ConvertMlink(myEinstellungen.Einstellung.u8_M_Link_Adresse_Speed.ToString());
                    comboBoxMLinkAdresseSpeed_Max.Text = ConvertMlink(myEinstellungen.Einstellung.u8_M_Link_Adresse_Speed_Max.ToString());
                    comboBoxMLinkAdresseRx_Spannung.Text = ConvertMlink(myEinstellungen.Einstellung.u8_M_Link_Adresse_Rx_Spannung.ToString());
                    comboBoxMLinkAdresseAccX.Text = ConvertMlink(myEinstellungen.Einstellung.u8_M_Link_Adresse_g_X.ToString());
                    comboBoxMLinkAdresseAccY.Text = ConvertMlink(myEinstellungen.Einstellung.u8_M_Link_Adresse_g_Y.ToString());
                    comboBoxMLinkAdresseAccZ.Text = ConvertMlink(myEinstellungen.Einstellung.u8_M_Link_Adresse_g_Z.ToString());
                    // A set bit hides the value, so the box is unchecked; EX1 to EX12 use the bits
                    // 2 to 4096, and bit 1 is not read here.
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & 2) > 0)
                    {
                        checkBoxJetiEX1.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX1.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & 4) > 0)
                    {
                        checkBoxJetiEX2.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX2.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & 8) > 0)
                    {
                        checkBoxJetiEX3.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX3.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & 16) > 0)
                    {
                        checkBoxJetiEX4.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX4.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & 32) > 0)
                    {
                        checkBoxJetiEX5.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX5.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & 64) > 0)
                    {
                        checkBoxJetiEX6.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX6.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & 128) > 0)
                    {
                        checkBoxJetiEX7.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX7.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & 256) > 0)
                    {
                        checkBoxJetiEX8.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX8.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & 512) > 0)
                    {
                        checkBoxJetiEX9.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX9.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & 1024) > 0)
                    {
                        checkBoxJetiEX10.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX10.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & 2048) > 0)
                    {
                        checkBoxJetiEX11.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX11.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & 4096) > 0)
                    {
                        checkBoxJetiEX12.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX12.Checked = true;
                    }

                    // Same inverted meaning for the three Spektrum boxes, with the bits 1, 2 and
                    // 4.
                    if ((myEinstellungen.Einstellung.u8_Spektrum_Sensoren & 1) > 0)
                    {
                        checkBoxSpektrum1.Checked = false;
                    }
                    else
                    {
                        checkBoxSpektrum1.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u8_Spektrum_Sensoren & 2) > 0)
                    {
                        checkBoxSpektrum2.Checked = false;
                    }
                    else
                    {
                        checkBoxSpektrum2.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u8_Spektrum_Sensoren & 4) > 0)
                    {
                        checkBoxSpektrum3.Checked = false;
                    }
                    else
                    {
                        checkBoxSpektrum3.Checked = true;
                    }
                    numericUpDownSpektrumNummer.Value = myEinstellungen.Einstellung.u8_Spektrum_Nummer;

                    // Events are turned back on before the three calls so that they refresh the
                    // labels and visibility. textChanged runs last, so its label text for the
                    // P2Bus address wins over numericUpDownChanged's ID text; the first two calls
                    // set Changed, which getEinstellungen resets.
                    Events_starten = true;
                    numericUpDownChanged(this, new System.EventArgs());
                    CheckStateChanged(this, new System.EventArgs());
                    textChanged(this, new System.EventArgs());
                }
            }
            catch
            {
                // Reached when a stored value cannot be shown. Events are still off here, so the
                // defaults are loaded without being marked as edits; clicking btnEinstSichern then
                // writes them to the sensor. This works because Einstellungen_empfangen has
                // already closed the port through Job_beenden.
                MemoWrite(Memo1, AppResources.M_keine_gueltigen_Einstellungen);
                btnEinstSichern.Enabled = true;
                btnEinstDefault.Enabled = true;
                btnEinstLaden.Enabled = true;
                btnEinstDateiSpeichern.Enabled = true;
                btnEinstDefault.PerformClick(); //push first all default settings into visible interface
                btnEinstSichern.PerformClick(); //push default settings into sensor storage
                Events_starten = true;
                return;
            }
        }//fillFields

        // ------------------------------------------------------------------------------------------
        // Felder und Start
        // ------------------------------------------------------------------------------------------

        private enum Command : byte
        {
            /// <summary>
            /// Single command bytes written by Befehl_senden. CP_LDR_Mode is repeated during the
            /// search and answered with ACK plus 40 identity bytes; every other command is sent
            /// only after that answer.
            /// </summary>
            CP_Invalidate = 0x02,
            CP_LDR_Mode = 0x03,
            CP_New_Code = 0x04,
            CP_Reset = 0x09,
            CP_Einstellungen_Lesen = 0x20,
            CP_Einstellungen_Schreiben = 0x21,
            CP_UniDisplay = 0x30,
        };

        /// <summary>
        /// Ziel der laufenden Sensorsuche: was nach der Kennung des Sensors geschieht.
        /// </summary>
        private enum Autoload
        {
            /// <summary>
            /// AL_Bereit is the idle state set by Job_beenden; each other value names the request
            /// that Sensor_Kennung sends once the identity has arrived.
            /// </summary>
            AL_Bereit,
            AL_Suchen_Verbinden,
            AL_Suchen_Einstellungen_Lesen,
            AL_Suchen_Einstellungen_Schreiben,
            AL_Suchen_Programmieren,
            AL_Suchen_UniDisplay,
        };

        /// <summary>
        /// Standard ASCII ACK and NAK. Every complete reply starts with ACK, and once the sensor
        /// has been found a leading NAK aborts the job.
        /// </summary>
        private const Byte ACK = 0x06;
        private const Byte NAK = 0x15;
        /// <summary>
        /// Written into u8_P2Bus_Adresse when a block holds address 0.
        /// </summary>
        private const Byte P2BUS_SENSOR_RESET_ADDRESS = 0x10;

        /// <summary>
        /// Last firmware file; stored as PathToIni and used by button_Programmieren_Click.
        /// </summary>
        private string Name_Firmware_Datei = "";
        private string Name_Setup_Datei = "";
        private string Port = "";
        /// <summary>
        /// Holds the settings block (Einstellung), the text tables for the combo boxes, the Changed
        /// flag and the preference strings.
        /// </summary>
        private Einstellungen myEinstellungen = new Einstellungen();
        private int Sprache = 0;                                            // Zeile der Texttabellen: 0 Deutsch, 1 Englisch
        /// <summary>
        /// Set in Sensor_Kennung when the user accepts a firmware update; cleared by Job_Fehler,
        /// Einstellungen_gesendet, or a missing firmware file.
        /// </summary>
        private Boolean Silent_update = false;
        private Boolean Events_starten = false;                             // erst nach dem ersten fillFields
        /// <summary>
        /// Marks a check started by the button, so only that check reports errors or "no update";
        /// the completion handler clears it after every check.
        /// </summary>
        private Boolean Update_interaktiv = false;
        /// <summary>
        /// Built in btnEinstSichern_Click and sent after the command byte once the sensor has
        /// identified itself.
        /// </summary>
        private byte[] Puffer_Einstellungen_Senden;
        /// <summary>
        /// The whole firmware file, read when programming starts.
        /// </summary>
        private byte[] Firmware_Daten;
        private Autoload Autoload_Wert = Autoload.AL_Bereit;
        /// <summary>
        /// Filled once by putRanges.
        /// </summary>
        private List<MinMax> _minmax = new List<MinMax>();

        /// <summary>
        /// A new port object is made for each job; Job_beenden closes it.
        /// </summary>
        private SerialPort mySerialPort;
        private Timer timerSerial;                                          // Mono kennt kein DataReceived: der Port wird abgefragt
        /// <summary>
        /// Collects bytes across timer ticks until a reply is complete; Anfrage and each complete
        /// reply clear it.
        /// </summary>
        private List<byte> Empfang = new List<byte>();
        /// <summary>
        /// Counts the leading ACK: 41 for the identity, 193 for a settings block, 65 for the
        /// display, 1 for a bare ACK.
        /// </summary>
        private int Erwartete_Bytes;                                        // Länge der erwarteten Antwort mit ACK
        private Action<byte[]> Antwort_erwartet;                            // nächster Schritt mit der Antwort ohne ACK
        /// <summary>
        /// False while searching; the first complete reply sets it and switches from the 15 s
        /// search with resends to a 2 s limit per command.
        /// </summary>
        private Boolean Sensor_gefunden;
        private Boolean Hinweis_Stromversorgung;                            // Hinweis "Strom einschalten" gezeigt
        /// <summary>
        /// Zeit_Start bounds the whole search; Zeit_Befehl is the time of the last byte sent and
        /// drives both the 250 ms resend and the 2 s reply limit.
        /// </summary>
        private DateTime Zeit_Start, Zeit_Befehl;
        /// <summary>
        /// Null until a sensor has identified itself in this run; it keeps its value after the port
        /// is closed, so Firmware_suchen can use it later.
        /// </summary>
        private string Geraet_Name;                                         // Kennung des zuletzt gefundenen Sensors
        private UInt16 Geraet_Firmware;
        /// <summary>
        /// 0 means no key; btnMinus, btnEnt, btnPlus and btnEsc send 1 to 4.
        /// </summary>
        private byte UniDisplay_Taste;
        /// <summary>
        /// Set after the first display has arrived; key buttons are refused until then.
        /// </summary>
        private Boolean UniDisplay_gestartet = false;

        public Form1()
        {
            // Sprache vor InitializeComponent festlegen: "de", "en" oder "" (Sprache des Systems)
            myEinstellungen.Language = SM_MicroVario_Tool.Properties.Settings.Default.Language;
            // Only "de" and "en" change the UI culture; any other value, including "", keeps the
            // system's culture.
            if (myEinstellungen.Language == "de" || myEinstellungen.Language == "en")
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(myEinstellungen.Language);
            }
            // Any UI language other than English uses row 0, the German texts.
            Sprache = (System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "en") ? 1 : 0;
            InitializeComponent();
            this.KeyPreview = true;
            timerSerial = new Timer(components);
            // A Windows Forms timer ticks on the UI thread, so the reply handlers may update
            // controls directly.
            timerSerial.Interval = 20;
            timerSerial.Tick += new System.EventHandler(this.timerSerial_Tick);
            // Ranges must exist before any Bereich call, and initConfiguration sets the controls
            // before disableFields locks the setting groups until a block is read or defaults are
            // loaded.
            putRanges();
            initConfiguration();
            disableFields();
            Assembly assembly = Assembly.GetExecutingAssembly();
            labelProductName.Text = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute))).Product;
            labelVersion.Text = String.Format(AppResources.L_Version, assembly.GetName().Version);
            labelCopyright.Text = ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute))).Copyright;
            textBoxBeschreibung.Text = ((AssemblyDescriptionAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyDescriptionAttribute))).Description;
            // The startup check runs with Update_interaktiv false, so only a found update is
            // reported.
            if (myEinstellungen.SearchForOnlineUpdate == "ja")
            {
                upctrlMain.checkForUpdates();                                   // leise: nur ein gefundenes Update wird gemeldet
            }
        }//Form1

        private void MemoWrite(TextBox memo, string text)
        {
            // Appends the text and a line break, so each call adds one line.
            memo.AppendText(text + Environment.NewLine);
        }//MemoWrite

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Preferences are saved first, then any running job is stopped and the port is closed.
            saveConfiguration();
            Job_beenden();
        }//Form1_FormClosing

        // ------------------------------------------------------------------------------------------
        // Programmeinstellungen, Programm-Update, Weblink
        // ------------------------------------------------------------------------------------------

        private void radioButtonSprache_CheckedChanged(object sender, EventArgs e)
        {
            // CheckedChanged fires for the button that loses its check as well; returning on it
            // handles each switch once.
            if (((RadioButton)sender).Checked == false) return;                // nur der neu gewählte Knopf zählt
            // If neither button is checked the language is "", meaning the system language at the
            // next start.
            string sprache = radioButtonDeutsch.Checked ? "de" : (radioButtonEnglisch.Checked ? "en" : "");
            // Choosing the language that is already set shows no restart message.
            if (sprache == myEinstellungen.Language) return;
            myEinstellungen.Language = sprache;
            MemoWrite(Memo1, AppResources.M_Sprache_Neustart);
        }//radioButtonSprache_CheckedChanged

        private void checkBoxSearchForOnlineUpdate_CheckedChanged(object sender, EventArgs e)
        {
            // Stored as "ja"/"nein"; initConfiguration and the constructor only test for "ja".
            myEinstellungen.SearchForOnlineUpdate = checkBoxSearchForOnlineUpdate.Checked ? "ja" : "nein";
        }//checkBoxSearchForOnlineUpdate_CheckedChanged

        private void checkBoxSearchForFirmwareUpdate_CheckedChanged(object sender, EventArgs e)
        {
            myEinstellungen.SearchForFirmwareUpdate = checkBoxSearchForFirmwareUpdate.Checked ? "ja" : "nein";
        }//checkBoxSearchForFirmwareUpdate_CheckedChanged

        private void btnRunUpdateInteractive_Click(object sender, EventArgs e)
        {
            // Set before the check so that upctrlMain_checkForUpdatesCompleted knows a user is
            // waiting for a result.
            Update_interaktiv = true;
            upctrlMain.checkForUpdates();
        }//btnRunUpdateInteractive_Click

        private void upctrlMain_updateFound(object sender, updateFoundEventArgs e)
        {
            // Reported for every check, silent or interactive.
            MemoWrite(Memo1, String.Format(AppResources.M_Update_gefunden, e.Version));
        }//upctrlMain_updateFound

        private void upctrlMain_checkForUpdatesCompleted(object sender, checkForUpdatesCompletedEventArgs e)
        {
            if (Update_interaktiv == true)
            {
                // Errors and "no update" are only reported for a check started by the button; the
                // flag is cleared either way.
                if (e.Error != null)
                {
                    MemoWrite(Memo1, String.Format(AppResources.M_Update_Fehler, e.Error.Message));
                }
                else if (e.UpdatesAvailable == false)
                {
                    MemoWrite(Memo1, AppResources.M_kein_Update);
                }
            }
            Update_interaktiv = false;
        }//upctrlMain_checkForUpdatesCompleted

        private void SM_weblink_Click(object sender, EventArgs e)
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // On Unix the link text is passed to xdg-open; elsewhere Process.Start hands
                    // it to the shell.
                    System.Diagnostics.Process.Start("xdg-open", SM_weblink.Text);   // Mono öffnet keine Adresse selbst
                }
                else
                {
                    System.Diagnostics.Process.Start(SM_weblink.Text);
                }
            }
            catch (Exception ex)
            {
                // A failure to start the program is written to Memo1 instead of being thrown.
                MemoWrite(Memo1, String.Format(AppResources.M_Weblink_Fehler, ex.Message));
            }
        }//SM_weblink_Click

        private void labelFrSky_ID_Click(object sender, EventArgs e)
        {
            // Das Label zeigt nur die FrSky-ID an, ein Klick darauf bewirkt nichts.
        }//labelFrSky_ID_Click

        // ------------------------------------------------------------------------------------------
        // Einstellungen: Formular lesen, Datei speichern und laden
        // ------------------------------------------------------------------------------------------

        /// <summary>
        /// Umkehrung von fillFields: Formular -> myEinstellungen.Einstellung. Felder ohne Steuerelement
        /// und Bits ohne Kästchen behalten ihren Wert; Werte mit Bereich aus putRanges bleiben darin.
        /// </summary>
        private void readFields()
        {
            // Einstellungen.struct_Einstellungen is a struct, so E is changed as a local copy and
            // written back as a whole at the end; fields not set here keep the values of the last
            // block.
            Einstellungen.struct_Einstellungen E = myEinstellungen.Einstellung;
            E.u8_Sprache = u8Convert(comboBoxSprache, myEinstellungen.Sprache);
            E.u16_Rx_Steuerung = u16Convert(comboBoxMin_Max_per_Rx, myEinstellungen.Min_Max_per_Rx);
            E.u16_Telemetrie_Auswahl = u16Convert(comboBoxTelemetrie_Auswahl, myEinstellungen.Telemetrie_Auswahl);
            // Display value times 10, rounded and clamped: 1.5 gives 15. The sink threshold has no
            // range in putRanges and is not clamped.
            E.u16_Vario_Schwelle_Steigen = (UInt16)Bereich(numericUpDownVarioSchwelle_Steigen, 10);
            E.u16_Vario_Schwelle_Sinken = (UInt16)Bereich(numericUpDownVarioSchwelle_Sinken, 10);
            // Inverse of fillFields: 1.5 gives (1.5 - 1) * 10 = 5. Math.Round on a decimal rounds
            // halves to the even number.
            E.u16_Vario_Faktor = (UInt16)Math.Round((numericUpDownVario_Faktor.Value - 1) * 10);
            E.u16_Vario_Ton = u16Convert(comboBoxVarioTon, myEinstellungen.Varioton);
            E.u16_Vario_Filter = u16Convert(comboBoxVarioFilter, myEinstellungen.Variofilter);
            E.u16_FrSky_Adresse = (UInt16)numericUpDownFrSky_Adresse.Value;
            E.u8_sanftes_Nullen_aus = u8Convert(comboBoxsanftesNullen, myEinstellungen.sanftes_Nullen_aus);
            E.u8_fixe_Seriennummer = (Byte)(checkBoxfixe_Seriennummer.Checked ? 1 : 0);
            E.u8_Robbe_T_Box = (Byte)(checkBoxRobbe_T_Box.Checked ? 1 : 0);
            // Inverted: a checked box stores 0 ("dead zone not off").
            E.u8_Totzone_HoTT_aus = (Byte)(checkBoxHoTT_Totzone.Checked ? 0 : 1);
            // The low four bits (mask 0x0F) are cleared and rebuilt from the four boxes; higher
            // bits keep their stored values.
            UInt16 alarme = (UInt16)(E.u16_Telemetrie_Alarme & ~0x0F);
            if (checkBoxHoehe.Checked) alarme |= (int)Einstellungen.TelemetrieAlarme.TEL_ALARM_HOEHE;
            if (checkBoxRxSpannung.Checked) alarme |= (int)Einstellungen.TelemetrieAlarme.TEL_ALARM_RX_SPANNUNG;
            if (checkBoxSpeedMax.Checked) alarme |= (int)Einstellungen.TelemetrieAlarme.TEL_ALARM_SPEED_MAX;
            if (checkBoxSpeedMin.Checked) alarme |= (int)Einstellungen.TelemetrieAlarme.TEL_ALARM_SPEED_MIN;
            E.u16_Telemetrie_Alarme = alarme;
            // Height with factor 1, clamped to 10..4000.
            E.i16_Hoehe_Alarm = (Int16)Bereich(numericUpDownHoehe, 1);
            // The speeds are cast without any range check.
            E.i16_Speed_Min_Alarm = (Int16)numericUpDownSpeedMin.Value;
            E.i16_Speed_Max_Alarm = (Int16)numericUpDownSpeedMax.Value;
            // Volts times 100, clamped to 300..800: 4.5 gives 450 and 9.0 gives 800.
            E.i16_Rx_Spannung_Alarm = (Int16)Bereich(numericUpDownRxSpannung, 100);
            E.u8_M_Link_Adresse_Vario = MLinkAdresseConvert(comboBoxMLinkAdresseVario.Text);
            E.u8_M_Link_Adresse_Hoehe = MLinkAdresseConvert(comboBoxMLinkAdresseHoehe.Text);
            E.u8_M_Link_Adresse_Hoehe_Max = MLinkAdresseConvert(comboBoxMLinkAdresseHoehe_Max.Text);
            E.u8_M_Link_Adresse_Hoehengewinn = MLinkAdresseConvert(comboBoxMLinkAdresseHoehengewinn.Text);
            E.u8_M_Link_Adresse_Speed = MLinkAdresseConvert(comboBoxMLinkAdresseSpeed.Text);
            E.u8_M_Link_Adresse_Speed_Max = MLinkAdresseConvert(comboBoxMLinkAdresseSpeed_Max.Text);
            E.u8_M_Link_Adresse_Rx_Spannung = MLinkAdresseConvert(comboBoxMLinkAdresseRx_Spannung.Text);
            E.u8_M_Link_Adresse_g_X = MLinkAdresseConvert(comboBoxMLinkAdresseAccX.Text);
            E.u8_M_Link_Adresse_g_Y = MLinkAdresseConvert(comboBoxMLinkAdresseAccY.Text);
            E.u8_M_Link_Adresse_g_Z = MLinkAdresseConvert(comboBoxMLinkAdresseAccZ.Text);
            // Ein gesetztes Bit blendet den Wert aus: EX1 bis EX12 sind die Bits 2 bis 4096
            CheckBox[] jeti = { checkBoxJetiEX1, checkBoxJetiEX2, checkBoxJetiEX3, checkBoxJetiEX4, checkBoxJetiEX5, checkBoxJetiEX6,
                                checkBoxJetiEX7, checkBoxJetiEX8, checkBoxJetiEX9, checkBoxJetiEX10, checkBoxJetiEX11, checkBoxJetiEX12 };
            for (int i = 0; i < jeti.Length; i++)
            {
                // 2 << i gives 2 for EX1 up to 4096 for EX12. A checked box clears its bit and an
                // unchecked one sets it; bit 1 and the bits above 4096 keep their value.
                UInt32 bit = (UInt32)2 << i;
                E.u32_Jeti_EX_Ausblenden = jeti[i].Checked ? (E.u32_Jeti_EX_Ausblenden & ~bit) : (E.u32_Jeti_EX_Ausblenden | bit);
            }
            CheckBox[] spektrum = { checkBoxSpektrum1, checkBoxSpektrum2, checkBoxSpektrum3 };
            for (int i = 0; i < spektrum.Length; i++)
            {
                // 1 << i gives 1, 2, 4, with the same inverted meaning.
                Byte bit = (Byte)(1 << i);
                E.u8_Spektrum_Sensoren = (Byte)(spektrum[i].Checked ? (E.u8_Spektrum_Sensoren & ~bit) : (E.u8_Spektrum_Sensoren | bit));
            }
            E.u8_Spektrum_Nummer = (Byte)numericUpDownSpektrumNummer.Value;
            // Only now does myEinstellungen see the changes; write and writefile serialize this
            // struct.
            myEinstellungen.Einstellung = E;
        }//readFields

        /// <summary>
        /// Wert des Felds in der gespeicherten Einheit (mal faktor), begrenzt auf den Bereich aus putRanges.
        /// </summary>
        private int Bereich(NumericUpDown feld, int faktor)
        {
            // Scales to the stored unit and rounds halves to even: 4.5 V with factor 100 gives
            // 450.
            int wert = (int)Math.Round(feld.Value * faktor);
            int min, max;
            if (getMinMax(feld.Name, out min, out max))
            {
                // Clamps only if putRanges lists the control: a climb threshold of 0 with factor
                // 10 gives 0 and becomes 1.
                wert = Math.Max(min, Math.Min(max, wert));
            }
            return wert;
        }//Bereich

        /// <summary>
        /// Dateidialog zeigen, der beim zuletzt benutzten Pfad beginnt.
        /// </summary>
        private DialogResult Datei_waehlen(FileDialog dialog, string filter, string pfad)
        {
            dialog.Filter = filter;
            // With no previous path the dialog opens at its default place; otherwise it starts in
            // that folder with that file name filled in.
            if (!String.IsNullOrEmpty(pfad))
            {
                dialog.InitialDirectory = Path.GetDirectoryName(pfad);
                dialog.FileName = Path.GetFileName(pfad);
            }
            return dialog.ShowDialog();
        }//Datei_waehlen

        private void btnEinstDateiSpeichern_Click(object sender, EventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            if (Datei_waehlen(dialog, AppResources.F_Setup_Datei, Name_Setup_Datei) != DialogResult.OK) return;
            // The file gets the current form values, not the block last read from the sensor.
            readFields();
            if (myEinstellungen.writefile(myEinstellungen, dialog.FileName))
            {
                // The remembered path changes only if writing succeeded.
                Name_Setup_Datei = dialog.FileName;
                MemoWrite(Memo1, String.Format(AppResources.M_Datei_gespeichert, dialog.FileName));
            }
            else
            {
                MemoWrite(Memo1, String.Format(AppResources.M_Datei_Fehler, dialog.FileName));
            }
        }//btnEinstDateiSpeichern_Click

        private void btnEinstDateiLaden_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            if (Datei_waehlen(dialog, AppResources.F_Setup_Datei, Name_Setup_Datei) != DialogResult.OK) return;
            // readfile fills myEinstellungen and returns null if it fails; in that case the form
            // keeps its old values.
            if (myEinstellungen.readfile(myEinstellungen, dialog.FileName) == null)
            {
                MemoWrite(Memo1, String.Format(AppResources.M_Datei_Fehler, dialog.FileName));
                return;
            }
            Name_Setup_Datei = dialog.FileName;
            // wie nach dem Lesen vom Sensor: der geladene Block geht durch getEinstellungen
            getEinstellungen(myEinstellungen.write(myEinstellungen));
            MemoWrite(Memo1, String.Format(AppResources.M_Datei_geladen, dialog.FileName));
        }//btnEinstDateiLaden_Click

        // ------------------------------------------------------------------------------------------
        // Serielle Verbindung zum Sensor (sensor-protocol.md)
        // ------------------------------------------------------------------------------------------

        private void btnCOM_Scannen_Click(object sender, EventArgs e)
        {
            string[] ports = SerialPort.GetPortNames();
            CCommPort.Items.Clear();
            // The list is replaced by the ports that exist right now.
            CCommPort.Items.AddRange(ports);
            if (ports.Length == 0)
            {
                MemoWrite(Memo1, AppResources.M_keine_Ports);
                return;
            }
            MemoWrite(Memo1, String.Format(AppResources.M_Ports_gefunden, String.Join(", ", ports)));
            // The current text is kept if that port still exists; otherwise the first port found
            // is selected.
            if (!ports.Contains(CCommPort.Text)) CCommPort.Text = ports[0];
        }//btnCOM_Scannen_Click

        private void btn_Verbinden_Click(object sender, EventArgs e)
        {
            if (openSerialPort(57600))
            {
                // A plain connect: Sensor_Kennung shows the identity, enables the setting buttons
                // and ends the job.
                Autoload_Wert = Autoload.AL_Suchen_Verbinden;
                Befehl_senden(Command.CP_LDR_Mode);
            }
        }//btn_Verbinden_Click

        /// <summary>
        /// Öffnet den Port aus CCommPort und beginnt die Suche nach dem Sensor. false, wenn der Port
        /// nicht geöffnet werden kann oder noch ein Auftrag läuft; der Grund steht in Memo1.
        /// </summary>
        private Boolean openSerialPort(int baud)
        {
            // A running timer means a job is in progress; a second job is refused so the two
            // cannot share the port.
            if (timerSerial.Enabled)
            {
                MemoWrite(Memo1, AppResources.M_beschaeftigt);
                return false;
            }
            Port = CCommPort.Text.Trim();
            try
            {
                // 8 data bits, no parity, one stop bit, no handshake.
                mySerialPort = new SerialPort(Port, baud, Parity.None, 8, StopBits.One);
                mySerialPort.Handshake = Handshake.None;
                mySerialPort.Open();
                // Old bytes are thrown away so they cannot be mistaken for the reply to the first
                // command.
                mySerialPort.DiscardInBuffer();
            }
            catch (Exception ex)
            {
                MemoWrite(Memo1, String.Format(AppResources.M_Port_nicht_geoeffnet, Port, ex.Message));
                // On failure Job_beenden closes whatever was opened and sets Autoload_Wert back to
                // AL_Bereit.
                Job_beenden();
                return false;
            }
            Empfang.Clear();
            Sensor_gefunden = false;
            Hinweis_Stromversorgung = false;
            Zeit_Start = DateTime.Now;
            // 41 = ACK + 40 identity bytes, which go to Sensor_Kennung.
            Erwartete_Bytes = 41;                                                   // ACK + Kennung
            Antwort_erwartet = Sensor_Kennung;
            return true;
        }//openSerialPort

        private void Befehl_senden(Command befehl)
        {
            try
            {
                // Sends one byte; a write error ends the job through Job_Fehler.
                mySerialPort.Write(new byte[] { (byte)befehl }, 0, 1);
            }
            catch (Exception ex)
            {
                Job_Fehler(ex.Message);
                return;
            }
            Zeit_Befehl = DateTime.Now;
            // Polling starts with the first search command; later commands find the timer already
            // running, and it keeps running until Job_beenden.
            if (Sensor_gefunden == false && timerSerial.Enabled == false)
            {
                timerSerial.Start();                                                // Suche läuft: Port abfragen
            }
        }//Befehl_senden

        /// <summary>
        /// Befehl mit Daten senden; die Antwort (ACK + antwortLaenge - 1 Bytes) geht an weiter.
        /// </summary>
        private void Anfrage(Command befehl, byte[] daten, int antwortLaenge, Action<byte[]> weiter)
        {
            // Buffer, length and continuation are reset before sending, so the reply lands in an
            // empty buffer and goes to the right handler. The continuation receives antwortLaenge
            // - 1 bytes: 193 gives a 192-byte block and 1 gives an empty array.
            Empfang.Clear();
            Erwartete_Bytes = antwortLaenge;
            Antwort_erwartet = weiter;
            Befehl_senden(befehl);
            if (daten != null && mySerialPort.IsOpen)
            {
                // Data follows the command byte directly.
                mySerialPort.Write(daten, 0, daten.Length);
            }
        }//Anfrage

        private void timerSerial_Tick(object sender, EventArgs e)
        {
            try
            {
                // Reads whatever has arrived since the last tick and appends it to Empfang.
                int anzahl = mySerialPort.BytesToRead;
                if (anzahl > 0)
                {
                    byte[] daten = new byte[anzahl];
                    anzahl = mySerialPort.Read(daten, 0, anzahl);
                    Empfang.AddRange(daten.Take(anzahl));
                }
                // A reply must start with ACK. A NAK after the sensor has been found ends the job;
                // any other first byte empties the buffer, which drops noise during the search.
                if (Empfang.Count > 0 && Empfang[0] != ACK)
                {
                    if (Empfang[0] == NAK && Sensor_gefunden)
                    {
                        Job_Fehler(AppResources.M_Fehler_NAK);
                        return;
                    }
                    Empfang.Clear();                                                // Störung während der Suche
                }
                if (Empfang.Count >= Erwartete_Bytes)
                {
                    // The leading ACK is skipped and exactly Erwartete_Bytes - 1 bytes are passed
                    // on; any bytes beyond that are discarded by the Clear.
                    byte[] antwort = Empfang.Skip(1).Take(Erwartete_Bytes - 1).ToArray();
                    Empfang.Clear();
                    Sensor_gefunden = true;
                    richTextBox_Hinweis_Stromversorgung.Visible = false;
                    labelBlinksignal.Visible = false;
                    // The continuation may start the next request through Anfrage or end the job,
                    // so this tick returns right after it.
                    Antwort_erwartet(antwort);
                    return;
                }
                if (Sensor_gefunden == false)
                {
                    // The search gives up after 15 s. Each resend starts on the first 20 ms tick
                    // at least 250 ms after the last send, and the first resend also shows the
                    // power-on hint.
                    if ((DateTime.Now - Zeit_Start).TotalSeconds > 15)
                    {
                        Job_Fehler(AppResources.M_Sensor_nicht_gefunden);
                    }
                    else if ((DateTime.Now - Zeit_Befehl).TotalMilliseconds >= 250)
                    {
                        if (Hinweis_Stromversorgung == false)
                        {
                            Hinweis_Stromversorgung = true;
                            richTextBox_Hinweis_Stromversorgung.Visible = true;
                            MemoWrite(Memo1, AppResources.M_Sensor_einschalten);
                        }
                        labelBlinksignal.Visible = !labelBlinksignal.Visible;
                        Befehl_senden(Command.CP_LDR_Mode);
                    }
                }
                else if ((DateTime.Now - Zeit_Befehl).TotalSeconds > 2)
                {
                    Job_Fehler(AppResources.M_keine_Antwort);
                }
            }
            catch (Exception ex)
            {
                // Any exception during polling, such as a port that has disappeared, ends the job
                // with its message.
                Job_Fehler(ex.Message);
            }
        }//timerSerial_Tick

        /// <summary>
        /// Auftrag beenden: Abfrage anhalten, Port schließen, Autoload in Ruhe.
        /// </summary>
        private void Job_beenden()
        {
            // Stops polling and frees the busy flag, so a continuation can start the next job
            // straight away. Sensor_gefunden is reset by openSerialPort, not here.
            timerSerial.Stop();
            if (mySerialPort != null && mySerialPort.IsOpen)
            {
                mySerialPort.Close();
            }
            Autoload_Wert = Autoload.AL_Bereit;
            Empfang.Clear();
            richTextBox_Hinweis_Stromversorgung.Visible = false;
            labelBlinksignal.Visible = false;
        }//Job_beenden

        private void Job_Fehler(string meldung)
        {
            // Also cancels a running silent update chain.
            Job_beenden();
            Silent_update = false;
            MemoWrite(Memo1, meldung);
        }//Job_Fehler

        private string Version_Text(UInt16 version)
        {
            // Version in hundredths: 123 gives "1.23", 105 gives "1.05", 7 gives "0.07".
            return (version / 100).ToString() + "." + (version % 100).ToString("00");
        }//Version_Text

        /// <summary>
        /// Kennung: Gerätename (32 Bytes ASCII), Seriennummer, Hardware-, Firmware- und Bootloaderversion.
        /// Danach der Schritt für Autoload_Wert.
        /// </summary>
        private void Sensor_Kennung(byte[] kennung)
        {
            // Layout of the 40 bytes: 0-31 name padded with zeros, 32 serial number, 34 hardware
            // version, 36 firmware version, 38 bootloader version, each read as UInt16 by
            // BitConverter in the machine's byte order.
            Geraet_Name = Encoding.ASCII.GetString(kennung, 0, 32).TrimEnd('\0');
            Geraet_Firmware = BitConverter.ToUInt16(kennung, 36);
            label_Geraet.Text = String.Format(AppResources.L_Geraet, Geraet_Name);
            label_Seriennummer.Text = String.Format(AppResources.L_Seriennummer, BitConverter.ToUInt16(kennung, 32));
            label_Hardware_Version.Text = String.Format(AppResources.L_Hardware_Version, Version_Text(BitConverter.ToUInt16(kennung, 34)));
            label_Firmware_Version.Text = String.Format(AppResources.L_Firmware_Version, Version_Text(Geraet_Firmware));
            label_Bootloader_Version.Text = String.Format(AppResources.L_Bootloader_Version, Version_Text(BitConverter.ToUInt16(kennung, 38)));
            switch (Autoload_Wert)
            {
                case Autoload.AL_Suchen_Verbinden:
                    // The job ends before the buttons are enabled, so a firmware update started
                    // below can open the port again.
                    Job_beenden();
                    MemoWrite(Memo1, String.Format(AppResources.M_Sensor_gefunden, Geraet_Name));
                    btnEinstLaden.Enabled = true;
                    btnEinstSichern.Enabled = true;
                    btnEinstDefault.Enabled = true;
                    btnEinstDateiSpeichern.Enabled = true;
                    // Only with the preference set, and only if Firmware_suchen finds a newer file
                    // and the user agrees. The chain then runs programming, Programmierung_fertig,
                    // the settings read and the default write, and Einstellungen_gesendet ends it.
                    if (myEinstellungen.SearchForFirmwareUpdate == "ja" && Firmware_suchen()
                        && MessageBox.Show(AppResources.Q_Firmware_programmieren, this.Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        Silent_update = true;
                        button_Programmieren_Click(this, EventArgs.Empty);
                    }
                    break;
                case Autoload.AL_Suchen_Einstellungen_Lesen:
                    // 193 = ACK + 192-byte settings block.
                    Anfrage(Command.CP_Einstellungen_Lesen, null, 193, Einstellungen_empfangen);
                    break;
                case Autoload.AL_Suchen_Einstellungen_Schreiben:
                    // The block follows the command byte; the reply is a single ACK.
                    Anfrage(Command.CP_Einstellungen_Schreiben, Puffer_Einstellungen_Senden, 1, Einstellungen_gesendet);
                    break;
                case Autoload.AL_Suchen_Programmieren:
                    // Existing code is invalidated first; its ACK starts the page loop at page 0.
                    Anfrage(Command.CP_Invalidate, null, 1, antwort => Seite_senden(0));
                    break;
                case Autoload.AL_Suchen_UniDisplay:
                    // The key byte follows the command; the reply is ACK plus 64 display
                    // characters.
                    Anfrage(Command.CP_UniDisplay, new byte[] { UniDisplay_Taste }, 65, Display_empfangen);
                    break;
                default:
                    Job_beenden();
                    break;
            }
        }//Sensor_Kennung

        private void Einstellungen_empfangen(byte[] block)
        {
            // Closes the port first so that Job_Fehler or the chained write can run without the
            // busy check refusing it.
            Job_beenden();
            if (getEinstellungen(block) == false)
            {
                Job_Fehler(AppResources.M_falsche_Checksumme);
                return;
            }
            // getEinstellungen did not fill the form during a silent update; the defaults are
            // loaded and then written, and Einstellungen_gesendet finishes the chain.
            if (Silent_update == true)
            {
                // stilles Update: Grundeinstellungen in den Sensor schreiben
                defaultEinstellungen();
                btnEinstSichern_Click(this, EventArgs.Empty);
                return;
            }
            MemoWrite(Memo1, AppResources.M_Einstellungen_gelesen);
        }//Einstellungen_empfangen

        private void Einstellungen_gesendet(byte[] antwort)
        {
            Job_beenden();
            MemoWrite(Memo1, AppResources.M_Einstellungen_geschrieben);
            // The sensor now holds the form's values, so the edit marker is cleared.
            myEinstellungen.Changed = false;
            btnEinstSichern.BackColor = System.Drawing.Color.SteelBlue;
            if (Silent_update == true)
            {
                Silent_update = false;
                MemoWrite(Memo1, AppResources.M_Silent_update_fertig);
            }
        }//Einstellungen_gesendet

        // ------------------------------------------------------------------------------------------
        // Firmware: Datei wählen, neuere Firmware suchen, programmieren
        // ------------------------------------------------------------------------------------------

        /// <summary>
        /// Kopf einer Firmware-Datei: Gerätename (32 Bytes ASCII, mit Nullen aufgefüllt), Firmwareversion (UInt16).
        /// </summary>
        private Boolean Firmware_Kopf_lesen(string pfad, out string name, out UInt16 version)
        {
            name = "";
            version = 0;
            try
            {
                byte[] daten = File.ReadAllBytes(pfad);
                // Fewer than 34 bytes cannot hold the header; a name that is empty after trimming
                // is also rejected, and read errors give false.
                if (daten.Length < 34) return false;
                name = Encoding.ASCII.GetString(daten, 0, 32).TrimEnd('\0');
                version = BitConverter.ToUInt16(daten, 32);
                return name.Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }//Firmware_Kopf_lesen

        private void Firmware_anzeigen(string pfad, string name, UInt16 version)
        {
            // The shown file becomes the one button_Programmieren_Click programs and the one saved
            // as PathToIni.
            Name_Firmware_Datei = pfad;
            EPicSource.Text = pfad;
            label_Datei_Geraete_String.Text = name;
            label_Datei_Version.Text = Version_Text(version);
        }//Firmware_anzeigen

        private void BPicSourceClick(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            if (Datei_waehlen(dialog, AppResources.F_Firmware_Datei, Name_Firmware_Datei) != DialogResult.OK) return;
            string name;
            UInt16 version;
            if (Firmware_Kopf_lesen(dialog.FileName, out name, out version))
            {
                Firmware_anzeigen(dialog.FileName, name, version);
            }
            else
            {
                MemoWrite(Memo1, String.Format(AppResources.M_keine_Firmware_Datei, dialog.FileName));
            }
        }//BPicSourceClick

        private void btnSearchFirmwareUpdate_Click(object sender, EventArgs e)
        {
            Firmware_suchen();
        }//btnSearchFirmwareUpdate_Click

        /// <summary>
        /// Sucht im Ordner Firmware neben der .exe die neueste Datei für den verbundenen Sensor und
        /// zeigt sie an. true, wenn sie neuer ist als die Firmware des Sensors.
        /// </summary>
        private Boolean Firmware_suchen()
        {
            // Needs an identity from a connect or another job earlier in this run.
            if (Geraet_Name == null)
            {
                MemoWrite(Memo1, AppResources.M_kein_Sensor);
                return false;
            }
            // Looks in a folder named Firmware next to the program's assembly.
            string ordner = Path.Combine(Path.GetDirectoryName(typeof(Form1).Assembly.Location), "Firmware");
            string beste = null;
            UInt16 besteVersion = 0;
            if (Directory.Exists(ordner))
            {
                foreach (string datei in Directory.GetFiles(ordner))
                {
                    string name;
                    UInt16 version;
                    // The header name must equal the sensor name exactly, and the highest version
                    // wins; with equal versions the first file found stays. Example: files 110 and
                    // 112 against a sensor at 111 pick 112 and return true.
                    if (Firmware_Kopf_lesen(datei, out name, out version) && name == Geraet_Name && (beste == null || version > besteVersion))
                    {
                        beste = datei;
                        besteVersion = version;
                    }
                }
            }
            if (beste == null)
            {
                MemoWrite(Memo1, String.Format(AppResources.M_keine_Firmware_gefunden, Geraet_Name));
                return false;
            }
            Firmware_anzeigen(beste, Geraet_Name, besteVersion);
            // An equal or older best file is still shown, but reported as current and answered
            // with false.
            if (besteVersion > Geraet_Firmware)
            {
                MemoWrite(Memo1, String.Format(AppResources.M_Firmware_neuer, Version_Text(besteVersion), Version_Text(Geraet_Firmware)));
                return true;
            }
            MemoWrite(Memo1, String.Format(AppResources.M_Firmware_aktuell, Version_Text(Geraet_Firmware)));
            return false;
        }//Firmware_suchen

        private void button_Programmieren_Click(object sender, EventArgs e)
        {
            // A missing file also cancels a silent update, so the chain stops here.
            if (String.IsNullOrEmpty(Name_Firmware_Datei) || !File.Exists(Name_Firmware_Datei))
            {
                Silent_update = false;
                MemoWrite(Memo1, String.Format(AppResources.M_keine_Firmware_Datei, Name_Firmware_Datei));
                return;
            }
            // The whole file, header included, is sent from offset 0.
            Firmware_Daten = File.ReadAllBytes(Name_Firmware_Datei);
            progressBar1.Value = 0;
            label_Prozent.Text = "0 %";
            if (openSerialPort(57600))
            {
                Autoload_Wert = Autoload.AL_Suchen_Programmieren;
                Befehl_senden(Command.CP_LDR_Mode);
            }
        }//button_Programmieren_Click

        /// <summary>
        /// Daten für CP_New_Code: Seitennummer (UInt16), 64 Bytes der Datei (die letzte Seite mit 0xFF
        /// aufgefüllt), CRC über diese 66 Bytes (UInt16).
        /// </summary>
        private byte[] Firmware_Seite(int seite)
        {
            // 68 bytes: page number low byte first, then 64 file bytes, then the CRC low byte
            // first. Page 3 covers file bytes 192 to 255 and starts with 3, 0.
            byte[] daten = new byte[68];
            daten[0] = (byte)seite;
            daten[1] = (byte)(seite >> 8);
            for (int i = 0; i < 64; i++)
            {
                int stelle = seite * 64 + i;
                // Bytes past the end of the file are filled with 0xFF: a 100-byte file gives page
                // 1 with bytes 64 to 99 and then 28 times 0xFF.
                daten[2 + i] = (stelle < Firmware_Daten.Length) ? Firmware_Daten[stelle] : (byte)0xFF;
            }
            // The CRC covers the page number and the data, the first 66 bytes, computed with a
            // zero start value.
            UInt16 crc = new Crc16Ccitt(InitialCrcValue.Zeros).ComputeChecksum(daten.Take(66).ToArray());
            daten[66] = (byte)crc;
            daten[67] = (byte)(crc >> 8);
            return daten;
        }//Firmware_Seite

        private void Seite_senden(int seite)
        {
            // Pages rounded up: 100 bytes give 2 pages, 64 bytes give 1.
            int seiten = (Firmware_Daten.Length + 63) / 64;
            // Progress before sending this page: page 1 of 2 shows half the bar and "50 %".
            progressBar1.Value = seite * progressBar1.Maximum / seiten;
            label_Prozent.Text = (seite * 100 / seiten).ToString() + " %";
            if (seite < seiten)
            {
                // The next page is sent only after this page's ACK, and each send restarts the 2 s
                // reply limit.
                Anfrage(Command.CP_New_Code, Firmware_Seite(seite), 1, antwort => Seite_senden(seite + 1));
            }
            else
            {
                // After the last page CP_Reset is sent, and its ACK leads to
                // Programmierung_fertig.
                Anfrage(Command.CP_Reset, null, 1, Programmierung_fertig);
            }
        }//Seite_senden

        private void Programmierung_fertig(byte[] antwort)
        {
            Job_beenden();
            MemoWrite(Memo1, AppResources.M_Programmierung_fertig);
            if (Silent_update == true)
            {
                // In the silent chain the settings are read next; Einstellungen_empfangen then
                // writes the defaults.
                btnEinstLaden_Click(this, EventArgs.Empty);                     // weiter mit Lesen und Grundeinstellungen
            }
        }//Programmierung_fertig

        // ------------------------------------------------------------------------------------------
        // UniDisplay
        // ------------------------------------------------------------------------------------------

        private void btnUniDisplay_Click(object sender, EventArgs e)
        {
            // Key 0 only fetches the display and unlocks the key buttons.
            UniDisplay_abfragen(0);
        }//btnUniDisplay_Click

        private void btnMinus_Click(object sender, EventArgs e)
        {
            UniDisplay_Taste_senden(1);
        }//btnMinus_Click

        private void btnEnt_Click(object sender, EventArgs e)
        {
            UniDisplay_Taste_senden(2);
        }//btnEnt_Click

        private void btnPlus_Click(object sender, EventArgs e)
        {
            UniDisplay_Taste_senden(3);
        }//btnPlus_Click

        private void btnEsc_Click(object sender, EventArgs e)
        {
            UniDisplay_Taste_senden(4);
        }//btnEsc_Click

        private void UniDisplay_Taste_senden(byte taste)
        {
            // Keys are refused until one display has been received.
            if (UniDisplay_gestartet == false)
            {
                MemoWrite(Memo1, AppResources.M_UniDisplay_starten);
                return;
            }
            // Each key press is a complete job: open the port, search, identify, send the key,
            // receive the display, close the port.
            UniDisplay_abfragen(taste);
        }//UniDisplay_Taste_senden

        private void UniDisplay_abfragen(byte taste)
        {
            // Stored for Sensor_Kennung, which sends it after the identity.
            UniDisplay_Taste = taste;
            if (openSerialPort(57600))
            {
                Autoload_Wert = Autoload.AL_Suchen_UniDisplay;
                Befehl_senden(Command.CP_LDR_Mode);
            }
        }//UniDisplay_abfragen

        /// <summary>
        /// Anzeige: 64 Zeichen, 4 Zeilen zu 16 Zeichen.
        /// </summary>
        private void Display_empfangen(byte[] anzeige)
        {
            Job_beenden();
            string text = Encoding.ASCII.GetString(anzeige);
            // The 64 characters become four lines of 16: characters 0-15, 16-31, 32-47 and 48-63.
            textBox1.Text = String.Join("\n", Enumerable.Range(0, 4).Select(i => text.Substring(i * 16, 16)).ToArray());
            UniDisplay_gestartet = true;
        }//Display_empfangen

        private void Form1_KeyDown(object sender, KeyEventArgs e)
        {
            // Keys are mapped only while the COM tab is selected.
            if (tabControl1.SelectedTab != tabPageCOM) return;
            switch (e.KeyCode)
            {
                case Keys.Left:
                case Keys.Subtract:
                    btnMinus.PerformClick();
                    break;
                case Keys.Enter:
                    btnEnt.PerformClick();
                    break;
                case Keys.Right:
                case Keys.Add:
                    btnPlus.PerformClick();
                    break;
                case Keys.Escape:
                    btnEsc.PerformClick();
                    break;
                default:
                    // Keys that are not mapped return without setting Handled, so normal
                    // processing goes on.
                    return;
            }
            e.Handled = true;
        }//Form1_KeyDown

        /// <summary>
        /// Pfeiltasten und Enter erreichen KeyDown nicht, wenn ein Knopf den Fokus hat (sie bewegen den
        /// Fokus bzw. klicken den Knopf); darum gehen die Tasten hier zuerst an Form1_KeyDown.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            KeyEventArgs e = new KeyEventArgs(keyData);
            Form1_KeyDown(this, e);
            // Mapped keys return true, which suppresses moving the focus, clicking the focused
            // button and the Escape handling; all other keys go on to the base class.
            return e.Handled || base.ProcessCmdKey(ref msg, keyData);
        }//ProcessCmdKey

    }//class
}//namespace
