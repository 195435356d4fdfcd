/*
 * Keeps one device settings record as a struct whose fields mirror a packed 192-byte block, along
 * with program paths and two-language label tables. Received blocks (convert) and file contents
 * (readfile) are pinned, laid over struct_Einstellungen with Marshal.PtrToStructure and checked
 * against a CRC-16 CCITT, started from zero, over the first 190 bytes. The checksum is stored low
 * byte first in the last two bytes. write and writefile go the other way: they marshal the struct
 * into a buffer and recompute that checksum rather than trusting the stored field. The results of
 * each direction pass through the Einstellung property.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;

namespace SM_MicroVario_Tool
{
    /// <summary>
    /// Marked serializable, so the paths, the settings struct and the label tables are all part of
    /// a serialized instance.
    /// </summary>
    [Serializable]
    public class Einstellungen
    {
        /// <summary>
        /// The values 1, 2 and 4 are distinct single bits, so they can be OR-ed together as flags.
        /// </summary>
        public enum Startmodus
        {
            STROM = 1,
            RX = 2,
            ZEIT = 4,
        };

        /// <summary>
        /// Each alarm is a single bit, so several can be set in one 16-bit mask.
        /// </summary>
        public enum TelemetrieAlarme
        {
            TEL_ALARM_HOEHE        = 0x01,
            TEL_ALARM_RX_SPANNUNG  = 0x02,
            TEL_ALARM_SPEED_MAX    = 0x04,
            TEL_ALARM_SPEED_MIN    = 0x08,
        }
        
        /// <summary>
        /// Pack = 1 leaves no padding, so the fields sit byte for byte in declaration order. With
        /// all the fixed arrays the size comes to 192 bytes: 190 bytes of data plus the 2-byte
        /// checksum at the end. Adding, removing or reordering a field shifts every later offset
        /// and changes that size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct struct_Einstellungen
        {
            public UInt16 u16_Seriennummer;
            public UInt16 u16_Firmwareversion;
            public UInt16 u16_Betaversion;
            public UInt16 u16_Hardwareversion;
            public UInt16 u16_Telemetrie_Auswahl;
            public UInt16 u16_Datenrate;
            public UInt16 u16_Rx_Steuerung;
            public UInt16 u16_Vario_Schwelle_Steigen;
            public UInt16 u16_Vario_Schwelle_Sinken;
            public UInt16 u16_Vario_Faktor;
            public UInt16 u16_Vario_Ton;
            public UInt16 u16_Vario_Filter;
            public Byte u8_sanftes_Nullen_aus;
            public Byte u8_Sprache;
            public Byte u8_TEK_Beiwert;
            public Byte u8_TEK_Modus;
            public Byte u8_Totzone_HoTT_aus;
            public Byte u8_frei1;
            /// <summary>
            /// ByValArray with SizeConst makes the array an inline block of 17 values (34 bytes) in
            /// the marshalled layout. The managed array must have at least that many elements when
            /// the struct is marshalled back out.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public Int16[] i16_A; 
            public UInt32 u32_Jeti_EX_Ausblenden;
            public UInt16 u16_FrSky_Adresse;
            public Byte u8_fixe_Seriennummer;
            public Byte u8_Robbe_T_Box;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public Byte[] u8_SBUS_Startslot;
            public Byte u8_Spektrum_Sensoren;
            public Byte u8_Spektrum_Nummer;
            public Byte u8_M_Link_Adresse_Vario;
            public Byte u8_M_Link_Adresse_Rx_Spannung;
            public Byte u8_M_Link_Adresse_Hoehe;
            public Byte u8_M_Link_Adresse_Hoehe_Max;
            public Byte u8_M_Link_Adresse_g_X;
            public Byte u8_M_Link_Adresse_g_Y;
            public Byte u8_M_Link_Adresse_g_Z;
            public Byte u8_M_Link_Adresse_Hoehengewinn;
            public Byte u8_M_Link_Adresse_Speed;
            public Byte u8_M_Link_Adresse_Speed_Max;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public Byte[] u8_M_Link_Adresse_frei;
            public Byte u8_P2Bus_Adresse;
            public Byte u8_frei2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public Int16[] i16_B; 
            public UInt16 u16_Telemetrie_Alarme;
            public Int16 i16_Hoehe_Alarm;
            public Int16 i16_Rx_Spannung_Alarm;
            public Int16 i16_Speed_Max_Alarm;
            public Int16 i16_Speed_Min_Alarm;          
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 19)]
            public Int16[] C; 
            /// <summary>
            /// Must stay the last field: every checksum routine treats the final two bytes as the
            /// CRC and covers only the bytes before them.
            /// </summary>
            public UInt16 u16_Checksumme;
        }


        /// <summary>
        /// Packs to 192 bytes, the same size as struct_Einstellungen, but its fields lie in a
        /// different order. The same bytes therefore read differently depending on which struct is
        /// laid over them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct struct_Einstellungen_UniSens
        {
            public UInt16 u16_Firmwareversion;
            public UInt16 u16_Seriennummer;
            public UInt16 u16_Datenrate;
            public UInt16 u16_Stromrichtung;
            public UInt16 u16_Motorpole;
            public UInt16 u16_Getriebe_Faktor;
            public UInt16 u16_Vario_Schwelle_Steigen;
            public UInt16 u16_Vario_Ton;
            public UInt16 u16_Min_Max_per_Rx;
            public UInt16 u16_Vario_Schwelle_Sinken;
            public UInt16 u16_FrSky_Adresse;
            public UInt16 u16_Telemetrie_Auswahl;
            public UInt16 u16_Kapazitaetsmessung;
            public UInt16 u16_Stromoffset_Modus;
            public UInt16 u16_Vario_aus_bei_Motor;
            public UInt32 u32_Jeti_EX_Ausblenden;
            public UInt16 u16_Vario_Faktor;
            public Byte u8_fixe_Seriennummer;
            public Byte u8_Robbe_T_Box;
            public UInt16 u16_Vario_Filter;
            public Byte u8_sanftes_Nullen_aus;
            public byte u8_P2Bus_Adresse;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
            public Int16[] i16_A;
            public UInt16 u16_Telemetrie_Alarme;
            public Int16 i16_Strom_Alarm;
            public Int16 i16_Startspannung_Alarm;
            public Int16 i16_Spannung_Alarm;
            public Int16 i16_Kapazitaet_Alarm;
            public Int16 i16_Hoehe_Alarm;
            public Int16 i16_Rx_Spannung_Alarm;
            public Int16 i16_rpm_min_Alarm;
            public Int16 i16_rpm_max_Alarm;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
            public Int16[] i16_B;
            public Byte u8_M_Link_Adresse_Spannung;
            public Byte u8_M_Link_Adresse_Strom;
            public Byte u8_M_Link_Adresse_Drehzahl;
            public Byte u8_M_Link_Adresse_Kapazitaet;
            public Byte u8_M_Link_Adresse_Vario;
            public Byte u8_M_Link_Adresse_Hoehe;
            public Byte u8_M_Link_Adresse_Hoehengewinn;
            public Byte u8_M_Link_Adresse_Energie;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public Byte[] u8_SBUS_Startslot;
            public Byte u8_Spektrum_Sensoren;
            public Byte u8_Spektrum_Nummer;
            public Byte u8_M_Link_Adresse_Restkapazitaet;
            public Byte u8_M_Link_Adresse_frei;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
            public Int16[] C;
            public UInt16 u16_Checksumme;
        }

        private string language;
        private string pathToIni;
        private string pathToSetup;
        private string importDir;
        private string searchForOnlineUpdate;
        private string searchForFirmwareUpdate;
        private string exportDir;
        /// <summary>
        /// Held by value; the property below hands out copies of it.
        /// </summary>
        private struct_Einstellungen einstellung;
        private bool changed;

        public string Language
        {
            get { return language; }
            set { language = value; }
        }

        public string PathToIni
        {
            get { return pathToIni; }
            set { pathToIni = value; }
        }

        public string PathToSetup
        {
            get { return pathToSetup; }
            set { pathToSetup = value; }
        }

        public string ImportDir
        {
            get { return importDir; }
            set { importDir = value; }
        }

        public string SearchForOnlineUpdate
        {
            get { return searchForOnlineUpdate; }
            set { searchForOnlineUpdate = value; }
        }

        public string SearchForFirmwareUpdate
        {
            get { return searchForFirmwareUpdate; }
            set { searchForFirmwareUpdate = value; }
        }

        public string ExportDir
        {
            get { return exportDir; }
            set { exportDir = value; }
        }

        /// <summary>
        /// Because the struct is a value type, the getter returns a copy. A statement such as
        /// obj.Einstellung.u16_Datenrate = 1 will not compile, so change a local copy and assign
        /// the whole struct back.
        /// </summary>
        public struct_Einstellungen Einstellung
        {
            get { return einstellung; }
            set { einstellung = value; }
        }

        public bool Changed
        {
            get { return changed; }
            set { changed = value; }
        }

        
        /// <summary>
        /// Each label table has row 0 in German and row 1 in English, with matching columns.
        /// Indexing by [language row, option] gives the label for an option in either language.
        /// </summary>
        public string[,] Sprache = { { "Deutsch", "Englisch" }, { "German", "English" } };
        public string[,] Varioton = { { "aus", "auf/ab", "auf", "ab" }, { "off", "up/dn", "up", "dn" } };
        public string[,] VarioausbeiMotor = { { "ein", "aus" }, { "on", "off" } };
        public string[,] sanftes_Nullen_aus = { { "ein", "aus" }, { "on", "off" } };
        public string[,] Min_Max_per_Rx = { { "aus", "ein" }, { "off", "on" } };
        /// <summary>
        /// Column 0 is a prompt entry rather than a telemetry choice, so the real choices start at
        /// column 1.
        /// </summary>
        public string[,] Telemetrie_Auswahl = { { "bitte wählen!", "Futaba","JR DMSS", "HoTT Vario", "Jeti EX", "M-Link", "FrSky", "Spektrum", "PowerBox", "HoTT GAM" },
                                                { "please select!", "Futaba","JR DMSS", "HoTT Vario", "Jeti EX", "M-Link", "FrSky", "Spektrum", "PowerBox", "HoTT GAM" } };
        public string[,] Variofilter = { { "sehr langsam", "langsam", "mittel", "schnell" }, { "very slow", "slow", "medium", "fast" } };
        /// <summary>
        /// The table holds 28 values in a fixed order, starting with 0x00.
        /// </summary>
        public UInt16[] FrSky_Adressen = { 0x00, 0xA1, 0x22, 0x83, 0xE4, 0x45, 0xC6, 0x67, 0x48, 0xE9, 0x6A, 0xCB, 0xAC, 0x0D, 0x8E, 0x2F, 0xD0, 0x71, 0xF2, 0x53, 0x34, 0x95, 0x16, 0xB7, 0x98, 0x39, 0xBA, 0x1B };


        /// <summary>
        /// This turns a received block into settings. On a checksum mismatch the user is told and
        /// null comes back, the settings left as they were. Any exception also yields null, with no
        /// message.
        /// </summary>
        public Einstellungen convert(Einstellungen myEinstellungen, byte[] Puffer)
        {
            try{
                      // For struct_Einstellungen, size is 192, so the checksummed message is bytes
                      // 0 to 189.
                      int size = Marshal.SizeOf(typeof(struct_Einstellungen));
                      // Pinning keeps the garbage collector from moving Puffer while its address
                      // is read. The handle is freed straight after the copy into the struct.
                      GCHandle pinnedPacket = GCHandle.Alloc(Puffer, GCHandleType.Pinned);
                      struct_Einstellungen empfangen = (struct_Einstellungen)Marshal.PtrToStructure(pinnedPacket.AddrOfPinnedObject(), typeof(struct_Einstellungen));
                      pinnedPacket.Free();
                      // If Puffer has fewer than size - 2 bytes, BlockCopy throws and the catch
                      // below returns null.
                      byte[] message = new byte[size - 2];
                      Buffer.BlockCopy(Puffer, 0, message, 0, size - 2);
                      // Starting from a zero initial value has to match writefile and write;
                      // otherwise every block would fail this comparison.
                      Crc16Ccitt crc16Ccitt = new Crc16Ccitt(InitialCrcValue.Zeros);
                      UInt16 u16_Checksumme = crc16Ccitt.ComputeChecksum(message);
                      if (empfangen.u16_Checksumme != u16_Checksumme)
                      {
                          MessageBox.Show(AppResources.M_falsche_Checksumme);
                          return null;
                      }
                      // The passed-in object is changed in place and also returned, so the
                      // caller's instance holds the new settings.
                      myEinstellungen.Einstellung = empfangen;
                      return myEinstellungen;
                }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Loads settings from a file in the same 192-byte layout. Unlike convert, a checksum
        /// mismatch only shows the message: the loaded settings stay in myEinstellungen and are
        /// returned anyway. Any exception, such as a missing file, gives null.
        /// </summary>
        public Einstellungen readfile(Einstellungen myEinstellungen,string Pfad)
        {
            try{          
                      // read Datei
                      FileStream fs = new FileStream(Pfad, FileMode.Open, FileAccess.Read);

                      int size = Marshal.SizeOf(typeof(struct_Einstellungen));
                      byte[] Puffer = new byte[size];
                      // p1 counts the bytes filled so far. The loop repeats because a single Read
                      // may return fewer bytes than requested.
                      int p1 = 0;

                      while (p1 < Puffer.Length)
                      {
                          int gelesen = fs.Read(Puffer, p1, Puffer.Length - p1);
                          // On end of file the loop stops. In a short file, say 100 bytes, bytes
                          // 100 to 191 stay zero from the array allocation, so the later fields
                          // and the checksum read as zero. Bytes past the first 192 are never
                          // read.
                          if (gelesen == 0) break;
                          p1 += gelesen;
                      }

                      GCHandle pinnedPacket = GCHandle.Alloc(Puffer, GCHandleType.Pinned);
                      // The settings are assigned before the checksum test, which is why a
                      // mismatch does not undo them.
                      myEinstellungen.Einstellung = (struct_Einstellungen)Marshal.PtrToStructure(pinnedPacket.AddrOfPinnedObject(),typeof(struct_Einstellungen));
 
                      pinnedPacket.Free();

                      byte[] message = new byte[size - 2];                  
                      Buffer.BlockCopy(Puffer, 0, message, 0, size - 2);  
      
                      Crc16Ccitt crc16Ccitt = new Crc16Ccitt(InitialCrcValue.Zeros);
                      UInt16 u16_Checksumme = crc16Ccitt.ComputeChecksum(message);

                      // Compares against the checksum stored in the file's last two bytes, which
                      // the marshaller has already read as a little-endian UInt16.
                      if (myEinstellungen.Einstellung.u16_Checksumme != u16_Checksumme) MessageBox.Show(AppResources.M_falsche_Checksumme);
                      fs.Close();      
                      return myEinstellungen;
                }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the settings as a 192-byte file that readfile can load back. It returns true on
        /// success, or false after closing the stream on any exception.
        /// </summary>
        public bool writefile(Einstellungen myEinstellungen,string Pfad)
        {
                FileStream fs_setup = null;
                try
                {               
                      // FileMode.Create makes a new file or truncates an existing one, so an
                      // earlier file at Pfad is overwritten.
                      fs_setup = new FileStream(Pfad, FileMode.Create);
                      BinaryWriter writer_setup = new BinaryWriter(fs_setup);          

                      int size = Marshal.SizeOf(typeof(struct_Einstellungen));
                      byte[] Puffer = new byte[size];

                      GCHandle pinnedPacket = GCHandle.Alloc(Puffer, GCHandleType.Pinned);
                      // Marshals the struct into the pinned buffer. Its own u16_Checksumme lands
                      // in the last two bytes but is not written out; only the first 190 bytes
                      // are.
                      Marshal.StructureToPtr(myEinstellungen.Einstellung, pinnedPacket.AddrOfPinnedObject(), false);
                      pinnedPacket.Free();

                      byte[] message = new byte[size - 2];
                      Buffer.BlockCopy(Puffer, 0, message, 0, size - 2);                      
                      // The payload is written first and the checksum second, which gives the same
                      // order as the 192-byte block.
                      writer_setup.Write(message);
                      Crc16Ccitt crc16Ccitt = new Crc16Ccitt(InitialCrcValue.Zeros);
                      UInt16 u16_Checksumme = crc16Ccitt.ComputeChecksum(message);
                      // BinaryWriter writes a UInt16 low byte first. That matches the byte order
                      // write uses and the order the marshaller expects when readfile reads the
                      // value back.
                      writer_setup.Write(u16_Checksumme);
                      writer_setup.Close();
                      fs_setup.Close();
                      return true;
                }
                catch (Exception)
                {
                    if (fs_setup != null) fs_setup.Close();
                    return false;
                }
 
        }

        /// <summary>
        /// Builds the 192-byte block for the device, with a fresh checksum in the last two bytes.
        /// It returns null if marshalling throws.
        /// </summary>
        public byte[] write(Einstellungen myEinstellungen)
        {
                try
                {    
                      int size = Marshal.SizeOf(typeof(struct_Einstellungen));                       
                      byte[] Puffer = new byte[size];

                      GCHandle pinnedPacket = GCHandle.Alloc(Puffer, GCHandleType.Pinned);
                      Marshal.StructureToPtr(myEinstellungen.Einstellung, pinnedPacket.AddrOfPinnedObject(), false);
                      pinnedPacket.Free();

                      byte[] message = new byte[size - 2];
                      Buffer.BlockCopy(Puffer, 0, message, 0, size - 2);
                      Crc16Ccitt crc16Ccitt = new Crc16Ccitt(InitialCrcValue.Zeros);
                      UInt16 u16_Checksumme = crc16Ccitt.ComputeChecksum(message);
                      // The checksum is split low byte first. For example, 0xA1B2 puts 0xB2 at
                      // index 190 and 0xA1 at index 191, the same order writefile uses.
                      Puffer[size - 2] = (Byte)u16_Checksumme;
                      Puffer[size - 1] = (Byte)(u16_Checksumme >>8);                                 
                      return Puffer;
                }
                catch (Exception)
                {
                    return null;
                }
 
        }

        private byte[] StringToByteArray(string str)
        {
            // ASCIIEncoding gives one byte per character and replaces any character above 0x7F
            // with '?'.
            System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
            return enc.GetBytes(str);
        }
    }
}
