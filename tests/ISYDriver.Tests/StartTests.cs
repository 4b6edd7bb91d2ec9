/*
 * Checks start-up against a House: the lights, scene and thermostat it loads, IDs kept across runs
 * that share a data directory, scene tracking, and reconnection after the controller drops the
 * subscription. It also checks GetProperty and log levels. Tests that change the log level set it
 * back to 2 in a finally block.
 */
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

        [Fact]
        public void NextStartReusesTheIdsSavedInElveIsyIni()
        {
            string data;
            using (House house = new House())
            {
                // Only the data directory is kept; the second house reads the IDs that the first
                // one saved there.
                data = house.DataPath;
            }
            // Listed first and first by name, the new lamp would take ID 0 on a fresh start.
            string houseFile = House.WithDevices("<device address=\"1A 2B 3A 1\" name=\"Attic Lamp\" type=\"1.32.65.0\" flag=\"128\" ST=\"0\"/>");
            using (House house = new House(houseFile: houseFile, dataPath: data))
            {
                IScriptArray lights = house.Driver.LightNames;
                Assert.Equal("Kitchen Dimmer", lights[0].ToString());
                Assert.Equal("Porch Relay", lights[1].ToString());
                // The new device is placed after the saved IDs, as 2.
                Assert.Equal("Attic Lamp", lights[2].ToString());
            }
        }

        [Fact]
        public void SceneStatusFollowsItsMembersOnlyWithSceneTracking()
        {
            foreach (bool tracking in new[] { true, false })
            {
                // The cast gives the conditional expression a type, since null and a lambda have
                // none in common.
                using (House house = new House(tracking ? null : (System.Action<ISY99Driver>)(d => d.SceneTracking = false)))
                {
                    // The porch relay is on already; the kitchen dimmer now completes the scene.
                    house.Controller.Push("ST 255 \"" + House.Kitchen + "\"");
                    // Waits for the kitchen level of 100 at index 0; after that, a scene level
                    // change to 100 at any index counts.
                    House.WaitFor(() => house.Changes("LightLevels").Any(c => (int)c.Index == 0 && (int)c.Value == 100));
                    // Tracking checks the scenes before the light's own notification goes out.
                    Assert.Equal(tracking, house.Changes("SceneLevels").Any(c => (int)c.Value == 100));
                }
            }
        }

        [Fact]
        public void StopThenStartAgainInTheSameProcessWorksLikeTheFirstStart()
        {
            House first = new House();
            first.Dispose();
            // Records the lines the first driver logged up to its stop, so they can be compared
            // after the second driver has run.
            int linesAfterStop = first.Driver.Logger.Lines.Length;
            using (House house = new House())
            {
                foreach (int percent in new[] { 20, 40, 60, 80 })
                {
                    house.Driver.SetLightLevel(new ScriptNumber(0), new ScriptNumber(percent));
                    // Integer arithmetic turns 20, 40, 60 and 80 percent into 51, 102, 153 and
                    // 204, each given two seconds to arrive.
                    house.WaitForCommand("DON " + percent * 255 / 100 + " " + House.Kitchen, 2);
                }
            }
            // The stopped driver must log nothing more while the new one runs.
            Assert.Equal(linesAfterStop, first.Driver.Logger.Lines.Length);
        }

        [Fact]
        public void TheSubscriptionComesBackEachTimeTheControllerDropsIt()
        {
            using (House house = new House())
            {
                // Each new subscription is sent the house again, the thermostat's humidity with it.
                for (int drop = 1; drop <= 5; drop++)
                {
                    int reports = house.Changes("ThermostatCurrentHumidities").Count();
                    house.Controller.Drop();
                    // Allows up to 30 seconds for each reconnect to deliver a further humidity
                    // report.
                    House.WaitFor(() => house.Changes("ThermostatCurrentHumidities").Count() > reports, 30);
                }
            }
        }

        [Fact]
        public void GetPropertyGivesADevicesStatusByNameAndOtherwiseTheHostsLookup()
        {
            using (House house = new House())
            {
                IScriptObject result;
                // A device name gives its status, 255 for the porch relay. SceneNames is no device
                // name, so it falls through to the host lookup and returns the array.
                Assert.Equal(ScriptObjectInvokeResult.Success, house.Driver.GetProperty("Porch Relay", null, out result));
                Assert.Equal("255", result.ToString());
                Assert.Equal(ScriptObjectInvokeResult.Success, house.Driver.GetProperty("SceneNames", null, out result));
                Assert.Equal("Evening", ((IScriptArray)result)[0].ToString());
            }
        }

        [Fact]
        public void LogLevelDecidesWhetherTheLibrarysDebugLinesReachTheHost()
        {
            try
            {
                foreach (int level in new[] { 4, 0 })
                {
                    using (House house = new House(d => d.LogLevel = level))
                    {
                        // Lines starting with Debug: Using new ID must appear at level 4 and must
                        // not appear at level 0.
                        Assert.Equal(level == 4, house.Driver.Logger.Lines.Any(l => l.StartsWith("Debug: Using new ID")));
                    }
                }
            }
            finally
            {
                new ISY99Driver().LogLevel = 2;
            }
        }
    }
}
