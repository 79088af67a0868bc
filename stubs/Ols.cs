/*------------------------------------------------------------------------------
Stand-in for the WinRing0 port-I/O driver (OpenLibSys.Ols) and for the EC hardware
behind the ports RWIo drives, so the utility runs without Windows or the laptop:
- EC index registers 0x06-0x09: internal part's bytes 0x9B, 0x9C, 0x9E, 0x9F;
  0x0B/0x0C: SSID low/high byte from ECSTUB_SSID (hex, default 0)
- SuperIO register 0x22: the internal part's size code (128/192/256 KB: 0x00/0x40/0x80)
- IRQ mask ports and other ports keep what is written
- the EC command channel with flash mode and follow mode, as listed in RWIo
- two SPI parts, internal and external (after select external flash), each with a
  JEDEC ID (ECSTUB_FLASH_ID, default FFFFFE; ECSTUB_EXTFLASH_ID, default C22017) and
  its content in a file (ECSTUB_FLASH, default ecflash.bin; ECSTUB_EXTFLASH, default
  extflash.bin); a missing file is created erased at 256 KB, a part's size is its
  file's size, and the files are written back when the EC leaves flash mode
The driver needs WinRing0.sys or WinRing0x64.sys in the working folder, as the real one.
------------------------------------------------------------------------------*/
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace OpenLibSys
{
    public class Ols
    {
        private class Part
        {
            public Byte[] Id;
            public Byte[] Data;
            public string FileName;

            public Part(string idSetting, string idDefault, string fileSetting, string fileDefault)
            {
                UInt32 id = UInt32.Parse(Setting(idSetting, idDefault), NumberStyles.HexNumber);
                Id = new Byte[] { (Byte)(id >> 16), (Byte)(id >> 8), (Byte)id };
                FileName = Setting(fileSetting, fileDefault);
                if (!File.Exists(FileName))
                    File.WriteAllBytes(FileName, Erased(new Byte[0x40000], 0, 0x40000));
                Data = File.ReadAllBytes(FileName);
            }
        }

        private readonly Part intPart = new Part("ECSTUB_FLASH_ID", "FFFFFE", "ECSTUB_FLASH", "ecflash.bin");
        private readonly Part extPart = new Part("ECSTUB_EXTFLASH_ID", "C22017", "ECSTUB_EXTFLASH", "extflash.bin");
        private readonly UInt16 ssid = UInt16.Parse(Setting("ECSTUB_SSID", "0"), NumberStyles.HexNumber);
        private readonly Dictionary<UInt16, Byte> ports = new Dictionary<UInt16, Byte>();
        private readonly List<Byte> spi = new List<Byte>();   /* sent in this SPI transaction */
        private Part part;
        private bool flashMode, ecWriteEnabled, wel, aai, espiMap, obf;
        private Byte pending, reply;
        private int readCount;
        private int aaiAddress;

        public Ols()
        {
            // The stub throws when neither driver file is in the working folder. The real Ols
            // reports a missing library through its status (GetStatus) instead of throwing.
            if (!File.Exists("WinRing0.sys") && !File.Exists("WinRing0x64.sys"))
                throw new DllNotFoundException("WinRing0 driver file not found");
            part = intPart;
        }

        private static string Setting(string name, string fallback)
        {
            return Environment.GetEnvironmentVariable(name) ?? fallback;
        }

        private static Byte[] Erased(Byte[] data, int start, int length)
        {
            for (int n = start; n < start + length; n++)
                data[n % data.Length] = 0xFF;
            return data;
        }

        private Byte Port(UInt16 port)
        {
            Byte value;
            return ports.TryGetValue(port, out value) ? value : (Byte)0;
        }

        public Byte ReadIoPortByte(UInt16 port)
        {
            switch (port)
            {
                case 0x361:
                    switch (Port(0x360))
                    {
                        case 0x06: return intPart.Data[0x9B];
                        case 0x07: return intPart.Data[0x9C];
                        case 0x08: return intPart.Data[0x9E];
                        case 0x09: return intPart.Data[0x9F];
                        case 0x0B: return (Byte)ssid;
                        case 0x0C: return (Byte)(ssid >> 8);
                    }
                    return 0;
                case 0x2F:
                    if (Port(0x2E) != 0x22) return 0;
                    return (Byte)(intPart.Data.Length > 0x30000 ? 0x80 : intPart.Data.Length > 0x20000 ? 0x40 : 0x00);
                case 0x66:
                    return (Byte)(obf ? 0x01 : 0x00);
                case 0x62:
                    obf = false;
                    return reply;
            }
            return Port(port);
        }

        public void WriteIoPortByte(UInt16 port, Byte value)
        {
            if (port == 0x66)
                Command(value);
            else if (port == 0x62)
                Data(value);
            else
                ports[port] = value;
        }

        private void Command(Byte cmd)
        {
            pending = 0;
            switch (cmd)
            {
                case 0xDC: flashMode = true; break;
                case 0xDD: ecWriteEnabled = flashMode; break;
                case 0xDE:
                    EndTransaction();
                    flashMode = ecWriteEnabled = false;
                    part = intPart;
                    File.WriteAllBytes(intPart.FileName, intPart.Data);
                    File.WriteAllBytes(extPart.FileName, extPart.Data);
                    break;
                case 0x01:
                case 0x05: EndTransaction(); break;
                case 0x02:
                case 0x03: pending = cmd; break;
                case 0x04:
                    reply = flashMode ? ReadSpi() : (Byte)0xFF;
                    obf = true;
                    break;
                case 0x06: if (flashMode) part = extPart; break;
                case 0x07:
                    if (!espiMap) Console.Error.WriteLine("ECSTUB: eSPI mapping on");
                    espiMap = true;
                    break;
            }
        }

        private void Data(Byte value)
        {
            if (!flashMode) return;
            if (pending == 0x02)
            {
                spi.Clear();
                readCount = 0;
                if (value == 0x06) wel = true;
                if (value == 0x04) wel = aai = false;
            }
            if (pending != 0) spi.Add(value);
            pending = 0;
        }

        private int Address()
        {
            return (spi[1] << 16) | (spi[2] << 8) | spi[3];
        }

        private Byte ReadSpi()
        {
            if (spi.Count == 0) return 0xFF;
            switch (spi[0])
            {
                case 0x9F: return part.Id[readCount++ % 3];
                case 0x05: return (Byte)(wel ? 0x02 : 0x00);
                case 0x0B: return part.Data[(Address() + readCount++) % part.Data.Length];
            }
            return 0xFF;
        }

        /* Erase and program take effect when the transaction ends, and only with writes
           allowed by the EC and the write-enable latch set; programming only clears bits. */
        private void EndTransaction()
        {
            if (!flashMode || spi.Count == 0) return;
            bool write = ecWriteEnabled && wel;
            switch (spi[0])
            {
                case 0x60: if (write) Erased(part.Data, 0, part.Data.Length); wel = false; break;
                case 0xD7: if (write) Erased(part.Data, Address() & ~0x3FF, 0x400); wel = false; break;
                case 0x20: if (write) Erased(part.Data, Address() & ~0xFFF, 0x1000); wel = false; break;
                case 0x02: if (write) Program(Address(), 4); wel = false; break;
                case 0xAD:
                    if (!write) break;   /* the latch stays set until 04 ends AAI mode */
                    if (!aai)
                    {
                        aaiAddress = Address();
                        aai = true;
                        Program(aaiAddress, 4);
                    }
                    else
                        Program(aaiAddress, 1);
                    aaiAddress += 2;
                    break;
            }
            spi.Clear();
        }

        private void Program(int address, int first)
        {
            for (int n = first; n < spi.Count; n++)
                part.Data[(address + n - first) % part.Data.Length] &= spi[n];
        }
    }
}
