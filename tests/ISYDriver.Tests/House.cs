using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CodecoreTechnologies.Elve.DriverFramework;
using CodecoreTechnologies.Elve.DriverFramework.Scripting;
using ISYDriver;
using IsyStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ISYDriver.Tests
{
    /// <summary>
    /// The controller stand-in playing the house file on a free port, and the driver set up and
    /// started against it as the host does; disposing stops both.
    /// </summary>
    sealed class House : IDisposable
    {
        public const string Kitchen = "1A 2B 3C 1", Porch = "1A 2B 3D 1", Thermostat = "1A 2B 3E 1", Evening = "12345";

        public readonly IsyController Controller;
        public readonly ISY99Driver Driver;
        public readonly string DataPath;

        public House(Action<ISY99Driver> settings = null, string houseFile = "house.xml", string dataPath = null)
        {
            DataPath = dataPath ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Controller = new IsyController(houseFile, "admin", "admin");
            int port = Controller.Start(0);
            Driver = new ISY99Driver();
            Driver.LocalDeviceDataDirectoryPath = DataPath;
            Driver.IPAddress = "127.0.0.1:" + port;
            Driver.Username = "admin";
            Driver.Password = "admin";
            if (settings != null) settings(Driver);
            Driver.StartDriver(new Dictionary<string, byte[]>());
            // The subscription's first report ends with the thermostat's humidity.
            WaitFor(() => Changes("ThermostatCurrentHumidities").Any());
        }

        /// <summary>
        /// A copy of the house file with these devices listed first.
        /// </summary>
        public static string WithDevices(string devices)
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(file, File.ReadAllText("house.xml").Replace("<house>", "<house>" + devices));
            return file;
        }

        public static ScriptNumber Number(double value)
        {
            return new ScriptNumber(value);
        }

        public static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            for (int i = 0; i < seconds * 10 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>
        /// Waits until the controller has received this command, given as "control action node".
        /// </summary>
        public void WaitForCommand(string command, int seconds = 15)
        {
            WaitFor(() => Controller.Received.Contains(command), seconds);
        }

        public IEnumerable<DevicePropertyChange> Changes(string property)
        {
            return Driver.PropertyChanges.Where(c => c.PropertyName == property);
        }

        public void Dispose()
        {
            Driver.StopDriver();
            Controller.Stop();
        }
    }
}
