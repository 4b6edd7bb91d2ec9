/*
 * Checks that light commands reach the test controller as the expected control lines and that the
 * light arrays track device state. Each test builds a House and calls a driver member by ID, by
 * name or through an array item. It then waits for the controller to receive a command string and,
 * where levels matter, for the array to catch up. The house starts with light 0, the kitchen
 * dimmer, off and light 1, the porch relay, on at 100.
 */
using System.Linq;
using System.Threading;
using CodecoreTechnologies.Elve.DriverFramework.Scripting;
using Xunit;
using static ISYDriver.Tests.House;

namespace ISYDriver.Tests
{
    public class LightTests
    {
        /// <summary>
        /// Commands are matched as control, action and node joined by spaces, so a command with no
        /// action, such as a plain DON, has two spaces before the address.
        /// </summary>
        const string Kitchen = " " + House.Kitchen, Porch = " " + House.Porch;

        /// <summary>
        /// Reads item index of LightLevels as a number; an item that is not a ScriptNumber would
        /// throw on the cast.
        /// </summary>
        static double Level(House house, int index)
        {
            return (double)(ScriptNumber)house.Driver.LightLevels[index];
        }

        [Fact]
        public void LightArraysShowTheLevelsAndSettingALevelItemSetsTheLight()
        {
            using (House house = new House())
            {
                Assert.Equal(0, Level(house, 0));
                Assert.Equal(100, Level(house, 1));
                Assert.Equal("False", house.Driver.LightOnOffs[0].ToString());
                Assert.Equal("True", house.Driver.LightOnOffs[1].ToString());

                ((ScriptLightLevelArray)house.Driver.LightLevels)[0] = Number(50);
                house.WaitForCommand("DON 128" + Kitchen);
                House.WaitFor(() => Level(house, 0) == 50);
            }
        }

        [Fact]
        public void LightsById()
        {
            using (House house = new House())
            {
                house.Driver.SetLightLevel(Number(0), Number(50));
                house.WaitForCommand("DON 128" + Kitchen);
                // A level of 0 is sent as DOF, not as DON 0.
                house.Driver.SetLightLevel(Number(0), Number(0));
                house.WaitForCommand("DOF " + Kitchen);
                // TurnOnLight sends DON with no action, and the light afterwards reads 100.
                house.Driver.TurnOnLight(Number(0));
                house.WaitForCommand("DON " + Kitchen);
                house.Driver.TurnOffLight(Number(1));
                house.WaitForCommand("DOF " + Porch);
                House.WaitFor(() => Level(house, 0) == 100 && Level(house, 1) == 0);
            }
        }

        [Fact]
        public void ToggleTurnsAnOffLightOnAtItsOnLevelAndAnOnLightOff()
        {
            using (House house = new House())
            {
                house.Driver.ToggleLight(Number(0));
                // Toggling an off light sends its on level, 255 here, which reads back as 100.
                house.WaitForCommand("DON 255" + Kitchen);
                House.WaitFor(() => Level(house, 0) == 100);
                house.Driver.ToggleLight(Number(0));
                house.WaitForCommand("DOF " + Kitchen);
            }
        }

        [Fact]
        public void LightsByName()
        {
            using (House house = new House())
            {
                house.Driver.SetLightLevelByName(new ScriptString("Kitchen Dimmer"), Number(50));
                house.WaitForCommand("DON 128" + Kitchen);
                house.Driver.TurnOffLightByName(new ScriptString("Kitchen Dimmer"));
                house.WaitForCommand("DOF " + Kitchen);
                House.WaitFor(() => Level(house, 0) == 0);
                house.Driver.TurnOnLightByName(new ScriptString("Kitchen Dimmer"));
                house.WaitForCommand("DON 255" + Kitchen);
            }
        }

        [Fact]
        public void AllLightsOffThenOn()
        {
            using (House house = new House())
            {
                house.Driver.TurnOffAllLights();
                // Each light gets its own DOF and then its own DON; the order between the two
                // lights is not checked.
                house.WaitForCommand("DOF " + Kitchen);
                house.WaitForCommand("DOF " + Porch);
                house.Driver.TurnOnAllLights();
                house.WaitForCommand("DON " + Kitchen);
                house.WaitForCommand("DON " + Porch);
                House.WaitFor(() => Level(house, 0) == 100 && Level(house, 1) == 100);
            }
        }

        [Fact]
        public void ADevicePressedAtTheHouseChangesAndNotifiesItsLevelAndOnOff()
        {
            using (House house = new House())
            {
                // A status of 255 for the kitchen must both update the arrays and produce change
                // notifications at index 0, with 255 shown as level 100.
                house.Controller.Push("ST 255 \"" + House.Kitchen + "\"");
                House.WaitFor(() => house.Changes("LightOnOffs").Any(c => (int)c.Index == 0 && (bool)c.Value));
                Assert.Contains(house.Changes("LightLevels"), c => (int)c.Index == 0 && (int)c.Value == 100);
                Assert.Equal(100, Level(house, 0));
                Assert.Equal("True", house.Driver.LightOnOffs[0].ToString());
            }
        }

        [Fact]
        public void ADeviceAddedWhileRunningCanBeTurnedOnByItsNewId()
        {
            using (House house = new House())
            {
                // A node-added line for an unknown address makes it a new light; with two lights
                // already loaded, it takes ID 2.
                house.Controller.Push("_3 ND \"1A 2B 3F 1\" <node flag=\"128\"><address>1A 2B 3F 1</address><name>Den Lamp</name>" +
                                      "<type>1.32.65.0</type><ELK_ID>A05</ELK_ID></node>");
                House.WaitFor(() => house.Driver.LightNames[2] != null && house.Driver.LightNames[2].ToString() == "Den Lamp");
                house.Driver.TurnOnLight(Number(2));
                house.WaitForCommand("DON  1A 2B 3F 1");
            }
        }

        [Fact]
        public void AnUnknownLightNameOrIdSendsNothing()
        {
            using (House house = new House())
            {
                house.Driver.TurnOnLightByName(new ScriptString("No Such Light"));
                house.Driver.SetLightLevelByName(new ScriptString("No Such Light"), Number(50));
                house.Driver.TurnOnLight(Number(99));
                house.Driver.SetLightLevel(Number(99), Number(50));
                house.Driver.ToggleLight(Number(99));
                // There is nothing to wait on here, so a fixed second gives any stray command time
                // to arrive before the controller's received list is checked as empty.
                Thread.Sleep(1000);
                Assert.Empty(house.Controller.Received);
            }
        }
    }
}
