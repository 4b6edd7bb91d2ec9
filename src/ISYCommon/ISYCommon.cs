using System;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace ISYCommon
{
	/// <summary>
	/// Single-bit values so classes can be combined as flags; UNKNOWN (0) means no class bit set.
	/// </summary>
	public enum ISY_DEVICE_CLASS 
	{  
		UNKNOWN = 0 ,
		HVAC_THERMOSTAT = 1 << 0,
		STRIP_HEATER  = 1 << 1,
		WATER_HEATER  = 1 << 2,
		POOL_PUMP     = 1 << 3,
		SMART_APPLIANCE  = 1 << 4,
		IRRIGATION_PUMP  = 1 << 5,
		MANAGED_LOAD  = 1 << 6,
		SIMPLE     = 1 << 7,
		EXTERIOR_LIGHTING  = 1 << 8,
		INTERIOR_LIGHTING  = 1 << 9,
		ELECTRIC_VEHICLE  = 1 << 10,
		GENERATION_SYSTEM  = 1 << 11,
		WASHER     = 1 << 12,
		DRYER     = 1 << 13,
		OVEN     = 1 << 14,
		REFRIGERATOR  = 1 << 15
	};
	internal delegate void UpdateEvent(object sender, updateEventArgs e);
	internal delegate void StatusUpdate(object sender, statusEventArgs  e);
	internal delegate void NotificationEvent(object sender, isyEventArgs e);
	internal delegate void StartSceneCheck(object sender, EventArgs e);

	/// <summary>
	/// Module bits start at bit 4 so they can be ORed with a LOG_LEVELS value in the low four bits.
	/// </summary>
	internal enum LOG_MODULE 
	{ 
		MAIN = 1<<4, 
		THRM = 1<<5, 
		INIT = 1<<6, 
		CONF = 1<<7, 
		HSPI = 1<<8, 
		EVNT = 1<<9, 
		CMDQ = 1<<10 
	};
	internal enum COMMAND_TYPES 
	{ 
		I_DEVICE_CMD = 1,  
		I_PROGRAM_CMD, 
		I_QUERY_CMD,
		I_REST_CMD
	};
	// Control types for control_info, stat_info
	internal enum ControlTypes
	{ 
		/// <summary>
		/// Values are positional from 0; inserting a member shifts every code after it.
		/// </summary>
		DON = 0, 
		DFON, 
		DOF, 
		DFOF, 
		ST, 
		OL, 
		RR,
		// starting here are Insteon 2412N / ISY995 control codes
		BMAN,
		SMAN,
		BEEP,
		CLISP,	// cooling temp set point
		CLISPH,	// heating temp set point
		CLISPC,	// combined temp set point
		CLIFS, // fan setting, 0 is Auto, 1 is Always On
		CLIMD, // climate mode, 0 is Off, 1 is Heat, 2 is Cool, 3 is Auto, 4 is Fan Only, 5 is Program Auto, 6 is Program Heat, 7 is Program Cool(?)
		CLIHUM,	// humidity level (for devices that support it)
		CLIHCS,	// 0 is idle 1 is heating.
		BRT,
		DIM,
		X10,
		UOM,
		RESET,
		CPW,
		TPW
	};
	internal enum ISY_TRIGGERS 
	{ 
		/// <summary>
		/// Positional numbering; new triggers belong before ISY_UNKNOWN to keep existing values.
		/// </summary>
		ISY_THERMOSTAT = 0, 
		ISY_THERMOSTAT_MODE, 
		ISY_THERMOSTAT_CALL,
		ISY_PROGRAM, 
		ISY_DEVICE, 
		ISY_WEATHER, 
		ISY_ENERGY, 
		ISY_X10, 
		ISY_IR, 
		ISY_ELK, 
		ISY_FLEX, 
		ISY_NTP, 
		ISY_ENERGY_USE,
		ISY_VARIABLE,
		ISY_UNKNOWN 
	};
	internal struct QueryParam
	{
		internal string node;
		internal sbyte flag;
	}
	// used for specifying text labels associated with system nodes
	internal struct IDNameParam
	{
		internal string id;
		internal string name;
	}
	// used for device to device links 
	internal struct D2DParam
	{
		internal string id;
		internal string key;
		internal string command;
	}

        internal delegate void NodeUpdate(object sender, updateEventArgs e);
        internal delegate void NodeChange(object sender, updateEventArgs e);
        internal delegate void TriggerEvent(object sender, triggerEventArgs e);
        internal delegate void CommunicationError(object sender);
        internal enum configurationSecurity
        {
            SSL = 0,
            UPNP
        }

        /// <summary>
        /// Levels fit in the low four bits; TEST (15) uses all four.
        /// </summary>
        public enum LOG_LEVELS
        {
            ERROR = 0,
            WARNING = 1,
            STATUS = 2,
            NOTICE = 3,
            DEBUG1 = 4,
            DEBUG2 = 5,
            DEBUG3 = 6,
            ALL = 7,
            TEST = 15
        }
}
