using System;
using OpenLibSys;

namespace IxriVex
{
    /*------------------------------------------------------------------------------
    EC access layer: all hardware access is port I/O through WinRing0 (Ols).
    EC index pair      : 0x360/0x361 (index/data)
    SuperIO config pair: 0x2E/0x2F (index/data)
    IRQ masks          : 0x21 bit 1 (IRQ1), 0xA1 bit 4 (IRQ12)
    EC command channel : command/status port 0x66, data port 0x62
                         status bit 1 = input buffer full, bit 0 = output buffer full
    EC commands (+ = one data byte follows on the data port, < = one byte is read back)
      0x01   enter follow mode (close any SPI transaction, open a new one)
      0x02 + send SPI command
      0x03 + send SPI byte
      0x04 < read byte from SPI
      0x05   exit follow mode
      0x06   select external flash
      0x07   eSPI mapping enable
      0xDC   enable EC flash (flash mode, follow mode served)
      0xDD   EC write enable
      0xDE   disable EC flash
      0xDF   EC exit idle
    ------------------------------------------------------------------------------*/
    class RWIo
    {
        private const UInt16 EC_CMD_PORT = 0x66;
        private const UInt16 EC_DATA_PORT = 0x62;
        private static Ols ols;

        /*------------------------------------------------------------------------------
        Function:        // DrvInit
        Description:     // Load the WinRing0 driver
        ------------------------------------------------------------------------------*/
        public static void DrvInit()
        {
            // Every other method uses ols, so this must run first; until then ols is null and any
            // port access throws.
            ols = new Ols();
        }

        /*------------------------------------------------------------------------------
        Function:        // IoIndexRead
        Description:     // Read a register of the index/data pair at port and port + 1
        Input:           // port, index
        Output:          // register value
        ------------------------------------------------------------------------------*/
        public static Byte IoIndexRead(UInt16 port, Byte index)
        {
            // The index write must come first: the data port at port + 1 reads whichever register
            // was selected last.
            ols.WriteIoPortByte(port, index);
            return ols.ReadIoPortByte((UInt16)(port + 1));
        }

        /*------------------------------------------------------------------------------
        Function:        // Read_sio
        Description:     // Read a SuperIO configuration register
        Input:           // index
        Output:          // register value
        ------------------------------------------------------------------------------*/
        public static Byte Read_sio(Byte index)
        {
            return IoIndexRead(0x2E, index);
        }

        /*------------------------------------------------------------------------------
        Function:        // DisableIrq1 / DisableIrq12
        Description:     // Mask the keyboard (IRQ1) and mouse (IRQ12) interrupts
        ------------------------------------------------------------------------------*/
        public static void DisableIrq1()
        {
            // Read-modify-write: bit 1 of the master PIC mask is ORed in, so interrupts already
            // masked stay masked and none are unmasked.
            ols.WriteIoPortByte(0x21, (Byte)(ols.ReadIoPortByte(0x21) | 0x02));
        }

        public static void DisableIrq12()
        {
            // Bit 4 of the slave PIC mask is IRQ12 (8 + 4); the other bits are kept as read.
            ols.WriteIoPortByte(0xA1, (Byte)(ols.ReadIoPortByte(0xA1) | 0x10));
        }

        /*------------------------------------------------------------------------------
        Function:        // EC_Write / EC_Command
        Description:     // Wait for the EC input buffer, then write; send a command byte and its data byte if any
        Input:           // port, value / cmd, data
        ------------------------------------------------------------------------------*/
        private static void EC_Write(UInt16 port, Byte value)
        {
            while ((ols.ReadIoPortByte(EC_CMD_PORT) & 0x02) != 0) ;
            // The loop above spins while status bit 1 (input buffer full) is set, with no bound,
            // so a stuck EC hangs the caller here.
            ols.WriteIoPortByte(port, value);
        }

        private static void EC_Command(Byte cmd)
        {
            EC_Write(EC_CMD_PORT, cmd);
        }

        private static void EC_Command(Byte cmd, Byte data)
        {
            // The command goes out first; the data byte then waits for the input buffer to drain
            // again, so the EC has taken the command before its data arrives.
            EC_Write(EC_CMD_PORT, cmd);
            EC_Write(EC_DATA_PORT, data);
        }

        /*------------------------------------------------------------------------------
        Function:        // EC flash mode
        Description:     // Enter flash mode, allow writes, leave idle, leave flash mode
        ------------------------------------------------------------------------------*/
        public static void Enable_EC_Flash()
        {
            EC_Command(0xDC);
        }

        public static void EC_Write_Enable()
        {
            EC_Command(0xDD);
        }

        public static void Disable_EC_Flash()
        {
            EC_Command(0xDE);
        }

        public static void EC_Exit_Idle()
        {
            EC_Command(0xDF);
        }

        /*------------------------------------------------------------------------------
        Function:        // vSelectExternal_flash / vESPI_MAP_EN
        Description:     // Select the external SPI flash, switch the eSPI mapping on
        ------------------------------------------------------------------------------*/
        public static void vSelectExternal_flash()
        {
            EC_Command(0x06);
        }

        public static void vESPI_MAP_EN()
        {
            EC_Command(0x07);
        }

        /*------------------------------------------------------------------------------
        Function:        // Follow mode
        Description:     // SPI transactions through the EC
        Input:           // cmd / data
        Output:          // byte read from SPI
        ------------------------------------------------------------------------------*/
        public static void vEnterFollowMode()
        {
            EC_Command(0x01);
        }

        public static void vSendSPICommand(Byte cmd)
        {
            // One call sends one opcode byte. A longer SPI operation is this call followed by
            // vSendSPIByte calls, all between entering and leaving follow mode.
            EC_Command(0x02, cmd);
        }

        public static void vSendSPIByte(Byte data)
        {
            EC_Command(0x03, data);
        }

        public static Byte BReadByteFromSPI()
        {
            // After the command, the loop waits without bound for status bit 0 (output buffer
            // full); reading the data port then takes the byte the EC placed there.
            EC_Command(0x04);
            while ((ols.ReadIoPortByte(EC_CMD_PORT) & 0x01) == 0) ;
            return ols.ReadIoPortByte(EC_DATA_PORT);
        }

        public static void vExitFollowMode()
        {
            EC_Command(0x05);
        }
    }
}
