/*
 * Checks scene commands sent by ID and by name, and how scene status and level follow the scene's
 * members. Scene 0 is Evening, which starts off. SceneOn counts it as on only when its status is
 * True and its level is 100. One test builds its own house file with an extra scene whose members
 * sit at different levels within the scene.
 */
using System.Linq;
using CodecoreTechnologies.Elve.DriverFramework.Scripting;
using Xunit;
using static ISYDriver.Tests.House;

namespace ISYDriver.Tests
{
    public class SceneTests
    {
        /// <summary>
        /// The leading space joins the node to the action, giving a double space when the action is
        /// empty.
        /// </summary>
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
                // Toggling an off scene sends DON with action 0, unlike the empty action from
                // TurnOnScene.
                house.WaitForCommand("DON 0" + Evening);
                House.WaitFor(() => SceneOn(house));
                house.Driver.ToggleScene(Number(0));
                // TurnOffScene already sent one DOF, so only a second DOF proves that the toggle
                // sent its own.
                House.WaitFor(() => house.Controller.Received.Count(c => c == "DOF " + Evening) == 2);
                // The by-ID level changes take the ID as a string and send BRT and DIM.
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
                // By name, turning on sends DON 0, as toggle does, not the empty action used by
                // ID.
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
        public void ASceneIsOnWhenEachMemberIsAtItsOwnLevelInTheScene()
        {
            // Away wants the garage light at 255 and the fan at 0, but the house has them the
            // other way round, so the scene starts off.
            string houseFile = House.WithDevices(
                "<device address=\"1A 2B 3F 1\" name=\"Garage Light\" type=\"2.42.67.0\" flag=\"128\" ST=\"0\" OL=\"255\"/>" +
                "<device address=\"1A 2B 40 1\" name=\"Bath Fan\" type=\"2.42.67.0\" flag=\"128\" ST=\"255\" OL=\"255\"/>" +
                "<scene address=\"23456\" name=\"Away\" flag=\"132\"><member address=\"1A 2B 3F 1\" OL=\"255\"/><member address=\"1A 2B 40 1\" OL=\"0\"/></scene>");
            using (House house = new House(houseFile: houseFile))
            {
                // The ID of Away depends on scene order, so it is found by name.
                int away = house.Driver.SceneNames[0].ToString() == "Away" ? 0 : 1;
                house.Driver.TurnOnScene(Number(away));
                // Checked before SceneInit recomputes every scene, 10 s after the subscription starts.
                House.WaitFor(() => house.Driver.SceneStatus[away].ToString() == "True", 5);
                // Away now counts as on, so the toggle must send DOF.
                house.Driver.ToggleScene(Number(away));
                house.WaitForCommand("DOF  23456");
            }
        }

        [Fact]
        public void MembersChangingAtTheHouseNotifySceneLevelsAndSceneStatus()
        {
            using (House house = new House())
            {
                // The porch relay is on already; the kitchen dimmer now completes the scene.
                house.Controller.Push("ST 255 \"" + House.Kitchen + "\"");
                // Once the kitchen reports 255, scene 0 must get both a status change to true and
                // a level change to 100.
                House.WaitFor(() => house.Changes("SceneStatus").Any(c => (int)c.Index == 0 && (bool)c.Value));
                Assert.Contains(house.Changes("SceneLevels"), c => (int)c.Index == 0 && (int)c.Value == 100);
            }
        }
    }
}
