/*
 * Connects a home controller object (isy) to the Elve driver framework. It exposes lights, scenes,
 * thermostats and weather readings as script properties and methods, sends script commands to the
 * controller through Control, and turns controller callbacks into property-change notifications
 * and device events. StartDriver builds the controller from the stored settings, loads the saved
 * address-to-ID map, gives every node an ID, and only then attaches NodeUpdate, NodeChange,
 * TriggerUpdate and ISYTriggerHandler; StopDriver detaches them before stopping the controller.
 * Each script-facing number is a 32-bit ID whose upper 16 bits name a category and whose lower 16
 * bits are the index scripts see. GetID owns that map: it reuses stored IDs, gives out the lowest
 * free ID in a category, and rewrites the map file whenever it adds one. Node lookups report a
 * miss through an empty Name or the Empty flag, so each single-node command tests that before
 * calling Control.
 */
using System;
using System.Collections.Generic;
using ISYCommon;
using CodecoreTechnologies.Elve.DriverFramework;
using CodecoreTechnologies.Elve.DriverFramework.Scripting;
using CodecoreTechnologies.Elve.DriverFramework.DriverInterfaces;
using System.Linq;
using System.IO;


namespace ISYDriver
{
    /// <summary>
    /// One instance wraps one controller object, m_isy_info, which exists only between StartDriver
    /// and StopDriver; every property getter and command below dereferences it, so they all need
    /// the driver to be started first.
    /// </summary>
    public class ISY99Driver : Driver, IClimateControlDriver, IWeatherDriver, ILightingAndElectricalDriver
    {

        private static string Version = " ALPHA ";
        private static string BuildDate = "02/01/2011";

        /// <summary>
        /// Short names for the shared logger's levels, so WriteEntry calls read as ERROR, WARNING,
        /// NOTICE or DEBUG; DEBUG is the first of the logger's three debug levels, which
        /// log_handler routes to Logger.Debug.
        /// </summary>
        static uint ERROR=isy_logger.IL_ERROR;
        static uint WARNING=isy_logger.IL_WARNING;
        static uint NOTICE=isy_logger.IL_NOTICE;
        static uint DEBUG=isy_logger.IL_DEBUG1;

        /// <summary>
        /// Passed to ConnectionStatus in StartDriver, right after Initialize and before the ID map
        /// is loaded.
        /// </summary>
        private const int ISY_CONNECTING = 5;

        #region TRIGGERS
        /// <summary>
        /// Converts each controller trigger into a framework device event. Every event carries
        /// Address, Reason and Data. The parameters differ by trigger kind, and trigger kinds not
        /// listed in the switch raise nothing.
        /// </summary>
        private void ISYTriggerHandler(object sender, ISYCommon.triggerEventArgs e)
        {
            // The args carry the three raw trigger fields for every kind of trigger, while the
            // parameter dictionary holds only the values a rule can filter on, and those are
            // filled per kind below.
            DriverEventArgDictionary args = new DriverEventArgDictionary();
            DriverEventParameterDictionary par = new DriverEventParameterDictionary();

            args.Add("Address", new ScriptString(e.Address));
            args.Add("Reason", new ScriptString(e.Reason));
            args.Add("Data", new ScriptString(e.Data));

            switch (e.Trigger)
            {
                // Both thermostat kinds filter only on the device address; the changed value
                // reaches handlers through the Data arg, not through a parameter.
                case ISY_TRIGGERS.ISY_THERMOSTAT:
                    par.Add("Device", e.Address, true);
                    RaiseDeviceEvent(ISYThermostatTrigger, par, args);
                    break;
                case ISY_TRIGGERS.ISY_THERMOSTAT_MODE:
                    par.Add("Device", e.Address, true);
                    RaiseDeviceEvent(ISYThermostatModeTrigger, par, args);
                    break;
                // For program triggers the address is the program id and Data is its status text,
                // which is meant to match the Status values declared on ISYProgramTrigger.
                case ISY_TRIGGERS.ISY_PROGRAM:
                    par.Add("Program", e.Address, true);
                    par.Add("Status", e.Data, true);
                    RaiseDeviceEvent(ISYProgramTrigger, par, args);
                    break;
                // A device trigger raises the dimmer event and then the relay event with the same
                // parameters and args, and the trigger is not filtered by node type, so rules on
                // either event see every device trigger.
                case ISY_TRIGGERS.ISY_DEVICE:
                    par.Add("Device", e.Address, true);
                    RaiseDeviceEvent(ISYDimmerTrigger, par, args);
                    RaiseDeviceEvent(ISYRelayTrigger, par, args);
                    break;
                // X10 takes its Trigger value from Reason, while IR below takes its Trigger from
                // Data and its Button from Reason, so the two kinds read the same fields
                // differently.
                case ISY_TRIGGERS.ISY_X10:
                    par.Add("Device", e.Address, true);
                    par.Add("Trigger", e.Reason, true);
                    RaiseDeviceEvent(ISYX10Trigger, par, args);
                    break;
                // IR triggers have no Device parameter, so a rule can only tell sources apart by
                // button number and press kind.
                case ISY_TRIGGERS.ISY_IR:
                    par.Add("Button", e.Reason, true);
                    par.Add("Trigger", e.Data, true);
                    RaiseDeviceEvent(ISYIRTrigger, par, args);
                    break;
                // The ELK, Flex and NTP kinds each set a single parameter: Alarm and Time come
                // from Data, Flex comes from Reason.
                case ISY_TRIGGERS.ISY_ELK:
                    par.Add("Alarm", e.Data, true);
                    RaiseDeviceEvent(ISYELKTrigger, par, args);
                    break;
                case ISY_TRIGGERS.ISY_FLEX:
                    par.Add("Flex", e.Reason, true);
                    RaiseDeviceEvent(ISYFlexTrigger, par, args);
                    break;
                case ISY_TRIGGERS.ISY_NTP:
                    par.Add("Time", e.Data, true);
                    RaiseDeviceEvent(ISYNTPTrigger, par, args);
                    break;
            }
        }
        /// <summary>
        /// ISYTriggerHandler raises this event for ISY_DEVICE triggers, right before
        /// ISYRelayTrigger, with the Device parameter set to the trigger address.
        /// </summary>
        [DriverEvent("ISY Dimmer Trigger", "Occurs when a dimmer device sends an event.")]
        [DriverEventArg("Data", "The data that triggered the event.", typeof(ScriptString))]
        [DriverEventParameter("Device", "The name/address of the device.", false)]
        [DriverEventArg("Address", "The device address.", typeof(ScriptString))]
        [DriverEventArg("Reason", "The event reason.", typeof(ScriptString))]
        [DriverEventParameter("Status", "The device status.", new String[] { "On", "Off", "Dim" }, false)]
        public DriverEvent ISYDimmerTrigger;
        /// <summary>
        /// Raised for the same ISY_DEVICE triggers as ISYDimmerTrigger, with the same parameter and
        /// arg values.
        /// </summary>
        [DriverEvent("ISY Relay Trigger", "Occurs when a relay device sends an event.")]
        [DriverEventArg("Address", "The device address.", typeof(ScriptString))]
        [DriverEventArg("Data", "The data that triggered the event.", typeof(ScriptString))]
        [DriverEventParameter("Device", "The name/address of the device.", false)]
        [DriverEventParameter("Status", "The device status.", new String[] { "On", "Off" }, false)]
        [DriverEventArg("Reason", "The event reason.", typeof(ScriptString))]
        public DriverEvent ISYRelayTrigger;
        /// <summary>
        /// ISYTriggerHandler fills Program from the trigger address and Status from the trigger
        /// Data.
        /// </summary>
        [DriverEvent("ISY Program Trigger", "Occurs when a program status event is sent.")]
        [DriverEventArg("Address", "The device address.", typeof(ScriptString))]
        [DriverEventArg("Reason", "The event reason.", typeof(ScriptString))]
        [DriverEventParameter("Status", "The program status.",
                new String[]{"True", "False",
                             "Running True", "Running False",
                             "Enable", "Disable",
                             "Stop" },
                false)]
        [DriverEventParameter("Program", "The id of the program.", false)]
        [DriverEventArg("Data", "The data that triggered the event.", typeof(ScriptString))]
        public DriverEvent ISYProgramTrigger;
        /// <summary>
        /// Raised for ISY_THERMOSTAT_MODE triggers with Device set to the trigger address.
        /// </summary>
        [DriverEvent("ISY Thermostat Mode Trigger", "Occurs when a thermostat status event is sent.")]
        [DriverEventArg("Reason", "The event reason.", typeof(ScriptString))]
        [DriverEventArg("Address", "The device address.", typeof(ScriptString))]
        [DriverEventParameter("Device", "The name/address of the device.", false)]
        [DriverEventArg("Data", "The data that triggered the event.", typeof(ScriptString))]
        public DriverEvent ISYThermostatModeTrigger;
        /// <summary>
        /// Raised for ISY_THERMOSTAT triggers with Device set to the trigger address.
        /// </summary>
        [DriverEvent("ISY Thermostat Trigger", "Occurs when a thermostat status event is sent.")]
        [DriverEventParameter("Device", "The name/address of the device.", false)]
        [DriverEventArg("Data", "The data that triggered the event.", typeof(ScriptString))]
        [DriverEventArg("Reason", "The event reason.", typeof(ScriptString))]
        [DriverEventArg("Address", "The device address.", typeof(ScriptString))]
        public DriverEvent ISYThermostatTrigger;
        /// <summary>
        /// ISYTriggerHandler fills Alarm from the trigger Data and sets no device parameter.
        /// </summary>
        [DriverEvent("ISY ELK Trigger", "Occurs when a ELK status event is sent.")]
        [DriverEventArg("Data", "The data that triggered the event.", typeof(ScriptString))]
        [DriverEventParameter("Alarm", "The ELK alarm state.",
                        new String[] { "Disconnected", "Connected", 
                                       "Disarmed", "Armed Away", "Armed Stay", 
                                       "Armed Stay Instant", "Armed Night Instant", 
                                       "Armed Vacation" },
                        false)]
        [DriverEventArg("Address", "The device address.", typeof(ScriptString))]
        [DriverEventArg("Reason", "The event reason.", typeof(ScriptString))]
        public DriverEvent ISYELKTrigger;
        /// <summary>
        /// ISYTriggerHandler fills Time from the trigger Data.
        /// </summary>
        [DriverEvent("ISY NTP Trigger", "Occurs when a NTP status event is sent.")]
        [DriverEventArg("Address", "The device address.", typeof(ScriptString))]
        [DriverEventArg("Reason", "The event reason.", typeof(ScriptString))]
        [DriverEventParameter("Time", "The NTP time verses computer time.",
                        new String[] { "Time", "Early", "Late" },
                        false)]
        [DriverEventArg("Data", "The data that triggered the event.", typeof(ScriptString))]
        public DriverEvent ISYNTPTrigger;
        /// <summary>
        /// ISYTriggerHandler fills Flex from the trigger Reason.
        /// </summary>
        [DriverEvent("ISY FLEX Trigger", "Occurs when a Flex status event is sent.")]
        [DriverEventArg("Address", "The device address.", typeof(ScriptString))]
        [DriverEventParameter("Flex", "The current status of FLEX Your Power.", new String[] { "True", "False" }, false)]
        [DriverEventArg("Reason", "The event reason.", typeof(ScriptString))]
        [DriverEventArg("Data", "The data that triggered the event.", typeof(ScriptString))]
        public DriverEvent ISYFlexTrigger;
        /// <summary>
        /// ISYTriggerHandler fills Device from the address and Trigger from the Reason.
        /// </summary>
        [DriverEvent("ISY X10 Trigger", "Occurs when a X10 status event is sent.")]
        [DriverEventArg("Data", "The data that triggered the event.", typeof(ScriptString))]
        [DriverEventParameter("Device", "The X10 device address.", false)]
        [DriverEventArg("Reason", "The event reason.", typeof(ScriptString))]
        [DriverEventParameter("Trigger", "The new state that triggered the event.", new String[] { "On", "Off", "Dim", "Bright" }, false)]
        [DriverEventArg("Address", "The device address.", typeof(ScriptString))]
        public DriverEvent ISYX10Trigger;
        /// <summary>
        /// ISYTriggerHandler fills Button from the Reason and Trigger from the Data.
        /// </summary>
        [DriverEvent("ISY IR Trigger", "Occurs when a IR status event is sent.")]
        [DriverEventArg("Data", "The data that triggered the event.", typeof(ScriptString))]
        [DriverEventArg("Reason", "The event reason.", typeof(ScriptString))]
        [DriverEventParameter("Trigger", "The new state that triggered the event.", new String[] { "Pressed", "Hold", "Released", "Double Pressed" }, false)]
        [DriverEventArg("Address", "The device address.", typeof(ScriptString))]
        [DriverEventParameter("Button", "The IR Button number.", false)]
        public DriverEvent ISYIRTrigger;
        #endregion

        /// <summary>
        /// Created in StartDriver from m_ip and the credential settings, and set back to null in
        /// StopDriver.
        /// </summary>
        private ISYCommon.isy m_isy_info;
        
        private double[] scene_ids = new double[2];
        private string[] scene_names = new string[2];

        /// <summary>
        /// The DriverSetting setters only store into these fields, and StartDriver copies them into
        /// the controller object, so changing a setting after the driver has started does not reach
        /// the running controller.
        /// </summary>
        private string m_ip = "";
        private string m_username = "";
        private string m_password = "";
        private bool m_scene_tracking = true;

        /// <summary>
        /// Category bases for IDs. Each one sits in the upper 16 bits and leaves the lower 16 for a
        /// per-category index: LIGHTING is 0x10000 (65536), SCENES is 0x20000 and MISC is 0xFF0000.
        /// So light index 3 is ID 0x10003 and scene index 3 is ID 0x20003, and each category has
        /// room for indexes 0 to 0xFFFF.
        /// </summary>
        private const int LIGHTING = 0x1 << 16;
        private const int SCENES = 0x2 << 16;
        private const int IODEVICE = 0x3 << 16;
        private const int CLIMATE = 0x4 << 16;
        private const int PROGRAMS = 0x5 << 16;
        private const int SECURITY = 0x6 << 16;
        private const int WEATHER = 0x7 << 16;
        private const int ENERGY = 0x8 << 16;
        private const int NETWORK = 0x9 << 16;
        private const int MISC = 0xFF << 16;

        /// <summary>
        /// Maps each node address to its full ID. LoadMapping fills it from the map file at start,
        /// GetID adds to it, and SaveMapping writes it back after each addition. GetID only adds a
        /// value after checking ContainsValue, so IDs it hands out don't collide.
        /// </summary>
        private Dictionary<string, int> m_mapping = new Dictionary<string, int>();
        /// <summary>
        /// Guards ID lookup and allocation.
        /// </summary>
        private static object id_lock = new object();

        #region SCENE PROPERTIES
        /// <summary>
        /// Builds a sparse array keyed by the low 16 bits of each light's ID, so the array
        /// positions match the LightID numbers that SetLightLevel, TurnOnLight and the other by-ID
        /// light commands accept.
        /// </summary>
        [ScriptObjectProperty("Light Names", "Get the names of the lighting devices.", "the name of {NAME} light #{INDEX|0}", null)]
        public IScriptArray LightNames
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue(true, false);

                // These four node types count as lights here. The same list appears in
                // LightOnOffs, TurnOnAllLights and TurnOffAllLights, and matches the light case
                // lists in NodeUpdate and GetID, so adding a light type means changing all of
                // those places.
                ISYCommon.node.insteon_type_t[] types = {node.insteon_type_t.TYPE_DIMMER,
                                                         node.insteon_type_t.TYPE_RELAY,
                                                         node.insteon_type_t.TYPE_KEYPAD,
                                                         node.insteon_type_t.TYPE_KEYPAD_RELAY};
                int index;
                foreach (ISYCommon.node n in m_isy_info.GetNodes(types, true))
                {
                    // Calling GetID with no category only looks the address up. A mapped light
                    // returns its stored ID, an address with no mapping returns -1, which the mask
                    // turns into index 65535, and an empty address returns 0, which becomes index
                    // 0.
                    index = GetID(n.Address);
                    index &= 0xffff;
                    result.SetItemInternal(index, new ScriptString(n.Name));
                }

                return result;
            }
        }
        
        /// <summary>
        /// Each read returns a new ScriptLightLevelArray bound to this driver; NodeUpdate pushes
        /// level changes under the LightLevels name using the same low-16-bit index.
        /// </summary>
        [ScriptObjectProperty("Light Levels", "Gets the percent on level of the lights. 0-100", 0, 100, "the {NAME} light level for light #{INDEX|0}", null)]
        [SupportsDriverPropertyBinding("Light Levels Changed", "Occures when the light level changes.")]
        public IScriptArray LightLevels
        {
            get
            {
                return new ScriptLightLevelArray(this);
            }
        }

        /// <summary>
        /// Here "on" means any status text other than exactly "0", so a raw level such as "128"
        /// reads as true. NodeUpdate decides on/off from the converted percent instead, where an
        /// unparsable status counts as off.
        /// </summary>
        [ScriptObjectProperty("Light On/Offs", "Gets or sets the light to a fully on state or fully off.", "the {NAME} on/off state for light #{INDEX|0}","Set {NAME} light #{INDEX|0} to {VALUE|true|fully on|off}.",
                typeof(ScriptBoolean), 1, 255, "LightNames")]
        [SupportsDriverPropertyBinding("Light On/Off Changed", "Occurs when the light changes from on to off or off to on. Any level greater than zero is considered on.")]
        public IScriptArray LightOnOffs
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue(true, false);

                ISYCommon.node.insteon_type_t[] types = {node.insteon_type_t.TYPE_DIMMER,
                                                         node.insteon_type_t.TYPE_RELAY,
                                                         node.insteon_type_t.TYPE_KEYPAD,
                                                         node.insteon_type_t.TYPE_KEYPAD_RELAY};
                int index;
                foreach (ISYCommon.node n in m_isy_info.GetNodes(types, true))
                {
                    index = GetID(n.Address);
                    index &= 0xffff;
                    result.SetItemInternal(index, new ScriptBoolean(n.Status != "0"));
                }
                return result;
            }
        }
        
        /// <summary>
        /// Sends DON with an empty action to each light-type node in turn, with no check on the
        /// node's Name. Each node is copied into temp because a foreach iteration variable can't be
        /// passed by ref.
        /// </summary>
        [ScriptObjectMethod("Turn on all lights", "Turn all lights on.", "Turn on All {NAME} lights.")]
        public void TurnOnAllLights()
        {
            string control = "DON";
            string action = "";
            ISYCommon.node.insteon_type_t[] types = {node.insteon_type_t.TYPE_DIMMER,
                                                     node.insteon_type_t.TYPE_RELAY,
                                                     node.insteon_type_t.TYPE_KEYPAD,
                                                     node.insteon_type_t.TYPE_KEYPAD_RELAY};
            foreach (ISYCommon.node n in m_isy_info.GetNodes(types, true))
            {
                node temp=n;
                m_isy_info.Control(ref temp, ref control, ref action);
            }
        }

        /// <summary>
        /// Same as TurnOnAllLights, but sends DOF with an empty action.
        /// </summary>
        [ScriptObjectMethod("Turn off all lights", "Turn all lights off.", "Turn off All {NAME} lights.")]
        public void TurnOffAllLights()
        {
            string control = "DOF";
            string  action = "";
            ISYCommon.node.insteon_type_t[] types = {node.insteon_type_t.TYPE_DIMMER,
                                                     node.insteon_type_t.TYPE_RELAY,
                                                     node.insteon_type_t.TYPE_KEYPAD,
                                                     node.insteon_type_t.TYPE_KEYPAD_RELAY};
            foreach (ISYCommon.node n in m_isy_info.GetNodes(types, true))
            {
                node temp=n;
                m_isy_info.Control(ref temp, ref control, ref action);
            }
        }
        
        /// <summary>
        /// Builds the full ID by OR-ing in LIGHTING, so LightID 3 targets ID 0x10003. A lookup miss
        /// comes back as a node with an empty Name, and the call then does nothing.
        /// </summary>
        [ScriptObjectMethodParameter("LightID", "The id of the light.", 2, 232)]
        [ScriptObjectMethodParameter("PercentOn", "The percent level to set the light to. Valid values: 0 to 100.", 0, 100)]
        [ScriptObjectMethod("Set light level", "Sets the specified light's level to the specified percent.", "Set {NAME} light #{PARAM|0|2} to {PARAM|1|100}%.")]
        public void SetLightLevel(ScriptNumber lightID, ScriptNumber percentOn)
        {
            node dev_node;
            int index, level;
            string control, action;

            index = lightID.ToPrimitiveInt32();
            level = percentOn.ToPrimitiveInt32();

            isy_logger.WriteEntry(NOTICE, "Set Level: id = " + index.ToString() + ", percent = " + level.ToString());

            dev_node = m_isy_info.FindNodeByID(index | LIGHTING);
                        
            if (dev_node.Name != "")
            {
                // Zero percent sends DOF with no action. Any other value sends DON with the raw
                // level from Percent2Level as the action text, and that includes values outside 0
                // to 100, since nothing here clamps them.
                if (level == 0)
                {
                    control = "DOF";
                    action = "";
                }
                else
                {
                    control = "DON";
                    level = m_isy_info.Percent2Level(level);

                    action = level.ToString();
                }
                
                isy_logger.WriteEntry(NOTICE, "Sending " + control + " " + action + " to " + dev_node.Name);
                
                m_isy_info.Control(ref dev_node, ref control, ref action);
            }
        }
                
        /// <summary>
        /// Uses the same level logic as SetLightLevel, but finds the node with FindNode on the
        /// given text, so it needs no ID mapping.
        /// </summary>
        [ScriptObjectMethodParameter("LightName", "The name of the light.")]
        [ScriptObjectMethodParameter("PercentOn", "The percent level to set the light to. Valid values: 0 to 100.", 0, 100)]
        [ScriptObjectMethod("Set light level by name", "Sets the specified light's level to the specified percent.", "Set {NAME} light #{PARAM|0|2} to {PARAM|1|100}%.")]
        public void SetLightLevelByName(ScriptString lightName, ScriptNumber percentOn)
        {
            node dev_node;
            int level;
            string control, action;
            
            level = percentOn.ToPrimitiveInt32();
                        
            dev_node = m_isy_info.FindNode(lightName.ToString());

            if (dev_node.Name != "")
            {
                if (level == 0)
                {
                    control = "DOF";
                    action = "";
                }
                else
                {
                    control = "DON";
                    level = m_isy_info.Percent2Level(level);

                    action = level.ToString();
                }

                m_isy_info.Control(ref dev_node, ref control, ref action);
            }
        }

        /// <summary>
        /// Picks the command from the node's cached status. Exactly "0" counts as off and sends DON
        /// with the node's OnLevel as the action; any other status sends DOF with an empty action.
        /// </summary>
        [ScriptObjectMethodParameter("LightID", "The id of the light.", 0, 232)]
        [ScriptObjectMethod("Toggle light", "Ioggle the specified light on or off.", "Toggle {NAME} light #{PARAM|0|0}.")]
        public void ToggleLight(ScriptNumber lightID)
        {
            node dev_node;
            int index;
            string control, action;
            control = "DON";
            action = "";

            index = lightID.ToPrimitiveInt32();
            dev_node = m_isy_info.FindNodeByID(index | LIGHTING);
                        
            if (dev_node.Name != "")
            {
                if (dev_node.Status == "0")
                {
                    control = "DON";
                    action = dev_node.OnLevel.ToString();
                }
                else
                {
                    control = "DOF";
                }

                m_isy_info.Control(ref dev_node, ref control, ref action);
            }
        }

        /// <summary>
        /// The by-ID form sends DON with an empty action, while TurnOnLightByName sends the node's
        /// OnLevel as the action. A lookup miss is logged as an error rather than silently ignored.
        /// </summary>
        [ScriptObjectMethodParameter("LightID", "The id of the light.", 2, 232)]
        [ScriptObjectMethod("Turn on light", "Turn on the specified light.", "Turn on {NAME} light #{PARAM|0|2}.")]
        public void TurnOnLight(ScriptNumber lightID)
        {
            node dev_node;
            int index;
            string control, action;
            control = "DON";
            action = "";

            index = lightID.ToPrimitiveInt32();
            dev_node = m_isy_info.FindNodeByID(index | LIGHTING);
            
              if (dev_node.Name != "")
              {
                  isy_logger.WriteEntry(NOTICE, "Sending " + control + " " + action + " to " + dev_node.FullName);
                  
                  m_isy_info.Control(ref dev_node, ref control, ref action);
              } else {
                  isy_logger.WriteEntry(ERROR, "Device id " + index.ToString() + " did not resovle to a node.");
              }
        }

        [ScriptObjectMethodParameter("LightName", "The name of the light.")]
        [ScriptObjectMethod("Turn on light by name", "Turn on the specified light.", "Turn on {NAME} light #{PARAM|0|2}.")]
        public void TurnOnLightByName(ScriptString lightName)
        {
            node dev_node;
            string control, action;
            control = "DON";
            action = "";

            dev_node = m_isy_info.FindNode(lightName.ToString());
            
            if (dev_node.Name != "")
            {
                // Unlike TurnOnLight, this form passes the node's OnLevel, so the light goes to
                // its stored on level instead of DON with no level.
                action = dev_node.OnLevel.ToString();
              
                isy_logger.WriteEntry(NOTICE, "Sending " + control + " " + action + " to " + dev_node.FullName);

                m_isy_info.Control(ref dev_node, ref control, ref action);
            } else {
                isy_logger.WriteEntry(ERROR, lightName.ToString() + " did not resovle to a node.");
            }
        }

        /// <summary>
        /// Resolves the ID the same way as TurnOnLight and sends DOF with an empty action; a lookup
        /// miss is logged as an error.
        /// </summary>
        [ScriptObjectMethodParameter("LightID", "The id of the light.", 2, 232)]
        [ScriptObjectMethod("Turn off light", "Turn off the specified light.", "Turn off {NAME} light #{PARAM|0|2}.")]
        public void TurnOffLight(ScriptNumber lightID)
        {
            node dev_node;
            int index;
            string control, action;
            control = "DOF";
            action = "";

            index = lightID.ToPrimitiveInt32();
            dev_node = m_isy_info.FindNodeByID(index | LIGHTING);
            
              if (dev_node.Name != "")
              {
                  isy_logger.WriteEntry(NOTICE, "Sending " + control + " " + action + " to " + dev_node.FullName);
                  
                  m_isy_info.Control(ref dev_node, ref control, ref action);
              } else {
                  isy_logger.WriteEntry(ERROR,"Device id " + index.ToString() + " did not resovle to a node.");
              }
        }
        
        /// <summary>
        /// Finds the node by text with FindNode and sends DOF; a miss is logged with the name that
        /// was given.
        /// </summary>
        [ScriptObjectMethodParameter("LightName", "The name of the light.")]
        [ScriptObjectMethod("Turn off light by name", "Turn off the specified light.", "Turn off {NAME} light #{PARAM|0|2}.")]
        public void TurnOffLightByName(ScriptString lightName)
        {
            node dev_node;
            string control, action;
            control = "DOF";
            action = "";

            dev_node = m_isy_info.FindNode(lightName.ToString());

              if (dev_node.Name != "")
              {
                  isy_logger.WriteEntry(NOTICE, "Sending " + control + " " + action + " to " + dev_node.FullName);
                  
                  m_isy_info.Control(ref dev_node, ref control, ref action);
              } else {
                  isy_logger.WriteEntry(ERROR,lightName.ToString() + " did not resovle to a node.");
              }
        }

        /// <summary>
        /// Indexes scene nodes the same way LightNames indexes lights, so the positions match the
        /// SceneID numbers accepted by TurnOnScene, ToggleScene and the other by-ID scene commands.
        /// </summary>
        [ScriptObjectProperty("Scene Names", "Get the names of the lighting scenes.", "the name of {NAME} light #{INDEX|0}", null)]
        public ScriptArrayMarshalByValue SceneNames
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue(true, false);
                ISYCommon.node.insteon_type_t[] types = {node.insteon_type_t.TYPE_SCENE};
                int index;
                foreach (ISYCommon.node n in m_isy_info.GetNodes(types, true))
                {
                    index = GetID(n.Address);
                    index &= 0xffff;
                    result.SetItemInternal(index, new ScriptString(n.Name));
                }
                
                return result;
            }
        }
        
        /// <summary>
        /// Each read returns a new ScriptSceneLevelArray; NodeUpdate raises SceneLevels changes
        /// with the scene's low-16-bit index.
        /// </summary>
        [ScriptObjectProperty("Scene Levels", "Gets the percent on level of the scenes. 0-100", 0, 100, "the {NAME} scene level for scene #{INDEX|0}", null)]
        [SupportsDriverPropertyBinding("Scene Level Changed", "Occures when the scene level changes.")]
        public ScriptArrayMarshalByValue SceneLevels
        {
            get
            {
                return new ScriptSceneLevelArray(this);
            }
        }
        
        /// <summary>
        /// The ID arrives as a ScriptString and is turned into an int with ToPrimitiveInt32 before
        /// SCENES is OR-ed in; BRT is sent with an empty action.
        /// </summary>
        [ScriptObjectMethodParameter("SceneID", "The id of the scene.", 0, 1024)]
        [ScriptObjectMethod("Brighten scene by ID", "Increase the specified scene's brightness.", "Brighten {NAME} scene #{PARAM|0|0}.")]
        public void IncreaseSceneLevelByID(ScriptString sceneID)
        {
            node dev_node;
            int index;
            string control, action;
            control = "BRT";
            action = "";

            index = sceneID.ToPrimitiveInt32();
            dev_node = m_isy_info.FindNodeByID(index | SCENES);
                        
            if (dev_node.Name != "")
            {
                isy_logger.WriteEntry(NOTICE, "Sending " + control + " " + action + " to " + dev_node.Name);
                
                m_isy_info.Control(ref dev_node, ref control, ref action);
            }
        }
        
        [ScriptObjectMethodParameter("SceneName", "The name of the scene.")]
        [ScriptObjectMethod("Brighten scene by name", "Increase the specified scene's brightness.", "Brighten {NAME} scene {PARAM|0|0}.")]
        public void IncreaseSceneLevelByName(ScriptString sceneName)
        {
            node dev_node;
            string control, action;
            control = "BRT";
            action = "";

            dev_node = m_isy_info.FindNode(sceneName.ToString());

            if (dev_node.Name != "")
            {
                m_isy_info.Control(ref dev_node, ref control, ref action);
            }
        }
        
        /// <summary>
        /// Mirrors IncreaseSceneLevelByID, sending DIM instead of BRT.
        /// </summary>
        [ScriptObjectMethodParameter("SceneID", "The id of the scene.", 0, 1024)]
        [ScriptObjectMethod("Dim scene by ID", "Decrease the specified scene's brightness.", "Dim {NAME} scene #{PARAM|0|0}.")]
        public void DecreaseSceneLevelByID(ScriptString sceneID)
        {
            node dev_node;
            int index;
            string control, action;
            control = "DIM";
            action = "";

            index = sceneID.ToPrimitiveInt32();
            dev_node = m_isy_info.FindNodeByID(index | SCENES);
                        
            if (dev_node.Name != "")
            {
                isy_logger.WriteEntry(NOTICE, "Sending " + control + " " + action + " to " + dev_node.Name);
                
                m_isy_info.Control(ref dev_node, ref control, ref action);
            }
        }
        
        [ScriptObjectMethodParameter("SceneName", "The name of the scene.")]
        [ScriptObjectMethod("Dim scene by name", "Decrease the specified scene's brightness.", "Dim {NAME} scene {PARAM|0|0}.")]
        public void DecreaseSceneLevelByName(ScriptString sceneName)
        {
            node dev_node;
            string control, action;
            control = "DIM";
            action = "";

            dev_node = m_isy_info.FindNode(sceneName.ToString());

            if (dev_node.Name != "")
            {
                m_isy_info.Control(ref dev_node, ref control, ref action);
            }
        }
       
        /// <summary>
        /// Uses the same toggle rule as ToggleLight, exactly "0" meaning off, but against SCENES
        /// IDs, and it logs through the framework Logger.Debug rather than isy_logger.
        /// </summary>
        [ScriptObjectMethodParameter("SceneID", "The id of the scene.", 0, 232)]
        [ScriptObjectMethod("Toggle scene", "Ioggle the specified scene on or off.", "Toggle {NAME} scene #{PARAM|0|0}.")]
        public void ToggleScene(ScriptNumber sceneID)
        {
            node dev_node;
            int index;
            string control, action;
            control = "DON";
            action = "";

            index = sceneID.ToPrimitiveInt32();
            dev_node = m_isy_info.FindNodeByID(index | SCENES);
            
            if (dev_node.Name != "")
            {
                Logger.Debug("Scene " + dev_node.Name + " is currently at " + dev_node.Status);

                if (dev_node.Status == "0")
                {
                    control = "DON";
                    action = dev_node.OnLevel.ToString();
                }
                else
                {
                    control = "DOF";
                }

                Logger.Debug("Sending " + control + " to scene " + dev_node.Name);

                m_isy_info.Control(ref dev_node, ref control, ref action);
            } else {
                Logger.Debug("Failed to find a node matching id " + index.ToString());
            }
        }

        /// <summary>
        /// The by-ID form sends DON with an empty action, while TurnOnSceneByName sends the scene's
        /// OnLevel.
        /// </summary>
        [ScriptObjectMethodParameter("SceneID", "The id of the scene.", 2, 232)]
        [ScriptObjectMethod("Turn on scene", "Turn on the specified scene.", "Turn on {NAME} scene #{PARAM|0|0}.")]
        public void TurnOnScene(ScriptNumber sceneID)
        {
            node dev_node;
            int index;
            string control, action;
            control = "DON";
            action = "";

            index = sceneID.ToPrimitiveInt32();
            dev_node = m_isy_info.FindNodeByID(index | SCENES);
            
            if (dev_node.Name != "")
            {
                m_isy_info.Control(ref dev_node, ref control, ref action);
            }
        }
        
        [ScriptObjectMethodParameter("SceneName", "The name of the scene.")]
        [ScriptObjectMethod("Turn on scene by name", "Turn on the specified scene.", "Turn on {NAME} scene #{PARAM|0|2}.")]
        public void TurnOnSceneByName(ScriptString sceneName)
        {
            node dev_node;
            string control, action;
            control = "DON";
            action = "";

            dev_node = m_isy_info.FindNode(sceneName.ToString());
            
            if (dev_node.Name != "")
            {
                action = dev_node.OnLevel.ToString();
                m_isy_info.Control(ref dev_node, ref control, ref action);
            }
        }

        /// <summary>
        /// Sends DOF to the scene found by ID; a miss is silently ignored.
        /// </summary>
        [ScriptObjectMethodParameter("SceneID", "The id of the scene.", 2, 232)]
        [ScriptObjectMethod("Turn off scene", "Turn off the specified scene.", "Turn off {NAME} scene #{PARAM|0|2}.")]
        public void TurnOffScene(ScriptNumber sceneID)
        {
            node dev_node;
            int index;
            string control, action;
            control = "DOF";
            action = "";

            index = sceneID.ToPrimitiveInt32();
            dev_node = m_isy_info.FindNodeByID(index | SCENES);
                      
            if (dev_node.Name != "")
            {
                m_isy_info.Control(ref dev_node, ref control, ref action);
            }
        }
        
        [ScriptObjectMethodParameter("SceneName", "The name of the scene.")]
        [ScriptObjectMethod("Turn off scene by name", "Turn off the specified scene.", "Turn off {NAME} scene #{PARAM|0|2}.")]
        public void TurnOffSceneByName(ScriptString sceneName)
        {
            node dev_node;
            string control, action;
            control = "DOF";
            action = "";

            dev_node = m_isy_info.FindNode(sceneName.ToString());

            if (dev_node.Name != "")
            {
                m_isy_info.Control(ref dev_node, ref control, ref action);
            }
        }

        /// <summary>
        /// A scene counts as on for any status text other than "0", the same rule LightOnOffs uses,
        /// while NodeUpdate raises SceneStatus from percent &gt; 0 instead.
        /// </summary>
        [ScriptObjectProperty("Scene Status", "Gets the status of scenes.", "the {NAME} on/off state for scene #{INDEX|0}","not settable.", typeof(ScriptBoolean),1, 255, "SceneNames")]
        [SupportsDriverPropertyBinding("Scene Status Changed", "Occurs when the scene changes from on to off or off to on.")]        
        public ScriptArrayMarshalByValue SceneStatus
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue(true, false);
                int index;

                // This GetNodes overload takes a single type instead of an array of types.
                foreach (ISYCommon.node n in m_isy_info.GetNodes(node.insteon_type_t.TYPE_SCENE, true))
                {
                    index = GetID(n.Address);
                    index &= 0xffff;
                    result.SetItemInternal(index, new ScriptBoolean(n.Status != "0"));
                }

                return result;
            }
        }
        #endregion

        #region NODE UPDATE
        private void NodeUpdate(object sender, ISYCommon.updateEventArgs e)
        {
            int id;
            // -1 marks a status that could not be parsed or converted. In that case -1 is the
            // level that gets notified, and the on/off flags come out false.
            int percent = -1;

            // Passing the category lets GetID give out a new ID and rewrite the map file the first
            // time an address appears. Any exception from it is logged and the update is dropped.
            try {
                id = GetID(e.Node.Address, e.Node.Category);
            } catch {
                isy_logger.WriteEntry(ERROR, "NodeUpdate: Invalid node address: " + e.Node.Address);
                return;
            }

            // Notifications carry only the per-category index, which matches the array positions
            // used by the property getters.
            int index = id & 0xffff;
                
            switch (e.Node.Category)
            {
                case (node.insteon_type_t.TYPE_DIMMER):
                case (node.insteon_type_t.TYPE_RELAY):
                case (node.insteon_type_t.TYPE_KEYPAD):
                case (node.insteon_type_t.TYPE_KEYPAD_RELAY):
                    // int.Parse throws on status text that isn't a number; the empty catch keeps
                    // percent at -1 so the notifications below still go out.
                    try {
                        percent = m_isy_info.Level2Percent(int.Parse(e.Node.Status));
                    } catch {
                    }


                    // The level is sent first, then on/off. A percent of 0 and the -1 failure
                    // value both report off.
                    DevicePropertyChangeNotification("LightLevels", index, percent);
                    
                    if (percent > 0)
                    {
                        DevicePropertyChangeNotification("LightOnOffs", index, true);
                    }
                    else
                    {
                        DevicePropertyChangeNotification("LightOnOffs", index, false);
                    }
                    break;
                // Climate updates are chosen by e.Reason, and a reason not listed sends nothing.
                // SetPoint refreshes both the heat and the cool set point.
                case(node.insteon_type_t.TYPE_CLIMATE):
                    switch (e.Reason)
                    {
                        case("Temperature"):
                            DevicePropertyChangeNotification("ThermostatCurrentTemperatures", index, e.Node.Thermostat.Temperature);
                            break;
                        case("Humidity"):
                            DevicePropertyChangeNotification("ThermostatCurrentHumidities", index, e.Node.Thermostat.Humidity);
                            break;
                        case("CoolSP"):
                            DevicePropertyChangeNotification("ThermostatCurrentCoolSetpoints", index, e.Node.Thermostat.CoolSetPoint);
                            break;
                        case("HeatSP"):
                            DevicePropertyChangeNotification("ThermostatCurrentHeatSetpoints", index, e.Node.Thermostat.HeatSetPoint);
                            break;
                        case("SetPoint"):
                            DevicePropertyChangeNotification("ThermostatCurrentHeatSetpoints", index, e.Node.Thermostat.HeatSetPoint);
                            DevicePropertyChangeNotification("ThermostatCurrentCoolSetpoints", index, e.Node.Thermostat.CoolSetPoint);
                            break;
                        // Mode and Fan each notify both the numeric value and its text, so
                        // bindings on either array get the new state.
                        case("Mode"):
                            DevicePropertyChangeNotification("ThermostatModes", index, e.Node.Thermostat.Mode);
                            DevicePropertyChangeNotification("ThermostatModeTexts", index, e.Node.Thermostat.ModeName);
                            break;
                        case("Fan"):
                            DevicePropertyChangeNotification("ThermostatFanModes", index, e.Node.Thermostat.Fan);
                            DevicePropertyChangeNotification("ThermostatFanModeTexts", index, e.Node.Thermostat.FanModeName);
                            break;
                    }
                    break;
                case (node.insteon_type_t.TYPE_SCENE):
                    try {
                        // Scenes notify a level and a boolean taken from the same percent, so an
                        // unparsable status reports level -1 and status false.
                        percent = m_isy_info.Level2Percent(int.Parse(e.Node.Status));
                    } catch {
                    }

                    DevicePropertyChangeNotification("SceneLevels", index, percent);
                    DevicePropertyChangeNotification("SceneStatus", index, percent > 0);
                    
                    break;
                // Weather readings are notified to the host and pushed to variables. SetVariable
                // has no body, so the variable calls currently have no effect.
                case (node.insteon_type_t.TYPE_WEATHER_MOD):
                    SetVariable("temperature", e.Node.Weather.Temperature.ToString());
                    DevicePropertyChangeNotification("Temperature", e.Node.Weather.Temperature);
                    SetVariable("temperature_high", e.Node.Weather.TemperatureHigh.ToString());
                    // Scalar weather properties are notified without an index, while Highs and
                    // Lows use index 0, the one slot their getters fill.
                    DevicePropertyChangeNotification("Highs", 0, e.Node.Weather.TemperatureHigh);
                    SetVariable("temperature_low", e.Node.Weather.TemperatureLow.ToString());
                    DevicePropertyChangeNotification("Lows", 0, e.Node.Weather.TemperatureLow);
                    SetVariable("feels_like", e.Node.Weather.FeelsLike.ToString());
                    DevicePropertyChangeNotification("ApparentTemperature", e.Node.Weather.FeelsLike);
                    SetVariable("temperature_rate", e.Node.Weather.TemperatureRate.ToString());
                    DevicePropertyChangeNotification("TemperatureRate", e.Node.Weather.TemperatureRate);
                    SetVariable("humidity", e.Node.Weather.Humidity.ToString());
                    DevicePropertyChangeNotification("Humidity", e.Node.Weather.Humidity);
                    SetVariable("humidity_rate", e.Node.Weather.HumidityRate.ToString());
                    DevicePropertyChangeNotification("HumidityRate", e.Node.Weather.HumidityRate);
                    SetVariable("pressure", e.Node.Weather.Pressure.ToString());
                    DevicePropertyChangeNotification("Pressure", e.Node.Weather.Pressure);
                    SetVariable("pressure_rate", e.Node.Weather.PressureRate.ToString());
                    DevicePropertyChangeNotification("PressureRate", e.Node.Weather.PressureRate);
                    SetVariable("dew_point", e.Node.Weather.DewPoint.ToString());
                    DevicePropertyChangeNotification("DewPoint", e.Node.Weather.DewPoint);
                    SetVariable("wind_speed", e.Node.Weather.WindSpeed.ToString());
                    DevicePropertyChangeNotification("WindSpeed", e.Node.Weather.WindSpeed);
                    SetVariable("average_wind_speed", e.Node.Weather.AvgWindSpeed.ToString());
                    DevicePropertyChangeNotification("AverageWindSpeed", e.Node.Weather.AvgWindSpeed);
                    SetVariable("wind_direction", e.Node.Weather.WindDirection);
                    // The direction text is direction plus unit, the same join the
                    // WindDirectionText getter returns, so bound values and read values match.
                    // Average wind direction is stored as a variable only and has no notification.
                    DevicePropertyChangeNotification("WindDirectionText", e.Node.Weather.WindDirection + e.Node.Weather.WindDirectionUnit);
                    SetVariable("average_wind_direction", e.Node.Weather.AvgWindDirection);
                    SetVariable("gust_speed", e.Node.Weather.Gust.ToString());
                    DevicePropertyChangeNotification("WindGust", e.Node.Weather.Gust);
                    SetVariable("gust_direction", e.Node.Weather.GustDirection);
                    DevicePropertyChangeNotification("GustDirectionText", e.Node.Weather.GustDirection + e.Node.Weather.GustDirectionUnit);
                    SetVariable("rain_today", e.Node.Weather.Rain.ToString());
                    DevicePropertyChangeNotification("Rainfall", e.Node.Weather.Rain);
                    SetVariable("light", e.Node.Weather.Light.ToString());
                    DevicePropertyChangeNotification("Light", e.Node.Weather.Light);
                    SetVariable("light_rate", e.Node.Weather.LightRate.ToString());
                    DevicePropertyChangeNotification("LightRate", e.Node.Weather.LightRate);
                    break;
            }
        }

        #endregion

        #region TRIGGER UPDATE


        private void TriggerUpdate(object sender, ISYCommon.triggerEventArgs e)
        {
            // A trigger without an address can't be turned into a variable prefix, so it is logged
            // with its full text and dropped.
            if (e.Address == "")
            {
                isy_logger.WriteEntry(WARNING, "Trigger has no device address!");
                isy_logger.WriteEntry(WARNING, "  " + e.ToString());
                return;
            }

            string prefix;
            // This is a lookup only (category 0). An unmapped address yields -1 and so the prefix
            // "ISY99Driver_-1_".
            int id = GetID(e.Address);

            // All IR triggers share one fixed prefix whatever their address, and store the code
            // from Reason and the command from Data.
            if (e.Trigger == ISYCommon.ISY_TRIGGERS.ISY_IR)
            {
                prefix = "ISY99Driver_IR_";
                SetVariable(prefix + "code", e.Reason);
                SetVariable(prefix + "command", e.Data);
            }
            else
            {
                prefix = "ISY99Driver_" + id.ToString() + "_";
            }

            //set last update time
            SetVariable(prefix + "updated", DateTime.Now.ToString());
            SetVariable(prefix + "ts", DateTime.Now.Ticks.ToString());

            isy_logger.WriteEntry(DEBUG, "TriggerUpdate: " + e.Address + " for " + e.Reason);

            // "on" and "faston" set the status to On and "off" and "fastoff" set it to Off; any
            // other reason only updates the two timestamps.
            if (e.Reason == "on" || e.Reason == "faston")
            {
                SetVariable(prefix + "status", "On");
                return;
            }
            else if (e.Reason == "off" || e.Reason == "fastoff")
            {
                SetVariable(prefix + "status", "Off");
            }
        }
        #endregion

        #region NODE CHANGE

        private void NodeChange(object sender, ISYCommon.updateEventArgs e)
        {
            string prefix;
            // The ID is resolved for every reason, so even a rename or delete of an address not
            // seen before gives out and saves a mapping. Delete leaves the mapping in place, so an
            // address that is added again keeps its old ID.
            int id = GetID(e.NodeAddress, e.Node.Category);


            prefix = "ISY99Driver_" + (id.ToString()) + "_";
            
            switch (e.Reason)
            {
                case ("add"):
                    // Stores the driver ID on the controller's node, with 0 as the third argument,
                    // the same as in StartDriver.
                    m_isy_info.SetID(e.Node, id, 0);
                    SetVariable(prefix + "alias", e.Node.Name);
                    SetVariable(prefix + "id", e.Node.Address);
                    SetVariable(prefix + "model", e.Node.Category.ToString());
                    SetVariable(prefix + "room", e.Node.Location);
                    SetVariable(prefix + "status", e.Node.ToString());
                    // int.Parse throws on status text that isn't a number and nothing here catches
                    // it, so the exception leaves this handler and the raw variable is not set.
                    SetVariable(prefix + "value", m_isy_info.Level2Percent(int.Parse(e.Node.Status)).ToString());
                    SetVariable(prefix + "raw", e.Node.Status);
                    break;
                case ("rename"):
                    SetVariable(prefix + "alias", e.Node.Name);
                    break;
                case ("delete"):
                    DeleteVariable(prefix + "alias");
                    DeleteVariable(prefix + "id");
                    DeleteVariable(prefix + "model");
                    DeleteVariable(prefix + "room");
                    DeleteVariable(prefix + "status");
                    DeleteVariable(prefix + "value");
                    DeleteVariable(prefix + "raw");
                    break;
            }
        }
        #endregion
        
        public override bool StartDriver(Dictionary<string, byte[]> configFileData)
        {
            // The log client is registered first so that every later isy_logger entry, including
            // those from controller setup, reaches the framework Logger through log_handler.
            isy_logger.AddClient(new isy_logger.EventClientEx(log_handler));

            isy_logger.WriteEntry("Elve ISY Driver Version " + AssemblyVersion + Version + BuildDate + " Started.");
                        
            isy_logger.WriteEntry("Starting ISY initialization with " + m_ip);
                       
            // The credentials and the scene-tracking flag are copied in only here, so those
            // settings take effect only when the driver starts.
            m_isy_info = new isy(m_ip);
            
            m_isy_info.Username = m_username;
            m_isy_info.Password = m_password;
            m_isy_info.SceneTracking = m_scene_tracking;

            // If the controller object has no address but the setting has one, the setting is
            // written onto the controller directly.
            if ((m_isy_info.IPAddr == "") && (m_ip != ""))
            {
                m_isy_info.IPAddr = m_ip;
            }
            
            // IsConfigured controls all of the setup work. An unconfigured driver skips
            // Initialize, map loading and ID assignment, but still attaches its handlers and
            // reports success.
            if (m_isy_info.IsConfigured())
            {
                Logger.Debug("ISY is configured, starting inialization.");

                m_isy_info.Initialize();
                m_isy_info.ConnectionStatus(ISY_CONNECTING);
                // LoadMapping has to run before the ID loop. Otherwise GetID would treat every
                // address as new and give out fresh IDs, renumbering devices that scripts already
                // use by ID.
                LoadMapping();

                // Each known node gets its category ID here, which gives out and saves new IDs for
                // addresses missing from the file, and the ID is stored back on the node with
                // SetID.
                foreach (node n in m_isy_info.GetNodes())
                {
                    int id = GetID(n.Address, n.Category);
                    m_isy_info.SetID(n,id,0);
                }
            }
            else
            {
                Logger.Debug("ISY Driver is not configured!");
            }
            
            // The handlers are attached only after the ID pass, so none of them runs during it.
            m_isy_info.node_subscribers += new NodeUpdate(NodeUpdate);
            Logger.Debug("Connected NodeUpdate handler.");

            m_isy_info.change_subscribers += new NodeChange(NodeChange);
            Logger.Debug("Connected NodeChange handler.");

            // Both trigger handlers are attached to the same event: TriggerUpdate writes variables
            // and ISYTriggerHandler raises framework device events.
            m_isy_info.trigger_subscribers += new TriggerEvent(TriggerUpdate);
            m_isy_info.trigger_subscribers += new TriggerEvent(ISYTriggerHandler);
            Logger.Debug("Connected TriggerEvent handler.");
            isy_logger.WriteEntry("ISY Driver initialization complete.");
            // Returns true even when the controller is not configured.
            return true;
        }

        public override void StopDriver()
        {
            // The handlers go first, so no thread of the stopped controller object reaches this
            // driver again.
            m_isy_info.node_subscribers -= new NodeUpdate(NodeUpdate);
            m_isy_info.change_subscribers -= new NodeChange(NodeChange);
            m_isy_info.trigger_subscribers -= new TriggerEvent(TriggerUpdate);
            m_isy_info.trigger_subscribers -= new TriggerEvent(ISYTriggerHandler);
            m_isy_info.Stop();
            // With the field set to null, later property reads and commands throw
            // NullReferenceException until StartDriver runs again.
            m_isy_info = null;
            isy_logger.RemoveClient(new isy_logger.EventClientEx(log_handler));
        }

        #region SETTINGS

        #region ISY SETTINGS
        /// <summary>
        /// Write-only setting: the value is kept in m_ip and used when StartDriver builds the
        /// controller.
        /// </summary>
        [DriverSetting("IP Address", "The IP Address of the ISY.", null, true)]
        public string IPAddress
        {
            set
            {
                m_ip = value;
                Logger.Info("Setting ip address to " + m_ip);
            }
        }

        [DriverSetting("Username", "The ISY Username.", null, true)]
        public string Username
        {
            set
            {
                m_username = value;
                Logger.Info("Setting user name to " + m_username);
            }
        }

        /// <summary>
        /// The password is stored but never logged; only the fact that it was set is written to the
        /// log.
        /// </summary>
        [DriverSetting("Password", "The ISY Password.", typeof(CodecoreTechnologies.Elve.DriverFramework.DeviceSettingEditors.HiddenTextDriverSettingEditor), null, true)]
        public string Password
        {
            set
            {
                m_password = value;
                Logger.Info("Setting password.");
            }
        }
        #endregion

        #region ADVANCED SETTINGS
        /// <summary>
        /// Copied to the controller's SceneTracking at start, and true by default if the setting is
        /// never supplied.
        /// </summary>
        [DriverSetting("Scene Tracking", "The driver attempts to keep track of scene status.", null, false)]
        public bool SceneTracking
        {
            set
            {
                m_scene_tracking = value;
                Logger.Info("Setting scene tracking to " + m_scene_tracking.ToString());
            }
        }
    
        /// <summary>
        /// Writes straight into the static isy_logger.Level, so it takes effect at once and applies
        /// to every user of that logger, not only to this instance.
        /// </summary>
        [DriverSetting("Logging Level", "Verbosity of log messages. 0 = errors only 5 = full debugging.", null, false)]
        public int LogLevel
        {
            set
            {
                isy_logger.Level = value;
                Logger.Info("Setting log level to " + isy_logger.Level.ToString());
            }
        }
        #endregion
        
        /// <summary>
        /// The running assembly's four-part version, read by reflection and used only in the
        /// start-up log line.
        /// </summary>
        private string AssemblyVersion
        {
            get
            {
                System.Reflection.Assembly assem = System.Reflection.Assembly.GetExecutingAssembly();
                System.Reflection.AssemblyName a = assem.GetName();
                System.Version vers = a.Version;
                return vers.ToString();
            }
        }
            
        #endregion
        
        #region GETPROPERTY
        /// <summary>
        /// The node lookup comes first. If FindNode resolves the property name to a node, that
        /// node's raw status string is returned, so such a name wins over a declared property of
        /// the same name. Otherwise the framework base implementation resolves the name.
        /// </summary>
        public override ScriptObjectInvokeResult GetProperty(string propertyName, object[] index, out IScriptObject result)
        {
            node returnNode = m_isy_info.FindNode(propertyName);

            if (returnNode.Name != "")
            {
                result = new ScriptString(returnNode.Status);
   
                return ScriptObjectInvokeResult.Success;
            }
            else
            {
                return base.GetProperty(propertyName, index, out result);
            }
        }
        #endregion
        
        /// <summary>
        /// Internal pass-throughs so other types in this assembly can read nodes and convert levels
        /// without touching m_isy_info.
        /// </summary>
        internal node[] GetNodes(node.insteon_type_t[] types, bool loc)
        {
            return (m_isy_info.GetNodes(types, loc));
        }
        
        internal int Level2Percent(int level)
        {
            return (m_isy_info.Level2Percent(level));
        }

        #region INTERNAL ISY CONTROL
        private long isy_control(string id, string control, string action)
        {
            ISYCommon.node dev_node = new ISYCommon.node();
            
            dev_node = m_isy_info.FindNode(id);

            if (dev_node.Address == "")
            {
                isy_logger.WriteEntry(ERROR, "Unknown Device/Scene: " + id);
                return 0;
            }

            isy_logger.WriteEntry(DEBUG, "Control device [" + dev_node.Address + "]");

            if (control.Equals("toggle", StringComparison.OrdinalIgnoreCase))
            {
                isy_logger.WriteEntry(DEBUG, "Toggling, status = " + dev_node.Status);
                if (dev_node.Status == "0")
                {
                    control = "DON";
                }
                else
                {
                    control = "DOF";
                }
            }
            else
            {
                if (control.Equals("on", StringComparison.OrdinalIgnoreCase))
                {
                    {
                        if (action == "0")
                        {
                            control = "DOF";
                        }
                        else
                        {
                            control = "DON";
                        }
                    }
                }
                else if (control.Equals("off", StringComparison.OrdinalIgnoreCase))
                {
                    control = "DOF";
                }
                else if (control.Equals("bright", StringComparison.OrdinalIgnoreCase))
                {
                    control = "BRT";
                }
                else if (control.Equals("dim", StringComparison.OrdinalIgnoreCase))
                {
                    control = "DIM";
                }
                else if (control.Equals("faston", StringComparison.OrdinalIgnoreCase))
                {
                    control = "DFON";
                }
                else if (control.Equals("fastoff", StringComparison.OrdinalIgnoreCase))
                {
                    control = "DFOF";
                }
                else if (control.Equals("getstatus", StringComparison.OrdinalIgnoreCase))
                {
                }
                else if (control.Equals("groupon", StringComparison.OrdinalIgnoreCase))
                {
                    control = "DON";
                }
                else if (control.Equals("groupoff", StringComparison.OrdinalIgnoreCase))
                {
                    control = "DOF";
                }
                else if (control.Equals("runif", StringComparison.OrdinalIgnoreCase))
                {
                    control = "runif";
                }
                else if (control.Equals("runthen", StringComparison.OrdinalIgnoreCase))
                {
                    control = "runthen";
                }
                else if (control.Equals("runelse", StringComparison.OrdinalIgnoreCase))
                {
                    control = "runelse";
                }

            }

            // react based on device type //
            if ((dev_node.Category == ISYCommon.node.insteon_type_t.TYPE_KEYPAD) ||
                (dev_node.Category == ISYCommon.node.insteon_type_t.TYPE_KEYPAD_RELAY) ||
                (dev_node.Category == ISYCommon.node.insteon_type_t.TYPE_RELAY) ||
                (dev_node.Category == ISYCommon.node.insteon_type_t.TYPE_DIMMER) ||
                (dev_node.Category == ISYCommon.node.insteon_type_t.TYPE_SCENE))
            {
                //takes a percent parameter and converts it to a device level
                if (action != "")
                {
                    int level = m_isy_info.Percent2Level(int.Parse(action));
                    isy_logger.WriteEntry(DEBUG, "Converted action from " + action + "% to raw level " + level.ToString());
                    action = level.ToString();
                }
            }

            if (action == "")
            {
                action = "0";
            }
            
            isy_logger.WriteEntry(DEBUG, "Sending " + control + " to " + dev_node.Name + " With " + action);

            m_isy_info.Control(ref dev_node, ref control, ref action);
            return 0;
        }
        #endregion
        
        #region THERMOSTAT FUNCTIONS

        #region THERMOSTAT PROPERTIES
        /// <summary>
        /// Holds each thermostat's current mode name at the low 16 bits of its ID; NodeUpdate
        /// notifies changes under this name when a Mode reason arrives.
        /// </summary>
        [ScriptObjectProperty("Thermostat Mode Text", "Gets the list of valid thermostat modes."), SupportsDriverPropertyBinding("Thermostat Mode Text Changed", "Occures when a thermostat changes mode.")]
        public IScriptArray ThermostatModeTexts
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue();

                int index;
                foreach (ISYCommon.node n in m_isy_info.GetNodes(node.insteon_type_t.TYPE_CLIMATE, true))
                {
                    index = GetID(n.Address);
                    result.SetItemInternal(index & 0xffff, new ScriptString(n.Thermostat.ModeName));
                }

                return result;
            }
        }
        
        /// <summary>
        /// The numeric mode of each thermostat, cast to double, at the same index as the mode text.
        /// </summary>
        [ScriptObjectProperty("Thermostat Modes", "Gets the mode of each thermostat."), SupportsDriverPropertyBinding("Thermostat Mode Changed", "Occures when a thermostat changes mode.")]
        public IScriptArray ThermostatModes
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue();

                int index;
                foreach (ISYCommon.node n in m_isy_info.GetNodes(node.insteon_type_t.TYPE_CLIMATE, true))
                {
                    index = GetID(n.Address);
                    result.SetItemInternal(index & 0xffff, new ScriptNumber( (double)n.Thermostat.Mode));
                }

                return result;
            }
        }
        
        public IScriptArray ThermostatHolds
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue();

                return result;
            }
        }
        
        /// <summary>
        /// Same values and indexing as ThermostatCurrentHeatSetpoints, but without the script
        /// attributes.
        /// </summary>
        public IScriptArray ThermostatHeatSetPoints
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue();

                int index;
                foreach (ISYCommon.node n in m_isy_info.GetNodes(node.insteon_type_t.TYPE_CLIMATE, true))
                {
                    index = GetID(n.Address);
                    result.SetItemInternal(index & 0xffff, new ScriptNumber(n.Thermostat.HeatSetPoint));
                }

                return result;
            }
        }
        
        /// <summary>
        /// Same values and indexing as ThermostatCurrentCoolSetpoints, but without the script
        /// attributes.
        /// </summary>
        public IScriptArray ThermostatCoolSetPoints
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue();

                int index;
                foreach (ISYCommon.node n in m_isy_info.GetNodes(node.insteon_type_t.TYPE_CLIMATE, true))
                {
                    index = GetID(n.Address);
                    result.SetItemInternal(index & 0xffff, new ScriptNumber(n.Thermostat.CoolSetPoint));
                }

                return result;
            }
        }
        
        /// <summary>
        /// A fixed two-entry table, 0 for Off and 1 for Auto, matching the values
        /// SetThermostatFanMode accepts; it reads no thermostat.
        /// </summary>
        [ScriptObjectProperty("Thermostat Fan Mode Text", "Gets the list of valid thermostat fan modes."), SupportsDriverPropertyBinding("Thermostat Fan Mode Text Changed", "Occures when a thermostat fan mode changaes.")]
        public IScriptArray ThermostatFanModeTexts
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue();

                result.SetItemInternal(0, new ScriptString("Off"));
                result.SetItemInternal(1, new ScriptString("Auto"));

                return result;
            }
        }
        
        /// <summary>
        /// The numeric side of the fixed fan table, holding the codes 0 and 1 at positions 0 and 1.
        /// </summary>
        [ScriptObjectProperty("Thermostat Fan Modes", "Gets the list of valid thermostat fan modes."), SupportsDriverPropertyBinding("Thermostat Fan Mode Changed", "Occures when a thermostat fan mode changaes.")]
        public IScriptArray ThermostatFanModes
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue();

                result.SetItemInternal(0, new ScriptNumber(0));
                result.SetItemInternal(1, new ScriptNumber(1));

                return result;
            }
        }
        
        /// <summary>
        /// Each thermostat's temperature at its low-16-bit index; NodeUpdate pushes changes when a
        /// Temperature reason arrives.
        /// </summary>
        [ScriptObjectProperty("Thermostat Temperatures", "Gets the temperature from each thermostat."), SupportsDriverPropertyBinding("Thermostat Temperature Changed", "Occures when a thermostat temperature changes.")]
        public IScriptArray ThermostatCurrentTemperatures
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue();

                int index;
                foreach (ISYCommon.node n in m_isy_info.GetNodes(node.insteon_type_t.TYPE_CLIMATE, true))
                {
                    index = GetID(n.Address);
                    result.SetItemInternal(index & 0xffff, new ScriptNumber(n.Thermostat.Temperature));
                }

                return result;
            }
        }
        
        /// <summary>
        /// The positions here are the ThermostatID values that the thermostat methods accept after
        /// OR-ing in CLIMATE.
        /// </summary>
        [ScriptObjectProperty("Thermostat Names", "Gets the name of each thermostat.")]
        public IScriptArray ThermostatNames
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue();

                int index;
                foreach (ISYCommon.node n in m_isy_info.GetNodes(node.insteon_type_t.TYPE_CLIMATE, true))
                {
                    index = GetID(n.Address);
                    result.SetItemInternal(index & 0xffff, new ScriptString(n.Name));
                }

                return result;
            }
        }

        [ScriptObjectProperty("Thermostat Humidities", "Gets the humidity from each thermostat."), SupportsDriverPropertyBinding("Thermostat Humidity Changed", "Occures when a thermostat humidity changes.")]
        public ScriptArrayMarshalByValue ThermostatCurrentHumidities
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue();

                int index;
                foreach (ISYCommon.node n in m_isy_info.GetNodes(node.insteon_type_t.TYPE_CLIMATE, true))
                {
                    index = GetID(n.Address);
                    result.SetItemInternal(index & 0xffff, new ScriptNumber(n.Thermostat.Humidity));
                }

                return result;
            }
        }

        [ScriptObjectProperty("Thermostat Heat Set Point", "Gets the heat set point from each thermostat."), SupportsDriverPropertyBinding("Thermostat Heat Set Point Changed", "Occures when a thermostat heat set point changaes.")]
        public ScriptArrayMarshalByValue ThermostatCurrentHeatSetpoints
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue();
                int index;
                foreach (ISYCommon.node n in m_isy_info.GetNodes(node.insteon_type_t.TYPE_CLIMATE, true))
                {
                    index = GetID(n.Address);
                    result.SetItemInternal(index & 0xffff, new ScriptNumber(n.Thermostat.HeatSetPoint));
                }

                return result;
            }
        }

        [ScriptObjectProperty("Thermostat Cool Set Point", "Gets the cool set point from each thermostat."), SupportsDriverPropertyBinding("Thermostat Cool Set Point Changed", "Occures when a thermostat cool set point changaes.")]
        public ScriptArrayMarshalByValue ThermostatCurrentCoolSetpoints
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue();
                int index;
                foreach (ISYCommon.node n in m_isy_info.GetNodes(node.insteon_type_t.TYPE_CLIMATE, true))
                {
                    index = GetID(n.Address);
                    result.SetItemInternal(index & 0xffff, new ScriptNumber(n.Thermostat.CoolSetPoint));
                }

                return result;
            }
        }
        #endregion
        
        #region THERMOSTAT METHODS
        /// <summary>
        /// A miss is detected through the node's Empty flag instead of an empty Name. The mode
        /// number is sent as text with control CLIMD, and its range is not checked here.
        /// </summary>
        [ScriptObjectMethodParameter("ThermostatID", "The ID of the thermostat.")]
        [ScriptObjectMethodParameter("Mode", "The mode. 0=Off, 1=Heat, 2=Cool, 3=Auto, 4=Fan, 5=PgrmAuto, 6=PrgmHeat, 7=PrgmCool", new double[] { 0, 1, 2, 3, 4, 5, 6, 7 }, new String[] { "Off", "Heat", "Cool", "Auto", "Fan", "PgrmAuto", "PgrmHeat", "PgrmCool" })]
        [ScriptObjectMethod("Set thermostat mode", "Set the cooling / heating mode of a thermostat.", "Set {NAME} thermostat #{PARAM|0|0} to {PARAM|1|0}.")]
        public void SetThermostatMode(ScriptNumber ThermostatID, ScriptNumber Mode)
        {
            node dev_node;
            string control = "CLIMD";
            string action ;

            dev_node = m_isy_info.FindNodeByID(ThermostatID.ToPrimitiveInt32() | CLIMATE);


            if (!dev_node.Empty)
            {
                action = Mode.ToString();
                m_isy_info.Control(ref dev_node, ref control, ref action);
            }
        }

        public void SetThermostatHold(ScriptNumber index, ScriptBoolean hold)
        {

        }
        
        /// <summary>
        /// Sends the fan mode number as text with control CLIFS to the thermostat found by ID.
        /// </summary>
        [ScriptObjectMethodParameter("ThermostatID", "The ID of the thermostat.")]
        [ScriptObjectMethodParameter("Mode", "The mode. 0=Off, 1=Auto", new double[] { 0, 1 }, new String[] { "Off", "Auto" })]
        [ScriptObjectMethod("Set thermostat fan mode", "Set the fan mode of a thermostat.", "Set {NAME} thermostat #{PARAM|0|0} to {PARAM|1|1}.")]
        public void SetThermostatFanMode(ScriptNumber ThermostatID, ScriptNumber mode)
        {
            node dev_node;
            string control = "CLIFS";
            string action;

            dev_node = m_isy_info.FindNodeByID(ThermostatID.ToPrimitiveInt32() | CLIMATE);

            if (!dev_node.Empty)
            {
                action = mode.ToString();
                m_isy_info.Control(ref dev_node, ref control, ref action);
            }
        }
        
        [ScriptObjectMethodParameter("ThermostatID", "The ID of the thermostat.")]
        [ScriptObjectMethodParameter("sp", "The the new heat set point.")]
        [ScriptObjectMethod("Set thermostat heat set point", "Set the heating set point of a thermostat.", "Set {NAME} thermostat #{PARAM|0|0} to {PARAM|1|70}.")]
        public void SetThermostatHeatSetPoint(ScriptNumber ThermostatID, ScriptNumber sp)
        {
            node dev_node;
            string control = "CLISPH";
            string action;

            dev_node = m_isy_info.FindNodeByID(ThermostatID.ToPrimitiveInt32() | CLIMATE);

            if (!dev_node.Empty)
            {
                // The set point is handed over in degrees; isy.Control doubles it into raw units,
                // so 70 is sent as "140". The text follows the current culture's ToString format.
                action = ((double)sp).ToString();
                m_isy_info.Control(ref dev_node, ref control, ref action);
            }
        }

        /// <summary>
        /// The cool counterpart of SetThermostatHeatSetPoint, using control CLISPC and building the
        /// set point text the same way.
        /// </summary>
        [ScriptObjectMethodParameter("ThermostatID", "The ID of the thermostat.")]
        [ScriptObjectMethodParameter("sp", "The the new cool set point.")]
        [ScriptObjectMethod("Set thermostat cool set point", "Set the cooling set point of a thermostat.", "Set {NAME} thermostat #{PARAM|0|0} to {PARAM|1|70}.")]
        public void SetThermostatCoolSetPoint(ScriptNumber ThermostatID, ScriptNumber sp)
        {
            node dev_node;
            string control = "CLISPC";
            string action;

            dev_node = m_isy_info.FindNodeByID(ThermostatID.ToPrimitiveInt32() | CLIMATE);

            if (!dev_node.Empty)
            {
                action = ((double)sp).ToString();
                m_isy_info.Control(ref dev_node, ref control, ref action);
            }
        }
        
        /// <summary>
        /// Sends BRT with no action to the thermostat node, the same control word that brightens a
        /// light or scene.
        /// </summary>
        [ScriptObjectMethodParameter("ThermostatID", "The ID of the thermostat.")]
        [ScriptObjectMethod("Increase the current thermostat set points", "Increment the current set points by one degree.", "Increment {NAME} thermostat #{PARAM|0|0} set points.")]
        public void IncrementThermostatSetPoints(ScriptNumber ThermostatID)
        {
            node dev_node;
            string control = "BRT";
            string action = "";

            dev_node = m_isy_info.FindNodeByID(ThermostatID.ToPrimitiveInt32() | CLIMATE);

            if (!dev_node.Empty)
            {

                m_isy_info.Control(ref dev_node, ref control, ref action);
            }
        }

        /// <summary>
        /// Sends DIM with no action to the thermostat node, the opposite of
        /// IncrementThermostatSetPoints.
        /// </summary>
        [ScriptObjectMethodParameter("ThermostatID", "The ID of the thermostat.")]
        [ScriptObjectMethod("Decrease the current thermostat set points", "decrement the current set points by one degree.", "Decrement {NAME} thermostat #{PARAM|0|0} set points.")]
        public void DecrementThermostatSetPoints(ScriptNumber ThermostatID)
        {
            node dev_node;
            string control = "DIM";
            string action = "";

            dev_node = m_isy_info.FindNodeByID(ThermostatID.ToPrimitiveInt32() | CLIMATE);

            if (!dev_node.Empty)
            {
                m_isy_info.Control(ref dev_node, ref control, ref action);
            }
        }
        #endregion
        #endregion
        
        #region WEATHER PROPERTIES

        #region WIND PROPERTIES

        /// <summary>
        /// Reads the first weather node GetNodes returns. An empty Name there gives an empty
        /// string; otherwise the direction and its unit are joined with no separator.
        /// </summary>
        [ScriptObjectProperty("Wind Direction", "Gets the current wind direction.", "the {NAME} wind direction.", null), SupportsDriverPropertyBinding("Wind Direction Changed", "Occurs when the wind direction changes.")]
        public ScriptString WindDirectionText
        {
            get
            {
                ScriptString result;

                node[] weatherNodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);
                
                if (weatherNodes[0].Name != "")
                {
                    result = new ScriptString(weatherNodes[0].Weather.WindDirection.ToString() + weatherNodes[0].Weather.WindDirectionUnit);
                }
                else
                {
                    result = new ScriptString();
                }

                return result;
            }
        }

        /// <summary>
        /// Same shape as WindDirectionText, joining the gust direction and its unit.
        /// </summary>
        [ScriptObjectProperty("Gust Direction", "Gets the current gust direction.", "the {NAME} wind gust direction.", null), SupportsDriverPropertyBinding("Gust Direction Changed", "Occurs when the gust direction changes.")]
        public ScriptString GustDirectionText
        {
            get
            {
                ScriptString result;

                node[] weatherNodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);

                if (weatherNodes[0].Name != "")
                {
                    result = new ScriptString(weatherNodes[0].Weather.GustDirection.ToString() + weatherNodes[0].Weather.GustDirectionUnit);
                }
                else
                {
                    result = new ScriptString();
                }

                return result;
            }
        }

        
        public ScriptNumber WindDirectionDegrees
        {
            get
            {
                ScriptNumber result;
                node[] weatherNodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);

                if (weatherNodes[0].Name != "")
                {
                    result = new ScriptNumber(0);
                }
                else
                {
                    result = new ScriptNumber(0);
                }

                return result;
            }
        }
        

        /// <summary>
        /// Unlike the direction getters, the numeric weather getters don't check the node's Name
        /// and read the first weather node's value directly.
        /// </summary>
        [ScriptObjectProperty("Wind Speed", "Gets the current wind speed in miles/hour.", "the {NAME} wind speed in miles/hour", null), SupportsDriverPropertyBinding("Wind Speed Changed", "Occurs when the wind speed changes.")]
        public ScriptNumber WindSpeed
        {
            get
            {
                ScriptNumber result;
                node[] weatherNodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);

                result = new ScriptNumber(weatherNodes[0].Weather.WindSpeed);
                
                return result;
            }
        }

        #endregion
        
        #region PRECIPITATION PROPERTIES

        public ScriptNumber PrecipitationChance
        {
            get
            {
                ScriptNumber result = new ScriptNumber();

                return result;
            }
        }

        #endregion

        #region POSTCONDITION PROPERTIES

        public ScriptString CurrentCondition
        {
            get
            {
                ScriptString result = new ScriptString();
                return result;
            }
        }

        #endregion
        

        #region CURRENT PROPERTIES

        /// <summary>
        /// The dew point of the first weather node; NodeUpdate notifies it under DewPoint.
        /// </summary>
        [ScriptObjectProperty("Dew Point", "Gets the current dew point.", "the {NAME} dew point.", null), SupportsDriverPropertyBinding("Dew Point Changed", "Occurs when the dew point changes.")]
        public ScriptNumber DewPoint
        {
            get
            {
                ScriptNumber result;
                node[] weatherNodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);

                result = new ScriptNumber(weatherNodes[0].Weather.DewPoint);
                
                return result;
            }
        }

        /// <summary>
        /// NodeUpdate pushes the FeelsLike value under this property's name, ApparentTemperature.
        /// </summary>
        [ScriptObjectProperty("Feels Like", "Gets the apparent temperature.", "the {NAME} apparent temperature", null), SupportsDriverPropertyBinding("Feels Like Changed", "Occurs when the feels like temperature changes.")]
        public ScriptNumber ApparentTemperature
        {
            get
            {
                ScriptNumber result;
                node[] weatherNodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);

                result = new ScriptNumber(weatherNodes[0].Weather.FeelsLike);

                return result;
            }
        }

        /// <summary>
        /// The current temperature of the first weather node, notified by NodeUpdate without an
        /// index.
        /// </summary>
        [ScriptObjectProperty("Temperature", "Gets the current temperature.", "the {NAME} temperature", null), SupportsDriverPropertyBinding("Temperature Changed", "Occurs when the temperature changes.")]
        public ScriptNumber Temperature
        {
            get
            {
                ScriptNumber result;
                node[] weatherNodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);

                result = new ScriptNumber(weatherNodes[0].Weather.Temperature);
                
                return result;
            }
        }
        
        [ScriptObjectProperty("Humidity", "Gets the percent relative humidity.", "the {NAME} percent relative humidity.", null), SupportsDriverPropertyBinding("Humidity Changed", "Occurs when the humidity changes.")]
        public ScriptNumber Humidity
        {
            get
            {
                ScriptNumber result;
                node[] weatherNodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);

                result = new ScriptNumber(weatherNodes[0].Weather.Humidity);
                
                return result;
            }
        }

        public IScriptArray ConditionIconUrls
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue(true, false);

                return result;
            }
        }

        public IScriptArray Conditions
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue(true, false);

                return result;
            }
        }

        /// <summary>
        /// A one-slot array at index 0, the same index NodeUpdate uses when it notifies Lows.
        /// </summary>
        [ScriptObjectProperty("Lows", "Gets the current low temperatures.", "the {NAME} minimum temperature for the day.", null), SupportsDriverPropertyBinding("Low Changed", "Occurs when the low temperature changes.")]
        public IScriptArray Lows
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue(true, false);

                node[] nodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);

                result.SetItemInternal(0, new ScriptNumber(nodes[0].Weather.TemperatureLow));
                return result;
            }
        }

        /// <summary>
        /// A one-slot array at index 0, matching the Highs notification in NodeUpdate.
        /// </summary>
        [ScriptObjectProperty("Highs", "Gets the current high temperatures.", "the {NAME} maximum temperature for the day.", null), SupportsDriverPropertyBinding("High Changed", "Occurs when the high temperature changes.")]
        public IScriptArray Highs
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue(true, false);

                node[] nodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);

                result.SetItemInternal(0, new ScriptNumber(nodes[0].Weather.TemperatureHigh));
                return result;
            }
        }

        public IScriptArray Dates
        {
            get
            {
                ScriptArrayMarshalByValue result = new ScriptArrayMarshalByValue(true, false);

                return result;
            }
        }

        public ScriptString Location
        {
            get
            {
                ScriptString result = new ScriptString();
                return result;
            }
        }

        /// <summary>
        /// TemperatureRate, HumidityRate, PressureRate and LightRate below each read their value
        /// from the first weather node, and NodeUpdate notifies each under its own property name.
        /// </summary>
        [ScriptObjectProperty("Temperature Rate", "Gets the current temperature change rate.", "the {NAME} rate at which the temperature is changing.", null), SupportsDriverPropertyBinding("Temperature Rate Changed", "Occurs when the rate changes.")]
        public ScriptNumber TemperatureRate
        {
            get
            {
                ScriptNumber result;
                node[] weatherNodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);

                result = new ScriptNumber(weatherNodes[0].Weather.TemperatureRate);
               
                return result;
            }
        }

        [ScriptObjectProperty("Humidity Rate", "Gets the current humidity change rate.", "the {NAME} rate at which the humidity is changing.", null), SupportsDriverPropertyBinding("Humidity Rate Changed", "Occurs when the humidity rate changes.")]
        public ScriptNumber HumidityRate
        {
            get
            {
                ScriptNumber result;
                node[] weatherNodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);

                result = new ScriptNumber(weatherNodes[0].Weather.HumidityRate);

                return result;
            }
        }

        [ScriptObjectProperty("Pressure", "Gets the barometric pressure.", "the {NAME} barometric pressure.", null), SupportsDriverPropertyBinding("Pressure Changed", "Occurs when the pressure changes.")]
        public ScriptNumber Pressure
        {
            get
            {
                ScriptNumber result;
                node[] weatherNodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);

                result = new ScriptNumber(weatherNodes[0].Weather.Pressure);

                return result;
            }
        }

        [ScriptObjectProperty("Pressure Rate", "Gets the current pressure change rate.", "the {NAME} rate at which the pressure is changing.", null), SupportsDriverPropertyBinding("Pressure Rate Changed", "Occurs when the pressure rate changes.")]
        public ScriptNumber PressureRate
        {
            get
            {
                ScriptNumber result;
                node[] weatherNodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);

                result = new ScriptNumber(weatherNodes[0].Weather.PressureRate);

                return result;
            }
        }
        
        [ScriptObjectProperty("Average Wind Speed", "Gets the average wind speed.", "the {NAME} average wind speed in miles/hour.", null), SupportsDriverPropertyBinding("Average Wind Speed Changed", "Occurs when the average wind speed changes.")]
        public ScriptNumber AverageWindSpeed
        {
            get
            {
                ScriptNumber result;
                node[] weatherNodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);

                result = new ScriptNumber(weatherNodes[0].Weather.AvgWindSpeed);

                return result;
            }
        }

        [ScriptObjectProperty("Wind Gust", "Gets the current wind gust.", "the {NAME} wind speed gusts in miles/hour.", null), SupportsDriverPropertyBinding("Wind Gust Changed", "Occurs when the gust changes.")]
        public ScriptNumber WindGust
        {
            get
            {
                ScriptNumber result;
                node[] weatherNodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);

                result = new ScriptNumber(weatherNodes[0].Weather.Gust);

                return result;
            }
        }
        
        /// <summary>
        /// Rainfall reads the node's Rain value, which NodeUpdate also stores under the variable
        /// name rain_today.
        /// </summary>
        [ScriptObjectProperty("Rainfall", "Gets the current rainfall.", "the {NAME} amount of rainfall in inches.", null), SupportsDriverPropertyBinding("Rainfall Changed", "Occurs when the amount of rainfall changes.")]
        public ScriptNumber Rainfall
        {
            get
            {
                ScriptNumber result;
                node[] weatherNodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);

                result = new ScriptNumber(weatherNodes[0].Weather.Rain);

                return result;
            }
        }
        
        [ScriptObjectProperty("Light Level", "Gets the current outside light level.", "the {NAME} outside light level.", null), SupportsDriverPropertyBinding("Light Level Changed", "Occurs when the light level changes.")]
        public ScriptNumber Light
        {
            get
            {
                ScriptNumber result;
                node[] weatherNodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);

                result = new ScriptNumber(weatherNodes[0].Weather.Light);

                return result;
            }
        }
        
        [ScriptObjectProperty("Light Rate", "Gets the current outside light level change rate.", "the {NAME} rate at which the outside light level is changing.", null), SupportsDriverPropertyBinding("Light Rate Changed", "Occurs when the light level rate changes.")]
        public ScriptNumber LightRate
        {
            get
            {
                ScriptNumber result;
                node[] weatherNodes = m_isy_info.GetNodes(node.insteon_type_t.TYPE_WEATHER_MOD, false);

                result = new ScriptNumber(weatherNodes[0].Weather.LightRate);

                return result;
            }
        }
        #endregion

        #endregion
        
        #region LOG HANDLER
        /// <summary>
        /// Maps the levels used by the shared logger onto the framework logger. An error is fatal,
        /// a warning is a warning, status and notice are info, and the debug levels are debug.
        /// </summary>
        internal void log_handler(uint level, string msg)
        {
            switch (level)
            {
                case isy_logger.IL_ERROR:
                    Logger.Fatal(msg);
                    break;
                case isy_logger.IL_WARNING:
                    Logger.Warning(msg);
                    break;
                case isy_logger.IL_STATUS:
                    Logger.Info(msg);
                    break;
                case isy_logger.IL_NOTICE:
                    Logger.Info(msg);
                    break;
                case isy_logger.IL_DEBUG1:
                    Logger.Debug(msg);
                    break;
                case isy_logger.IL_DEBUG2:
                    Logger.Debug(msg);
                    break;
                case isy_logger.IL_DEBUG3:
                    Logger.Debug(msg);
                    break;
                // Levels not listed fall through to Debug, so a message at an unexpected level is
                // still logged.
                default:
                    Logger.Debug(msg);
                    break;
            }
        }
        #endregion
        
        /// <summary>
        /// Lookup-only form. Type 0 never gives out an ID: it returns the stored ID, -1 for an
        /// unmapped address, or 0 for an empty one.
        /// </summary>
        internal int GetID(string address)
        {
            return GetID(0, address);
        }
        
        /// <summary>
        /// Picks the category base for a node type. The eight IO-like types share IODEVICE, and any
        /// type not listed lands in MISC.
        /// </summary>
        private int GetID(string address, ISYCommon.node.insteon_type_t cat)
        {
            switch (cat)
            {
                case (node.insteon_type_t.TYPE_DIMMER):
                case (node.insteon_type_t.TYPE_RELAY):
                case (node.insteon_type_t.TYPE_KEYPAD):
                case (node.insteon_type_t.TYPE_KEYPAD_RELAY):
                    return GetID(LIGHTING, address);
                case (node.insteon_type_t.TYPE_SCENE):
                    return GetID(SCENES, address);
                case (node.insteon_type_t.TYPE_IRRIGATION):
                case (node.insteon_type_t.TYPE_SENSOR):
                case (node.insteon_type_t.TYPE_ACCESS_CONTROL):
                case (node.insteon_type_t.TYPE_IO):
                case (node.insteon_type_t.TYPE_EZIO8T):
                case (node.insteon_type_t.TYPE_EZO4):
                case (node.insteon_type_t.TYPE_EZIO2X4):
                case (node.insteon_type_t.TYPE_EZIO8SA):
                    return GetID(IODEVICE, address);
                case (node.insteon_type_t.TYPE_CLIMATE):
                    return GetID(CLIMATE, address);
                case (node.insteon_type_t.TYPE_PROGRAM):
                    return GetID(PROGRAMS, address);
                case (node.insteon_type_t.TYPE_SECURITY):
                    return GetID(SECURITY, address);
                case (node.insteon_type_t.TYPE_WEATHER_MOD):
                    return GetID(WEATHER, address);
                case (node.insteon_type_t.TYPE_ENERGY_MOD):
                    return GetID(ENERGY, address);
                case (node.insteon_type_t.TYPE_NETWORK):
                    return GetID(NETWORK, address);
                default:
                    return GetID(MISC, address);
            }
        }

        #region GETID
        /// <summary>
        /// Core of the ID scheme. With a nonzero type it returns the stored ID if its category
        /// matches, and otherwise gives out the lowest unused ID at or above that category's base
        /// and saves the map; with type 0 it only looks up.
        /// </summary>
        private int GetID(int type, string address)
        {
            int i = 0;

            // A null or empty address returns 0, which has no category bits and index 0, and the
            // map is left unchanged.
            if ((address == null) || (address == ""))
            {
                isy_logger.WriteEntry(WARNING, "ISY GetID, Empty device address.");
                return 0;
            }

            // The lookup and the allocation share one lock, so two threads asking for the same new
            // address can't both add it.
            lock (id_lock)
            {
                // See if we already have a mapping for this ISY device //

                if (m_mapping.TryGetValue(address, out i))
                {
                    isy_logger.WriteEntry(DEBUG, "found existing ID " + i.ToString() + " for " + address);
                    // The stored ID's category, its upper 16 bits, must be the type asked for. With
                    // type 0 every stored ID passes, so GetID(address) always returns the existing
                    // mapping when there is one.
                    if ((type != 0) && ((i & ~0xffff) != type))
                    {
                        isy_logger.WriteEntry(ERROR, "Mapping of " + address + " to " + i.ToString() + " is bad. Attempting to fix.");
                        // The entry is dropped here so the block below can assign a fresh ID in
                        // the requested category.
                        m_mapping.Remove(address);
                    }
                    else
                    {
                        return i;
                    }
                }

                // Probes upward from the category base one value at a time. With 0x10000 and
                // 0x10001 taken, the next light gets 0x10002, and a gap left by a removed entry is
                // filled before higher values.
                if (type != 0)
                {
                    i = type;

                    while (m_mapping.ContainsValue(i))
                    {
                        ++i;
                    }

                    m_mapping.Add(address, i);
                    isy_logger.WriteEntry(DEBUG, "Using new ID " + i.ToString() + " for " + address);

                    // The whole map file is rewritten while id_lock is still held, so two
                    // allocations on this lock can't write the file at the same time.
                    SaveMapping();
                }
                else
                {
                    // -1 means a lookup-only request found nothing; callers either mask it or
                    // print it as it is.
                    i = -1;
                    isy_logger.WriteEntry(ERROR, "ID requested for unmapped device " + address);
                }

                return i;
            }
        }
        #endregion
        
        #region GETVALUE
        private string GetVariable(string var_name)
        {
            return "";
        }
        #endregion

        #region SETVALUE
        private void SetVariable(string var_name, string value)
        {
        }
        #endregion
        
        private void DeleteVariable(string var_name)
        {
        }
        
        #region LOADMAP
        private void LoadMapping()
        {
            // Creates the data directory if it is missing. A failure is logged and loading goes
            // on, and the open below then fails and returns.
            DirectoryInfo dir = new System.IO.DirectoryInfo(LocalDeviceDataDirectoryPath);

            Logger.Info("Data path = " + LocalDeviceDataDirectoryPath);

            if (!dir.Exists)
            {
                try
                {
                    Directory.CreateDirectory(LocalDeviceDataDirectoryPath);
                }
                catch (Exception e)
                {
                    Logger.Error("Unable to create data path " + LocalDeviceDataDirectoryPath + ": " + e.Message);
                }
            }

            TextReader isy99ini;

            // A missing file, as on a first run, only produces a debug message. The map stays as
            // it was and GetID then gives out IDs from the category bases.
            try
            {
                isy99ini = new StreamReader(LocalDeviceDataDirectoryPath + "\\ElveIsy.ini");
            }
            catch (Exception e)
            {
                Logger.Debug("LoadMapping: Open failed: " + e.Message);
                return;
            }

            Logger.Debug("Reading device map from " + LocalDeviceDataDirectoryPath + "\\ElveIsy.ini");

            try
            {
                string line;
                string address;
                int id;

                // Each line is split on '|'. Field 0 is the address and field 1 the full ID; the
                // other fields that SaveMapping writes are not read back.
                while ((line = isy99ini.ReadLine()) != null)
                {
                    address = line.Split('|')[0];

                    // For a duplicate address the warning is logged, then Add throws and the inner
                    // catch logs a parse failure, so the first ID read for an address is the one
                    // kept.
                    if (m_mapping.TryGetValue(address, out id))
                    {
                        Logger.Warning("Found existing ID " + id.ToString() + " for " + address);
                    }

                    // parse device line and save to map //            
                    try
                    {
                        // A line with no second field or a non-numeric ID throws here and is
                        // skipped with a warning; reading goes on with the next line.
                        id = int.Parse(line.Split('|')[1]);

                        m_mapping.Add(address, id);

                    }
                    catch (Exception e)
                    {
                        Logger.Warning("Map file parsing failed for " + line + " - " + e.Message);
                    }
                }
            }
            finally
            {
                // The reader is closed on every path once it has opened, including when ReadLine
                // throws.
                isy99ini.Close();
            }
            return;
            
        }
        #endregion
        
        /// <summary>
        /// Rewrites the map file in full from m_mapping, ordered by ID. Each line is
        /// address|ID|index|category in hex|node full name, so ID 65538 gives "…|65538|2|10000|…";
        /// LoadMapping reads back only the first two fields.
        /// </summary>
        private void SaveMapping()
        {
            TextWriter isy99ini;

            try
            {
                // StreamWriter on a file path replaces any existing file, so after each save the
                // file holds the whole current map. An open failure is logged and the map is
                // simply not saved.
                isy99ini = new StreamWriter(LocalDeviceDataDirectoryPath + "\\ElveIsy.ini");
            }
            catch (Exception e)
            {
                isy_logger.WriteEntry(ERROR, "SaveMapping: Open failed: " + e.Message);
                return;
            }

            isy_logger.WriteEntry(DEBUG, "Saving device map to " + LocalDeviceDataDirectoryPath + "\\ElveIsy.ini");

            try
            {
                int index;
                long cat_type;

                foreach (string key in from k in m_mapping.Keys orderby m_mapping[k] select k)
                {
                    index = m_mapping[key] & 0xffff;
                    // Masking the int with the uint literal widens the result to long, so the
                    // category prints as unsigned hex: 0x20000 prints as "20000".
                    cat_type = m_mapping[key] & 0xffff0000;

                    // FindNode is called only to get a display name for the last field; it does
                    // not change the ID that is written.
                    node n = m_isy_info.FindNode(key);
                    
                    string line = key + "|" + m_mapping[key].ToString() + "|";
                    line += (index.ToString() + "|" + cat_type.ToString("X"));
                    line += ("|" + n.FullName);
                    isy99ini.WriteLine(line);
                }
            }
            finally
            {
                isy99ini.Close();
            }

            return;
        }
    }
}
