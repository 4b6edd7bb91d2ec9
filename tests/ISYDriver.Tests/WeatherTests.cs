/*
 * Checks the driver's weather readings through a House fixture, which is disposed at the end of
 * each test. One test waits until the light rate reads 2 and then compares every weather property
 * with its expected value. The other pushes controller lines and inspects the changes House
 * records under each property name, waiting with House.WaitFor before asserting.
 */
using System.Linq;
using CodecoreTechnologies.Elve.DriverFramework;
using CodecoreTechnologies.Elve.DriverFramework.Scripting;
using Xunit;

namespace ISYDriver.Tests
{
    public class WeatherTests
    {
        /// <summary>
        /// Converts through ScriptNumber's explicit double cast, so each Assert.Equal compares
        /// plain doubles exactly, with no tolerance.
        /// </summary>
        static double Value(ScriptNumber number)
        {
            return (double)number;
        }

        [Fact]
        public void ReadingsAreTheWeatherModules()
        {
            using (House house = new House())
            {
                ISY99Driver driver = house.Driver;
                // The weather module reports its fields in index order, light rate last of these.
                House.WaitFor(() => Value(driver.LightRate) == 2);
                Assert.Equal(71.5, Value(driver.Temperature));
                // Highs and Lows hold objects, so only their first element is cast to ScriptNumber
                // and checked.
                Assert.Equal(78, Value((ScriptNumber)driver.Highs[0]));
                Assert.Equal(55, Value((ScriptNumber)driver.Lows[0]));
                Assert.Equal(70, Value(driver.ApparentTemperature));
                Assert.Equal(0.5, Value(driver.TemperatureRate));
                Assert.Equal(55, Value(driver.Humidity));
                Assert.Equal(-1, Value(driver.HumidityRate));
                Assert.Equal(29.9, Value(driver.Pressure));
                Assert.Equal(0.01, Value(driver.PressureRate));
                Assert.Equal(54, Value(driver.DewPoint));
                Assert.Equal(7, Value(driver.WindSpeed));
                Assert.Equal(5, Value(driver.AverageWindSpeed));
                // Direction texts are compared as strings through ToString.
                Assert.Equal("NNW", driver.WindDirectionText.ToString());
                Assert.Equal(12, Value(driver.WindGust));
                Assert.Equal("N", driver.GustDirectionText.ToString());
                Assert.Equal(0.2, Value(driver.Rainfall));
                Assert.Equal(80, Value(driver.Light));
            }
        }

        [Fact]
        public void AReportedValueChangesTheReadingAndIsNotified()
        {
            using (House house = new House())
            {
                house.Controller.Push("_11 1 \"\" <value>80.5</value><unit>F</unit>");
                // The wait matches the recorded change rather than the property, so the following
                // assertion reads a value that has already been updated.
                House.WaitFor(() => house.Changes("Temperature").Any(c => (double)c.Value == 80.5));
                Assert.Equal(80.5, Value(house.Driver.Temperature));
                // Each bound weather property is notified under its own name.
                foreach (string name in new[] { "Temperature", "Highs", "Lows", "ApparentTemperature", "TemperatureRate", "Humidity",
                                                "HumidityRate", "Pressure", "PressureRate", "DewPoint", "WindSpeed", "AverageWindSpeed",
                                                "WindDirectionText", "WindGust", "GustDirectionText", "Rainfall", "Light", "LightRate" })
                {
                    // The attribute must be declared on the property itself, since inherit is
                    // false, and each property needs at least one recorded change; name is the
                    // failure message.
                    Assert.True(typeof(ISY99Driver).GetProperty(name).IsDefined(typeof(SupportsDriverPropertyBindingAttribute), false), name);
                    Assert.True(house.Changes(name).Any(), name);
                }

                // An empty reading costs the subscription a reconnect, not its thread; later changes still come.
                house.Controller.Push("_11 1 \"\" <value></value><unit>F</unit>");
                // The expected change is a LightLevels entry at index 0 with value 100, raised by
                // this kitchen status line of 255.
                house.Controller.Push("ST 255 \"" + House.Kitchen + "\"");
                House.WaitFor(() => house.Changes("LightLevels").Any(c => (int)c.Index == 0 && (int)c.Value == 100), 30);
            }
        }
    }
}
