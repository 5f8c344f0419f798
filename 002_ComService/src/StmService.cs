/*
 * Polls a serial device every 250 ms for its readings and sends it framed commands. Connect
 * applies the port settings, opens the port and starts the timer. Each tick stops the timer and
 * sends the refresh command; a 16-byte reply that passes its CRC check fills Temperature,
 * Humidity, Pressure and the device clock. The tick then restarts the timer and raises
 * ValuesRefreshed. The stop, start, sleep and set-time commands run on the thread pool and stop
 * the timer, and every exchange on the port holds _locker so that no two of them interleave.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
namespace ComService
{
    public class StmService
    {
        #region Private Fields
        /// <summary>
        /// Elapsed runs on a thread-pool thread, so ticks, command tasks and callers reach the port
        /// from different threads.
        /// </summary>
        private readonly System.Timers.Timer _timer;
        /// <summary>
        /// Time the previous tick finished; the next tick adds the gap from here to ScanTime.
        /// </summary>
        private DateTime _lastScanTime;
        /// <summary>
        /// Counts failed exchanges across all instances and is never reset here.
        /// </summary>
        public static int error = 0;
        /// <summary>
        /// Static, so all instances share one port, and each constructor replaces it.
        /// </summary>
        private static SerialPort _serialPort;

        #region Olvasási parancsok
        private byte[] StopCommand = { 0x7E, 0x05, 0xDA, 0x00, 0x00 };
        private byte[] StartCommand = { 0x7E, 0x05, 0x12, 0x00, 0x00 };
        /// <summary>
        /// Bytes 9 and 10 of these arrays are overwritten in place with the CRC before every send.
        /// </summary>
        private byte[] StopCommand1 = { 0x7E, 0x05, 0xDA, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private byte[] StartCommand1 = { 0x7E, 0x05, 0x12, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private byte[] RefreshCommand = { 0x7E, 0x05, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private byte[] SetDatetimeCommand = { 0x7E, 0x05, 0xC6, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private byte[] SleepCommand = { 0x7E, 0x05, 0x4D, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        #endregion
        /// <summary>
        /// Held for every write-and-read on the port; a tick takes it twice, in OnTimerElapsed and
        /// in RefreshValues, which works because a C# lock can be re-entered by the thread that
        /// already holds it.
        /// </summary>
        private volatile object _locker = new object();
        #endregion

        #region Public methods

        #region Constructors

        public StmService()
        {
            _serialPort = new SerialPort();

            _timer = new System.Timers.Timer();
            // Each tick stops the timer until its exchange ends, so the real period is 250 ms plus
            // the exchange, which includes a fixed 150 ms wait.
            _timer.Interval = 250;
            _timer.Elapsed += OnTimerElapsed;
        }
        #endregion

        #region Properties

        public string ComPort { get => _serialPort.PortName; set => _serialPort.PortName = value; }
        /// <summary>
        /// Convert.ToInt32 throws for text that is not a whole number.
        /// </summary>
        public string BaudRate { get => _serialPort.BaudRate.ToString(); set { _serialPort.BaudRate = Convert.ToInt32(value); } }
        public Parity Parityy { get => _serialPort.Parity; set => _serialPort.Parity = value; }

        public int DataBits { get => _serialPort.DataBits; set => _serialPort.DataBits = value; }
        public StopBits StopBitss { get => _serialPort.StopBits; set => _serialPort.StopBits = value; }
        /// <summary>
        /// Starts as Offline, the first enum member, until Connect changes it.
        /// </summary>
        public ConnectionStates ConnectionState { get; private set; }

        /// <summary>
        /// Sum of the gaps between ticks while Online; Disconnect resets it to zero.
        /// </summary>
        public TimeSpan ScanTime { get; private set; }

        #endregion

        #region Events
        /// <summary>
        /// Raised after every tick, whether the read succeeded or not, on a thread-pool thread.
        /// </summary>
        public event EventHandler ValuesRefreshed;
        #endregion

        #region Read Variables
        public bool MeasureActive { get; private set; }
        public double Temperature { get; private set; }
        public double Humidity { get; private set; }
        public double Pressure { get; private set; }
        /// <summary>
        /// Filled from the same reply byte that decides MeasureActive.
        /// </summary>
        public int MeasurementPeriod { get; set; }
        public string ActualDateTime { get; set; }
        /// <summary>
        /// Date to Seconds are inputs only: SetDatetime copies them into bytes 3 to 8 of its
        /// command, and no reply fills them.
        /// </summary>
        public byte Date { get; set; }
        public byte Month { get; set; }
        public byte Year { get; set; }
        public byte Hours { get; set; }
        public byte Minutes { get; set; }
        public byte Seconds { get; set; }
        #endregion

        #region Methods
        #region Connect and Disconnect
        /// <summary>
        /// The timer starts only when Open succeeds. If Open throws, for example for a missing
        /// port, the state goes back to Offline and the exception reaches the caller.
        /// </summary>
        public void Connect()
        {
            _serialPort.PortName = ComPort;
            _serialPort.BaudRate = Convert.ToInt32(BaudRate);
            _serialPort.Parity = Parityy;
            _serialPort.DataBits = DataBits;
            _serialPort.StopBits = StopBitss;
            _serialPort.Handshake = Handshake.None;
            _serialPort.ReadTimeout = 2000;
            _serialPort.WriteTimeout = 2000;

            try
            {
                ConnectionState = ConnectionStates.Connecting;

                _serialPort.Open();

                if (_serialPort.IsOpen)
                {
                    ConnectionState = ConnectionStates.Online;
                    // Setting the baseline here makes the first tick add only the time since
                    // connecting.
                    _lastScanTime = DateTime.Now;
                    _timer.Start();
                }
                else
                {

                    Debug.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "\t Connection error: ");
                    ConnectionState = ConnectionStates.Offline;
                }

            }
            catch
            {

                ConnectionState = ConnectionStates.Offline;
                throw;
            }

        }
        /// <summary>
        /// Taking the lock first makes a poll or command that is still running finish before the
        /// port closes; nothing happens if the port is already closed.
        /// </summary>
        public void Disconnect()
        {
            lock (_locker)
            if (_serialPort.IsOpen)
            {
                _timer.Stop();

                _serialPort.Close();

                ConnectionState = ConnectionStates.Offline;

                ScanTime = TimeSpan.Zero;
            }

        }
        #endregion

        #region OnTimerElapsed
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The poll, restart included, runs under the lock, so that Sleep and Disconnect, which
            // stop the timer under it too, are not undone by a poll that was running.
            lock (_locker)
            {
                // A tick that was raised before Sleep or Disconnect stopped the timer, and then
                // waited here for them, neither polls nor starts the timer again.
                if (!_timer.Enabled) return;
                try
                {
                    // Stopping first keeps a slow exchange from overlapping the next tick.
                    _timer.Stop();

                    if (ConnectionState == ConnectionStates.Online)
                        ScanTime += DateTime.Now - _lastScanTime;

                    RefreshValues();
                }
                finally
                {
                    _timer.Start();
                }
            }

            // If RefreshValues throws, the finally block still restarts the timer, but this event
            // is skipped for that tick.
            OnValuesRefreshed();
            _lastScanTime = DateTime.Now;
        }
        #endregion

        #region Refresh values
        void OnValuesRefreshed()
        {
            ValuesRefreshed?.Invoke(this, new EventArgs());
        }

        private void RefreshValues()
        {

            // GetCRC(…, 9) covers bytes 0 to 6, because it processes length minus two bytes; the
            // high byte of the CRC goes to index 9 and the low byte to index 10.
            var crc = GetCRC(RefreshCommand, 9);
            RefreshCommand[9] = (byte)(crc >> 8);
            RefreshCommand[10] = (byte)(crc & 0xFF);

            byte[] responseData = new byte[16];

            lock (_locker)
            {
                Write(RefreshCommand);

                // The 150 ms wait gives the device time to answer; GetResponse waits up to 5 s
                // more only if nothing has arrived yet.
                Thread.Sleep(150);

                if (GetResponse(ref responseData) == 1)
                {
                    // A value of 85 in byte 1 sets MeasureActive, and any other value clears it.
                    if (responseData[1] == 85) MeasureActive = true;
                    else MeasureActive = false;
                    MeasurementPeriod = responseData[1];
                    // Readings are big-endian 16-bit values. Bytes 0x09 0xC4 give 2500, so
                    // Temperature is 25.00; Pressure divides by 10, so bytes 0x27 0x10 give
                    // 1000.0.
                    Temperature = ((responseData[2] << 8 | responseData[3]) / 100.0);
                    Humidity = ((responseData[4] << 8 | responseData[5]) / 100.0);
                    Pressure = ((responseData[6] << 8 | responseData[7]) / 10.0);

                    // Bytes 8 to 13 become plain decimals with no padding, so the values
                    // 1,2,3,4,5,6 give "1-2-3 4:5:6".
                    ActualDateTime = responseData[8].ToString() + "-" + responseData[9].ToString() + "-" + responseData[10].ToString() + " " + responseData[11].ToString() + ":" + responseData[12].ToString() + ":" + responseData[13].ToString();
                }
                else
                {
                    // A failed or unverified reply leaves every reading at its previous value.
                    error = error + 1;

                        Debug.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "\t Read error: ");
                }

            }
        }
        #endregion
        #region Write commands
        /// <summary>
        /// Sends the command only if the last poll reported MeasureActive, and restarts the timer
        /// either way. The reply is only CRC-checked, and a failure only counts in error and logs.
        /// </summary>
        public Task StopMeasurement()
        {
            return Task.Run(() =>
               {
                   // The timer is stopped outside the lock. A tick already waiting on the lock
                   // then sees the timer disabled and returns.
                   _timer.Stop();

                   var crc = GetCRC(StopCommand1, 9);
                   StopCommand1[9] = (byte)(crc >> 8);
                   StopCommand1[10] = (byte)(crc & 0xFF);

                   if (MeasureActive)
                   {
                       lock (_locker)
                       {
                           byte[] responseData = new byte[16];

                           Write(StopCommand1);

                           Thread.Sleep(50);

                           if (GetResponse(ref responseData) == 1)
                           {
                           }
                           else
                           {
                               error = error + 1;
                                   Debug.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "\t Read error: ");

                           }

                       }
                   }
                   _timer.Start();
               });
        }
        /// <summary>
        /// Always sends, and leaves the timer stopped. Polling resumes only when StopMeasurement,
        /// StartMeasurement, SetDatetime or Connect starts the timer again.
        /// </summary>
        public Task Sleep()
        {
            return Task.Run(() =>
            {
                _timer.Stop();

                var crc = GetCRC(SleepCommand, 9);
                SleepCommand[9] = (byte)(crc >> 8);
                SleepCommand[10] = (byte)(crc & 0xFF);
                lock (_locker)
                {
                    // A second stop under the lock covers a tick that restarted the timer between
                    // the first stop and this lock.
                    _timer.Stop();
                    byte[] responseData = new byte[16];

                    Write(SleepCommand);

                    Thread.Sleep(50);

                    if (GetResponse(ref responseData) == 1)
                    {
                    }
                    else
                    {
                        error = error + 1;
                            Debug.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "\t Read error: ");
                    }

                }
            });
        }
        /// <summary>
        /// Sends the command only while the last poll reported no active measurement, then restarts
        /// the timer.
        /// </summary>
        public Task StartMeasurement()
        {

            return Task.Run(() =>
            {
                _timer.Stop();

                var crc = GetCRC(StartCommand1, 9);
                StartCommand1[9] = (byte)(crc >> 8);
                StartCommand1[10] = (byte)(crc & 0xFF);

                if (!MeasureActive)
                {
                    lock (_locker)
                    {
                        byte[] responseData = new byte[16];

                        Write(StartCommand1);

                        Thread.Sleep(50);

                        if (GetResponse(ref responseData) == 1)
                        {
                        }
                        else
                        {
                            error = error + 1;
                                Debug.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "\t Read error: ");
                        }

                    }
                }
                _timer.Start();
            });

        }
        public Task SetDatetime()
        {
            return Task.Run(() =>
            {
                _timer.Stop();

                // The six clock fields fill bytes 3 to 8 before the CRC is computed over the
                // command.
                SetDatetimeCommand[3] = Date;
                SetDatetimeCommand[4] = Month;
                SetDatetimeCommand[5] = Year;
                SetDatetimeCommand[6] = Hours;
                SetDatetimeCommand[7] = Minutes;
                SetDatetimeCommand[8] = Seconds;

                var crc = GetCRC(SetDatetimeCommand, 9);
                SetDatetimeCommand[9] = (byte)(crc >> 8);
                SetDatetimeCommand[10] = (byte)(crc & 0xFF);

                // Skipped while a measurement is active, so the device clock is set only when it
                // is idle.
                if (!MeasureActive)
                {
                    lock (_locker)
                    {
                        byte[] responseData = new byte[16];

                        Write(SetDatetimeCommand);

                        Thread.Sleep(50);

                        if (GetResponse(ref responseData) == 1)
                        {
                        }
                        else
                        {
                            // On failure, waits an extra second while holding the lock, which also
                            // holds off polling.
                            Thread.Sleep(1000);
                            error = error + 1;
                                Debug.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "\t Read error: ");
                        }

                    }
                }
                _timer.Start();
            });

        }
        #endregion
        /// <summary>
        /// Discarding unread input keeps stale bytes from an earlier reply from being read as this
        /// reply. A write that exceeds the 2000 ms WriteTimeout throws to the caller.
        /// </summary>
        private void Write(byte[] command)
        {
            try
            {
                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();
                _serialPort.Write(command, 0, command.Length);

            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Returns 1 when a reply of more than two bytes ends in a matching CRC, and 0 otherwise;
        /// the reply bytes are written into message from index 0.
        /// </summary>
        private uint GetResponse(ref byte[] message)
        {
            uint messagelength = 0;
            uint i = 0;
            byte actByte;

            if (_serialPort.BytesToRead == 0)
            {
                // Waits up to 5000 ms for a first byte, spinning on the calling thread while it
                // holds the lock.
                SpinWait.SpinUntil(() => _serialPort.BytesToRead > 0, 5000);
            }

            // The loop ends as soon as the input buffer is momentarily empty, so any part of a
            // reply that arrives later is not read.
            while (_serialPort.BytesToRead != 0)
            {
                try
                {
                    actByte = (byte)_serialPort.ReadByte();

                    // Bytes before the first 0x7E are skipped, and after two skipped bytes the
                    // read gives up.
                    if (messagelength == 0 && actByte == 0x7E) message[messagelength++] = actByte;
                    else if (messagelength != 0) message[messagelength++] = actByte;
                    else
                    {
                        ++i;
                    }
                    if (i >= 2) break;
                    // Stops at the 16-byte buffer size; extra input stays in the port until the
                    // next Write discards it.
                    if (messagelength >= 16) break;
                }
                catch (Exception)
                {
                    throw;
                }

            }
            if (messagelength > 2)
            {
                // With 16 bytes, bytes 14 and 15 form the CRC, high byte first, and
                // GetCRC(message, 14) covers bytes 0 to 11.
                ushort crc = (ushort)(message[messagelength - 2] << 8 | message[messagelength - 1]);

                if (crc == GetCRC(message, messagelength - 2)) return 1;
                else return 0;

            }
            else return 0;

        }
        /// <summary>
        /// Reflected CRC-16 with initial value 0xFFFF and polynomial 0xA001, over bytes 0 to length
        /// minus 3. A length below 2 returns 0, and a length of exactly 2 returns 0xFFFF.
        /// </summary>
        private static ushort GetCRC(byte[] message, uint length)
        {
            ushort crc = 0xFFFF;
            if (length < 2) return 0;

            for (int j = 0; j < (length - 2); ++j)
            {
                crc ^= message[j];
                for (int i = 0; i < 8; ++i)
                {
                    uint lsb = (uint)(crc & 0x0001);
                    crc = (ushort)((crc >> 1) & (0x7fff));
                    if (lsb == 1) crc ^= 0xA001;
                }
            }
            return crc;

        }

        /// <summary>
        /// The Write methods below only set the matching port property on a pool thread; nothing is
        /// sent to the device. Exceptions from the setter, such as changing ComPort while the port
        /// is open, surface through the returned Task.
        /// </summary>
        public Task WriteBaudRate(int baudRate)
        {

            return Task.Run(() =>
            {
                BaudRate = baudRate.ToString();
            });


        }
        public Task WriteDataBits(int databits)
        {

            return Task.Run(() =>
            {
                DataBits = databits;
            });

        }
        public Task WriteParity(Parity parity)
        {

            return Task.Run(() =>
            {
                Parityy = parity;
            });

        }
        public Task WriteStopBits(StopBits stopbits)
        {

            return Task.Run(() =>
            {
                StopBitss = stopbits;
            });

        }
        public Task WriteComPort(string comport)
        {

            return Task.Run(() =>
            {
                ComPort = comport;
            });

        }
        #endregion

        #endregion
    }
    /// <summary>
    /// Connect sets Connecting and then Online or Offline; Disconnect sets Offline.
    /// </summary>
    public enum ConnectionStates
    {
        Offline,
        Connecting,
        Online
    }
}
