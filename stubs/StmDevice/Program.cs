// A plain stand-in for the STM sensor board, which these machines lack. It opens one end of a
// pseudo-terminal pair made by socat and answers every 11-byte StmService command with one
// 16-byte reply frame: the readings given as arguments, the measuring flag and the clock.
using System;
using System.Globalization;
using System.IO.Ports;

namespace StmDevice
{
    public static class Program
    {
        #region Board state
        private static bool _measuring;
        // Date, month, year, hours, minutes and seconds as the last date command set them.
        private static readonly byte[] _clock = new byte[6];
        #endregion

        /// <summary>
        /// Arguments: the serial port path, then temperature, humidity and pressure.
        /// </summary>
        public static void Main(string[] args)
        {
            int temperature = Scaled(args[1], 100), humidity = Scaled(args[2], 100), pressure = Scaled(args[3], 10);
            using var port = new SerialPort(args[0]);
            port.Open();
            Console.WriteLine("StmDevice on " + args[0]);

            var command = new byte[11];
            while (true)
            {
                // Skips to the 0x7E start byte, then reads the rest of the command.
                do command[0] = (byte)port.ReadByte(); while (command[0] != 0x7E);
                for (int n = 1; n < command.Length;) n += port.Read(command, n, command.Length - n);

                switch (command[2])
                {
                    case 0x12: _measuring = true; break;
                    case 0xDA: _measuring = false; break;
                    case 0xC6: Array.Copy(command, 3, _clock, 0, 6); break;
                    case 0x4D: Console.WriteLine("sleep"); break;
                }

                var reply = new byte[16];
                reply[0] = 0x7E;
                reply[1] = (byte)(_measuring ? 85 : 0);
                Put(reply, 2, temperature);
                Put(reply, 4, humidity);
                Put(reply, 6, pressure);
                Array.Copy(_clock, 0, reply, 8, 6);
                // StmService checks the CRC of bytes 0 to 11 of a reply.
                Put(reply, 14, Crc(reply, 12));
                port.Write(reply, 0, reply.Length);
            }
        }

        #region Frame helpers
        private static int Scaled(string value, int scale) =>
            (int)Math.Round(double.Parse(value, CultureInfo.InvariantCulture) * scale);

        private static void Put(byte[] frame, int index, int value)
        {
            frame[index] = (byte)(value >> 8);
            frame[index + 1] = (byte)value;
        }

        // CRC-16 with reflected polynomial 0xA001 and start value 0xFFFF.
        private static int Crc(byte[] data, int count)
        {
            int crc = 0xFFFF;
            for (int j = 0; j < count; j++)
            {
                crc ^= data[j];
                for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }
        #endregion
    }
}
