/*
 * Writes a firmware image from a file into the flash behind the embedded controller, using the
 * RWIo port helpers. Main relaunches itself elevated when needed, writes embedded driver files,
 * initialises RWIo and then deletes those files, prints the EC version, parses the arguments and
 * stops when the SSID argument does not match the EC. Flashing identifies the chip by its three ID
 * bytes, then erases, programs and reads back the image with raw SPI commands. It uses 1K erases
 * and word programming when the first ID byte is 0xFF, and 4K erases with 256-byte pages
 * otherwise. It can then wait for a key and shut down or restart Windows.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.IO;
using System.Threading;
using System.Globalization;

namespace IxriVex
{

    class Program
    {

        #region Members

        /// <summary>
        /// Token and ExitWindowsEx values used by DoExitWin; the main exit path combines
        /// EWX_SHUTDOWN with EWX_POWEROFF (1|8 = 9) or EWX_REBOOT (1|2 = 3).
        /// </summary>
        private const int SE_PRIVILEGE_ENABLED = 2;
        private const int TOKEN_QUERY = 0x00000008;
        private const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        private const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        private const int EWX_LOGOFF = 0x00000000;
        private const int EWX_SHUTDOWN = 0x00000001;
        private const int EWX_REBOOT = 0x00000002;
        private const int EWX_FORCE = 0x00000004;
        private const int EWX_POWEROFF = 0x00000008;
        private const int EWX_FORCEIFHUNG = 0x00000010;
        /// <summary>
        /// A JEDEC ID of 0xFF 0xFF followed by 0xFE selects the ITE path in show_spi_id, and a
        /// first ID byte of ITEID0 alone selects the 1K-erase and word-program path in Main.
        /// </summary>
        private const Byte ITEID0 = 0xFF;
        private const Byte ITEID1 = 0xFF;
        private const Byte ITEID2 = 0xFF;
        /// <summary>
        /// SPI opcodes used by the erase and program loops; Main also writes the standard opcodes
        /// 0x06 (write enable), 0x05 (read status), 0x60 (chip erase) and 0x0B (fast read) inline.
        /// </summary>
        private const Byte SPICmd_04KByteBE = 0x20;
        private const Byte SPICmd_01KByteBE = 0xD7;
        private const Byte SPICmd_AAIWordProgram = 0xAD;
        private const Byte SPICmd_BYTEProgram = 0x02;
        private const Byte SPICmd_WRDI = 0x04;

        /// <summary>
        /// Set by an EXTSPI fifth or sixth argument; it selects the external flash before the ID
        /// read and calls vESPI_MAP_EN after a passing verify.
        /// </summary>
        private static bool extspi32bit = false;
        private static bool GetSpiid = false;
        private static bool verify = true;
        /// <summary>
        /// val1..val3 are reused as scratch bytes (ITE_SPI_WAIT_FREE overwrites val1), so later
        /// code tests id0, which keeps the first ID byte.
        /// </summary>
        private static Byte val1 = 0;
        private static Byte val2 = 0;
        private static Byte val3 = 0;
        private static Byte id0 = 0;
        private static Byte id1 = 0;
        private static Byte id2 = 0;
        private static string filepath = "";
        /// <summary>
        /// Image buffer of 8 MB; Main fills it with 0xFF before reading the file, so any address
        /// past the end of the file is programmed and verified as the erased value 0xFF.
        /// </summary>
        private static Byte[] filebuf = new Byte[0x800000];
        private static bool shut_down = false;
        private static bool reboot = false;
        private static bool anykey = false;
        private static bool allerase = false;
        private static bool verifyfail = false;
        /// <summary>
        /// Parsed from the fourth argument as hex and compared with Get_EC_SSID; it stays 0 when
        /// fewer than four arguments are given.
        /// </summary>
        private static UInt16 ECSSID = 0;
        /// <summary>
        /// Size of the ITE flash in kilobytes, set by show_spi_id from SIO register 0x22; Main
        /// multiplies it by 1024 to get the last address.
        /// </summary>
        private static UInt32 ITE_Flash_size = 128;

        #endregion

        #region Logon As System Priv

        /// <summary>
        /// Laid out like TOKEN_PRIVILEGES with one LUID_AND_ATTRIBUTES entry; Pack = 1 keeps the
        /// 4-byte Count, 8-byte Luid and 4-byte Attr contiguous (16 bytes) as AdjustTokenPrivileges
        /// reads them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr
phtok);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool ExitWindowsEx(int DoFlag, int rea);
        #endregion

        [DllImport("user32.dll")]
        public static extern void LockWorkStation();
        [DllImport("shell32.dll")]
        public static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, bool fCreate);
        /*------------------------------------------------------------------------------
    Function:        // Get system Directory
    Description:     // https://msdn.microsoft.com/en-us/library/windows/desktop/bb762494%28v=vs.85%29.aspx?f=255&MSPPError=-2147217396
    Input:           // None
    Input:           //   
  ------------------------------------------------------------------------------*/
        private static string GetSystemDirectory()
        {
            // 260 characters is MAX_PATH; the call's return value is not checked, so on failure
            // the result is an empty string.
            StringBuilder path = new StringBuilder(260);
            SHGetSpecialFolderPath(IntPtr.Zero, path, 0x0029, false);
            return path.ToString();
        }
        /*------------------------------------------------------------------------------
    Function:        // Show Usage
    Description:     // Showe programe Usage
    Input:           // None
    Input:           //   
  ------------------------------------------------------------------------------*/
        private static void vShowUsage()
        {
            Console.WriteLine("Usage : ");
            Console.WriteLine("        BraneFen <ec filename> [0:reboot/1:shut down] [0:not any key/1:wait any key] [EC SSID]");
            Console.WriteLine("        ");
            Console.WriteLine("Example 1:");
            Console.WriteLine("IxriVex ec.bin ");
            Console.WriteLine("=>For flash ec.bin (only erase spi 96 K data).");
            Console.WriteLine("");
            Console.WriteLine("Example 2:");
            Console.WriteLine("IxriVex ec.bin 0 ");
            Console.WriteLine("=>For flash ec.bin and do not shut down .");
            Console.WriteLine("");
            Console.WriteLine("Example 3:");
            Console.WriteLine("IxriVex ec.bin 1 ");
            Console.WriteLine("=>For flash ec.bin and do shut down .");
            Console.WriteLine("");
            Console.WriteLine("Example 4:");
            Console.WriteLine("IxriVex ec.bin 1 1 ");
            Console.WriteLine("=>For flash ec.bin and do shut down and show any key.");
            Console.WriteLine("");
            Console.WriteLine("Example 5:");
            Console.WriteLine("IxriVex ec.bin 1 1 6500 ");
            Console.WriteLine("=>For flash ec.bin and do shut down and show any key and EC SSID=0x6500.");
            Console.WriteLine("");
            Console.WriteLine("Please push any key to Exit !", filepath);
            Console.ReadKey();
        }
        /*------------------------------------------------------------------------------
    Function:        // Extract Resource
    Description:     // None
    Input:           // filename
    Output:          //   
   ------------------------------------------------------------------------------*/
        private static byte[] ExtractResource(String filename)
        {
            // Returns null when the assembly has no manifest resource with this exact name, so
            // LoadResToFile skips that file.
            Assembly a = Assembly.GetExecutingAssembly();
            using (Stream resFilestream = a.GetManifestResourceStream(filename))
            {
                if (resFilestream == null) return null;
                byte[] ba = new byte[resFilestream.Length];
                resFilestream.Read(ba, 0, ba.Length);
                return ba;
            }
        }
        /*------------------------------------------------------------------------------
        Function:        // Load Res To File
        Description:     // None
        Input:           // None
        Output:          //   
       ------------------------------------------------------------------------------*/
        private static void LoadResToFile()
        {
            // Writes each embedded file into the current working directory under its resource
            // name; erase_file later removes the same three names.
            foreach (string filename in new string[] { "WinRing0.sys", "WinRing0x64.sys", "WinRing0.License.txt" })
            {
                byte[] ba = ExtractResource(filename);
                if (ba != null)
                    System.IO.File.WriteAllBytes(filename, ba);
            }
        }

        /*------------------------------------------------------------------------------
    Function:        // Erase File
    Description:     // Erase tmp Driver file
    Input:           // None
    Input:           //   
  ------------------------------------------------------------------------------*/
        private static void erase_file()
        {
            // Attributes are reset to Normal first so a read-only copy can still be deleted; any
            // exception is swallowed, so a locked or missing file leaves the rest of the run
            // unchanged.
            try
            {
                if (System.IO.File.Exists("WinRing0.sys"))
                {
                    System.IO.File.SetAttributes("WinRing0.sys", FileAttributes.Normal);
                    System.IO.File.Delete("WinRing0.sys");
                }

                if (System.IO.File.Exists("WinRing0x64.sys"))
                {
                    System.IO.File.SetAttributes("WinRing0x64.sys", FileAttributes.Normal);
                    System.IO.File.Delete("WinRing0x64.sys");
                }
                if (System.IO.File.Exists("WinRing0.License.txt"))
                {
                    System.IO.File.SetAttributes("WinRing0.License.txt", FileAttributes.Normal);
                    System.IO.File.Delete("WinRing0.License.txt");
                }
            }
            catch
            {

            }
        }

        /*------------------------------------------------------------------------------
         Function:        // Show EC Version
         Description:     // None
         Input:           // None
         Input:           //   
       ------------------------------------------------------------------------------*/
        private static void show_ec_version()
        {
            // Four ASCII bytes from indexes 6 to 9 behind port 0x360, printed as two pairs with a
            // dot between them.
            Byte ver1 = RWIo.IoIndexRead(0x360, 0x6);
            Byte ver2 = RWIo.IoIndexRead(0x360, 0x7);
            Byte ver3 = RWIo.IoIndexRead(0x360, 0x8);
            Byte ver4 = RWIo.IoIndexRead(0x360, 0x9);

            // Each status message has its own console row (0 title, 1 EC version, 2 and 3 SPI ID,
            // 4 file version, 5 erase, 6 program, 7 verify, 8 result), and progress lines
            // overwrite their row in place.
            Console.SetCursorPosition(0, 1);
            Console.WriteLine("Current EC version {0}{1}.{2}{3}", Convert.ToChar(ver1), Convert.ToChar(ver2), Convert.ToChar(ver3), Convert.ToChar(ver4));
        }
        /*------------------------------------------------------------------------------
         Function:        // Show SPI Manufacturer
         Description:     //Show MX 25L1006E/64 , ITE
         Input:           // None
         Input:           //   
       ------------------------------------------------------------------------------*/
        private static void show_spi_id()
        {
            /* SPI manufacture */
            RWIo.vEnterFollowMode();
            // 0x9F is the JEDEC read-ID command; its three reply bytes are read back in order, and
            // follow mode is entered again to end the command.
            RWIo.vSendSPICommand(0x9F);
            id0 = val1 = RWIo.BReadByteFromSPI();
            id1 = val2 = RWIo.BReadByteFromSPI();
            id2 = val3 = RWIo.BReadByteFromSPI();
            RWIo.vEnterFollowMode();

            Console.SetCursorPosition(0, 2);
            Console.WriteLine("SPI ROM ID1={0:X} ID2={1:X} ID3={2:X}", val1, val2, val3);
            Console.SetCursorPosition(0, 3);

            // Only recognised IDs print a part name; unlisted IDs print just the raw bytes and
            // leave ITE_Flash_size unchanged.
            switch (val1)
            {
                case 0xC2: /* MX */
                    switch (val2)
                    {
                        case 0x20: /* L25L1006E */
                            switch (val3)
                            {
                                case 0x11:
                                    Console.WriteLine("MX25L1006E 1M-BIT");
                                    break;
                                case 0x17:
                                    Console.WriteLine("MX25L64   64M-BIT");
                                    break;
                            }
                            break;
                    }
                    break;
                case ITEID0: /* ITE */
                    switch (val2)
                    {
                        case ITEID1:
                            switch (val3)
                            {
                                case 0xFE:  /* ITE command */
                                    // Only the high nibble of SIO register 0x22 encodes the size;
                                    // for example a read of 0x85 masks to 0x80 and selects 256 KB,
                                    // while a nibble other than 8, 4 or 0 keeps the previous size.
                                    Byte flashsize = (Byte)(RWIo.Read_sio(0x22) & 0xF0);
                                    switch (flashsize)
                                    {
                                        case 0x80:
                                            Console.WriteLine("ITE EFLASH 256KB");
                                            ITE_Flash_size = 256;
                                            break;
                                        case 0x40:
                                            Console.WriteLine("ITE EFLASH 192KB");
                                            ITE_Flash_size = 192;
                                            break;
                                        case 0x00:
                                            ITE_Flash_size = 128;
                                            Console.WriteLine("ITE EFLASH 128KB");
                                            break;
                                    }
                                    break;
                            }
                            break;
                    }
                    break;
            }
        }
        /*------------------------------------------------------------------------------
          Function:        // Get_EC_SSID
          Description:     // Get_EC_SSID
          Input:           // None
          Input:           //   
        ------------------------------------------------------------------------------*/
        private static UInt16 Get_EC_SSID()
        {
            // Combines two index registers into a big-endian value, high byte from index 0xC and
            // low byte from 0xB; for example 0x65 and 0x00 give 0x6500, which matches an argument
            // of "6500".
            UInt16 ssid = 0;
            ssid = RWIo.IoIndexRead(0x360, 0xC);
            ssid <<= 8;
            ssid |= RWIo.IoIndexRead(0x360, 0xB);
            return ssid;
        }
        /*------------------------------------------------------------------------------
     Function:        // ITE_SPI_WAIT_FREE
     Description:     // None
     Input:           // None
     Input:           //   
   ------------------------------------------------------------------------------*/
        private static void ITE_SPI_WAIT_FREE()
        {
            // Polls the status register (0x05) until bit 0, the busy bit, reads clear, so the next
            // command only starts after the previous erase or write has finished.
            RWIo.vEnterFollowMode();
            RWIo.vSendSPICommand(0x05);
            val1 = RWIo.BReadByteFromSPI();
            while ((val1 & 1) == 1)
            {
                RWIo.vEnterFollowMode();
                RWIo.vSendSPICommand(0x05);
                val1 = RWIo.BReadByteFromSPI();
            }
            RWIo.vEnterFollowMode();
        }

        /*------------------------------------------------------------------------------
     Function:        // Main
     Description:     // None
     Input:           // None
     Input:           //   
   ------------------------------------------------------------------------------*/
        static void Main(string[] args)
        {
            System.Console.Clear();
            // Without admin rights the tool relaunches itself elevated and exits. The new process
            // is given the same arguments followed by runas, which RunAsRestart checks so it does
            // not relaunch again, and which is dropped here before the arguments are read.
            if (!IsAdmin())
            {
                RunAsRestart();
                Environment.Exit(0);
            }
            // The runas marker is removed before positional parsing, so it is never taken as the
            // file name or an option.
            if (args.Length > 0 && args[args.Length - 1] == "runas")
                Array.Resize(ref args, args.Length - 1);

            // The driver files only need to exist while DrvInit runs; erase_file deletes them
            // right afterwards and again before exit.
            LoadResToFile();
            RWIo.DrvInit();
            erase_file();

            Console.SetCursorPosition(0, 0);
            Console.WriteLine("Ixtelin Flash Utility Version : 0.08");
            show_ec_version();

            // With no arguments the usage text is shown; vShowUsage waits for a key before the
            // process exits.
            if (args.Length == 0)
            {
                vShowUsage();
                Environment.Exit(0);
            }
            else
            {
                if (args.Length >= 1)
                {
                    filepath = args[0];
                }

                if (args.Length >= 2)
                {
                    // The second argument sets shut_down when it is "1" and reboot when it is "2";
                    // any other value leaves both false.
                    if (args[1] == "1")
                    {
                        shut_down = true;
                    }
                    if (args[1] == "2")
                    {
                        reboot = true;
                    }

                }
                if (args.Length >= 3)
                {
                    if (args[2] == "1")
                    {
                        anykey = true;
                    }
                }

                if (args.Length >= 4)
                {
                    ECSSID = 0x00;
                    // HexNumber parsing takes digits with no 0x prefix, so "6500" gives 0x6500;
                    // text that does not parse as a 16-bit hex value exits with code 1.
                    if (!UInt16.TryParse(args[3], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ECSSID))
                    {
                        Console.WriteLine("EC SSID Data formation Error !");
                        Console.WriteLine("Please push any key to Exit !");
                        Console.ReadKey();
                        Environment.Exit(1);
                    }
                }
                // The sixth argument is checked before the fifth, and either one equal to EXTSPI,
                // in any letter case, turns on the external flash path.
                if (args.Length >= 6)
                {
                    if (args[5].ToUpper() == "EXTSPI")
                    {
                        extspi32bit = true;
                    }
                }
                if (args.Length >= 5)
                {
                    if (args[4].ToUpper() == "EXTSPI")
                    {
                        extspi32bit = true;
                    }
                    // ERASEALLEC turns on full-chip erase only when the SSID argument is FFFF, and
                    // in that case the SSID check against the EC is skipped; every other
                    // combination still has to match the EC's SSID.
                    if (args[4].ToUpper() == "ERASEALLEC" && ECSSID == 0xFFFF)
                    {
                        allerase = true;
                    }
                    else if (Get_EC_SSID() != ECSSID)
                    {
                        Console.WriteLine("SSID not match current model !");
                        Console.WriteLine("Please push any key to Exit !");
                        Console.ReadKey();
                        Environment.Exit(1);
                    }
                }
                else
                {
                    // With fewer than five arguments the SSID is always checked; when no SSID
                    // argument was given, ECSSID is still 0 and the EC must report 0 as well.
                    if (Get_EC_SSID() != ECSSID)
                    {
                        Console.WriteLine("SSID not match current model !");
                        Console.WriteLine("Please push any key to Exit !");
                        Console.ReadKey();
                        Environment.Exit(1);
                    }
                }

            }

            if (GetSpiid)
            {
                // Same prepare and release sequence as the flashing block below, run only to print
                // the SPI ID.
                RWIo.DisableIrq1();
                RWIo.DisableIrq12();
                RWIo.Enable_EC_Flash();
                RWIo.EC_Write_Enable();
                Thread.Sleep(200);
                /* to read SPI Manufacturer */
                show_spi_id();
                RWIo.vExitFollowMode();
                RWIo.EC_Exit_Idle();
                RWIo.Disable_EC_Flash();
                Thread.Sleep(300);
            }

            if (filepath != "")
            {
                // Any exception in this block, whether from the file or from any flashing step,
                // ends up in the catch below and prints the open-fail message.
                try
                {
                    UInt32 i;
                    // Until the chip is identified this is only a starting value. An ITE part
                    // replaces it with 1024 times the detected flash size, and the other erase
                    // branch sets it to 256 KB again before erasing.
                    UInt32 End_Address = 0x040000; /* 256KB */
                    Byte Read_bdata = 0;

                    // Filling the whole buffer with 0xFF before each read means bytes not supplied
                    // by the file match what an erased flash holds.
                    for (int n = 0; n < 0x800000; n++)
                        filebuf[n] = 0xFF;

                    // Reading more than 0x800000 bytes does not fit filebuf and throws, which
                    // lands in the catch below.
                    using (FileStream Fstream = File.OpenRead(filepath))
                        Fstream.Read(filebuf, 0, (int)Fstream.Length);

                    Console.SetCursorPosition(0, 4);
                    // The file's version characters come from offsets 0x9B, 0x9C, 0x9E and 0x9F
                    // (0x9D is skipped) and are printed in the same pairs as the EC's own version.
                    Console.WriteLine("Update Rom File EC Version {0}{1}.{2}{3}",
                        Convert.ToChar(filebuf[0x9B]), Convert.ToChar(filebuf[0x9C]),
                        Convert.ToChar(filebuf[0x9E]), Convert.ToChar(filebuf[0x9F]));


                    // The flash is prepared in this order before any SPI command is sent, and the
                    // 200 ms pause follows EC_Write_Enable; the cleanup after verify undoes these
                    // steps in reverse.
                    RWIo.DisableIrq1();
                    RWIo.DisableIrq12();
                    RWIo.Enable_EC_Flash();
                    RWIo.EC_Write_Enable();
                    Thread.Sleep(200);
                    if (extspi32bit)
                        RWIo.vSelectExternal_flash();
                    /* to read SPI Manufacturer */
                    show_spi_id();
                    // For the ITE part the working range is its whole flash: for example 192 KB
                    // gives 1024 * 192 = 196608 = 0x30000.
                    if (id0 == ITEID0)
                        End_Address = 1024 * ITE_Flash_size;

                    if (allerase)
                    {
                        // Full erase: write enable (0x06), chip erase (0x60), then status polls
                        // until the busy bit clears.
                        RWIo.vEnterFollowMode();
                        RWIo.vSendSPICommand(0x06);
                        RWIo.vEnterFollowMode();
                        RWIo.vSendSPICommand(0x60);
                        RWIo.vEnterFollowMode();
                        RWIo.vSendSPICommand(0x05);
                        while ((RWIo.BReadByteFromSPI() & 0x01) == 0x01) ;
                        RWIo.vEnterFollowMode();
                    }
                    else
                    {
                        if (id0 == ITEID0)
                        {
                            // 1 KB blocks across the flash, each preceded by write enable and
                            // addressed by three bytes, most significant first; for example i =
                            // 0x01F400 sends 0x01, 0xF4, 0x00.
                            for (i = 0; i < End_Address; i += 1024)
                            {   /* Erase 1K Bytes */
                                RWIo.vEnterFollowMode();
                                RWIo.vSendSPICommand(0x06);
                                RWIo.vEnterFollowMode();
                                RWIo.vSendSPICommand(SPICmd_01KByteBE);
                                RWIo.vSendSPIByte((Byte)((i & 0xFF0000) >> 16));
                                RWIo.vSendSPIByte((Byte)((i & 0x00FF00) >> 8));
                                RWIo.vSendSPIByte((Byte)((i & 0x0000FF) >> 0));
                                ITE_SPI_WAIT_FREE();
                                // Progress is printed every fourth 1 KB block; for i = 0x20000 of
                                // 0x40000 it shows 0x20000 * 100 / 0x40000 = 50%.
                                if (i % 4096 == 0)
                                {
                                    Console.SetCursorPosition(0, 5);
                                    Console.Write("ITE EC Erase ............{0}%", (i * 100 / End_Address));
                                }
                            }
                        }
                        else
                        {
                            // Non-ITE parts always erase the first 256 KB as 64 sectors of 4 KB,
                            // and this value also limits the program and verify loops that follow.
                            End_Address = 0x040000;
                            for (i = 0; i < End_Address; i += 4096)
                            {   /* Erase 4K Bytes */
                                RWIo.vEnterFollowMode();
                                RWIo.vSendSPICommand(0x06);
                                RWIo.vEnterFollowMode();
                                RWIo.vSendSPICommand(SPICmd_04KByteBE);
                                RWIo.vSendSPIByte((Byte)((i & 0xFF0000) >> 16));
                                RWIo.vSendSPIByte((Byte)((i & 0x00FF00) >> 8));
                                RWIo.vSendSPIByte((Byte)((i & 0x0000FF) >> 0));
                                RWIo.vEnterFollowMode();
                                RWIo.vSendSPICommand(0x05);
                                while ((RWIo.BReadByteFromSPI() & 0x01) == 0x01) ;
                                RWIo.vEnterFollowMode();

                                if (i % 4096 == 0)
                                {
                                    Console.SetCursorPosition(0, 5);
                                    Console.Write("Erase ............{0}%", (i * 100 / End_Address));
                                }
                            }
                        }
                    }
                    // The loops stop before reaching 100%, so the final value is written here,
                    // with trailing spaces to cover any longer text left on the row.
                    Console.SetCursorPosition(0, 5);
                    Console.Write("Erase ............100%       ");

                    /* Program Data */
                    if (id0 == ITEID0)
                    {
                        // Each 4 KB chunk is written in auto-address-increment mode: the first
                        // 0xAD command carries the start address, and each following word needs
                        // only 0xAD plus two data bytes.
                        for (i = 0; i < End_Address; i += 4096)
                        {
                            RWIo.vEnterFollowMode();
                            RWIo.vSendSPICommand(0x06);
                            RWIo.vEnterFollowMode();
                            RWIo.vSendSPICommand(SPICmd_AAIWordProgram);
                            RWIo.vSendSPIByte((Byte)((i & 0xFF0000) >> 16));
                            RWIo.vSendSPIByte((Byte)((i & 0x00FF00) >> 8));
                            RWIo.vSendSPIByte((Byte)((i & 0x0000FF) >> 0));

                            // 2048 words per chunk; the busy wait after each word comes before the
                            // next 0xAD command, and for the last word (j = 4094) no further 0xAD
                            // is sent.
                            for (int j = 0; j < 4096; j += 2)
                            {
                                RWIo.vSendSPIByte(filebuf[i + j]);
                                RWIo.vSendSPIByte(filebuf[i + j + 1]);
                                ITE_SPI_WAIT_FREE();
                                RWIo.vEnterFollowMode();
                                if (j != 4094)
                                    RWIo.vSendSPICommand(SPICmd_AAIWordProgram);
                            }
                            ITE_SPI_WAIT_FREE();
                            RWIo.vEnterFollowMode();
                            // Write disable (0x04) ends the auto-increment sequence, so the next
                            // chunk starts over with write enable and a fresh address.
                            RWIo.vSendSPICommand(SPICmd_WRDI);
                            ITE_SPI_WAIT_FREE();

                            if (i % 4096 == 0)
                            {
                                Console.SetCursorPosition(0, 6);
                                Console.Write("Program ............{0}%", (i * 100 / End_Address));
                            }
                        }
                    }
                    else
                    {
                        // Page program of 256 bytes per command, each preceded by write enable,
                        // with the busy bit polled before the next page; 256 KB takes 1024 pages.
                        for (i = 0; i < End_Address; i += 256)
                        {
                            RWIo.vEnterFollowMode();
                            RWIo.vSendSPICommand(0x06);
                            RWIo.vEnterFollowMode();
                            RWIo.vSendSPICommand(SPICmd_BYTEProgram);
                            RWIo.vSendSPIByte((Byte)((i & 0xFF0000) >> 16));
                            RWIo.vSendSPIByte((Byte)((i & 0x00FF00) >> 8));
                            RWIo.vSendSPIByte((Byte)((i & 0x0000FF) >> 0));
                            for (int j = 0; j < 256; j++)
                            {
                                RWIo.vSendSPIByte(filebuf[i + j]);
                            }

                            RWIo.vEnterFollowMode();
                            RWIo.vSendSPICommand(0x05);
                            while ((RWIo.BReadByteFromSPI() & 0x01) == 0x01) ;
                            RWIo.vEnterFollowMode();
                            if (i % 4096 == 0)
                            {
                                Console.SetCursorPosition(0, 6);
                                Console.Write("Program ............{0}%", (i * 100 / End_Address));
                            }

                        }
                    }
                    Console.SetCursorPosition(0, 6);
                    Console.Write("Program ............100%");

                    /* Verify Data */
                    if (verify)
                    {
                        // Fast read (0x0B) needs three address bytes plus one dummy byte, which
                        // are the four zeros, and then streams bytes from address 0 for as long as
                        // reads continue.
                        RWIo.vEnterFollowMode();
                        RWIo.vSendSPICommand(0x0B);
                        RWIo.vSendSPIByte(0x00);
                        RWIo.vSendSPIByte(0x00);
                        RWIo.vSendSPIByte(0x00);
                        RWIo.vSendSPIByte(0x00);

                        // Compares byte by byte over the same range that was programmed and stops
                        // at the first mismatch, leaving verifyfail set.
                        for (i = 0; i < End_Address; i++)
                        {
                            Read_bdata = RWIo.BReadByteFromSPI();
                            if (Read_bdata != filebuf[i])
                            {
                                Console.Write(".......Fail\r\n");
                                verifyfail = true;
                                break;
                            }
                            if (i % 4096 == 0)
                            {
                                Console.SetCursorPosition(0, 7);
                                Console.Write("Verify ............{0}%", (i * 100 / End_Address));
                            }
                        }
                        if (!verifyfail)
                        {
                            Console.SetCursorPosition(0, 7);
                            Console.Write("Verify ............100%");
                        }
                    }
                    // The external SPI mapping is only switched on when the image verified.
                    if (!verifyfail && extspi32bit)
                    {
                        RWIo.vESPI_MAP_EN();
                    }
                    // Release steps in reverse of the setup, with pauses around EC_Exit_Idle and
                    // Disable_EC_Flash.
                    RWIo.vEnterFollowMode();
                    RWIo.vExitFollowMode();
                    RWIo.EC_Exit_Idle();
                    Thread.Sleep(200);
                    RWIo.Disable_EC_Flash();
                    Thread.Sleep(200);
                    Console.SetCursorPosition(0, 8);
                    if (!verifyfail)
                        Console.WriteLine("Update {0} file ok!", filepath);
                }
                catch
                {
                    Console.WriteLine("Open {0} fail !", filepath);
                }
            }
            // Runs whether or not flashing was attempted or succeeded, so the driver files do not
            // stay in the working directory.
            erase_file();

            if (anykey)
            {
                Console.WriteLine("Please push any key to Exit !", filepath);
                Console.ReadKey();
            }

            // Shut down is checked first; if it succeeds, Windows is powering off and the reboot
            // branch no longer matters.
            if (shut_down)
                DoExitWin(EWX_SHUTDOWN | EWX_POWEROFF);

            if (reboot)
                DoExitWin(EWX_SHUTDOWN | EWX_REBOOT);

            Environment.Exit(1);
        }
        /*------------------------------------------------------------------------------
         Function:        // Exit Windows
         Description:     // Shut down or restart Windows
         Input:           // DoFlag
         Input:           //   
       ------------------------------------------------------------------------------*/
        private static Boolean DoExitWin(int DoFlag)
        {
            bool ok;
            TokPriv1Luid tp;
            IntPtr hproc = GetCurrentProcess();
            IntPtr htok = IntPtr.Zero;
            // The token is opened with rights to query it and to adjust its privileges, which
            // AdjustTokenPrivileges below needs in order to enable SeShutdownPrivilege.
            ok = OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
            tp.Count = 1;
            tp.Luid = 0;
            tp.Attr = SE_PRIVILEGE_ENABLED;
            // Fills the LUID inside tp directly; Attr set to SE_PRIVILEGE_ENABLED makes
            // AdjustTokenPrivileges turn the privilege on instead of off.
            ok = LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid);
            ok = AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            // Only the ExitWindowsEx result is returned; the results of the earlier token calls
            // are overwritten.
            ok = ExitWindowsEx(DoFlag, 0);
            return ok;
        }

        /*------------------------------------------------------------------------------
        Function:        // If I'm Administrators
        Description:     // None
        Input:           // None
        Input:           //   
      ------------------------------------------------------------------------------*/
        private static bool IsAdmin()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            // Win32Windows is the older Windows family, which has no user roles, so it is always
            // treated as having admin rights.
            if (osInfo.Platform == PlatformID.Win32Windows) { return true; }
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        /*------------------------------------------------------------------------------
          Function:        // Run As "runas"
          Description:     // None
          Input:           // None
          Input:           //   
        ------------------------------------------------------------------------------*/
        private static bool RunAsRestart()
        {
            // The first entry is the program path; finding runas anywhere means this process is
            // already the relaunched one, so it does not restart again.
            string[] arguments = System.Environment.GetCommandLineArgs();
            foreach (string arg in arguments)
            {
                if (arg.Equals("runas")) { return false; }
            }

            ProcessStartInfo processInfo = new ProcessStartInfo();
            // The runas verb only works through the shell, which is why UseShellExecute is true;
            // Process.Start throws if the elevation prompt is declined, and that case returns
            // false.
            processInfo.UseShellExecute = true;
            processInfo.WorkingDirectory = Environment.CurrentDirectory;
            processInfo.FileName = System.Reflection.Assembly.GetExecutingAssembly().Location;
            processInfo.Verb = "runas";
            processInfo.Arguments = "";
            // Each argument is wrapped in quotes so values with spaces stay whole, and runas goes
            // last, which is where Main looks for it.
            for (int n = 1; n < arguments.Length; n++)
                processInfo.Arguments += "\"" + arguments[n] + "\" ";
            processInfo.Arguments += "runas";
            try
            {
                Process.Start(processInfo);
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
