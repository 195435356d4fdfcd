using System.Management;
using System.IO.Ports;
using System;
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
        private void btnSave_Click(object sender, EventArgs e)                                  // Wird aufgerufen, für alle Buttons, die nur Einstellungen speichern, nicht neu einlesen! 
        {
            saveConfiguration();                                                                // Änderungen anspeichern!!
        }//btnConfigSave_Click

        private void initConfiguration()
        {
            Settings Local_Settings = SM_MicroVario_Tool.Properties.Settings.Default;           // Initialisierung der Parameter mit den Ini Daten
            Name_Firmware_Datei = Local_Settings.PathToIni;
            Name_Setup_Datei = Local_Settings.PathToSetup;
            Port = Local_Settings.Port;
            CCommPort.Text = Port;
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
            // The port is taken from the combo box text rather than from the Port field, so an
            // unconfirmed edit is still saved.
            Local_Settings.Port = CCommPort.Text;                                               // Alle Initialisierungsparameter in ?Ini Datei schreiben
            Local_Settings.PathToIni = Name_Firmware_Datei;
            Local_Settings.PathToSetup = Name_Setup_Datei;

            //send decision language for self-declaration
            Local_Settings.Language = myEinstellungen.Language;
            Local_Settings.SearchForOnlineUpdate = myEinstellungen.SearchForOnlineUpdate;
            Local_Settings.SearchForFirmwareUpdate = myEinstellungen.SearchForFirmwareUpdate;

            // Nothing is written to disk until Save is called; the assignments above only change
            // the settings in memory.
            Local_Settings.Save();                                                              // and save!!

        }//saveConfiguration

        /* Via ? Check ob Puffer ein gültigen Einstellungsbloc enthält!
         * - Einstellung_Gueltig ist TRUE, wenn gültiger Einstellungsbloc eingelesen werden konnte!
         * - Ansonsten false 
         * - Parameter für Einstellungsbloc (Name Default) */
        private Boolean getEinstellungen(byte[] Puffer)
        {
            // A null result means the buffer held no valid settings block; the form is then left
            // unchanged and false is returned.
            var help = myEinstellungen.convert(myEinstellungen, Puffer);
            if (help != null)
            {
                enableFields();
                fillFields();
                // This comes after fillFields because fillFields ends by calling the change
                // handlers, which set Changed to true and colour the button red. Resetting here
                // leaves a freshly read block marked as unchanged.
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
            // 16 is the marker for an unused M-Link address and is shown as "--".
            // MLinkAdresseConvert maps "--" and "" back to 16.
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
                return (AppResources.E_RXein);
            }
            else
            {
                return (Convert.ToString(Convert.ToDouble(p) / 10.0));
            }
        }

        private string convertVarioTon(UInt16 ton)
        {
            return (myEinstellungen.Varioton[Sprache, ton]);
        }//convertVarioTon

        private string convertSprache(UInt16 auswahl)
        {
            return (myEinstellungen.Sprache[Sprache, auswahl]);
        }//convertSprache

        private string convertVarioFilter(UInt16 filter)
        {
            // An out-of-range filter index gives an empty combo box text instead of an exception.
            try
            {
                return (myEinstellungen.Variofilter[Sprache, filter]);
            }
            catch
            {
                return ("");
            }
        }//convertVarioFilter

        private string convertVarioausbeiMotor(UInt16 modus)
        {
            // The indices here are in the order [modus, Sprache], unlike the other tables, which
            // are indexed [Sprache, value].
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
                // The table is indexed from 1, so a value of 1 reads entry 0. A value of 0 or one
                // past the table end throws and is shown as an empty string.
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

        /// <summary>
        /// These limits are looked up by control name through getMinMax.
        /// </summary>
        private void putRanges()
        {
            //minimum and maximum values
            var range = new MinMax(this.numericUpDownHoehe.Name, 10, 4000);
            _minmax.Add(range);
            range = new MinMax(this.numericUpDownRxSpannung.Name, 300, 800);
            _minmax.Add(range);
            range = new MinMax(this.numericUpDownVarioSchwelle_Steigen.Name, 1, 50);
            _minmax.Add(range);
        }//putRanges

        private void defaultEinstellungen()
        {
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
            numericUpDownVarioSchwelle_Steigen.Value = (decimal)0.0;
            numericUpDownVarioSchwelle_Sinken.Value = (decimal)0.0;
            numericUpDownVario_Faktor.Value = (decimal)1.0;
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
            checkBoxHoTT_Totzone.Checked = true;
            checkBoxHoehe.Checked = false;
            checkBoxSpeedMin.Checked = false;
            checkBoxSpeedMax.Checked = false;
            checkBoxRxSpannung.Checked = false;
            numericUpDownHoehe.Value = (decimal)200;
            numericUpDownSpeedMin.Value = (decimal)30;
            numericUpDownSpeedMax.Value = (decimal)200;
            numericUpDownRxSpannung.Value = (decimal)4.5;
            comboBoxMLinkAdresseVario.Text = "7";
            comboBoxMLinkAdresseHoehe.Text = "6";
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
            readFields();
            Puffer_Einstellungen_Senden = myEinstellungen.write(myEinstellungen);
            // A null buffer means the settings could not be serialized; nothing is sent.
            if (Puffer_Einstellungen_Senden != null)
            {
                // The sensor is contacted at 57600 baud. The write is started by putting the
                // loader into mode and setting Autoload_Wert, so the actual send happens later in
                // the autoload sequence.
                if (openSerialPort(57600))
                {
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
            if (p == "--" || p == "")
            {
                return 16;
            }
            else
            {
                return (Convert.ToByte(p));
            }
        }

        private UInt16 AutostartRxConvert(string p)
        {
            if (p == AppResources.E_RXein)
            {
                return 20;
            }
            else
            {
                // This is the reverse of ConvertAutostartRx: "4.5" becomes 45. Text that is not a
                // number throws here.
                return (Convert.ToUInt16(Convert.ToDouble(p) * 10));
            }
        }

        /// <summary>
        /// Returns the column index of the combo text in the row for the current language. Text not
        /// found gives 0, which cannot be told apart from a match on the first entry.
        /// </summary>
        private UInt16 u16Convert(ComboBox cb, String[,] strings)
        {
            UInt16 count = 0;
            for (int i = 0; i <= strings.GetUpperBound(1); i++)
            {
                if (strings[Sprache, i] == cb.Text)
                {
                    return (Convert.ToUInt16(count));
                }
                count++;
            }
            return ((UInt16)0);

        }//u16Convert

        /// <summary>
        /// Same lookup as u16Convert but as a byte. More than 256 columns would overflow the
        /// counter.
        /// </summary>
        private byte u8Convert(ComboBox cb, String[,] strings)
        {
            byte count = 0;
            for (int i = 0; i <= strings.GetUpperBound(1); i++)
            {
                if (strings[Sprache, i] == cb.Text)
                {
                    return (Convert.ToByte(count));
                }
                count++;
            }
            return ((byte)0);
        }//u8Convert

        private void btnEinstDefault_Click(object sender, EventArgs e)
        {
            defaultEinstellungen();
            MemoWrite(Memo1, AppResources.M_Grundeinstellungen_geladen);
            btnEinstSichern.Enabled = true;
            this.groupBoxAllgemein.Enabled = true;
            this.groupBoxAlarme.Enabled = true;

        }//btnEinstDefault_Click

        private void btnEinstLaden_Click(object sender, EventArgs e)
        {
            if (openSerialPort(57600))
            {
                Autoload_Wert = Autoload.AL_Suchen_Einstellungen_Lesen;
                Befehl_senden(Command.CP_LDR_Mode);
            }
        }//btnEinstLaden_Click

        private void btnEinstAbbruch_Click(object sender, EventArgs e)
        {
            // This exits the whole application without any save.
            Application.Exit();
        }//btnEinstAbbruch_Click

        private void textChanged(object sender, System.EventArgs e)
        {
            if (Events_starten == true)
            {
                // The type is matched by its full name, so controls derived from these types fall
                // through every check. A TextBox counts only when edited by the user, and a
                // MaskedTextBox only when its mask is full.
                string variable = sender.GetType().ToString();
                if (variable == "System.Windows.Forms.TextBox" && ((TextBox)sender).Modified == true)
                {
                    myEinstellungen.Changed = true;
                    btnEinstSichern.BackColor = System.Drawing.Color.Red;
                }
                if (variable == "System.Windows.Forms.MaskedTextBox" && ((MaskedTextBox)sender).MaskFull == true)
                {
                    myEinstellungen.Changed = true;
                    btnEinstSichern.BackColor = System.Drawing.Color.Red;
                }
                if (variable == "System.Windows.Forms.ComboBox")
                {
                    ComboBox cb = (ComboBox)sender;
                    myEinstellungen.Changed = true;
                    btnEinstSichern.BackColor = System.Drawing.Color.Red;
                }
                //Sensortyp wechseln? Mögliche EInstellungen prüfen
                labelFutabaSlots.Visible = false;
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
                        // Seven start slots are listed. A value of 0 or 255 is shown as "-", and
                        // the slots are joined with " | ".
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
                        // An address of 0 counts as empty and is replaced by the reset address.
                        // The struct is copied, changed and assigned back because Einstellung is
                        // handled as a copy.
                        if (myEinstellungen.Einstellung.u8_P2Bus_Adresse == 0) //reset address if empty
                        {
                            Einstellungen.struct_Einstellungen Einstellung_temp = myEinstellungen.Einstellung;
                            Einstellung_temp.u8_P2Bus_Adresse = P2BUS_SENSOR_RESET_ADDRESS;
                            myEinstellungen.Einstellung = Einstellung_temp;
                        }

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
                myEinstellungen.Changed = true;
                btnEinstSichern.BackColor = System.Drawing.Color.Red;
                //zähle, wieviele Jeti Werte angezikt wurden
                int myEXacitv = 0;
                foreach (Control crt in groupBoxJetiEXWerte.Controls)
                {
                    if (crt is CheckBox)
                    {
                        CheckBox mycrt = crt as CheckBox;
                        if (mycrt.Checked == true)
                        {
                            myEXacitv++;
                        }
                    }
                }
                // The label uses the plural text for counts above 1, so 0 also gets the singular
                // text.
                labelJetiEXWerteaktiviert.Text = myEXacitv.ToString() + " " + ((myEXacitv > 1) ? AppResources.M_Werte_aktiviert : AppResources.M_Wert_aktiviert);
            }
        }//CheckStateChanged

        private void numericUpDownChanged(object sender, System.EventArgs e)
        {
            if (Events_starten == true)
            {
                myEinstellungen.Changed = true;
                btnEinstSichern.BackColor = System.Drawing.Color.Red;
                // The label is refreshed on any numeric change. For the PowerBox case, textChanged
                // later overwrites it with the address text.
                labelFrSky_ID.Text = "ID (0x" + convertFrSky_Adresse((UInt16)numericUpDownFrSky_Adresse.Value) + ")";
            }
        }//numericUpDownChanged

        /// <summary>
        /// Returns false with 0 and 0 when no range is registered for the control name.
        /// </summary>
        private Boolean getMinMax(string boxname, out int min, out int max)
        {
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
            this.groupBoxAllgemein.Enabled = false;
            this.groupBoxAlarme.Enabled = false;
            this.groupBoxM_Link_Adressen.Enabled = false;
            this.groupBoxTelemetrie_Auswahl.Enabled = false;
            this.groupBoxJetiEXWerte.Enabled = false;
        }//disableFields

        private void enableFields()
        {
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
                    // not mark the settings as changed or turn the save button red. Any exception
                    // before line 723 skips the re-enable here; the catch block turns it back on.
                    Events_starten = false;
                    comboBoxSprache.Text = convertSprache(myEinstellungen.Einstellung.u8_Sprache);
                    comboBoxMin_Max_per_Rx.Text = convertMin_Max_per_Rx(myEinstellungen.Einstellung.u16_Rx_Steuerung);
                    comboBoxTelemetrie_Auswahl.Text = convertTelemetrie_Auswahl(myEinstellungen.Einstellung.u16_Telemetrie_Auswahl);
                    // The thresholds are stored in tenths, so a stored 15 shows as 1.5.
                    numericUpDownVarioSchwelle_Steigen.Value = (decimal)(myEinstellungen.Einstellung.u16_Vario_Schwelle_Steigen * 0.1);
                    numericUpDownVarioSchwelle_Sinken.Value = (decimal)(myEinstellungen.Einstellung.u16_Vario_Schwelle_Sinken * 0.1);
                    // The factor is stored as tenths above 1, so a stored 5 shows as 1.5 and a
                    // stored 0 shows as 1.0.
                    numericUpDownVario_Faktor.Value = (decimal)(myEinstellungen.Einstellung.u16_Vario_Faktor * 0.1 + 1);
                    comboBoxVarioTon.Text = convertVarioTon(myEinstellungen.Einstellung.u16_Vario_Ton);
                    comboBoxVarioFilter.Text = convertVarioFilter(myEinstellungen.Einstellung.u16_Vario_Filter);
                    // A stored 0 is treated as unset and shown as 20.
                    if (myEinstellungen.Einstellung.u16_FrSky_Adresse == 0)
                    {
                        numericUpDownFrSky_Adresse.Value = 20;  //default Adress
                    }
                    else
                    {
                        numericUpDownFrSky_Adresse.Value = (decimal)myEinstellungen.Einstellung.u16_FrSky_Adresse;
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
                    // The stored flag is inverted: 1 switches the dead zone off, so the box is
                    // checked only when the flag is not 1.
                    if (myEinstellungen.Einstellung.u8_Totzone_HoTT_aus == 1)
                    {
                        checkBoxHoTT_Totzone.Checked = false;
                    }
                    else
                    {
                        checkBoxHoTT_Totzone.Checked = true;
                    }
                    // Alarm bits: 1 is height, 2 is Rx voltage, 4 is maximum speed and 8 is
                    // minimum speed. The checks below are not in bit order.
                    if ((myEinstellungen.Einstellung.u16_Telemetrie_Alarme & (UInt16)1) > 0)
                    {
                        checkBoxHoehe.Checked = true;
                    }
                    else
                    {
                        checkBoxHoehe.Checked = false;
                    }
                    if ((myEinstellungen.Einstellung.u16_Telemetrie_Alarme & (UInt16)8) > 0)
                    {
                        checkBoxSpeedMin.Checked = true;
                    }
                    else
                    {
                        checkBoxSpeedMin.Checked = false;
                    }
                    if ((myEinstellungen.Einstellung.u16_Telemetrie_Alarme & (UInt16)4) > 0)
                    {
                        checkBoxSpeedMax.Checked = true;
                    }
                    else
                    {
                        checkBoxSpeedMax.Checked = false;
                    }
                    if ((myEinstellungen.Einstellung.u16_Telemetrie_Alarme & (UInt16)2) > 0)
                    {
                        checkBoxRxSpannung.Checked = true;
                    }
                    else
                    {
                        checkBoxRxSpannung.Checked = false;

                    }
                    numericUpDownHoehe.Value = (decimal)myEinstellungen.Einstellung.i16_Hoehe_Alarm;
                    // A stored 0 is treated as unset, so the minimum speed falls back to 30 and
                    // the maximum speed below falls back to 200.
                    if (myEinstellungen.Einstellung.i16_Speed_Min_Alarm == 0)
                    {
                        numericUpDownSpeedMin.Value = 30;
                    }
                    else
                    {
                        numericUpDownSpeedMin.Value = (decimal)myEinstellungen.Einstellung.i16_Speed_Min_Alarm;
                    }
                    if (myEinstellungen.Einstellung.i16_Speed_Max_Alarm == 0)
                    {
                        numericUpDownSpeedMax.Value = 200;
                    }
                    else
                    {
                        numericUpDownSpeedMax.Value = (decimal)myEinstellungen.Einstellung.i16_Speed_Max_Alarm;
                    }
                    // The voltage alarm is stored in hundredths, so a stored 450 shows as 4.50.
                    numericUpDownRxSpannung.Value = (decimal)(myEinstellungen.Einstellung.i16_Rx_Spannung_Alarm * 0.01);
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
                    // Each set bit hides a value, so a checkbox is checked when its bit is clear.
                    // Bit 1 is never tested; EX1 to EX12 use bits 2 to 4096.
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & (UInt32)2) > 0)
                    {
                        checkBoxJetiEX1.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX1.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & (UInt32)4) > 0)
                    {
                        checkBoxJetiEX2.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX2.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & (UInt32)8) > 0)
                    {
                        checkBoxJetiEX3.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX3.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & (UInt32)16) > 0)
                    {
                        checkBoxJetiEX4.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX4.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & (UInt32)32) > 0)
                    {
                        checkBoxJetiEX5.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX5.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & (UInt32)64) > 0)
                    {
                        checkBoxJetiEX6.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX6.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & (UInt32)128) > 0)
                    {
                        checkBoxJetiEX7.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX7.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & (UInt32)256) > 0)
                    {
                        checkBoxJetiEX8.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX8.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & (UInt32)512) > 0)
                    {
                        checkBoxJetiEX9.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX9.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & (UInt32)1024) > 0)
                    {
                        checkBoxJetiEX10.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX10.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & (UInt32)2048) > 0)
                    {
                        checkBoxJetiEX11.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX11.Checked = true;
                    }
                    if ((myEinstellungen.Einstellung.u32_Jeti_EX_Ausblenden & (UInt32)4096) > 0)
                    {
                        checkBoxJetiEX12.Checked = false;
                    }
                    else
                    {
                        checkBoxJetiEX12.Checked = true;
                    }

                    // As with Jeti EX, a set bit means the Spektrum value is off. Bits 1, 2 and 4
                    // map to boxes 1 to 3.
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
                    numericUpDownSpektrumNummer.Value = (decimal)myEinstellungen.Einstellung.u8_Spektrum_Nummer;

                    // Events are re-enabled before the three handlers are called by hand, because
                    // each handler returns early while Events_starten is false. The calls refresh
                    // the FrSky ID label, the Jeti EX count and the protocol-specific visibility
                    // once after filling.
                    Events_starten = true;
                    numericUpDownChanged(this, new System.EventArgs());
                    CheckStateChanged(this, new System.EventArgs());
                    textChanged(this, new System.EventArgs());
                }
            }
            catch
            {
                MemoWrite(Memo1, AppResources.M_keine_gueltigen_Einstellungen);
                btnEinstSichern.Enabled = true;
                btnEinstDefault.Enabled = true;
                btnEinstLaden.Enabled = true;
                btnEinstDateiSpeichern.Enabled = true;
                // On any exception while filling, defaults are loaded into the form first and then
                // written to the sensor, so a bad block is overwritten rather than left in place.
                // The order matters: the write reads the fields the default click has just set.
                btnEinstDefault.PerformClick(); //push first all default settings into visible interface
                btnEinstSichern.PerformClick(); //push default settings into sensor storage
                Events_starten = true;
                return;
            }
        }//fillFields

    }//class
}//namespace
