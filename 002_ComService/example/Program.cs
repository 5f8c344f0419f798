using System;
using System.IO.Ports;
using System.Threading.Tasks;

namespace ComService.Example
{
    /// <summary>
    /// StmService's example: connects to the STM board on the port given as argument, prints every
    /// reading, sets the board's clock, starts and stops a measurement and puts the board to sleep.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            var service = new StmService();

            #region Port settings and connect
            await service.WriteComPort(args[0]);
            await service.WriteBaudRate(115200);
            await service.WriteParity(Parity.None);
            await service.WriteDataBits(8);
            await service.WriteStopBits(StopBits.One);

            service.ValuesRefreshed += (sender, e) => Console.WriteLine(
                $"{service.Temperature} °C  {service.Humidity} %  {service.Pressure} hPa  " +
                $"MeasureActive {service.MeasureActive}  {service.ActualDateTime}  ScanTime {service.ScanTime}");

            try
            {
                service.Connect();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Cannot connect to {args[0]}: {ex.Message} ({service.ConnectionState})");
                return 1;
            }
            Console.WriteLine(service.ConnectionState);
            #endregion

            #region Commands
            var now = DateTime.Now;
            service.Date = (byte)now.Day;
            service.Month = (byte)now.Month;
            service.Year = (byte)(now.Year % 100);
            service.Hours = (byte)now.Hour;
            service.Minutes = (byte)now.Minute;
            service.Seconds = (byte)now.Second;
            Console.WriteLine("SetDatetime");
            await service.SetDatetime();
            await Task.Delay(1000);

            Console.WriteLine("StartMeasurement");
            await service.StartMeasurement();
            await Task.Delay(1000);

            Console.WriteLine("StopMeasurement");
            await service.StopMeasurement();
            await Task.Delay(1000);

            Console.WriteLine("Sleep");
            await service.Sleep();
            service.Disconnect();
            #endregion

            Console.WriteLine($"{service.ConnectionState}, errors: {StmService.error}");
            return 0;
        }
    }
}
