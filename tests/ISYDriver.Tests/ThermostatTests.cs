/*
 * Checks the thermostat arrays, the commands sent for modes and set points, and the notifications
 * raised when the thermostat reports changes. Set points go to the controller as twice the degree
 * value and come back halved, as the numbers in the tests show. A thermostat ID that is not loaded
 * must send nothing.
 */
using System.Linq;
using System.Threading;
using CodecoreTechnologies.Elve.DriverFramework;
using CodecoreTechnologies.Elve.DriverFramework.Scripting;
using Xunit;
using static ISYDriver.Tests.House;

namespace ISYDriver.Tests
{
    public class ThermostatTests
    {
        const string Thermostat = " " + House.Thermostat;

        /// <summary>
        /// Reads item 0, the only thermostat, as a number.
        /// </summary>
        static double Reading(IScriptArray array)
        {
            return (double)(ScriptNumber)array[0];
        }

        [Fact]
        public void ReadingsAreTheThermostats()
        {
            using (House house = new House())
            {
                ISY99Driver driver = house.Driver;
                Assert.Equal("Hall Thermostat", driver.ThermostatNames[0].ToString());
                Assert.Equal(72, Reading(driver.ThermostatCurrentTemperatures));
                Assert.Equal(40, Reading(driver.ThermostatCurrentHumidities));
                Assert.Equal(68, Reading(driver.ThermostatCurrentHeatSetpoints));
                Assert.Equal(78, Reading(driver.ThermostatCurrentCoolSetpoints));
                Assert.Equal(68, Reading(driver.ThermostatHeatSetPoints));
                Assert.Equal(78, Reading(driver.ThermostatCoolSetPoints));
                // Mode 3 is expected to read as Auto.
                Assert.Equal(3, Reading(driver.ThermostatModes));
                Assert.Equal("Auto", driver.ThermostatModeTexts[0].ToString());
            }
        }

        [Fact]
        public void ModesAndSetPointsReachTheThermostatInItsOwnUnits()
        {
            using (House house = new House())
            {
                ISY99Driver driver = house.Driver;
                // Mode 1 is sent as CLIMD 1 and reads back as Heat.
                driver.SetThermostatMode(Number(0), Number(1));
                house.WaitForCommand("CLIMD 1" + Thermostat);
                House.WaitFor(() => driver.ThermostatModeTexts[0].ToString() == "Heat");
                driver.SetThermostatFanMode(Number(0), Number(1));
                house.WaitForCommand("CLIFS 1" + Thermostat);
                // 70 degrees goes out as CLISPH 140 and 75 as CLISPC 150, each twice the degree
                // value.
                driver.SetThermostatHeatSetPoint(Number(0), Number(70));
                house.WaitForCommand("CLISPH 140" + Thermostat);
                driver.SetThermostatCoolSetPoint(Number(0), Number(75));
                house.WaitForCommand("CLISPC 150" + Thermostat);
                House.WaitFor(() => Reading(driver.ThermostatCurrentHeatSetpoints) == 70 && Reading(driver.ThermostatCurrentCoolSetpoints) == 75);
                // Increment sends BRT with no action and moves both set points up one degree, 70
                // to 71 and 75 to 76; decrement moves them back.
                driver.IncrementThermostatSetPoints(Number(0));
                house.WaitForCommand("BRT " + Thermostat);
                House.WaitFor(() => Reading(driver.ThermostatCurrentHeatSetpoints) == 71 && Reading(driver.ThermostatCurrentCoolSetpoints) == 76);
                driver.DecrementThermostatSetPoints(Number(0));
                house.WaitForCommand("DIM " + Thermostat);
                House.WaitFor(() => Reading(driver.ThermostatCurrentHeatSetpoints) == 70 && Reading(driver.ThermostatCurrentCoolSetpoints) == 75);
            }
        }

        [Fact]
        public void ChangesReportedByTheThermostatNotifyEachBoundPropertyUnderItsOwnName()
        {
            using (House house = new House())
            {
                // Pushed set points are halved on the way in, so 150 reads as 75 and 160 as 80;
                // fan state 7 reads as On.
                house.Controller.Push("CLIFS 7 \"" + House.Thermostat + "\"");
                house.Controller.Push("CLISPH 150 \"" + House.Thermostat + "\"");
                house.Controller.Push("CLISPC 160 \"" + House.Thermostat + "\"");
                // Waits on the last of the three pushes, then expects the other two to be recorded
                // already.
                House.WaitFor(() => house.Changes("ThermostatCurrentCoolSetpoints").Any(c => (double)c.Value == 80));
                Assert.Contains(house.Changes("ThermostatCurrentHeatSetpoints"), c => (int)c.Index == 0 && (double)c.Value == 75);
                Assert.Contains(house.Changes("ThermostatFanModeTexts"), c => (int)c.Index == 0 && (string)c.Value == "On");
                // Collects every public property starting with Thermostat that carries the binding
                // attribute directly.
                string[] bound = typeof(ISY99Driver).GetProperties()
                    .Where(p => p.Name.StartsWith("Thermostat") && p.IsDefined(typeof(SupportsDriverPropertyBindingAttribute), false))
                    .Select(p => p.Name).ToArray();
                string[] notified = house.Driver.PropertyChanges.Select(c => c.PropertyName).Where(n => n.StartsWith("Thermostat")).Distinct().ToArray();
                // Every bound thermostat property must have been notified at least once since
                // start, and no other Thermostat name may appear; the two lists are compared
                // sorted.
                Assert.Equal(bound.OrderBy(n => n), notified.OrderBy(n => n));
            }
        }

        [Fact]
        public void AnUnknownThermostatIdSendsNothing()
        {
            using (House house = new House())
            {
                house.Driver.SetThermostatMode(Number(5), Number(1));
                house.Driver.SetThermostatHeatSetPoint(Number(5), Number(70));
                house.Driver.IncrementThermostatSetPoints(Number(5));
                // A fixed second gives any stray command time to arrive before the received list
                // is checked as empty.
                Thread.Sleep(1000);
                Assert.Empty(house.Controller.Received);
            }
        }
    }
}
