/*
 * Turns one XML event notification from the ISY into an isyEvent and applies its effect to the
 * shared node list. The constructor calls parse_event to pull the control, action, node and event
 * info, plus control-specific extras, into fields. It then looks the node up through the parent
 * isy and switches on the control code to update that node's status, thermostat, meter or weather
 * values and to pick an EventTypes value, trigger text, level and log message. Because FindNode
 * hands back the list's own node objects, building an event changes shared device state before any
 * subscriber hears of it. The parent's ProcessEvent reads the results through Type, Trigger,
 * Level, Message, getNode and Capability, and discards events left at NONE, which is where a false
 * from parse_event leaves them.
 */
using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Xml;
using System.Reflection;
using System.Globalization;

namespace ISYCommon
{
    internal partial class isy
    {
		
		#region ISY evnt class
		/// <summary>
		/// One decoded notification. All decoding happens in the constructor that takes the parent
		/// isy and the XML text; the other two constructors build events that never pass through
		/// the parser.
		/// </summary>
		internal class isyEvent
		{
			/// <summary>
			/// In the XML constructor these strings start null, because it does not chain to the
			/// parameterless constructor. parse_event sets Control, Action, Node and EventInfo
			/// before anything else or rejects the message, and sets the rest only for the controls
			/// that carry them, so reading Total on a non-energy event gives null.
			/// </summary>
			internal string Control;
			internal string Action;
			/// <summary>
			/// Node starts as the text of the node element, and parsing and the constructor then
			/// rewrite it. A program id becomes its decimal form, a device trigger takes the text
			/// inside the brackets of eventInfo, and a variable change becomes VAR_type_id. A
			/// sub-node heat/cool state is redirected to the primary thermostat's address.
			/// </summary>
			internal string Node;
			internal string EventInfo;
			/// <summary>
			/// Status carries the value half of an event: the program status text, a device
			/// trigger's second token, an X10 or IR value, a module trigger token or a variable's
			/// new value.
			/// </summary>
			internal string Status;
			/// <summary>
			/// For a device trigger this is the first token after the bracketed node, such as DON,
			/// before trigger_string turns it into the word subscribers see; it also holds the
			/// decimal IR code or a module category name.
			/// </summary>
			internal string DeviceTrigger;
			internal string Unit;
			internal string Value;
			internal string Total;
			internal string Watts;
			internal string Current;
			internal string Voltage;
			internal string BasePrice;
			internal string CurrentPrice;
			internal string NName;
			internal string NType;
			internal string NAddress;
			internal string NElk;
			internal string PrgState;
			/// <summary>
			/// Holds the eventInfo text of a _10 action 6 event, which becomes both the flex module
			/// node's status and the trigger text.
			/// </summary>
			internal string Flex;
			/// <summary>
			/// Raw text of the ntp element; t_ntp keeps the parsed number.
			/// </summary>
			internal string NTPTime;
			internal string NFlag;
			/// <summary>
			/// Kept as text so it can travel unchanged into triggerEventArgs. It is 1 for the
			/// single-channel CPW, TPW and TYPE_IMETER_SOLO status cases, the channel count for _13
			/// action 1, and the channel number for channel data.
			/// </summary>
			internal string Channel;
			
			/// <summary>
			/// Left at NONE, the enum's 0 default, when no branch assigns it; ProcessEvent returns
			/// at once for NONE, so leaving it untouched is how a branch drops an event.
			/// </summary>
			private EventTypes etype;
			/// <summary>
			/// Index of the node value slot the event touched, passed to SetStatus and ToString and
			/// on to subscribers. The slots used here are 0 status, 1 humidity or meter total, 2
			/// heat setpoint, 3 cool setpoint, 4 mode, 5 heat/cool state and 6 fan mode, the same
			/// numbers CheckDeviceStatus reads back with Value.
			/// </summary>
			internal int    Capability {get;set;}
			/// <summary>
			/// Seconds count from the ntp element of a _4 event, which ProcessEvent adds to the
			/// 1900 epoch to get the ISY clock; 0 when the text does not parse.
			/// </summary>
			private long t_ntp;
			
			/// <summary>
			/// Makes an empty event: the four main strings are empty rather than null, the type is
			/// NONE, and getNode returns a blank node.
			/// </summary>
			internal isyEvent()
			{
				Control = ""; Action = ""; Node = ""; EventInfo = "";
			}

			/// <summary>
			/// Makes an event that carries only a type; every string field stays null and no node
			/// is looked up.
			/// </summary>
			internal isyEvent( EventTypes special)
			{
				etype = special;
			}

			/// <summary>
			/// Scratch record for one channel of a _13 action 2 report on firmware 2.8.0 or later.
			/// parse_event fills it from the channel element, and the constructor then copies it
			/// into the Electricity Meter node, so it lives for one event only.
			/// </summary>
			private class EnergyData
			{
				internal int channel {get;set;}
				internal double power {get;set;}
				internal double total {get;set;}
				internal double polarized {get;set;}
				internal double voltage {get;set;}
				internal double current {get;set;}
				internal string power_unit {get;set;}
				internal string total_unit {get;set;}
				internal string polarized_unit {get;set;}
				internal string voltage_unit {get;set;}
				internal string current_unit {get;set;}
				
				/// <summary>
				/// A channel of -1 marks the record as unfilled. parse_event also resets it to -1
				/// when the channel element fails, and the constructor applies channel data only
				/// when the channel is above 0.
				/// </summary>
				internal EnergyData()
				{
					channel = -1; power = 0.0; power_unit = "";
					total = 0.0; total_unit = ""; polarized = 0.0; polarized_unit ="";
					voltage = 0.0; voltage_unit = ""; current = 0.0; current_unit = "";
				}
			}
			
			/// <summary>
			/// Parent isy, used to find nodes and to read the firmware version and configuration.
			/// </summary>
			private isy _isy;
			private EnergyData energy_data = new EnergyData();
			
			/// <summary>
			/// Decodes xml_str in three steps whose order matters. parse_event fills the fields and
			/// may rewrite Node; the node is then looked up by that final Node; only then does the
			/// control switch update the node and choose the event type. When parsing fails nothing
			/// else runs and the event stays NONE.
			/// </summary>
			internal isyEvent(isy parent, string xml_str)
			{
				_isy = parent;
				etype = EventTypes.NONE;
				Capability = 0;
				if (parse_event( xml_str))
				{
					// With an empty Node, theNode keeps the blank node from its initializer, so
					// status writes in the switch land on a throwaway object. The _10, _11 and _13
					// cases replace it with a module node themselves.
					if (Node != "")						// special triggers don't have a node.
					{
						try
						{
							// FindNode returns the list's own entry, or a new blank node when
							// nothing matches, so every SetStatus or property write below changes
							// the shared device list directly.
							theNode = _isy.FindNode( Node);
						}
						catch
						{
							isy_logger.WriteEntry( WARNING, "ISY Message: XML node, " + Node + ", not known.");
							theNode = new node();
						}
						// A blank Name is how an unmatched lookup shows up here; the event still
						// goes on against the blank node.
						if (theNode.Name == "")
						{
							isy_logger.WriteEntry(DEBUG2, "ISY message for an unknown device with id " + Node);
						}
					}
					
					switch (Control)
					{
						// ST is a plain status report, and the node category decides how it is
						// announced. On a thermostat the primary node reports temperature and the
						// other climate nodes report a heat/cool call.
						case "ST":
							if (theNode.Category == node.insteon_type_t.TYPE_CLIMATE)
							{
								if (theNode.Thermostat.Primary)
								{
									etype = EventTypes.UPDATE_TEMP;
									Capability = 0;
									t_message = theNode.FullName + " Temperature at ";
								}
								else
								{
									etype = EventTypes.UPDATE_HEAT_COOL_CALL;
									t_message = theNode.FullName + " Heat/Cool call ";
								}
							}
							else if (theNode.Category == node.insteon_type_t.TYPE_IMETER_SOLO)
							{
								// The TYPE_IMETER_SOLO status is its present power. t_event is set
								// to Status so that ProcessEvent raises the CPW energy-use trigger
								// from slot 0.
								Capability = 0;
								etype = EventTypes.ENERGY;
								Channel = "1";
								t_message = theNode.FullName + " Power now at ";
								t_event = "Status";
								t_level = Status;
							}
							else if (theNode.Category == node.insteon_type_t.TYPE_CLIMATE_SUB)
							{
								etype = EventTypes.UPDATE;
								Capability = 0;
								t_message = theNode.FullName + " now set to (" + Action + ") ";
							}
							else
							{
								etype = EventTypes.UPDATE;
								Capability = 0;
								t_message = theNode.FullName + " now set to ";
							}
							// Every ST branch stores Action raw in the chosen slot, then appends
							// the node's own rendering of that slot. A dimmer's message, for
							// example, reads as its full name, now set to, and whatever
							// ToString(0) gives for the stored level.
							theNode.SetStatus( Capability, Action);
							t_message += theNode.ToString( Capability);
							break;
							
						// CPW reports current power. Both branches pick slot 0, so the value lands
						// in status, and ProcessEvent matches the trigger text Current Power to
						// raise CPW from Value(0).
						case "CPW":
							if (theNode.Category == node.insteon_type_t.TYPE_IMETER_SOLO)
							{
								Capability = 0;
							}
							else
							{
								Capability = 0;
							}
							theNode.SetStatus( Capability, Action);
							etype = EventTypes.ENERGY;
							Channel = "1";
							t_event = "Current Power";
							t_message = theNode.FullName + " Power now at " + theNode.ToString( Capability);
							t_level = Status;
							break;

						// TPW reports total power. A TYPE_IMETER_SOLO node keeps it in slot 1,
						// which ProcessEvent reads for the Total Power trigger; any other category
						// stores it in slot 0.
						case "TPW":
							if (theNode.Category == node.insteon_type_t.TYPE_IMETER_SOLO)
							{
								Capability = 1;
							}
							else
							{
								Capability = 0;
							}
							theNode.SetStatus( Capability, Action);
							etype = EventTypes.ENERGY;
							Channel = "1";
							t_event = "Total Power";
							t_message = theNode.FullName + " Total Power now at " + theNode.ToString( Capability);
							t_level = Status;
							break;

						// RR and OL take integer text. int.Parse throws on anything else, and
						// nothing in this constructor catches it, so the exception reaches whoever
						// builds the event.
						case "RR":
							theNode.RampRate = int.Parse(Action);
							etype = EventTypes.UPDATE_RR;
							t_message = theNode.FullName + " Ramp Rate now " + Action;
							break;
							
						case "OL":
							theNode.OnLevel = int.Parse(Action);
							etype = EventTypes.UPDATE_OL;
							t_message = theNode.FullName + " On Level now " + Action;
							break;

						// Heat setpoint: only a main climate node records it, in slot 2. Climate
						// sub-nodes are passed over with the event left NONE, and any other
						// category is logged together with the full XML.
						case "CLISPH":
							if (theNode.Category == node.insteon_type_t.TYPE_CLIMATE)
							{
								Capability = 2;
								theNode.SetStatus(2, Action);
								etype = EventTypes.UPDATE_HEAT_SETPOINT;
								t_message = theNode.FullName + " Heat setpoint now " + theNode.ToString( 2);
							}
							else if (theNode.Category == node.insteon_type_t.TYPE_CLIMATE_SUB)
							{
								// ignore this for now.
							}
							else
							{
								isy_logger.WriteEntry(ERROR, "Thermostat heat set point update for device " + Node);
								isy_logger.WriteEntry( xml_str);
							}
							break;
						
						// Cool setpoint follows the heat setpoint rules, using slot 3 and
						// UPDATE_COOL_SETPOINT.
						case "CLISPC":
							if (theNode.Category == node.insteon_type_t.TYPE_CLIMATE)
							{
								Capability = 3;
								theNode.SetStatus(3, Action);
								etype = EventTypes.UPDATE_COOL_SETPOINT;
								t_message = theNode.FullName + " Cool setpoint now " + theNode.ToString( 3);
							}
							else if (theNode.Category == node.insteon_type_t.TYPE_CLIMATE_SUB)
							{
								// ignore this for now.
							}
							else
							{
								isy_logger.WriteEntry(ERROR, "Thermostat cool set point update for device " + Node);
								isy_logger.WriteEntry( xml_str);
							}
							break;

						// A single setpoint is filed by the thermostat's current mode: modes 1 and
						// 6 treat it as heat in slot 2, and modes 2 and 7 as cool in slot 3. Any
						// other mode leaves the type NONE, so the value is neither stored nor
						// reported. No message is built in either case.
						case "CLISP":
							if ((theNode.Thermostat.Mode == 1) || (theNode.Thermostat.Mode == 6))
							{
								Capability = 2;
								etype = EventTypes.UPDATE_HEAT_SETPOINT;
								theNode.SetStatus(2, Action);
							}
							else if ((theNode.Thermostat.Mode == 2) || (theNode.Thermostat.Mode == 7))
							{
								Capability = 3;
								etype = EventTypes.UPDATE_COOL_SETPOINT;
								theNode.SetStatus(3, Action);
							}
							break;
						
						// Humidity goes to slot 1 on main climate nodes only.
						case "CLIHUM":
							if (theNode.Category == node.insteon_type_t.TYPE_CLIMATE)
							{
								Capability = 1;
								theNode.SetStatus(1, Action);
								etype = EventTypes.UPDATE_HUMIDITY;
								t_message = theNode.FullName + " Humidity now " + theNode.ToString( 1);
							}
							else if (theNode.Category == node.insteon_type_t.TYPE_CLIMATE_SUB)
							{
								// ignore this for now.
							}
							else
							{
								isy_logger.WriteEntry(ERROR, "Thermostat Fan humidity for device " + Node);
								isy_logger.WriteEntry( xml_str);
							}
							break;
							
						// Operating mode goes to slot 4; CheckDeviceStatus later compares a sent
						// CLIMD command against Value(4).
						case "CLIMD":
							if (theNode.Category == node.insteon_type_t.TYPE_CLIMATE)
							{
								Capability = 4;
								theNode.SetStatus(4, Action);
								etype = EventTypes.UPDATE_CLIMD;
								t_message = theNode.FullName + " Operating Mode now " +  theNode.ToString( 4);
							}
							else if (theNode.Category == node.insteon_type_t.TYPE_CLIMATE_SUB)
							{
								// ignore this for now.
							}
							else
							{
								isy_logger.WriteEntry(ERROR, "Thermostat Mode update for device " + Node);
								isy_logger.WriteEntry( xml_str);
							}
							break;
						
						// Fan mode is stored twice, in slot 6 and in FanMode; the second store
						// uses int.Parse and throws for non-integer text.
						case "CLIFS":
							if (theNode.Category == node.insteon_type_t.TYPE_CLIMATE)
							{
								Capability = 6;
								theNode.SetStatus(6, Action);
								theNode.FanMode = int.Parse(Action);
								etype = EventTypes.UPDATE_FAN;
								t_message = theNode.FullName + " Fan Mode now " + Action;
							}
							else if (theNode.Category == node.insteon_type_t.TYPE_CLIMATE_SUB)
							{
								// ignore this for now.
							}
							else
							{
								isy_logger.WriteEntry(ERROR, "Thermostat Fan update for device " + Node);
								isy_logger.WriteEntry( xml_str);
							}
							break;

						// Heat/cool state is written straight to the thermostat object. A parse
						// failure is only logged, and the event is still raised with Capability 5
						// and the raw Action in its message.
						case "CLIHCS":
							if (theNode.Category == node.insteon_type_t.TYPE_CLIMATE)
							{
								try
								{
									theNode.Thermostat.HeatCoolState = int.Parse(Action);
								}
								catch
								{
									isy_logger.WriteEntry( WARNING, "Thermostat Heat/Cool State event parse error.");
									isy_logger.WriteEntry( WARNING, " --> " + Action);
								}
								Capability = 5;
								etype = EventTypes.UPDATE_HEAT_COOL_STATE;
								t_message = theNode.FullName + " Heat/Cool state now " + Action;
							}
							else if (theNode.Category == node.insteon_type_t.TYPE_CLIMATE_SUB)
							{
								// report the state on the primary thermostat node.
								Node = theNode.Address.Substring(0, theNode.Address.Length -1) + "1";
								// The previous statement swaps the last character of the sub-node
								// address for 1, so AA BB CC 2 becomes AA BB CC 1, the address
								// form that InitialGetNodes marks as primary. The state is then
								// stored on that node and the event names it.
								theNode = _isy.FindNode(Node);
								try
								{
									theNode.Thermostat.HeatCoolState = int.Parse(Action);
								}
								catch
								{
									isy_logger.WriteEntry( WARNING, "Thermostat Heat/Cool State event parse error.");
									isy_logger.WriteEntry( WARNING, " --> " + Action);
								}
								Capability = 5;
								etype = EventTypes.UPDATE_HEAT_COOL_STATE;
								t_message = theNode.FullName + " Heat/Cool state now " + Action;
							}
							else
							{
								isy_logger.WriteEntry(ERROR, "Thermostat Fan update for device " + Node);
								isy_logger.WriteEntry( xml_str);
							}
							break;

						// On each heartbeat SetISYLogLevel queries the ISY debug level, and resets
						// it if needed, unless the ISY is flagged busy. The event type stays NONE.
						case "_0":		// Heartbeat
							_isy.SetISYLogLevel();
							break;
						
						// System trigger: Action selects the kind, and parse_event has already
						// prepared Node, Status and DeviceTrigger for the kinds used here.
						case "_1":		// Trigger
							// Program status change: parse_event has turned Node into the
							// program's decimal id and set Status and PrgState. A program event
							// with no status child matches none of the later tests and is only
							// logged as unhandled.
							if ((this.Action == "0") && (Status != ""))		// program with status change
							{
								theNode.SetStatus( 0, Status);
								theNode.ProgramState = PrgState;
								t_event = "program";
								etype = EventTypes.PGM_STATUS;
								t_message = theNode.FullName + " now at " + Status;
							}
							else if (this.Action == "1")						// ISY configuration update
							{
								isy_logger.WriteEntry(DEBUG1, "Unhandled Refresh Config Trigger");
							}
							else if (this.Action == "3")						// device trigger
							{
								// Device trigger. t_event first holds the raw trigger code so that
								// Capability can be looked up from it, and is then replaced with
								// the word from trigger_string; t_level keeps the status token.
								// For DON with status 255 the event ends up with Trigger on and
								// Level 255.
								t_event = DeviceTrigger;
								t_level = Status;
								// X10 and IR triggers keep the raw code as Trigger and are not
								// tied to a device; ProcessEvent raises them with a blank node.
								if (Node == "X10")
								{
									etype = EventTypes.X10_MESSAGE;
								}
								else if (Node == "IR")
								{
									etype = EventTypes.IR_EVENT;
								}
							   	else
							   	{
							   		// Only the listed device categories produce a TRIGGER;
							   		// triggers from any other category, unknown devices included,
							   		// are dropped as NONE.
							   		switch (theNode.Category)
							   		{
							   			case node.insteon_type_t.TYPE_CONTROLLER:
							   			case node.insteon_type_t.TYPE_DIMMER:
							   			case node.insteon_type_t.TYPE_RELAY:
							   			case node.insteon_type_t.TYPE_SENSOR:
							   			case node.insteon_type_t.TYPE_KEYPAD:
							   			case node.insteon_type_t.TYPE_KEYPAD_RELAY:
							   			case node.insteon_type_t.TYPE_SECURITY:
							   			case node.insteon_type_t.TYPE_IO:
							   			case node.insteon_type_t.TYPE_EZIO8T:
							   			case node.insteon_type_t.TYPE_EZIO2X4:
							   			case node.insteon_type_t.TYPE_EZIO8SA:
								   			// Capability maps only control codes such as CLIMD or
								   			// CLISPH to a slot; ordinary triggers such as DON fall
								   			// to its default and give 0.
								   			Capability = _isy.Capability( theNode.Category, t_event);
											etype = EventTypes.TRIGGER;
											t_event = trigger_string(DeviceTrigger);
											break;
									   	default:
									   		etype = EventTypes.NONE;
									   		break;
									}
								}
							}
							else if (this.Action == "2")						// program key change event
							{
								// A program key change: ProcessEvent reloads every program,
								// because program commands carry this key.
								t_event = "key_update";
								etype = EventTypes.PGM_KEY;
							}
							else if (this.Action == "4")
							{ 	
							}
							else if (this.Action == "5")						// ISY Schedule change status
							{
								isy_logger.WriteEntry(DEBUG1, "Unhandled Schedule Status Change Trigger");
							}
							else if (this.Action == "6")						// ISY Variable Change
							{
								// Variable change: Node already reads VAR_type_id, the address
								// RESTQueryVariables gives variable nodes, so the lookup finds the
								// variable and its new value goes into slot 0.
								t_event = "variable_update";
								etype = EventTypes.UPDATE_VARIABLE;
								theNode.SetStatus( 0, Status);
								t_message = theNode.FullName + " Now at " + theNode.ToString(0);
							}
							else if (this.Action == "7")						// ISY Variable Initialzed
							{
								// An initialized variable is reported, but no value is stored.
								t_event = "variable_initialized";
								etype = EventTypes.UPDATE_VARIABLE;
							}
							else
							{
							   isy_logger.WriteEntry(DEBUG2, "Unhandled Trigger Action = " + Action);
							}
							break;
						
						// Node list change. Rename, remove, add and node error are handled; other
						// actions leave the type NONE.
						case "_3":		// device/node change notification
							if ((this.Action == "NN") || (this.Action == "GN"))	// node renamed
							{
								// The name comes from the raw eventInfo text, not from the NName
								// field that parse_event extracted; newName returns the same text
								// to ProcessEvent.
								theNode.Name = EventInfo;
								etype = EventTypes.RENAME;
							}
							else if ((this.Action == "NR") || (this.Action == "GR"))	// node removed
			                {
			                    // Removal only sets the type; ProcessEvent notifies subscribers
			                    // and then deletes the entry by Address.
			                    etype = EventTypes.DELETE;
			                }
							else if ((this.Action == "ND") || (this.Action == "GD"))	// node added
			                {
			                    etype = EventTypes.ADD;
			                    // An added node is built fresh from the fields parse_event
			                    // collected and is not yet in the list; ProcessEvent's ADD case
			                    // appends it. NFlag defaults to 0 when the node has no flag
			                    // attribute and is fixed at 4 for groups, so int.Parse gets a
			                    // number in those cases.
			                    theNode = new node(_isy.m_name_parse_delim);
			                    theNode.Name = NName;
			                    theNode.Address = Node;
			                    theNode.ElkID = NElk;
			                    theNode.Type = NType;
			                    theNode.Flag = int.Parse(NFlag);
			                    // For a group, Group takes NAddress, which parse_event filled from
			                    // the groupType element; a plain node gets an empty group.
			                    if (this.Action == "GD")
			                    {
			                    	theNode.Group = NAddress;
			                    }
			                    else
			                    {
			                    	theNode.Group = "";
			                    }
			                    theNode.SetType();
			                    // The new node gets the same default enable setting that
			                    // InitialGetNodes applies.
			                    theNode.Enabled = _isy.EnableDefault;
			                }
			                else if (this.Action == "NE")	// error, communications to a node
			                {
			                	// Communication error for a node. Trigger becomes error through
			                	// trigger_string, and ProcessEvent reports it with the level text
			                	// [error].
			                	theNode.Address = Node;
			                	etype = EventTypes.NODE_ERROR;
			                	t_event = trigger_string(this.Action);
			                }
							break;
						
						// Clock report: only action 0 carries a time. Trigger is the raw ntp text,
						// and ProcessEvent converts the parsed seconds.
						case "_4":		// NTP Time
							if (this.Action == "0")		// time adjustment event
							{
								etype = EventTypes.NTP_TIME;
								t_event = NTPTime;
							}
							break;
						
						// The busy state is written straight into the parent's BusyFlag, which
						// IsBusy polls before requests; any action other than 1 counts as idle.
						case "_5":		// Busy
							if (this.Action == "1")		// Set busy flag
							{
								etype = EventTypes.SYSTEM_BUSY;
								parent.BusyFlag = true;
							}
							else						// Clear busy flag
							{
								etype = EventTypes.SYSTEM_IDLE;
								parent.BusyFlag = false;
							}
							break;
						
						// Network and progress notices only set a type. ProcessEvent ignores
						// PROGRESS and logs INTERNET as unsupported.
						case "_6":		// TCP/IP
							etype = EventTypes.INTERNET;
							break;
						
						case "_7":		// Progress report
							etype = EventTypes.PROGRESS;
							break;
							
						// Security state: the action code becomes a state name through
						// trigger_string, so AW gives Armed Away.
						case "_8":		// ELK Security state
							etype = EventTypes.SECURITY;
							t_event = trigger_string(this.Action);
							break;
						
						// Electricity events are tied to module nodes by feature id.
						// GetModulesConfig creates node 21010 for the flex module and 21011 for
						// the Electricity Meter only when the ISY reports them installed, so a
						// missing module gives a blank node and the event is only logged.
						case "_10":		// Flex Module / Energy Reporting
							etype = EventTypes.FLEX_ALERT;
							int id = 21010; // assume Flex module is supposed to be configured.
							theNode = _isy.FindNode(id.ToString());
							if ((theNode.Name != "") && (this.Action != ""))
							{
								isy_logger.WriteEntry(DEBUG2, "Electricity event: " + 
									this.Action + " = " + this.Value + this.Unit);
								// electricity event
								if (this.Action == "4")	    // total and watts
								{
									etype = EventTypes.ENERGY;
									// Action 4 moves the event to the Electricity Meter node. The
									// four parses share one try, so if Voltage fails to parse,
									// Total and Watts are already stored while Volts and Amps keep
									// their old values.
									id = 21011;				// call it an Energy monitor event.
									theNode = _isy.FindNode(id.ToString());
									try
									{
										theNode.ElectricMeter.Total   = double.Parse(Total);
										theNode.ElectricMeter.Watts   = double.Parse(Watts);
										theNode.ElectricMeter.Volts   = double.Parse(Voltage);
										theNode.ElectricMeter.Amps    = double.Parse(Current);
									}
									catch
									{
										isy_logger.WriteEntry( DEBUG2, "Format failure. Suppose to be floats.");
									}
									// Status gets the raw Total text even when the parsing above
									// failed. t_event -1 matches none of ProcessEvent's named
									// energy triggers, so it goes out as a generic ISY_ENERGY
									// trigger.
									theNode.SetStatus(0, Total);
									t_event = "-1";
								}
								else if (this.Action == "2")    // base and current price
								{
									// Prices are stored on the flex node, and the type stays
									// FLEX_ALERT.
									theNode.ElectricMeter.BasePrice    = double.Parse(BasePrice);
									theNode.ElectricMeter.CurrentPrice = double.Parse(CurrentPrice);
								}
								else if (this.Action == "6")	// flex rate
								{
									// A flex period becomes both the flex node's status and the
									// trigger text.
									theNode.SetStatus(0, Flex);
									t_event = Flex;
								}
								else
								{
									isy_logger.WriteEntry( DEBUG2,"  - Unhandled Electricity action");
								}
							}
							else
							{
							    if (this.Action == "")
							    {
							        isy_logger.WriteEntry(DEBUG1, "Electricity Meter event, but action is NULL.");
							    }
							    else
							    {
							     	isy_logger.WriteEntry(DEBUG1, "Electricity Meter event (" + this.Action + ", but Flex node is missing.");
							     }
							}
							break;
						
						// Weather reading: Action is a numeric index that selects which weather
						// value and unit to update and which label to show. Index 1 also becomes
						// the node status, written as value followed by unit. A non-numeric Action
						// throws from int.Parse.
						case "_11":		// Weatherbug event
							etype = EventTypes.CLIMATE;
							id = 21020;	// call it a weatherbug event.
							theNode = _isy.FindNode(id.ToString());
							if ((theNode.Name != "") && (this.Action != ""))
							{
							  isy_logger.WriteEntry(DEBUG2, "Weather event: " + 
									this.Action + " = " + this.Value + this.Unit);
								
								// weatherbug event
								theNode.Weather.SetValue(int.Parse(this.Action), this.Value);
								theNode.Weather.SetUnit(int.Parse(this.Action), this.Unit);
								if (this.Action == "1")
								{
									theNode.Status = Value + Unit;
								}
								// Trigger carries the index and Level the value; ProcessEvent
								// turns the index back into a label for the ISY_WEATHER trigger.
								t_event = Action;
								t_level = Value;
								t_message = theNode.FullName + " weather " + theNode.Weather.Label(int.Parse(Action)) +
										" now at " + Value + Unit;
							}
							else
							{
								isy_logger.WriteEntry(WARNING, "ISY Message: received Weatherbug event but weather device not configured..");
							}
							break;
						
						case "_13":		// Energy monitoring (1-3 phase AC power systems)
		    						
						// Energy monitoring always reports against Electricity Meter node 21011,
						// and the message layout depends on firmware. parse_event made the same
						// version test, so the fields it filled match the branch taken here.
						etype = EventTypes.ENERGY;
						id = 21011;				// call it an Energy monitor event.
						theNode = _isy.FindNode(id.ToString());
						if (_isy.FirmwareVersion( _isy.m_configuration.app_version) >= _isy.FirmwareVersion( "2.8.0"))
						{
							// Channel count: a value that does not parse becomes 0, and Channel is
							// reset to 0 so that the reported level agrees with the stored count.
							if (this.Action == "1")	// number of channels
							{
								int ch;
								try
								{
									ch = int.Parse( Channel);
								}
								catch
								{
									ch = 0;
									Channel = "0";
								}
								theNode.ElectricMeter.Channels = ch;
								t_event = energy_trigger_string(this.Action);
								t_level = Channel;
								t_message = theNode.FullName + " number of channels now at " + Channel;
							}
							else if (this.Action == "2" && this.energy_data.channel > 0)
							{
								theNode.ElectricMeter.SetUtilization(this.energy_data.channel, this.energy_data.power, this.energy_data.power_unit);
								theNode.ElectricMeter.SetTotal(this.energy_data.channel, this.energy_data.total, this.energy_data.total_unit);
								theNode.ElectricMeter.SetPolarized(this.energy_data.channel, this.energy_data.polarized, this.energy_data.polarized_unit);
								theNode.ElectricMeter.SetVoltage(this.energy_data.channel, this.energy_data.voltage, this.energy_data.voltage_unit);
								theNode.ElectricMeter.SetCurrent(this.energy_data.channel, this.energy_data.current, this.energy_data.current_unit);
								Channel = this.energy_data.channel.ToString();
								// Internal code 10 maps to the text channel data, which
								// ProcessEvent matches to send five per-quantity triggers for this
								// channel.
								t_event = energy_trigger_string("10");
								t_level = "";
								t_message = theNode.FullName + " channel " + this.energy_data.channel.ToString() + " data updated.";
							}
						}
						else
						{
							t_event = energy_trigger_string(this.Action);
							t_level = Value;
							if ((theNode.Name != "") && (this.Action != ""))
							{
							  isy_logger.WriteEntry(DEBUG2, "Energy Monitor event: " + 
									this.Action + " = " + this.Value + this.Unit);
								
								// energy monitoring event
								int ch;
								double val;
								try
								{
									ch = int.Parse(Channel);
								}
								catch
								{
									ch = 0;
								}
								try
								{
									val = double.Parse(Value);
								}
								catch
								{
									val = 0.0;
								}
								if (this.Action == "1")
								{
									try
									{
										// The count arrives as value text and the cast truncates,
										// so 3.0 gives 3 channels and 2.9 would give 2.
										theNode.ElectricMeter.Channels = (int)val;
									}
									catch 
									{
										isy_logger.WriteEntry( NOTICE, "Can't parse number of channels: " + Value);
									}
									t_message = theNode.FullName + " number of channels now at " + Value;
								}
								else if (this.Action == "2")
								{
									theNode.ElectricMeter.SetUtilization( ch, val, Unit);
									t_message = theNode.FullName + " channel " + 
											ch.ToString() + " utiliztion now at " + val.ToString() + " " + Unit;
								}
								else if (this.Action == "3")
								{
									theNode.ElectricMeter.SetTotal( ch, val, Unit);
									t_message = theNode.FullName + " channel " + 
											ch.ToString() + " total utiliztion now at " + val.ToString() + " " + Unit;
								}
								else if (this.Action == "4")
								{
									theNode.ElectricMeter.SetVoltage( ch, val, Unit);
									t_message = theNode.FullName + " channel " + 
											ch.ToString() + " voltage now at " + val.ToString() + " " + Unit;
								}
								else if (this.Action == "5")
								{
									theNode.ElectricMeter.SetPolarized( ch, val, Unit);
									t_message = theNode.FullName + " channel " + 
											ch.ToString() + " polarized utilization now at " + val.ToString() + " " + Unit;
								}
								else if (this.Action == "6")
								{
									theNode.ElectricMeter.SetCurrent( ch, val, Unit);
									t_message = theNode.FullName + " channel " + 
											ch.ToString() + " current now at " + val.ToString() + " " + Unit;
								}
								else
								{
									isy_logger.WriteEntry(WARNING, "ISY Message: received energy monitor action, " + this.Action + ", which is unknown.");
								}
							}
							else
							{
								isy_logger.WriteEntry(WARNING, "ISY Message: received Energy Monitor event but no monitoring device configured.");
							}
						}
						break;
						
						// Any other control leaves the event NONE.
						default:
							break;
					}
				}
			}

			// These can be used to properties for isyEvent, so that execute clients only get messages they
			// care about, instead of having to handle multiple evnt cases
			internal EventTypes Type
			{
				get {return etype;}
			}
    
			internal string    Address
			{
				get 
				{
					// Prefers the Node parsed from the message. Events whose node element is empty
					// fall back to the looked-up node's address, which for module events is the
					// feature id.
					if (Node != "")
						return Node;
					else
						return theNode.Address;
				}
			}
			
			internal string     newName
			{
				// Both return the raw eventInfo text: the new name for a rename, the program key
				// for a key change.
				get {return EventInfo;}
			}
			
			internal string     Key
			{
				get {return EventInfo;}
			}
			
			/// <summary>
			/// Starts as a blank node so that getNode never returns null, even for events that name
			/// no device.
			/// </summary>
			private node theNode = new node();
			internal node     getNode
			{
				get {return theNode;}
			}
			
			private string t_event = "";
			internal string    Trigger
			{
				get {return t_event;}
			}
			
			private string t_level = "";
			internal string    Level
			{
				get {return t_level;}
			}
			
			internal long NTP
			{
				get {return t_ntp;}
			}
			
			private string t_message = "";
			internal string    Message
			{
				get {return t_message;}
			}

			/// <summary>
			/// These three levels log under the event source. WARNING, NOTICE and DEBUG1 are used
			/// in this class but not declared here, so they resolve to the outer isy's static
			/// fields, and those entries log under the ISY source.
			/// </summary>
			private uint ERROR = isy_logger.IL_EVNT | isy_logger.IL_ERROR;
			private uint DEBUG2 = isy_logger.IL_EVNT | isy_logger.IL_DEBUG2;
			private uint DUMP = isy_logger.IL_EVNT | isy_logger.IL_ALL;
			
			/// <summary>
			/// Turns ISY control and action codes into the words used as Trigger. One table serves
			/// device triggers, node errors and security states, so its code spaces overlap. An
			/// unrecognised code comes back as unknown trigger followed by the code in quotes.
			/// </summary>
			private string trigger_string( string t)
			{
				switch (t)
				{
					case "DON":
						return "on";
					case "DOF":
						return "off";
					case "DFON":
						return "faston";
					case "DFOF":
						return "fastoff";
					case "DIM":
						return "dim";
					case "BRT":
						return "bright";
					case "BMAN":
						return "bman";
					case "SMAN":
						return "sman";
					case "ST":
						return "status";
					case "NE":
						return "error";
					case "0":							// ELK Security Disconnected
						return "Disconnected";
					case "1":							// ELK Security Connected
						return "Connected";
					case "DA":							// ELK Security Disarmed
						return "Disarmed";
					case "AW":							// ELK Security Armed Away
						return "Armed Away";
					case "AS":							// ELK Security Armed Stay
						return "Armed Stay";
					case "ASI":							// ELK Security Armed Stay Instant
						return "Armed Stay Instant";
					case "AN":							// ELK Security Armed Night
						return "Armed Night";
					case "ANI":							// ELK Security Armed Night Instant
						return "Armed Night Instant";
					case "AV":							// ELK Security Armed Vacation
						return "Armed Vacation";
					case "CLIHUM":
						return "Humidity";
					case "CLIHCS":
						return "Heat/Cool State";
					case "TPW":
						return "Total Power";
					case "CPW":
						return "Current Power";
					default:
						return "unknown trigger \"" + t + "\"";
				}
			}
			
			/// <summary>
			/// Names the quantity of an energy monitor action. The constructor passes 10 for
			/// whole-channel updates, and ProcessEvent compares against the returned text channel
			/// data, so the two must change together. Unknown codes give ?.
			/// </summary>
			private string energy_trigger_string( string t)
			{
				switch(t)
				{				
					case "1": 
						return "channels";
					case "2": 
						return "utilization";
					case "3":
						return "total";
					case "4": 
						return "voltage";
					case "5": 
						return "polarized";
					case "6": 
						return "current";
					case "10":
						return "channel data";
					default: 
						return "?";
				}
			}
			
			// parse events ***************************************************
			// Parses an ISY event notification into the members of this event.
			private bool parse_event( string m_xml)
			{
				XmlDocument	xDoc	= new XmlDocument();
				XmlNode		xRoot	= null;
				XmlNode		sChild;
				XmlNode		xNode;
				int         ind;
				char []     delim = {' '};
				string []   uom, nuom_id;
				int         iTrigger;
				string []   btrig;
				XmlNode		xInfoNode;
				XmlNode		xAttrNode;
				XmlNamespaceManager xnm;

				// With no resolver, LoadXml does not fetch DTDs or external entities named in the
				// message.
				xDoc.XmlResolver = null;
				try
				{
					xDoc.LoadXml(m_xml);
				}
				catch
				{
					isy_logger.WriteEntry( ERROR, "ISY Message: XML is invalid.");
					isy_logger.WriteEntry( DEBUG2, " -> " + m_xml);
					isy_logger.WriteEntry(DUMP, "xml = " + m_xml);
					return false;
				}
				
				try	// Grab our root node
				{
					xRoot = xDoc.DocumentElement;
				}
				catch
				{
					isy_logger.WriteEntry( ERROR, "ISY Message: XML does not contain a root node.");
					return false;
				}

				// Event elements sit in the root's namespace, so every lookup goes through the
				// evnt prefix bound to that namespace URI.
				xnm = new XmlNamespaceManager(xDoc.NameTable);
				xnm.AddNamespace("evnt", xRoot.NamespaceURI);
				
				try // look for all required elements...
				{
					// SelectSingleNode returns null for a missing element, and InnerText on null
					// throws; the catch turns that into a rejected message.
					Control = xRoot.SelectSingleNode("evnt:control", xnm).InnerText;
					Action =  xRoot.SelectSingleNode("evnt:action", xnm).InnerText;
					Node = xRoot.SelectSingleNode("evnt:node", xnm).InnerText;
					EventInfo =  xRoot.SelectSingleNode("evnt:eventInfo", xnm).InnerText;
					// xNode keeps the eventInfo element itself for the child lookups below, while
					// EventInfo keeps only its text.
					xNode =  xRoot.SelectSingleNode("evnt:eventInfo", xnm);
				}
				catch
				{
					isy_logger.WriteEntry( ERROR, "ISY Message: XML missing a required element.");
					isy_logger.WriteEntry(DUMP, "  xml= " + m_xml);
					return false;
				}
				
				isy_logger.WriteEntry(DUMP, "Entering parse event with " + m_xml);
			    
				isy_logger.WriteEntry(DEBUG2, "   control = [" + Control +
												 "] action = [" + Action + 
												 "] node = [" + Node + 
												 "] eventinfo = [" + EventInfo + "]");

				// Weather events need value and unit children inside eventInfo; if either is
				// missing the event is dropped.
				if (Control == "_11")	// climate event
				{
					try
					{
						Value = xNode.SelectSingleNode("evnt:value", xnm).InnerText;
						Unit = xNode.SelectSingleNode("evnt:unit", xnm).InnerText;
					}
					catch
					{
						isy_logger.WriteEntry(ERROR, "ISY climate message: XML missing a required element.");
						isy_logger.WriteEntry(DEBUG2, "event info = " + EventInfo);
						return false;
					}
				}
				else if (Control == "_1")
				{
					if (Action == "0")
					{
						// Program event - EventInfo is the program id (value 21D7 for ID 2159)
						try
						{
							// The id child is hex, and AllowHexSpecifier lets int.Parse read it
							// without a prefix, so 00FF becomes Node 255. GetAllD2DStatus produces
							// the same decimal form when it matches statuses to program nodes.
							int x = int.Parse(xNode.SelectSingleNode("evnt:id", xnm).InnerText, NumberStyles.AllowHexSpecifier);
						
							Node = x.ToString();
						}
						catch
						{
							isy_logger.WriteEntry(ERROR, "ISY program message: XML missing program ID.");
							isy_logger.WriteEntry(DEBUG2, "eventinfo = " + EventInfo);
							return false;
						}
						
						try
						{
							// Status is optional; without it the constructor does not treat the
							// message as a program status change.
							Status = xNode.SelectSingleNode("evnt:s", xnm).InnerText;    // program status;
						}
						catch 
						{
							Status = "";
						}
						
						PrgState = "";
						try
						{
							// PrgState takes the name of an on or off child. off is tested last,
							// so it wins when both appear, and PrgState stays empty when neither
							// does.
							PrgState = xNode.SelectSingleNode("evnt:on", xnm).Name;
						}
						catch
						{}
						try
						{
							PrgState = xNode.SelectSingleNode("evnt:off", xnm).Name;
						}
						catch
						{}
						isy_logger.WriteEntry(DEBUG2, "Program Trigger: " + Node + " = " + Status);
					}
					else if (this.Action == "3")		// device trigger
					{
						isy_logger.WriteEntry(DEBUG2, "Trigger: " + EventInfo);

						// split the device and value from the event info
						//event_info 	= [1 11:11:C6 1]					// device
						//event_info	= [11:22:33/1]						// X10
						//event_info	= [PWR]		/ IR
						ind = EventInfo.IndexOf("]");
						if (ind > 2)
						{
							try
							{
								Node = EventInfo.Substring(1, ind-1).Trim();
								
								isy_logger.WriteEntry(DEBUG2, "Trigger: Node = " + Node);
							}
							catch
							{
								isy_logger.WriteEntry(ERROR, "ISY information message XML has unparsable EventInfo data: " + EventInfo);
								return false;
							}
							try
							{
								btrig		= EventInfo.Substring(ind+1).Split(delim,StringSplitOptions.RemoveEmptyEntries);
								if (Node == "X10")
								{
									if (btrig.Length > 1)
									{
										// An X10 value comes as one token split on a slash into
										// trigger and status; fewer than two tokens after the
										// bracket makes parse_event reject the event.
										uom			= btrig[0].Split('/');
										
										DeviceTrigger			= uom[0];
										Status			= uom[1];
									}
									else
									{
										return false;
									}
								}
								else if (Node == "IR")
								{
									if (btrig.Length > 1)
									{
										try
										{
											// IR codes arrive in hex and are stored in decimal, so
											// 1A gives 26, and an unreadable code leaves
											// DeviceTrigger empty. With fewer than two tokens the
											// event is kept, but DeviceTrigger and Status stay
											// null.
											iTrigger = int.Parse( btrig[0], NumberStyles.HexNumber);
											DeviceTrigger = iTrigger.ToString();
										}
										catch
										{
											DeviceTrigger = "";
										}
			
										Status		= btrig[1];
									}
								}
								else if (Node.Contains("MOD "))			// module event handler
								{
									isy_logger.WriteEntry(DEBUG1, "ISY Module Information Trigger: " + EventInfo);
									// Module node text is split on single spaces, and its third
									// word picks the category, so a third word of 3 gives Energy.
									// Fewer than three words throws inside the try and the message
									// is rejected.
									nuom_id = Node.Split(delim);
									switch (nuom_id[2])
									{
										case "1":
											DeviceTrigger = "Auto D/R";
											break;
										case "2":
											DeviceTrigger = "Weatherbug";
											break;
										case "3":
											DeviceTrigger = "Energy";
											break;
										case "4":
											DeviceTrigger = "Flex";
											break;
										case "5":
											DeviceTrigger = "EMeter";
											break;
										case "6":
											DeviceTrigger = "EMeter DRLC";
											break;
										case "7":
											DeviceTrigger = "EMeter Message";
											break;
										case "8":
											DeviceTrigger = "EMeter Price";
											break;
										default:
											DeviceTrigger = "Unknown Module Category " + nuom_id[2];
											break;
									}
									if (btrig.Length > 0)
									{
										Status = btrig[0];
									}
								}
								else		// trigger event handler
								{
									// Ordinary device triggers need at least one token after the
									// bracket; with none, btrig[0] throws and the message is
									// rejected. A missing status becomes empty.
									DeviceTrigger = btrig[0];		// trigger
									if (btrig.Length > 1)
									{
										Status = btrig[1];
									}
									else
									{
										Status = "";
									}
								}
							}
							catch
							{
								isy_logger.WriteEntry(ERROR, "ISY information message: XML has unparsable EventInfo data: " + EventInfo);
								return false;
							}
							
							if (Node == "Time")				// iLink SR GW config event, skip
							{
								// A node named Time makes parse_event reject the message.
								return false;
							}
						}
						else
						{
							// Without a usable bracket the message is still accepted, with Node
							// left as the node element's text and DeviceTrigger null.
							isy_logger.WriteEntry(DEBUG2, "parse_events: Unknown eventInfo string.");
						}
					}
					else if (this.Action == "4")		// raw IR handler
					{
						// Raw IR is only logged; the constructor's action 4 branch does nothing
						// with it.
						isy_logger.WriteEntry(DEBUG2, "RAW IR event info = " + xNode.InnerXml);
					}
					else if (this.Action == "6")		// ISY Variable Change
					{
						xInfoNode = xNode.SelectSingleNode("evnt:var", xnm);
						// Builds the variable address from the var element's type and id
						// attributes, so type 1 and id 5 give VAR_1_5. RESTSetIntegerVariable
						// later splits that address on underscores to rebuild its REST path.
						Node = "VAR_";
						try
						{
							Node = Node + xInfoNode.Attributes.GetNamedItem("type").InnerText + "_";
							Node = Node + xInfoNode.Attributes.GetNamedItem("id").InnerText;
						}
						catch
						{
							isy_logger.WriteEntry(ERROR, "ISY information message: XML has unparsable EventInfo data: " + EventInfo);
							return false;
						}
						try
						{
							// The new value goes to Status, which the constructor stores in slot
							// 0.
							Status = xInfoNode.SelectSingleNode("evnt:val", xnm).InnerText;
						}
						catch
						{
							isy_logger.WriteEntry(ERROR, "Unable to parse value from " + xInfoNode.SelectSingleNode("evnt:val", xnm).InnerXml);
							return false;
						}
					}
			   	else if (this.Action == "7")		// ISY Variable Initialzed
			   	{
			   	}
				}
				else if (Control == "_3")		// node/group updates
				{
					try
					{
						// Only actions whose data the constructor needs are read. A failed lookup
						// in any case throws to the shared catch, and the message is rejected.
						switch (this.Action)
						{
							case "NN":		// node or group rename
								NName = xNode.SelectSingleNode("evnt:newName", xnm).InnerText;
								break;

							case "ND":		// node added
								xInfoNode = xNode.SelectSingleNode("evnt:node", xnm);
								NAddress = xInfoNode.SelectSingleNode("evnt:address", xnm).InnerText;
								NName = xInfoNode.SelectSingleNode("evnt:name", xnm).InnerText;
								NType = xInfoNode.SelectSingleNode("evnt:type", xnm).InnerText;
								NElk = xInfoNode.SelectSingleNode("evnt:ELK_ID", xnm).InnerText;
								try
								{
									// Nodes without a flag attribute get 0, so the constructor's
									// int.Parse has a number.
									NFlag = xInfoNode.Attributes.GetNamedItem("flag").Value;
								}
								catch
								{
									NFlag = "0";
								}
								break;

							case "NE":
								isy_logger.WriteEntry(DEBUG2, "NE event info = " + xNode.InnerXml);
								break;

							case "EN":
								isy_logger.WriteEntry(DEBUG2, "EN event info = " + xNode.InnerXml);
								break;

							case "PC":
								isy_logger.WriteEntry(DEBUG2, "PC event info = " + xNode.InnerXml);
								break;

							case "GN":		// group rename
								NName = xNode.SelectSingleNode("evnt:newName", xnm).InnerText;
								break;
						
							case "GD":		// group changed
								NName = xNode.SelectSingleNode("evnt:groupName", xnm).InnerText;
								NAddress = xNode.SelectSingleNode("evnt:groupType", xnm).InnerText;
								NType = "";
								NElk  = "";
								// Group messages carry no type, ELK id or flag here, so the fixed
								// flag 4 is what the constructor parses.
								NFlag = "4";
								break;
									
							case "FD":		// folder changed
								isy_logger.WriteEntry(DEBUG2, "FD event info = " + xNode.InnerXml);
								break;
						
							case "FN":		// folder renamed
								isy_logger.WriteEntry(DEBUG2, "FN event info = " + xNode.InnerXml);
								break;
						
							case "FR":		// folder removed
								isy_logger.WriteEntry(DEBUG2, "FR event info = " + xNode.InnerXml);
								break;

							case "WH":		// waiting for write operation to a device
								isy_logger.WriteEntry(DEBUG1, "WH (pending writes) event info = " + xNode.InnerXml);
								break;
						
							case "WD":		// writing to device
								isy_logger.WriteEntry(DEBUG1, "WD (writing to device) event info = " + xNode.InnerXml);
								break;
						
							// Actions that need no extra data are accepted quietly; anything not
							// listed is logged but still accepted.
							case "NR":
							case "GR":
							case "MV":
							case "RG":
							case "CL":
							case "SN":
							case "SC":
							case "WR":
								break;

							default:
								isy_logger.WriteEntry(WARNING, "ISY Message: XML update event with unknown action: " + Action);
								break;
						}
					}
					catch
					{
						isy_logger.WriteEntry(ERROR, "ISY update message: XML for " + Action + ", missing a required element.");
						isy_logger.WriteEntry(NOTICE, "event info = " + xNode.InnerXml);
						isy_logger.WriteEntry(DEBUG1, "Full XML = " + m_xml);
						return false;
					}
				}
				else if (Control == "_10")		// AMI events
				{
	         		// Only flex period (6), prices (2) and totals (4) go on to the constructor;
	         		// actions 1 and 3 and every other value are rejected here.
	         		if (Action == "6")		// flex period
					{
						Flex = EventInfo;
					}
					else if (Action == "1")	    // nothing to do with this
					{
						return false;
					}
					else if (Action == "2")	    // base and current price
					{
						try
						{
							BasePrice		= xNode.SelectSingleNode("evnt:bPrice", xnm).InnerText;
							CurrentPrice	= xNode.SelectSingleNode("evnt:cPrice", xnm).InnerText;
						}
						catch
						{
							isy_logger.WriteEntry(ERROR, "ISY energy message: XML missing a required element.");
							isy_logger.WriteEntry(DEBUG2, "event info = " + EventInfo);
							return false;
						}
					}
					else if (Action == "3")	    // nothing to do with this
					{
						return false;
					}
					else if (Action == "4")	    // total and watts
					{						
						try
						{
							Total		= xNode.SelectSingleNode("evnt:total", xnm).InnerText;
							Watts		= xNode.SelectSingleNode("evnt:watts", xnm).InnerText;
							Voltage		= xNode.SelectSingleNode("evnt:voltage", xnm).InnerText;
							Current		= xNode.SelectSingleNode("evnt:current", xnm).InnerText;
						}
						catch
						{
							isy_logger.WriteEntry(ERROR, "ISY energy message: XML missing a required element.");
							isy_logger.WriteEntry(DEBUG2, "event info = " + EventInfo);
							return false;
						}
					}
					else	    // consumption and other actions are not used
					{
						return false;
					}
				}
				else if (Control == "_4")		// NTP Time
				{
					if (Action == "0")
					{
						try
						{
							// A missing ntp element rejects the message, while text that is
							// present but not numeric is kept with t_ntp 0.
							NTPTime = xNode.SelectSingleNode("evnt:ntp", xnm).InnerText;
							try
							{
								t_ntp = long.Parse( NTPTime);
							}
							catch
							{
								t_ntp = 0;
								isy_logger.WriteEntry( NOTICE, "ISY NTP message: parse error: " + NTPTime);
							}
						}
						catch
						{
							isy_logger.WriteEntry(ERROR, "ISY NTP message: XML missing a required element.");
							isy_logger.WriteEntry(DEBUG2, "event info = " + EventInfo);
							return false;
						}
					}
				}
				else if (Control == "_13")		// Energy reporting / Info reporting
				{
					try
					{
						// The layout changes at firmware 2.8.0, compared as packed integers by
						// FirmwareVersion; the constructor repeats the same test so both halves
						// agree.
						if (_isy.FirmwareVersion( _isy.m_configuration.app_version) >= _isy.FirmwareVersion( "2.8.0"))
						{
							if (Action == "1")	            // number of measurable energy channels
							{
								string ch;
								// A missing numChannels element throws to the final catch, which
								// logs and still accepts the event with Channel null. The
								// constructor's parse then turns that null into channel 0.
								ch = xNode.SelectSingleNode("evnt:numChannels", xnm).InnerText;
								isy_logger.WriteEntry(DEBUG1, "ISY Energy message: number of channels = " + ch);
								Channel = ch.ToString();
							}
							else if (Action == "2")	        // Channel data - power, total, polarized, voltage, current
							{
								string ch = "";
								try
								{
									xInfoNode = xNode.SelectSingleNode("evnt:channel",xnm);
									// A channel element without a num attribute makes the indexer
									// return null and Value throw; the outer catch then sets the
									// channel to -1, so the constructor skips the update.
									ch = xInfoNode.Attributes["num"].Value;
									energy_data.channel = int.Parse(ch);
									Channel = ch;
									try
									{
										// Quantity names are looked up without the evnt prefix,
										// which XPath matches only against elements outside any
										// namespace. Each quantity has its own try, so one missing
										// or bad quantity records 0.0 with an empty unit while the
										// others still load.
										sChild		= xInfoNode.SelectSingleNode("power", xnm);
										isy_logger.WriteEntry(DEBUG1, "ISY Energy message: power: " + sChild.InnerXml + ".");
										energy_data.power_unit = sChild.Attributes["unit"].Value;
										energy_data.power = double.Parse(sChild.InnerText);
									}
									catch
									{
										isy_logger.WriteEntry( ERROR, "ISY Energy message: power data not parsable");
										energy_data.power = 0.0;
										energy_data.power_unit = "";
									}
									try
									{
										sChild		= xInfoNode.SelectSingleNode("total", xnm);
										isy_logger.WriteEntry(DEBUG1, "ISY Energy message: total: " + sChild.InnerXml + ".");
										energy_data.total_unit = sChild.Attributes["unit"].Value;
										energy_data.total = double.Parse(sChild.InnerText);
									}
									catch
									{
										isy_logger.WriteEntry( ERROR, "ISY Energy message: total data not parsable");
										energy_data.total = 0.0;
										energy_data.total_unit = "";
									}
									try
									{
										sChild		= xInfoNode.SelectSingleNode("voltage", xnm);
										isy_logger.WriteEntry(DEBUG1, "ISY Energy message: voltage: " + sChild.InnerXml + ".");
										energy_data.voltage_unit = sChild.Attributes["unit"].Value;
										energy_data.voltage = double.Parse(sChild.InnerText);
									}
									catch
									{
										isy_logger.WriteEntry( ERROR, "ISY Energy message: voltage data not parsable");
										energy_data.voltage = 0.0;
										energy_data.voltage_unit = "";
									}
									// Polarized and current readings are read only for channels 1
									// and 2. Other channels keep the 0.0 and empty-unit defaults,
									// which the constructor still copies into the meter.
									if (energy_data.channel < 3)
									{
										try
										{
											sChild		= xInfoNode.SelectSingleNode("polarized", xnm);
											energy_data.polarized_unit = sChild.Attributes["unit"].Value;
											energy_data.polarized = double.Parse(sChild.InnerText);
										}
										catch
										{
											isy_logger.WriteEntry( ERROR, "ISY Energy message: polarized data not parsable");
											energy_data.polarized = 0.0;
											energy_data.polarized_unit = "";
										}
										try
										{
											sChild		= xInfoNode.SelectSingleNode("current", xnm);
											energy_data.current_unit = sChild.Attributes["unit"].Value;
											energy_data.current = double.Parse(sChild.InnerText);
										}
										catch
										{
											isy_logger.WriteEntry( ERROR, "ISY Energy message: current data not parsable");
											energy_data.current = 0.0;
											energy_data.current_unit = "";
										}
									}
								}
								catch
								{
									isy_logger.WriteEntry( ERROR, "ISY Energy message: channel data: " + ch + " not parsable");
									energy_data.channel = -1;
								}
							}
							else if (Action == "7")	        // nothing to do with this, all data has already been imparted.
							{
							}
						}
						else
						{
							// Before 2.8.0 every action except the channel count names a channel,
							// and value and unit are attributes of the value element.
							if (Action != "1")
							{
								Channel		= xNode.SelectSingleNode("evnt:channel", xnm).InnerText;
							}
							xAttrNode = xNode.SelectSingleNode("evnt:value", xnm);
							Unit = xAttrNode.Attributes["unit"].Value;
							Value = xAttrNode.Attributes["value"].Value;
						}
					}
					catch
					{
						// This catch logs but does not return false, so a malformed energy report
						// still builds an ENERGY event with whatever fields were set.
						isy_logger.WriteEntry(ERROR, "ISY Energy message: Invalid XML.");
						isy_logger.WriteEntry(DEBUG2, "event info = " + EventInfo);
					}
				}
				return true;
			}
		}
		#endregion //evnt class


		// raw isy events, as the ISY can send them.
		internal enum EventTypes
		{
			/// <summary>
			/// NONE must stay 0: it is the default an event keeps when no branch picks a type, and
			/// ProcessEvent discards it.
			/// </summary>
			NONE = 0,
			RENAME = 1,
			DELETE = 2,
			ADD = 3,
			UPDATE =4,
			TRIGGER = 5,
			SYSTEM = 6,
			INTERNET = 7,
			PROGRESS = 8,
			SECURITY = 9,
			ENERGY = 10,
			CLIMATE = 11,
			PGM_STATUS = 12,
			PGM_KEY = 13,
			SYSTEM_BUSY = 14,
			SYSTEM_IDLE = 15,
			UPDATE_STATUS = 16,
			UPDATE_RR = 17,
			UPDATE_OL = 18,
			UPDATE_CLIMD = 19,
			UPDATE_SETPOINT = 20,
			UPDATE_HUMIDITY = 21,
			UPDATE_FAN = 22,
			UPDATE_TEMP = 23,
			NODE_ERROR = 24,
			X10_MESSAGE = 25,
			FLEX_ALERT = 26,
			IR_EVENT = 27,
			NTP_TIME = 28,
			UPDATE_COOL_SETPOINT = 29,
			UPDATE_HEAT_SETPOINT = 30,
			UPDATE_HEAT_COOL_CALL = 31,
			/// <summary>
			/// isyEvent's constructor and parser never assign these two values; ProcessEvent
			/// handles them by logging backlog figures.
			/// </summary>
			EVENT_QUEUE_EMPTY = 32,
			COMMAND_QUEUE_EMPTY = 33,
			UPDATE_HEAT_COOL_STATE = 34,
			UPDATE_VARIABLE = 35,
			WATCHDOG_TIMEOUT = 36,
		}
    }

}
