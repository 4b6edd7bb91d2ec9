using System.Linq;
using CodecoreTechnologies.Elve.DriverFramework.Scripting;
using Xunit;

namespace ISYDriver.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartLoadsTheHousesLightsScenesAndThermostat()
        {
            using (House house = new House())
            {
                IScriptArray lights = house.Driver.LightNames;
                Assert.Equal("Kitchen Dimmer", lights[0].ToString());
                Assert.Equal("Porch Relay", lights[1].ToString());
                Assert.Equal("Evening", house.Driver.SceneNames[0].ToString());
                Assert.Equal("Hall Thermostat", house.Driver.ThermostatNames[0].ToString());
            }
        }
    }
}
