/*
 * Pushes raw event lines from the test controller and checks which device events the driver raises
 * and with what parameters and args. Each test pushes a line, then polls the driver's raised
 * events through Raised until one with the expected name and Data arg appears. One pushed line can
 * raise more than one event. The X10, IR, ELK, FLEX and NTP test changes the log level and puts it
 * back in a finally block.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using CodecoreTechnologies.Elve.DriverFramework;
using Xunit;

namespace ISYDriver.Tests
{
    public class EventTests
    {
        /// <summary>
        /// Waits for the named event whose Data arg is this value, and returns it.
        /// </summary>
        static RaisedDeviceEvent Raised(House house, string name, string data)
        {
            // Matches on both the event name and the Data arg as text; FirstOrDefault gives null
            // until the driver has raised a match.
            Func<RaisedDeviceEvent> find = () => house.Driver.RaisedEvents.FirstOrDefault(e => e.Event.Name == name && e.Args["Data"].ToString() == data);
            // Polls every 100 ms for up to 15 seconds and fails the test if nothing matches; the
            // lookup then runs again to return the event.
            House.WaitFor(() => find() != null);
            return find();
        }

        [Fact]
        public void ASwitchPressRaisesTheDimmerAndRelayEvents()
        {
            using (House house = new House())
            {
                house.Controller.Push("_1 3 \"\" [ " + House.Kitchen + "]  DON 255");
                // One DON 255 line for the kitchen must raise both the dimmer and the relay
                // trigger, each with the kitchen address as Device and Address and with reason on.
                foreach (string name in new[] { "ISY Dimmer Trigger", "ISY Relay Trigger" })
                {
                    RaisedDeviceEvent raised = Raised(house, name, "255");
                    Assert.Equal(House.Kitchen, raised.Parameters["Device"]);
                    Assert.Equal(House.Kitchen, raised.Args["Address"].ToString());
                    Assert.Equal("on", raised.Args["Reason"].ToString());
                }
            }
        }

        [Fact]
        public void AProgramStatusChangeRaisesTheProgramEvent()
        {
            using (House house = new House())
            {
                house.Controller.Push("_1 0 \"\" <id>0001</id><s>21</s><on/>");
                RaisedDeviceEvent raised = Raised(house, "ISY Program Trigger", "21");
                // The pushed id 0001 is expected to appear as Program 1, without the leading
                // zeros.
                Assert.Equal("1", raised.Parameters["Program"]);
                Assert.Equal("21", raised.Parameters["Status"]);
            }
        }

        [Fact]
        public void X10IrElkFlexAndNtpEventsCarryTheirValueInTheDeclaredParameter()
        {
            try
            {
                using (House house = new House(d => d.LogLevel = 3))
                {
                    house.Controller.Push("_1 3 \"\" [X10] A1/On 0");
                    Assert.Equal("On", Raised(house, "ISY X10 Trigger", "[X10]").Parameters["Trigger"]);

                    house.Controller.Push("_1 3 \"\" [IR] 1A Pressed");
                    RaisedDeviceEvent ir = Raised(house, "ISY IR Trigger", "Pressed");
                    // The IR code 1A, read as hexadecimal, gives button 26.
                    Assert.Equal("26", ir.Parameters["Button"]);
                    Assert.Equal("Pressed", ir.Parameters["Trigger"]);

                    house.Controller.Push("_8 AW \"\"");
                    Assert.Equal("Armed Away", Raised(house, "ISY ELK Trigger", "Armed Away").Parameters["Alarm"]);

                    house.Controller.Push("_10 6 \"\" True");
                    // The FLEX event is looked up with an empty Data arg; its value is carried
                    // only in the Flex parameter.
                    Assert.Equal("True", Raised(house, "ISY FLEX Trigger", "").Parameters["Flex"]);

                    // The controller's clock is an hour ahead.
                    long ntp = (long)(DateTime.Now - new DateTime(1900, 1, 1)).TotalSeconds + 3600;
                    // The expected Time is the NTP seconds added to 1900-01-01, formatted by
                    // DateTime.ToString in the current culture.
                    string time = new DateTime(1900, 1, 1).AddSeconds(ntp).ToString();
                    house.Controller.Push("_4 0 \"\" <ntp>" + ntp + "</ntp>");
                    Assert.Equal(time, Raised(house, "ISY NTP Trigger", time).Parameters["Time"]);
                    Func<string> line = () => house.Driver.Logger.Lines.FirstOrDefault(l => l.Contains("Time difference between ISY and computer is "));
                    House.WaitFor(() => line() != null);
                    // The logged difference must be 3590 to 3600 seconds, which is the hour of
                    // offset less up to ten seconds of lag; the regex also accepts a negative
                    // number.
                    Assert.InRange(long.Parse(Regex.Match(line(), @"is (-?\d+) seconds").Groups[1].Value), 3590, 3600);
                }
            }
            finally
            {
                // Puts the log level back to 2 through a fresh driver, even if an assert failed,
                // so level 3 does not carry into later tests.
                new ISY99Driver().LogLevel = 2;
            }
        }

        [Fact]
        public void AThermostatModeChangeRaisesTheThermostatAndModeEvents()
        {
            using (House house = new House())
            {
                house.Controller.Push("CLIMD 2 \"" + House.Thermostat + "\"");
                foreach (string name in new[] { "ISY Thermostat Trigger", "ISY Thermostat Mode Trigger" })
                {
                    // Both thermostat events must report mode 2 from the CLIMD line, with reason
                    // operating mode.
                    RaisedDeviceEvent raised = Raised(house, name, "2");
                    Assert.Equal(House.Thermostat, raised.Parameters["Device"]);
                    Assert.Equal("operating mode", raised.Args["Reason"].ToString());
                }
            }
        }
    }
}
