using System.Linq;
using CodecoreTechnologies.Elve.DriverFramework.Scripting;
using Xunit;
using static ISYDriver.Tests.House;

namespace ISYDriver.Tests
{
    public class SceneTests
    {
        const string Evening = " " + House.Evening;

        static bool SceneOn(House house)
        {
            return house.Driver.SceneStatus[0].ToString() == "True" && (double)(ScriptNumber)house.Driver.SceneLevels[0] == 100;
        }

        [Fact]
        public void SceneArraysFollowTheScene()
        {
            using (House house = new House())
            {
                Assert.Equal("Evening", house.Driver.SceneNames[0].ToString());
                Assert.False(SceneOn(house));
                house.Driver.TurnOnScene(Number(0));
                House.WaitFor(() => SceneOn(house));
            }
        }

        [Fact]
        public void ScenesById()
        {
            using (House house = new House())
            {
                house.Driver.TurnOnScene(Number(0));
                house.WaitForCommand("DON " + Evening);
                House.WaitFor(() => SceneOn(house));
                house.Driver.TurnOffScene(Number(0));
                house.WaitForCommand("DOF " + Evening);
                House.WaitFor(() => !SceneOn(house));
                house.Driver.ToggleScene(Number(0));
                house.WaitForCommand("DON 0" + Evening);
                House.WaitFor(() => SceneOn(house));
                house.Driver.ToggleScene(Number(0));
                House.WaitFor(() => house.Controller.Received.Count(c => c == "DOF " + Evening) == 2);
                house.Driver.IncreaseSceneLevelByID(new ScriptString("0"));
                house.WaitForCommand("BRT " + Evening);
                house.Driver.DecreaseSceneLevelByID(new ScriptString("0"));
                house.WaitForCommand("DIM " + Evening);
            }
        }

        [Fact]
        public void ScenesByName()
        {
            ScriptString evening = new ScriptString("Evening");
            using (House house = new House())
            {
                house.Driver.TurnOnSceneByName(evening);
                house.WaitForCommand("DON 0" + Evening);
                house.Driver.TurnOffSceneByName(evening);
                house.WaitForCommand("DOF " + Evening);
                house.Driver.IncreaseSceneLevelByName(evening);
                house.WaitForCommand("BRT " + Evening);
                house.Driver.DecreaseSceneLevelByName(evening);
                house.WaitForCommand("DIM " + Evening);
            }
        }

        [Fact]
        public void MembersChangingAtTheHouseNotifySceneLevelsAndSceneStatus()
        {
            using (House house = new House())
            {
                // The porch relay is on already; the kitchen dimmer now completes the scene.
                house.Controller.Push("ST 255 \"" + House.Kitchen + "\"");
                House.WaitFor(() => house.Changes("SceneStatus").Any(c => (int)c.Index == 0 && (bool)c.Value));
                Assert.Contains(house.Changes("SceneLevels"), c => (int)c.Index == 0 && (int)c.Value == 100);
            }
        }
    }
}
