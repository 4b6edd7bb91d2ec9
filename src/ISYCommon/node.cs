/*
 * Holds one node's identity, links and per-capability status, and turns that state into display
 * text. Assigning Type runs SetType, which maps the dotted type string to a category and, for the
 * thermostat and metering types, rebuilds the parallel m_id, m_st and m_value arrays through
 * InitializeCapabilities. Assigning Name runs ParseName, which splits the raw name on the
 * delimiter into a name and up to two locations. SetStatus writes a capability's text and integer
 * slots together, and ToString, OnLevelStr and RampRateStr render them by category, reading the
 * thermostat, weatherbug and electricity objects that both constructors create. Set Address before
 * Type, and Type before any status or id, because SetType reads the address and discards existing
 * slots; equality uses a random per-node hash, while CompareTo orders by name.
 */
using System;
using System.Collections;

namespace ISYCommon
{
  /// <summary>
  /// Sorting and equality use different data: CompareTo orders by name, optionally with location,
  /// while Equals, == and GetHashCode use only the random m_hash. Two nodes with identical names,
  /// addresses and status therefore sort together but are not equal, and a node stays equal to
  /// itself after any rename.
  /// </summary>
  public class node : IComparable
  {
    // These are device categories based on type
    public enum isy_module_type_t : int
    {
      FID_ISY_AUTO_DR           = 21010,
      FID_ISY_ELECTRICITY_METER = 21011,
      FID_ISY_GAS_METER         = 21012,
      FID_ISY_WATER_METER       = 21013,
      FID_ISY_WEATHER           = 21020,
      FID_ISY_URL               = 21030,
      FID_ISY_WEB_MODULE        = 21040,
      FID_ISY_UTILITY_METER     = 21050,
      FID_ISY_SMART_METER_ESP   = 21051,
      FID_ISY_INSTEON_A10       = 21060
    };

    // This is Insteon.Insteon_LEVEL, Insteon.INSTEON_TYPE combined
    public enum insteon_type_t : int
    {
      /// <summary>
      /// SetType is the only code in this class that assigns a value of this enum to category, and
      /// ToString, OnLevelStr, RampRateStr and CapabilityName switch on it. TYPE_UNKNOWN is 0,
      /// which is also what category holds on a new node before Type is first set, because neither
      /// constructor assigns category.
      /// </summary>
      TYPE_UNKNOWN = 0,  // Unknown
      TYPE_CONTROLLER = 1,  // Controller
      TYPE_DIMMER = 2,  // Dimmers
      TYPE_RELAY = 3,  // Relay
      TYPE_BRIDGE = 4,  // Network Bridge
      TYPE_IRRIGATION = 5,  // Irrigation
      TYPE_CLIMATE = 6,  // Climate Controller
      TYPE_CLIMATE_SUB = 7, // Climate Control (slave)
      TYPE_POOL_SPA = 8,  // Pool & Spa Controller
      TYPE_SENSOR = 9,  // Sensor / Actuator
      TYPE_AV = 10, // Audio/Video
      TYPE_ENERGY_MGMT = 11, // Energy Management
      TYPE_IMETER_SOLO = 12, // Energy Management
      TYPE_DRAPES = 13, // Window Coverings
      TYPE_ACCESS_CONTROL = 14, // Access Control Devices
      /// <summary>
      /// SetType picks this for an empty Type, a single space, or any Type with no dot;
      /// DeviceString returns "Scene" for the same dotless strings.
      /// </summary>
      TYPE_SCENE = 15, // Scene
      TYPE_KEYPAD = 16, // Keypad
      TYPE_KEYPAD_RELAY = 17, // KeypadLinc Relay
      /// <summary>
      /// Assigned for first field "100". ToString turns status codes 21, 22, 31 and 33 into words
      /// and shows any other code with " means?" appended.
      /// </summary>
      TYPE_PROGRAM = 18, // Program
      TYPE_SECURITY = 19, // Security
      TYPE_WEATHER_MOD = 20, // WeatherBug Module
      TYPE_ENERGY_MOD = 21, // Electricity Meter Module
      TYPE_IO = 22, // I/O Modles
      TYPE_EZIO8T = 23, // EZIO8T I/O Module
      TYPE_EZO4 = 24, // EZIO4O I/O Module
      TYPE_EZIO2X4 = 25, // EZIO2X4 I/O Module
      TYPE_EZIO8SA = 26, // EZIO8SA I/O Module
      TYPE_WEB_MOD = 27, // Web Module
      TYPE_NETWORK = 28, // Network Resource
      TYPE_FLEX_MOD = 29, // Flex Your Power Module
      TYPE_X10 = 30, // Raw X10 Device
      TYPE_A10 = 31, // Raw A10 Device
      TYPE_A10_MOD = 32, // A10 Sentry Module
      TYPE_INTEGER_VARIABLE = 33, // Integer Variable
      TYPE_STATE_VARIABLE = 34, // State Variable
    };

    /// <summary>
    /// Capability slot numbers for a TYPE_CLIMATE node. SetType gives such a node 7 slots, 0 to 6,
    /// one per value here, and SetStatus, ToString and CapabilityName cast the capability number to
    /// this enum to choose what to read or write.
    /// </summary>
    public enum isy_thermostat_cap_t
    {
      ISY_TH_TEMPERATURE = 0,
      ISY_TH_HUMIDITY = 1,
      ISY_TH_HEATSETPOINT = 2,
      ISY_TH_COOLSETPOINT = 3,
      ISY_TH_MODE = 4,
      ISY_TH_CALL = 5,
      ISY_TH_FAN = 6
    };

    /// <summary>
    /// Slot numbers for TYPE_IMETER_SOLO, which SetType gives 2 slots. ToString prints slot 0's
    /// integer as whole watts and slot 1's integer divided by 3600, so a stored 7200 shows as "2.00
    /// kW-h".
    /// </summary>
    public enum isy_power_cap_t
    {
      ISY_POWER_CPW = 0,
      ISY_POWER_TPW = 1
    };

    // Weather field indexes, as the weather events number them; WEATHER_ERROR is no field
    public enum weather_data_t
    {
      WEATHER_ERROR = 0,
      WEATHER_TEMPERATURE,
      WEATHER_TEMPERATUREHIGH,
      WEATHER_TEMPERATURELOW,
      WEATHER_FEELSLIKE,
      WEATHER_TEMPERATURERATE,
      WEATHER_HUMIDITY,
      WEATHER_HUMIDITYRATE,
      WEATHER_PRESSURE,
      WEATHER_PRESSURERATE,
      WEATHER_DEWPOINT,
      WEATHER_WINDSPEED,
      WEATHER_AVGWINDSPEED,
      WEATHER_WINDDIRECTION,
      WEATHER_AVGWINDDIRECTION,
      WEATHER_GUST,
      WEATHER_GUSTDIRECTION,
      WEATHER_RAIN,
      WEATHER_LIGHT,
      WEATHER_LIGHTRATE,
      WEATHER_RAINRATE,
      /// <summary>
      /// The explicit 21 equals the implicit next value after WEATHER_RAINRATE (20). It is also
      /// weatherbug's MAXVALUES, so its arrays hold 22 entries, indexes 0 to 21, and every member
      /// here has its own slot.
      /// </summary>
      WEATHER_MAXRAINRATE = 21
    };

    // Pseudo data, these provide a way to control the behavior of this node
    private string m_isy_name;      // The name as it shows on the ISY
    /// <summary>
    /// Filled by ParseName from the raw m_isy_name; Name, match, CompareTo, DisplayName and
    /// FullName all use this parsed form, never the raw one.
    /// </summary>
    private string m_name;          // The name we use
    /// <summary>
    /// SetType reads this for first field "5": only an address ending in "1" becomes the primary
    /// thermostat. match compares an upper-cased query against it exactly as stored.
    /// </summary>
    private string m_address;       // The Insteon unit id of the device
    // The following was changed from a string to accomodate multiple capabilities of a node,
    // i.e. status, humidity, setpoint, etc.
    private int[] m_value;
    /// <summary>
    /// OnLevelStr shows lighting categories as a percent using the factor 0.39215686, about
    /// 100/255: a level of 128 gives round(50.196) = 50%.
    /// </summary>
    private int m_on_level;         // This is the "On" dim level.  It is actually an 8 bit byte, 
    //   0 - 255, values are can be interpreted as % after conversion
    private ArrayList m_links = new ArrayList();   // A list of insteon unit id's that are linked to this device
    /// <summary>
    /// RampRateStr shows it unconverted for the lighting categories.
    /// </summary>
    private int m_ramp_rate;        // Ramp rate is actually a 4 bit value, 0 - 15
    /// <summary>
    /// Dotted type string. For "1.9.65", SetType takes first field 1 and second field 9 and picks
    /// TYPE_KEYPAD, and DeviceString reads 65 (0x41) from the third field as version 4.1.
    /// </summary>
    private string m_type;          // Device type
    /// <summary>
    /// ElkID and Key both read and write this one field.
    /// </summary>
    private string m_elk_id;        // ElkM1 ID
    private string m_group;         // ElkM1 Group
    private int m_flag;
    /// <summary>
    /// Per-capability numeric ids. MatchID searches only the first m_capabilities entries, and
    /// GetID falls back to slot 0 for a capability at or above that count.
    /// </summary>
    private int[] m_id;
    /// <summary>
    /// Indexed by capability like m_id and m_value. InitializeCapabilities replaces all three
    /// arrays together with the same length, and both constructors create all three at length 7.
    /// </summary>
    private string[] m_st;          // String representation of the status
    private string m_location;      // Location - Parsed from name if we are using a delimiter
    private string m_location2;     // Location2 - Parsed from name if we are using a delimiter and it contains a second delimiter
    private string m_folder;        // Folder
    private string m_parent_folder; // Parent Folder
    private int m_wattage;          // Used for weighting costs of on devices
    private int m_dc_period;        // Used by console to turn off a device after m_dc_period (10ths of seconds)
    private ISY_DEVICE_CLASS m_device_class; // The device class
    /// <summary>
    /// (char)0 means no delimiter: ParseName then copies the raw name whole, and FullName leaves
    /// out both locations.
    /// </summary>
    private char m_delimiter;       // The name delimiter currently in use
    private string m_pgm_state;     // The state of the ISY program (enabled/disabled)
    /// <summary>
    /// Assigned only in SetType, which runs whenever Type is set; Category exposes it read-only.
    /// </summary>
    private insteon_type_t category;// The type for this node
    private bool m_enabled;         // Is the node enabled?
    /// <summary>
    /// Both constructors start it at -1; only the index property changes it.
    /// </summary>
    private int m_index;            // A place to store off indices for quicker access
    /// <summary>
    /// Drawn once in the constructor and never changed, so a node keeps the same hash and the same
    /// equality after renames and status changes.
    /// </summary>
    private int m_hash;             // For making that quick comparison, also some states don't have addresses
    private static Random m_random = new Random();  // One generator for every node's hash
    /// <summary>
    /// Both constructors create the three nested objects for every node, whatever its category, so
    /// they are never null unless a caller replaces these public fields.
    /// </summary>
    public thermostat Thermostat;   // provide a place to store thermostat specific information
    public electricity ElectricMeter;
    public weatherbug Weather;      // storage for weather conditions
    /// <summary>
    /// Both constructors and InitializeCapabilities set this to 0, and nothing in this class
    /// assigns anything else, so the capability-less Status, CurrentValue and ToString always use
    /// slot 0.
    /// </summary>
    private int m_capability;       // used to restrict Get/Set to capability id for this node
    /// <summary>
    /// Capability count used as the bound by GetStatus, ToString, GetID, Value and MatchID. The
    /// Capabilities setter changes only this count; the arrays keep their length until
    /// InitializeCapabilities replaces them.
    /// </summary>
    private int m_capabilities;     // used to track the number of capabilities
    /// <summary>
    /// Static, so it is shared by every node: setting LocationCompare on any one instance changes
    /// how CompareTo orders all of them.
    /// </summary>
    private static bool m_location_compare = false; // Include location when comparing node names

    /// <summary>
    /// Set when the node is built and again at the end of every SetStatus, including calls whose
    /// value failed to parse.
    /// </summary>
    private DateTime m_timestamp;   // The timestamp of the node information (used in event context)

    /// <summary>
    /// SetStatus sets this before it parses, so a node counts as configured even when the value it
    /// was given could not be parsed.
    /// </summary>
    private bool m_configured;  // is it true if there is a value in a m_st capability slot

    /// <summary>
    /// One link record: a linked address with its on level and ramp rate. Add creates them, and
    /// IsMember, Members and MemberLevel read only Address and OnLevel back.
    /// </summary>
    private class profile
    {
      // These objects are sorted by their index,
      private string m_address;
      private int m_ol;
      private int m_rr;
      private bool s_ol;
      private bool s_rr;  // true if they have been set (rr - ramprate, ol - onlevel)

      /// <summary>
      /// Marks both levels as set; Add uses this overload.
      /// </summary>
      public profile(string address, int ol, int rr)
      {
        m_address = address;
        m_ol = ol;
        m_rr = rr;
        s_ol = true;
        s_rr = true;
      }

      /// <summary>
      /// Lets the caller say separately whether ol and rr carry real values.
      /// </summary>
      public profile(string address, int ol, int rr, bool o, bool r)
      {
        m_address = address;
        m_ol = ol;
        m_rr = rr;
        s_ol = o;
        s_rr = r;
      }

      public string Address
      {
        get { return m_address; }
      }
      public int OnLevel
      {
        get { return m_ol; }
      }
    };
    /// <summary>
    /// Both constructors set this to true; no other code in this class writes it.
    /// </summary>
    public bool Empty { get; set;}

    // Module extended data
    //
    #region class structures and methods used for module data
    
    public struct ModuleValue
    {
      /// <summary>
      /// A ModuleValue is either a number or text: setting value or svalue flips m_is_double, and
      /// ToString prints whichever kind was set last, followed by the unit.
      /// </summary>
      private double m_value_d;
      private string m_value_s;
      private string m_unit;
      /// <summary>
      /// Defaults to false, so a slot that was never set prints as svalue plus unit; with both null
      /// the concatenation gives an empty string.
      /// </summary>
      private bool   m_is_double;

      public double value
      {
        get { return m_value_d; }
        // Marks the slot numeric; svalue keeps its old text but ToString stops using it.
        set { m_value_d = value; m_is_double = true; }
      }

      public string unit
      {
        get { return m_unit; }
        set { m_unit = value; }
      }

      public string svalue
      {
        get { return m_value_s; }
        // Marks the slot as text; the value getter still returns the last number stored, which
        // stays 0 for a slot that only ever held text.
        set { m_value_s = value; m_is_double = false;  }
      }

      // ToString returns the value.  Always make sure to set the value and unit when using this structure
      public override string ToString()
      {
        // A numeric slot holding 21.5 with unit "°C" gives "21.5°C"; the number is formatted with
        // the current culture and no space is put before the unit.
        if (m_is_double)
        {
          return m_value_d.ToString() + m_unit;
        }
        return (m_value_s + m_unit);
      }
    };
    #endregion structures

    #region brultech class structure

    /// <summary>
    /// Five readings for one meter channel. Each Set method stores a number and a unit; the string
    /// getters return the ModuleValue text with unit and the Value getters the bare double, which
    /// stays 0 for a reading never set.
    /// </summary>
    internal struct BrultechData
    {
      ModuleValue m_utilization;
      ModuleValue m_polarized;
      ModuleValue m_total;
      ModuleValue m_voltage;
      ModuleValue m_current;

      internal string Utilization
      {
        get { return m_utilization.ToString(); }
      }

      internal double UtilizationValue
      {
        get { return m_utilization.value; }
      }

      internal string Polarized
      {
        get { return m_polarized.ToString(); }
      }

      internal double PolarizedValue
      {
        get { return m_polarized.value; }
      }

      internal string Total
      {
        get { return m_total.ToString(); }
      }

      internal double TotalValue
      {
        get { return m_total.value; }
      }

      internal string Voltage
      {
        get { return m_voltage.ToString(); }
      }

      internal double VoltageValue
      {
        get { return m_voltage.value; }
      }

      internal string Current
      {
        get { return m_current.ToString(); }
      }

      internal double CurrentValue
      {
        get { return m_current.value; }
      }

      /// <summary>
      /// Because this is a struct, a Set method changes the instance it is called on. electricity
      /// calls them directly on array elements, which updates the stored element in place; calling
      /// them on a copy held in a local would leave the array unchanged.
      /// </summary>
      internal void SetUtilization(double value, string unit)
      {
        m_utilization.value = value;
        m_utilization.unit = unit;
      }

      internal void SetPolarized(double value, string unit)
      {
        m_polarized.value = value;
        m_polarized.unit = unit;
      }

      internal void SetTotal(double value, string unit)
      {
        m_total.value = value;
        m_total.unit = unit;
      }

      internal void SetVoltage(double value, string unit)
      {
        m_voltage.value = value;
        m_voltage.unit = unit;
      }

      internal void SetCurrent(double value, string unit)
      {
        m_current.value = value;
        m_current.unit = unit;
      }
    }

    #endregion brultech

    #region thermostat object
    /// <summary>
    /// Stores temperatures and set points in raw units and reports half of them: Temperature = 144
    /// reads back as 72, and HeatSetPoint = 136 reads back as 68. Humidity, mode, fan and call
    /// state are stored and returned unchanged.
    /// </summary>
    public class thermostat
    {
      private double th_temp;           // Current temperature
      private double th_value;
      private double th_setpoint;       // Current setpoint
      private double th_heatsetpoint;   // Heat setpoint
      private double th_coolsetpoint;   // Cool setpoint
      private double th_humidity;       // Humidity
      private int th_mode;              // Thermostat mode (1-heat, 2-cool, etc)
      private int th_fan;               // Thermostat fan (7-on, 8-auto)
      private int th_heat_cool_call;    // Thermostat heat/cool call (0-off, 1-heat, 2-cool)
      private bool th_primary;          // Designates one of the thermostats as having properties
      // of the overall thermostat.  Initial conditions is TRUE.  Value when no
      // thermostat has primary status, set the first to TRUE
      private string th_heat_address;   // Available address to trigger heating
      private string th_cool_address;   // Available address to trigger cooling
      private string th_off_address;    // Available address to turn off
      /// <summary>
      /// Everything starts at zero or empty. Primary starts false, and SetType sets it per node
      /// when the first type field is "5".
      /// </summary>
      public thermostat()
      {
        th_temp = 0.0;
        th_value = 0.0;
        th_setpoint = 0.0;
        th_heatsetpoint = 0.0;
        th_coolsetpoint = 0.0;
        th_humidity = 0.0;
        th_mode = 0;
        th_fan = 0;
        th_heat_cool_call = 0;
        th_primary = false;
        th_heat_address = "";
        th_cool_address = "";
        th_off_address = "";
      }
      #region variables
      /// <summary>
      /// Setter halves on the way in, the other set points halve on the way out; either way the
      /// value read back is half the value written.
      /// </summary>
      public double Temperature
      {
        get { return th_temp; }
        set 
        { 
          th_value = value;
          th_temp = th_value / 2;
        }
      }
      /// <summary>
      /// Unlike the temperature values, humidity is not halved.
      /// </summary>
      public double Humidity
      {
        get { return th_humidity; }
        set { th_humidity = value; }
      }
      /// <summary>
      /// Asymmetric like the other set points: set 141 and the getter returns 70.5.
      /// </summary>
      public double SetPoint
      {
        get { return th_setpoint / 2; }
        set { th_setpoint = value; }
      }

      public double HeatSetPoint
      {
        get { return th_heatsetpoint / 2; }
        set { th_heatsetpoint = value; }
      }
      
      public double CoolSetPoint
      {
        get { return th_coolsetpoint / 2; }
        set { th_coolsetpoint = value; }
      }

      public int Mode
      {
        get { return th_mode; }
        set { th_mode = value; }
      }

      /// <summary>
      /// Modes 0 to 7 have names; any other value comes back with its number, so 9 gives "Unknown
      /// [9]". SetStatus stores this text as the mode slot's status.
      /// </summary>
      public string ModeName
      {
        get
        {
          switch (th_mode)
          {
            case 0:
              return ("Off");
            case 1:
              return ("Heat");
            case 2:
              return ("Cool");
            case 3:
              return ("Auto");
            case 4:
              return ("Fan");
            case 5:
              return ("Pgrm Auto");
            case 6:
              return ("Pgrm Heat");
            case 7:
              return ("Pgrm Cool");
            default:
              return "Unknown [" + th_mode.ToString() + "]";
          }
        }
      }
      
      public int Fan
      {
        get { return th_fan; }
        set { th_fan = value; }
      }

      /// <summary>
      /// Only 7 and 8 are named; every other value, including the 0 a new thermostat starts with,
      /// gives "Unknown" without the number.
      /// </summary>
      public string FanModeName
      {
        get
        {
          switch (th_fan)
          {
            case 8:
              return ("Auto");
            case 7:
              return ("On");
            default:
              return ("Unknown");
          }
        }
      }

      public int HeatCoolState
      {
        get { return th_heat_cool_call; }
        set { th_heat_cool_call = value; }
      }

      /// <summary>
      /// 0 to 2 are named; any other value gives its number in brackets, e.g. "Unknown [4]".
      /// SetStatus stores this text as the call slot's status.
      /// </summary>
      public string StateName
      {
        get
        {
          switch (th_heat_cool_call)
          {
            case 0:
              return ("Off");
            case 1:
              return ("Heat On");
            case 2:
              return ("Cool On");
            default:
              return "Unknown [" + th_heat_cool_call.ToString() + "]";
          }
        }
      }

      /// <summary>
      /// ToString uses this to choose between full readings (primary) and only on/off or the
      /// heat/cool state number (not primary) for a TYPE_CLIMATE node.
      /// </summary>
      public bool Primary
      {
        get { return th_primary; }
        set { th_primary = value; }
      }
      /// <summary>
      /// The three address properties only store strings, each starting as "".
      /// </summary>
      public string HeatAddress
      {
        get { return th_heat_address; }
        set { th_heat_address = value; }
      }
      public string CoolAddress
      {
        get { return th_cool_address; }
        set { th_cool_address = value; }
      }
      public string OffAddress
      {
        get { return th_off_address; }
        set { th_off_address = value; }
      }
      #endregion variables
    }
    #endregion thermostat

    #region weather
    /// <summary>
    /// Keeps weather readings in one ModuleValue array indexed by weather_data_t. The three
    /// direction slots hold text and every other slot holds a number; SetValue and GetValue take a
    /// raw index, while the named properties each wrap one fixed slot.
    /// </summary>
    public class weatherbug
    {
      /// <summary>
      /// Highest valid index, equal to WEATHER_MAXRAINRATE.
      /// </summary>
      private const int MAXVALUES = 21;

      private ModuleValue[] m_data;

      //  Labels are used for defining combo box entries to select weather data
      private string[] m_labels;

      public weatherbug()
      {
        // Sized MAXVALUES + 1 so that index 21 fits; slot 0 is never given a reading or a label.
        m_data = new ModuleValue[MAXVALUES + 1];
        m_labels = new string[MAXVALUES + 1];

        // Slot 0 gets an empty label, and Label never returns it anyway because it only accepts
        // indexes above 0.
        m_labels[(int) weather_data_t.WEATHER_ERROR] = "";
        m_labels[(int) weather_data_t.WEATHER_TEMPERATURE] = "Temperature";
        m_labels[(int) weather_data_t.WEATHER_TEMPERATUREHIGH] = "High temperature";
        m_labels[(int) weather_data_t.WEATHER_TEMPERATURELOW] = "Low temperature";
        m_labels[(int) weather_data_t.WEATHER_FEELSLIKE] = "Feels like";
        m_labels[(int) weather_data_t.WEATHER_TEMPERATURERATE] = "Temperature rate";
        m_labels[(int) weather_data_t.WEATHER_HUMIDITY] = "Humidity";
        m_labels[(int) weather_data_t.WEATHER_HUMIDITYRATE] = "Humidity rate";
        m_labels[(int) weather_data_t.WEATHER_PRESSURE] = "Pressure";
        m_labels[(int) weather_data_t.WEATHER_PRESSURERATE] = "Pressure rate";
        m_labels[(int) weather_data_t.WEATHER_DEWPOINT] = "Dew point";
        m_labels[(int) weather_data_t.WEATHER_WINDSPEED] = "Wind speed";
        m_labels[(int) weather_data_t.WEATHER_AVGWINDSPEED] = "Average wind speed";
        m_labels[(int) weather_data_t.WEATHER_WINDDIRECTION] = "Wind direction";
        m_labels[(int) weather_data_t.WEATHER_AVGWINDDIRECTION] = "Average wind direction";
        m_labels[(int) weather_data_t.WEATHER_GUST] = "Gust";
        m_labels[(int) weather_data_t.WEATHER_GUSTDIRECTION] = "Gust direction";
        m_labels[(int) weather_data_t.WEATHER_RAIN] = "Rain";
        m_labels[(int) weather_data_t.WEATHER_LIGHT] = "Light";
        m_labels[(int) weather_data_t.WEATHER_LIGHTRATE] = "Light rate";
        m_labels[(int) weather_data_t.WEATHER_RAINRATE] = "Rain rate";
        m_labels[(int) weather_data_t.WEATHER_MAXRAINRATE] = "Max rain rate";
      }

      /// <summary>
      /// Expects an index from 0 to 21. Direction indexes 13, 14 and 16 store the text as given;
      /// every other index is parsed as a number, so SetValue(1, "72.5") sets Temperature to 72.5.
      /// </summary>
      public void SetValue(int index, string value)
      {
        if (index == (int)weather_data_t.WEATHER_WINDDIRECTION ||
          index == (int)weather_data_t.WEATHER_AVGWINDDIRECTION ||
          index == (int)weather_data_t.WEATHER_GUSTDIRECTION)
        {
          // Stored as text, so GetValue and the direction properties hand it back unchanged.
          m_data[index].svalue = value;
        }
        else
        {
          // An index above 21 is logged and ignored. A valid one goes through Double.Parse with
          // the current culture, so non-numeric text throws FormatException, and the exception
          // leaves this method.
          if (index > MAXVALUES) isy_logger.WriteEntry("Invalid weather value index, " + index.ToString());
          else m_data[index].value = Double.Parse(value);
        }
      }

      /// <summary>
      /// Indexes above 21 are ignored without logging; the unit is kept whether the slot holds a
      /// number or text.
      /// </summary>
      public void SetUnit(int index, string unit)
      {
        if (index <= MAXVALUES)
        {
          m_data[index].unit = unit;
        }
      }

      /// <summary>
      /// Direction slots return their text, null if never set; numeric slots return the double's
      /// text, so an unset one returns "0". Indexes above 21 return "" rather than failing.
      /// </summary>
      public string GetValue(int index)
      {
        if (index <= MAXVALUES)
        {
          if (index == (int)weather_data_t.WEATHER_WINDDIRECTION ||
            index == (int)weather_data_t.WEATHER_AVGWINDDIRECTION ||
            index == (int)weather_data_t.WEATHER_GUSTDIRECTION)
          {
            return m_data[index].svalue;
          }
          // Uses the number's current-culture text without the unit, unlike ModuleValue.ToString.
          return (m_data[index].value.ToString());
        }

        return ("");
      }

      public double Temperature
      {
        get { return (m_data[(int) weather_data_t.WEATHER_TEMPERATURE].value); }
        set { m_data[ (int) weather_data_t.WEATHER_TEMPERATURE].value = value; }
      }

      /// <summary>
      /// The only named unit property with a setter; units for the other slots are set through
      /// SetUnit.
      /// </summary>
      public string TemperatureUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_TEMPERATURE].unit); }
        set { m_data[(int) weather_data_t.WEATHER_TEMPERATURE].unit = value; }
      }

      public double TemperatureHigh
      {
        get { return (m_data[(int) weather_data_t.WEATHER_TEMPERATUREHIGH].value); }
        set { m_data[(int) weather_data_t.WEATHER_TEMPERATUREHIGH].value = value; }
      }

      public string TemperatureHighUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_TEMPERATUREHIGH].unit); }
      }

      public double TemperatureLow
      {
        get { return (m_data[(int) weather_data_t.WEATHER_TEMPERATURELOW].value); }
        set { m_data[(int) weather_data_t.WEATHER_TEMPERATURELOW].value = value; }
      }

      public string TemperatureLowUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_TEMPERATURELOW].unit); }
      }

      public double FeelsLike
      {
        get { return (m_data[(int) weather_data_t.WEATHER_FEELSLIKE].value); }
        set { m_data[(int) weather_data_t.WEATHER_FEELSLIKE].value = value; }
      }

      public string FeelsLikeUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_FEELSLIKE].unit); }
      }

      public double TemperatureRate
      {
        get { return (m_data[(int) weather_data_t.WEATHER_TEMPERATURERATE].value); }
        set { m_data[(int) weather_data_t.WEATHER_TEMPERATURERATE].value = value; }
      }

      public string TemperatureRateUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_TEMPERATURERATE].unit); }
      }

      public double Humidity
      {
        get { return (m_data[(int) weather_data_t.WEATHER_HUMIDITY].value); }
        set { m_data[(int) weather_data_t.WEATHER_HUMIDITY].value = value; }
      }

      public string HumidityUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_HUMIDITY].unit); }
      }

      public double HumidityRate
      {
        get { return (m_data[(int) weather_data_t.WEATHER_HUMIDITYRATE].value); }
        set { m_data[(int) weather_data_t.WEATHER_HUMIDITYRATE].value = value; }
      }

      public string HumidityRateUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_HUMIDITYRATE].unit); }
      }

      public double Pressure
      {
        get { return (m_data[(int) weather_data_t.WEATHER_PRESSURE].value); }
        set { m_data[(int) weather_data_t.WEATHER_PRESSURE].value = value; }
      }

      public string PressureUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_PRESSURE].unit); }
      }

      public double PressureRate
      {
        get { return (m_data[(int) weather_data_t.WEATHER_PRESSURERATE].value); }
        set { m_data[(int) weather_data_t.WEATHER_PRESSURERATE].value = value; }
      }

      public string PressureRateUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_PRESSURERATE].unit); }
      }

      public double DewPoint
      {
        get { return (m_data[(int) weather_data_t.WEATHER_DEWPOINT].value); }
        set { m_data[(int) weather_data_t.WEATHER_DEWPOINT].value = value; }
      }

      public string DewPointUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_DEWPOINT].unit); }
      }

      public double WindSpeed
      {
        get { return (m_data[(int) weather_data_t.WEATHER_WINDSPEED].value); }
        set { m_data[(int) weather_data_t.WEATHER_WINDSPEED].value = value; }
      }

      public string WindSpeedUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_WINDSPEED].unit); }
      }

      public double AvgWindSpeed
      {
        get { return (m_data[(int) weather_data_t.WEATHER_AVGWINDSPEED].value); }
        set { m_data[(int) weather_data_t.WEATHER_AVGWINDSPEED].value = value; }
      }

      public string AvgWindSpeedUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_AVGWINDSPEED].unit); }
      }

      /// <summary>
      /// The direction properties use svalue, matching the text slots that SetValue and GetValue
      /// treat specially.
      /// </summary>
      public string WindDirection
      {
        get { return (m_data[(int) weather_data_t.WEATHER_WINDDIRECTION].svalue); }
        set { m_data[(int) weather_data_t.WEATHER_WINDDIRECTION].svalue = value; }
      }

      public string WindDirectionUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_WINDDIRECTION].unit); }
      }

      public string AvgWindDirection
      {
        get { return (m_data[(int) weather_data_t.WEATHER_AVGWINDDIRECTION].svalue); }
        set { m_data[(int) weather_data_t.WEATHER_AVGWINDDIRECTION].svalue = value; }
      }

      public string AvgWindDirectionUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_AVGWINDDIRECTION].unit); }
      }

      public double Gust
      {
        get { return (m_data[(int) weather_data_t.WEATHER_GUST].value); }
        set { m_data[(int) weather_data_t.WEATHER_GUST].value = value; }
      }

      public string GustUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_GUST].unit); }
      }

      public string GustDirection
      {
        get { return (m_data[(int) weather_data_t.WEATHER_GUSTDIRECTION].svalue); }
        set { m_data[(int) weather_data_t.WEATHER_GUSTDIRECTION].svalue = value; }
      }

      public string GustDirectionUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_GUSTDIRECTION].unit); }
      }

      public double Rain
      {
        get { return (m_data[(int) weather_data_t.WEATHER_RAIN].value); }
        set { m_data[(int) weather_data_t.WEATHER_RAIN].value = value; }
      }

      public string RainUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_RAIN].unit); }
      }

      public double Light
      {
        get { return (m_data[(int) weather_data_t.WEATHER_LIGHT].value); }
        set { m_data[(int) weather_data_t.WEATHER_LIGHT].value = value; }
      }

      public string LightUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_LIGHT].unit); }
      }

      public double LightRate
      {
        get { return (m_data[(int) weather_data_t.WEATHER_LIGHTRATE].value); }
        set { m_data[(int) weather_data_t.WEATHER_LIGHTRATE].value = value; }
      }

      public string LightRateUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_LIGHTRATE].unit); }
      }

      public double RainRate
      {
        get { return (m_data[(int) weather_data_t.WEATHER_RAINRATE].value); }
        set { m_data[(int) weather_data_t.WEATHER_RAINRATE].value = value; }
      }

      public string RainRateUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_RAINRATE].unit); }
      }

      public double MaxRainRate
      {
        get { return (m_data[(int) weather_data_t.WEATHER_MAXRAINRATE].value); }
        set { m_data[(int) weather_data_t.WEATHER_MAXRAINRATE].value = value; }
      }

      public string MaxRainRateUnit
      {
        get { return (m_data[(int) weather_data_t.WEATHER_MAXRAINRATE].unit); }
      }

      /// <summary>
      /// Indexes 1 to 21 return their label; 0 and anything outside that range return "".
      /// </summary>
      public string Label(int index)
      {
        if ((index > 0) && (index <= MAXVALUES))
        {
          return m_labels[index];
        }
        return ("");
      }
    }
    #endregion weatherbug

    #region electricity
    /// <summary>
    /// Keeps two sets of readings: single values for the whole meter (Total, Watts, Volts, Amps and
    /// prices) and per-channel readings in brultech_data. A per-channel number getter returns the
    /// matching single value when its channel check fails, and a string getter returns "".
    /// </summary>
    public class electricity
    {
      private double total;           // n Kwh
      private double watts;           // n+1 W
      private double volts;           // n+2 V
      private double current;         // n+3 A
      private double base_price;      // n+4 $/Kwh
      private double current_price;   // n+5 currency

      // Data structures to hold data from Brultec TED5000
      private BrultechData[] brultech_data;
      private int channels;

      public electricity()
      {
        total = 0.0;
        watts = 0.0;
        volts = 0.0;
        current = 0.0;
        base_price = 0.0;
        current_price = 0.0;
        channels = 10;  // define the default number of channels to be 10
        // Channel 0 is never used, so channels 1 to 10 map straight to array indices. Raising
        // Channels grows the array to match.
        brultech_data = new BrultechData[channels + 1];  
                          // ignore ch 0, declare 1 - channels accordingly
      }

      /// <summary>
      /// Raising the count to or past the array length grows the array to value + 1, keeping
      /// existing channels: setting 16 on the default 11-slot array resizes it to 17. Lowering it
      /// leaves the array and its data alone but makes the higher channels unreachable.
      /// </summary>
      public int Channels
      {
        get { return channels; }
        set
        {
          channels = value;
          // Array.Resize copies the existing elements into the new array, so readings already
          // stored survive the growth.
          if (channels >= brultech_data.Length) Array.Resize(ref brultech_data, channels + 1);
        }
      }

      /// <summary>
      /// The check (channels &gt; 0 and ch at most channels) passes channel 0 as well; a channel
      /// above the count is dropped without logging.
      /// </summary>
      public void SetUtilization(int ch, double value, string unit)
      {
        if ((channels > 0) && (channels >= ch))
        {
          brultech_data[ch].SetUtilization(value, unit);
        }
      }

      /// <summary>
      /// With the default 10 channels, GetUtilization(3) returns channel 3's reading (0 if never
      /// set), while GetUtilization(12) returns Watts.
      /// </summary>
      public double GetUtilization(int ch)
      {
        if ((channels > 0) && (channels >= ch))
        {
          return brultech_data[ch].UtilizationValue;
        }
        // Fallback for an out-of-range channel is the meter-wide Watts value.
        return (watts);
      }

      public string GetUtilizationString(int ch)
      {
        if ((channels > 0) && (channels >= ch))
        {
          return brultech_data[ch].Utilization;
        }
        return "";
      }

      public void SetPolarized(int ch, double value, string unit)
      {
        if ((channels > 0) && (channels >= ch))
        {
          brultech_data[ch].SetPolarized(value, unit);
        }
      }

      /// <summary>
      /// Falls back to Watts, the same value GetUtilization falls back to.
      /// </summary>
      public double GetPolarized(int ch)
      {
        if ((channels > 0) && (channels >= ch))
        {
          return brultech_data[ch].PolarizedValue;
        }
        return (watts);
      }

      public string GetPolarizedString(int ch)
      {
        if ((channels > 0) && (channels >= ch))
        {
          return brultech_data[ch].Polarized;
        }
        return "";
      }

      public void SetTotal(int ch, double value, string unit)
      {
        if ((channels > 0) && (channels >= ch))
        {
          brultech_data[ch].SetTotal(value, unit);
        }
      }
      /// <summary>
      /// Falls back to the meter-wide Total when the channel is out of range.
      /// </summary>
      public double GetTotal(int ch)
      {
        if ((channels > 0) && (channels >= ch))
        {
          return brultech_data[ch].TotalValue;
        }
        return (total);
      }

      public string GetTotalString(int ch)
      {
        if ((channels > 0) && (channels >= ch))
        {
          return brultech_data[ch].Total;
        }
        return "";
      }

      public void SetVoltage(int ch, double value, string unit)
      {
        if ((channels > 0) && (channels >= ch))
        {
          brultech_data[ch].SetVoltage(value, unit);
        }
      }
      /// <summary>
      /// Falls back to the meter-wide Volts when the channel is out of range.
      /// </summary>
      public double GetVoltage(int ch)
      {
        if ((channels > 0) && (channels >= ch))
        {
          return brultech_data[ch].VoltageValue;
        }
        return (volts);
      }

      public string GetVoltageString(int ch)
      {
        if ((channels > 0) && (channels >= ch))
        {
          return brultech_data[ch].Voltage;
        }
        return "";
      }

      public void SetCurrent(int ch, double value, string unit)
      {
        if ((channels > 0) && (channels >= ch))
        {
          brultech_data[ch].SetCurrent(value, unit);
        }
      }
      /// <summary>
      /// Falls back to the meter-wide Amps when the channel is out of range.
      /// </summary>
      public double GetCurrent(int ch)
      {
        if ((channels > 0) && (channels >= ch))
        {
          return brultech_data[ch].CurrentValue;
        }
        return (current);
      }

      /// <summary>
      /// Returns the reading with its unit, or "" for an out-of-range channel.
      /// </summary>
      public string GetCurrentString(int ch)
      {
        if ((channels > 0) && (channels >= ch))
        {
          return brultech_data[ch].Current;
        }
        return "";
      }

      // These are the legacy Insteon get/set methods
      public double Total
      {
        // ToString shows this for TYPE_ENERGY_MOD with "kWh" appended, and GetTotal returns it for
        // an out-of-range channel.
        get { return (total); }
        set { total = value; }
      }

      public double Watts
      {
        // GetUtilization and GetPolarized both return this for an out-of-range channel.
        get { return (watts); }
        set { watts = value; }
      }

      public double Volts
      {
        // OnLevelStr shows this for TYPE_ENERGY_MOD, and GetVoltage falls back to it.
        get { return (volts); }
        set { volts = value; }
      }
      
      public double Amps
      {
        // RampRateStr shows this for TYPE_ENERGY_MOD, and GetCurrent falls back to it.
        get { return (current); }
        set { current = value; }
      }

      public double BasePrice
      {
        get { return (base_price); }
        set { base_price = value; }
      }

      public double CurrentPrice
      {
        get { return (current_price); }
        set { current_price = value; }
      }
    }

    #endregion electricity

    /// <summary>
    /// Sizes every per-capability array at 7 but counts only 1 capability; SetType later replaces
    /// the arrays for thermostat and metering types. Slot 0's status starts as "0" while string
    /// slots 1 to 6 stay null, and category stays TYPE_UNKNOWN until Type is set.
    /// </summary>
    public node()
    {
      m_flag = 0;
      m_ramp_rate = 0;
      m_on_level = 0;
      m_group = "";
      m_type = "";
      m_index = -1;
      m_enabled = true;
      m_name = "";
      m_configured = false;
      // No delimiter, so the first Name assignment keeps the whole raw name as the name.
      m_delimiter = (char)0;
      m_location = "";
      m_location2 = "";
      m_parent_folder = "";
      m_folder = "";
      m_pgm_state = "";
      Weather = new weatherbug();
      ElectricMeter = new electricity();
      Thermostat = new thermostat();

      // Each node gets a random hash, drawn from the one generator that every constructor shares,
      // so nodes built in quick succession still draw different hashes.
      lock (m_random) m_hash = m_random.Next();
      m_timestamp = DateTime.Now;
      m_device_class = ISY_DEVICE_CLASS.UNKNOWN;
      m_wattage = 0;
      m_dc_period = 0;
      m_capability = 0;
      m_id = new int[7];    // all nodes can have up to 7 capabilities associated with them
      m_id[0] = 0;
      m_st = new string[7];
      // Gives slot 0 an integer-looking status, so ToString on a new lighting node shows "Off"
      // instead of failing to parse.
      m_st[0] = "0";
      m_capabilities = 1;   // there is always at least 1, if we initialize a node, set the
                            // default capabilities to only have 1 value, otherwise we will
                            // lose the name for that node
      m_value = new int[7];
      Empty = true;
    }

    /// <summary>
    /// Unlike the default constructor, this one sets the name delimiter and gives slot 0 an ID of
    /// -1.
    /// </summary>
    public node(char dlim)
    {
      m_flag = 0;
      m_ramp_rate = 0;
      m_on_level = 0;
      m_group = "";
      m_type = "";
      m_index = -1;
      m_enabled = true;
      m_name = "";
      m_configured = false;
      // Storing the delimiter before Name is assigned makes the first Name assignment split on it.
      m_delimiter = dlim;
      m_location = "";
      m_location2 = "";
      m_parent_folder = "";
      m_folder = "";
      m_pgm_state = "";
      Weather = new weatherbug();
      ElectricMeter = new electricity();
      Thermostat = new thermostat();

      m_device_class = ISY_DEVICE_CLASS.UNKNOWN;
      m_wattage = 0;
      m_dc_period = 0;
      m_capability = 0;
      m_id = new int[7];    // all nodes can have up to 7 capabilities associated with them
      m_id[0] = -1;
      m_st = new string[7];
      m_st[0] = "0";
      m_capabilities = 1;   // there is always at least 1, if we initialize a node, set the
      // default capabilities to only have 1 value, otherwise we will
      // lose the name for that node
      m_value = new int[7];
      m_timestamp = DateTime.Now;
      // The lock keeps concurrent constructors from using the shared Random at once, since Random
      // is not thread-safe. Two nodes can still draw the same number, and they would then compare
      // equal.
      lock (m_random) m_hash = m_random.Next();
      Empty = true;
    }

    #region category, comparison, name and addressing methods

    /// <summary>
    /// Reads the first dotted field to pick a category family and, for some families, the second
    /// field to refine it. Because the dot check comes first, Split always yields at least two
    /// fields here, so x[1] exists. Unlisted first fields give TYPE_UNKNOWN, while an unlisted
    /// second field under "113", "500" or "700" leaves category as it was.
    /// </summary>
    public void SetType()
    {
      string[] x = new string[4];

      // Empty or blank types are treated as scenes before any splitting.
      if ((Type == "") || (Type == " "))	// no type defined => scene
      {
        this.category = insteon_type_t.TYPE_SCENE;
        return;
      }
      // A type with no dot, e.g. "12", is also a scene rather than TYPE_UNKNOWN.
      if (!Type.Contains("."))
      {
        this.category = insteon_type_t.TYPE_SCENE;
        return;
      }

      // Only the first two fields are used here; DeviceString also reads the third.
      x = Type.Split('.');

      switch (x[0])
      {
        case "0":
          this.category = insteon_type_t.TYPE_CONTROLLER;
          break;
        case "1":
          // These second fields mark keypad devices within the dimmer family; any other second
          // field, e.g. "1.32", becomes TYPE_DIMMER.
          if ((x[1] == "9") || (x[1] == "12") || (x[1] == "27") || (x[1] == "28") || (x[1] == "5"))
          {
            this.category = insteon_type_t.TYPE_KEYPAD;
          }
          else
          {
            this.category = insteon_type_t.TYPE_DIMMER;
          }
          break;
        case "2":
          // "2.15" is the keypad relay; every other "2.x" is a plain relay.
          if (x[1] == "15")
          {
            this.category = insteon_type_t.TYPE_KEYPAD_RELAY;
          }
          else
          {
            this.category = insteon_type_t.TYPE_RELAY;
          }
          break;
        case "3":
          this.category = insteon_type_t.TYPE_BRIDGE;
          break;
        case "4":
          this.category = insteon_type_t.TYPE_IRRIGATION;
          break;
        case "5":
          // Only an address ending in "1" gives the primary thermostat with 7 slots; any other
          // address, or a null or empty one, gives TYPE_CLIMATE_SUB with 1 slot. Address must
          // therefore be set before Type.
          if ((!String.IsNullOrEmpty(this.m_address)) && (m_address.EndsWith("1")))
          {
            this.category = insteon_type_t.TYPE_CLIMATE;
            this.Thermostat.Primary = true;
            // InitializeCapabilities replaces the arrays, so every status, value and id stored
            // before this point is lost; setting Type again later wipes them the same way.
            InitializeCapabilities(7);
          }
          else
          {
            this.category = insteon_type_t.TYPE_CLIMATE_SUB;
            this.Thermostat.Primary = false;
            InitializeCapabilities(1);
          }
          break;
        case "6":
          this.category = insteon_type_t.TYPE_POOL_SPA;
          break;
        case "7":
          // "7.0", "7.2", "7.3", "7.4" and "7.8" pick specific I/O categories; every other "7.x",
          // e.g. "7.1", is a generic sensor.
          if (x[1] == "0")
          {
            this.category = insteon_type_t.TYPE_IO;
          }
          else if (x[1] == "2")
          {
            this.category = insteon_type_t.TYPE_EZIO8T;
          }
          else if (x[1] == "3")
          {
            this.category = insteon_type_t.TYPE_EZIO2X4;
          }
          else if (x[1] == "4")
          {
            this.category = insteon_type_t.TYPE_EZIO8SA;
          }
          else if (x[1] == "8")
          {
            this.category = insteon_type_t.TYPE_EZO4;
          }
          else
          {
            this.category = insteon_type_t.TYPE_SENSOR;
          }
          break;
        case "8":
          this.category = insteon_type_t.TYPE_AV;
          break;
        case "9":
          // "9.7" gets two slots for current and total power; other "9.x" types keep whatever slot
          // count the node already had.
          if (x[1] == "7")
          {
            this.category = insteon_type_t.TYPE_IMETER_SOLO;
            // After this, SetStatus(1, "7200") stores 7200 in slot 1 and ToString(1) shows it as
            // "2.00 kW-h".
            InitializeCapabilities(2);  // two capabilities - cpw & tpw
          }
          else
          {
            this.category = insteon_type_t.TYPE_ENERGY_MGMT;
          }
          break;
        case "14":  // Window Covers
          this.category = insteon_type_t.TYPE_DRAPES;
          break;
        case "15":
          this.category = insteon_type_t.TYPE_ACCESS_CONTROL;
          break;
        case "16":
          this.category = insteon_type_t.TYPE_SECURITY;
          break;
        case "100":
          this.category = insteon_type_t.TYPE_PROGRAM;
          break;
        case "113": // X10
          // Only "113.1" and "113.2" are mapped; "113.3" and above leave category unchanged,
          // TYPE_UNKNOWN on a fresh node, though DeviceString still names them.
          switch (x[1])
          {
            case "1":  // wired X10
              this.category = insteon_type_t.TYPE_X10;
              break;
            case "2":  // wired A10
              this.category = insteon_type_t.TYPE_A10;
              break;
            default:
              break;
          }
          break;
        case "500":
          // Unlisted "500.x" types leave category unchanged, so a fresh node stays TYPE_UNKNOWN.
          switch (x[1])
          {
            case "10":
              this.category = insteon_type_t.TYPE_ENERGY_MOD;
              break;
            case "11":
              this.category = insteon_type_t.TYPE_WEATHER_MOD;
              break;
            case "40":
              this.category = insteon_type_t.TYPE_WEB_MOD;
              break;
            case "60":
              this.category = insteon_type_t.TYPE_A10_MOD;
              break;
            case "6":
              this.category = insteon_type_t.TYPE_FLEX_MOD;
              break;
            default:
              break;
          }
          break;
        case "600":
          this.category = insteon_type_t.TYPE_NETWORK;
          break;
	      case "700":
          // Unlisted "700.x" types likewise leave category unchanged.
          switch(x[1])
          {
            case "1":
              this.category = insteon_type_t.TYPE_INTEGER_VARIABLE;
              break;
	          case "2":
              this.category = insteon_type_t.TYPE_STATE_VARIABLE;
              break;
            default:
              break;
          }
          break;
        // First fields without a case, e.g. "10" to "13" and "17" to "22", land here even though
        // DeviceString has names for them.
        default:
          this.category = insteon_type_t.TYPE_UNKNOWN;
          break;
      }

      return;
    }

    /// <summary>
    /// == and != compare the per-instance random hash, as Equals does, and are each other's
    /// inverse. A null operand equals only null.
    /// </summary>
    public static bool operator==(node lhs, node rhs)
    {
      // Casting to object makes these null checks use reference comparison instead of calling this
      // operator again.
      if (((object)lhs == null) || ((object)rhs == null))
        return ((object)lhs == (object)rhs);
      if (lhs.GetHashCode() == rhs.GetHashCode())
        return true;
      return false;
    }

    public static bool operator!=(node lhs, node rhs)
    {
      return !(lhs == rhs);
    }

    /// <summary>
    /// The runtime types must match exactly, so an instance of a class derived from node never
    /// equals a plain node here. Any other object, or null, goes to object.Equals, which compares
    /// references.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (obj != null && obj.GetType().Equals(this.GetType()))
      {
        node n = obj as node;
        if( (object)n != null )
          return n.GetHashCode() == m_hash;
      }
      return base.Equals (obj);
    }

    /// <summary>
    /// Constant for the node's whole life, so a node stays findable in a hash set or dictionary
    /// after any property changes.
    /// </summary>
    public override int GetHashCode()
    {
      return m_hash;
    }

    /// <summary>
    /// Warns on multi-capability nodes, then renders m_capability, which is always 0 in this class.
    /// </summary>
    public override string ToString()
    {
      if (m_capabilities > 1)
      {
        isy_logger.WriteEntry("*WARNING*  Using ToString() method without specifying the device capability.");
      }
      return (this.ToString(this.m_capability));  // return the status of the current capability
    }

    /// <summary>
    /// Renders one capability's status by category. For a lighting node with m_st "128" the result
    /// is "Dim 50%"; for a relay only "0" and "255" are valid; for thermostat, weather and energy
    /// nodes the text comes from the nested objects rather than m_st.
    /// </summary>
    public string ToString(int capability)
    {
      string st = "";

      // A capability at or above the count is logged and replaced by 0, so ToString(5) on a
      // one-slot node renders slot 0.
      if (capability >= m_capabilities)
      {
        isy_logger.WriteEntry("*WARNING*  Trying to use capability " + capability.ToString() + ", for device " + this.Name);
        capability = 0;
      }

      switch (this.Category)
      {
        case insteon_type_t.TYPE_DIMMER:
        case insteon_type_t.TYPE_SCENE:
        case insteon_type_t.TYPE_KEYPAD:
        case insteon_type_t.TYPE_X10:
        case insteon_type_t.TYPE_A10:
          // Lighting categories, including scenes, share the rule 0 = Off and 255 = On; any other
          // status is read as a level from 0 to 255.
          if (m_st[capability] == "0")
          {
            st = "Off";
          }
          else if (m_st[capability] == "255")
          {
            st = "On";
          }
          else
          {
            // Int32.Parse throws FormatException if the status text is not an integer, and the
            // exception leaves ToString.
            int l = Int32.Parse(m_st[capability]);
            // The factor is about 100/255: a level of 1 rounds to "Dim 0%", and 254 gives 99.6,
            // which rounds to "Dim 100%".
            l = (int)(Math.Round((double)l * 0.39215686));
            st = "Dim " + l.ToString() + "%";
          }
          break;
        case insteon_type_t.TYPE_RELAY:
        case insteon_type_t.TYPE_IRRIGATION:
        case insteon_type_t.TYPE_KEYPAD_RELAY:
          if (m_st[capability] == "0")
          {
            st = "Off";
          }
          else if (m_st[capability] == "255")
          {
            st = "On";
          }
          else
          {
            st = "Inval";
          }
          break;
        case insteon_type_t.TYPE_PROGRAM:
          // Program status codes are compared as text, so "021" would not match "21".
          if (m_st[capability] == "21")
          {
            st = "True";
          }
          else if (m_st[capability] == "22")
          {
            st = "Running True";
          }
          else if (m_st[capability] == "31")
          {
            st = "False";
          }
          else if (m_st[capability] == "33")
          {
            st = "Running False";
          }
          else
          {
            st = m_st[capability] + " means?";
          }
          break;
        case insteon_type_t.TYPE_CONTROLLER:
        case insteon_type_t.TYPE_BRIDGE:
          st = "N/A";
          break;
        case insteon_type_t.TYPE_SENSOR:
        case insteon_type_t.TYPE_SECURITY:
        case insteon_type_t.TYPE_IO:
        case insteon_type_t.TYPE_EZIO8T:
        case insteon_type_t.TYPE_EZO4:
        case insteon_type_t.TYPE_EZIO2X4:
        case insteon_type_t.TYPE_EZIO8SA:
          if (m_st[capability] == "0")
          {
            st = "Off";
          }
          else if (m_st[capability] == "255")
          {
            st = "On";
          }
          else
          {
            st = "Inval";
          }
          break;
        case insteon_type_t.TYPE_WEATHER_MOD:
          // A temperature of 72.5 with unit "F" gives "72.5F", with no space before the unit.
          double t = this.Weather.Temperature;
          st = t.ToString() + this.Weather.TemperatureUnit;
          break;
        case insteon_type_t.TYPE_ENERGY_MOD:
          // Reads the meter-wide Total, not any per-channel total.
          double p = this.ElectricMeter.Total;
          st = p.ToString() + "kWh";
          break;
        case insteon_type_t.TYPE_FLEX_MOD:
          st = "false";
          break;
        case insteon_type_t.TYPE_CLIMATE:
          // For a thermostat, capability numbers 0 to 6 are read as isy_thermostat_cap_t and the
          // text comes from the thermostat object, not m_st.
          switch ((isy_thermostat_cap_t) capability)
          {
            case isy_thermostat_cap_t.ISY_TH_TEMPERATURE:
              if (this.Thermostat.Primary)
              {
                double a = this.Thermostat.Temperature;
                // The "#.#" format drops a trailing zero and prints nothing for zero: 72.5 gives
                // "72.5°", 72 gives "72°", and an unset 0 gives just "°".
                st = a.ToString("#.#") + "°";
              }
              else
              {
                // A non-primary thermostat shows only whether a heat or cool call is active.
                if (this.Thermostat.HeatCoolState == 0)
                {
                  st = "Off";
                }
                else
                {
                  st = "On";
                }
              }
              break;
            case isy_thermostat_cap_t.ISY_TH_HUMIDITY:
              if (this.Thermostat.Primary)
              {
                st = this.Thermostat.Humidity.ToString("#.#") + "%";
              }
              else
              {
                st = this.Thermostat.HeatCoolState.ToString();
              }
              break;
            case isy_thermostat_cap_t.ISY_TH_HEATSETPOINT:
              if (this.Thermostat.Primary)
              {
                st = this.Thermostat.HeatSetPoint.ToString("#.#") + "°";
              }
              else
              {
                st = this.Thermostat.HeatCoolState.ToString();
              }
              break;
            case isy_thermostat_cap_t.ISY_TH_COOLSETPOINT:
              if (this.Thermostat.Primary)
              {
                st = this.Thermostat.CoolSetPoint.ToString("#.#") + "°";
              }
              else
              {
                st = this.Thermostat.HeatCoolState.ToString();
              }
              break;
            case isy_thermostat_cap_t.ISY_TH_MODE:
              if (this.Thermostat.Primary)
              {
                st = this.Thermostat.ModeName;
              }
              else
              {
                st = this.Thermostat.HeatCoolState.ToString();
              }
              break;
            case isy_thermostat_cap_t.ISY_TH_CALL:
              if (this.Thermostat.Primary)
              {
                st = this.Thermostat.StateName;
              }
              else
              {
                st = this.Thermostat.HeatCoolState.ToString();
              }
              break;
            case isy_thermostat_cap_t.ISY_TH_FAN:
              // Fan text is the same whether or not the thermostat is primary.
              st = this.Thermostat.FanModeName;
              break;
            default:
              break;
          }
          break;
        case insteon_type_t.TYPE_CLIMATE_SUB:
          // A secondary thermostat node follows the relay rule: 0 and 255 are named, anything else
          // is "Inval".
          if (m_st[capability] == "0")
          {
            st = "Off";
          }
          else if (m_st[capability] == "255")
          {
            st = "On";
          }
          else
          {
            st = "Inval";
          }
          break;
        case insteon_type_t.TYPE_IMETER_SOLO:
          // Reads the integer slots filled by SetStatus, not the text in m_st.
          switch( (isy_power_cap_t) capability )
          {
            case isy_power_cap_t.ISY_POWER_CPW:
              double a = (double) this.m_value[capability];
              // "N00" adds group separators in the current culture, so 1234 gives "1,234 W" in an
              // English culture.
              st = a.ToString("N00") + " W";
              break;
            case isy_power_cap_t.ISY_POWER_TPW:
              // Divides by 3600 and shows two decimals: 7200 gives "2.00 kW-h".
              st = (((double)m_value[capability]) / 3600).ToString("N02") + " kW-h";
              break;
            default:
              st = m_value[capability].ToString() + "?";
              break;
          }
          break;
        case insteon_type_t.TYPE_NETWORK:
          st = "Available";
          break;
        case insteon_type_t.TYPE_WEB_MOD:
          st = "Installed";
          break;
        case insteon_type_t.TYPE_A10_MOD:
          st = "Installed";
          break;
        case insteon_type_t.TYPE_INTEGER_VARIABLE:
        case insteon_type_t.TYPE_STATE_VARIABLE:
          st = m_st[capability];
          break;
        // Logs on every call, so repeatedly rendering an unmapped node repeats the log entry.
        case insteon_type_t.TYPE_UNKNOWN:
          st = m_st[capability];
          isy_logger.WriteEntry("ISY internal node " + this.Name + " (" + this.Address + ") of type " + (Category.ToString()) + " is unknown.");
          break;
        default:
          // Categories without a case, e.g. TYPE_POOL_SPA, TYPE_AV and TYPE_DRAPES, return the raw
          // status and log each time.
          st = this.m_st[capability];
          isy_logger.WriteEntry("ISY internal error category " + (Category.ToString()) + " string converstion not defined.");
          break;
      }

      return(st);
    }

    /// <summary>
    /// With a delimiter set and present in the raw name, three or more fields give location2,
    /// location and name from the first three (later fields are dropped), and two fields give
    /// location and name. With "-" as the delimiter, "Upstairs - Bedroom - Lamp" yields "Upstairs",
    /// "Bedroom" and "Lamp".
    /// </summary>
    public void ParseName(char dlim)  // This is a function call which can force a new delimiter
    {
      if (this.m_delimiter != dlim)
      {
        this.m_delimiter = dlim;
      }

      // m_isy_name must already be set when a delimiter is active, because Contains is called on
      // it.
      if ((m_delimiter != (char) 0) && (m_isy_name.Contains(m_delimiter.ToString())))
      {
        string[] sa = m_isy_name.Split(m_delimiter);
        // Each field is trimmed, so spaces around the delimiter do not end up in the parts.
        if (sa.Length > 2)
        {
          m_name = sa[2].Trim();
          m_location = sa[1].Trim();
          m_location2 = sa[0].Trim();
        }
        else if (sa.Length > 1)
        {
          m_name = sa[1].Trim();
          m_location = sa[0].Trim();
          m_location2 = "";
        }
        else
        {
          m_name = sa[0].Trim();
          m_location = "";
          m_location2 = "";
        }
      }
      else
      {
        // Without the delimiter only m_name changes; Location and Location2 keep whatever they
        // held before.
        m_name = m_isy_name;
      }
    }

    /// <summary>
    /// The getter returns the parsed name, not the string that was assigned: with "-" as the
    /// delimiter, assigning "Kitchen - Lamp" reads back as "Lamp".
    /// </summary>
    public string Name
    {
      get { return (m_name); }
      set
      {
        m_isy_name = value;
        this.ParseName(m_delimiter);
      }
    }

    /// <summary>
    /// CapabilityName adds a suffix only for thermostat and two-slot meter nodes, e.g. capability 2
    /// of a thermostat gives the name plus " - HSP".
    /// </summary>
    public string DisplayName(int cap)
    {
      string st;

      st = m_name + CapabilityName(cap);

      return (st);
    }

    /// <summary>
    /// Joins the non-empty parts with "/": parent folder "House", folder "", location2 "Upstairs",
    /// location "Bedroom" and name "Lamp" give "House/Upstairs/Bedroom/Lamp".
    /// </summary>
    public string FullName
    {
      get
      {
        string st = "";
        if (m_parent_folder != "")
        {
          st += (m_parent_folder + "/");
        }

        if (m_folder != "")
        {
          st += (m_folder + "/");
        }

        // Locations are added only while a delimiter is set, even if they were assigned directly
        // through Location or Location2.
        if ((m_location2 != "") && (m_delimiter != ((char) 0)))
        {
          st += (m_location2 + "/");
        }

        if ((m_location != "") && (m_delimiter != ((char) 0)))
        {
          st += (m_location + "/");
        }

        st += m_name;
        return (st);
      }
    }

    /// <summary>
    /// Setting the address does not rerun SetType, so a thermostat's primary status is decided by
    /// whatever address was present when Type was last set.
    /// </summary>
    public string Address
    {
      get { return (m_address); }
      set { m_address = value; }
    }

    /// <summary>
    /// Both directions warn on multi-capability nodes and then use slot 0.
    /// </summary>
    public string Status
    {
      get
      {
        if (m_capabilities > 1)
        {
          isy_logger.WriteEntry("*WARNING* Getting status for multi-capability device (" + this.Name + ") without specifying the capability.");
        }
        return (GetStatus(m_capability));
      }
      set
      {
        if (m_capabilities > 1)
        {
          isy_logger.WriteEntry("*WARNING* Setting status for multi-capability device (" + this.Name + ") without specifying the capability.");
        }
        SetStatus(m_capability, value);
      }
    }

    /// <summary>
    /// A capability at or above the count is logged and replaced by 0, matching ToString and GetID.
    /// </summary>
    public string GetStatus(int cap)
    {
      if (cap >= m_capabilities)
      {
        isy_logger.WriteEntry("*WARNING* Trying to get device capability for (" + this.Name + ") with an invalid capability (" + cap.ToString() + ".");
        // As in ToString, an invalid capability falls back to 0 after logging.
        cap = 0;
      }
      return (m_st[cap]);
    }

    /// <summary>
    /// Stores the status for one capability and keeps its integer twin in m_value in step;
    /// thermostat nodes store converted text instead of the raw value, as traced below.
    /// </summary>
    public void SetStatus(int cap, string value)
    {
      // The bound here is the array length, while GetStatus bounds by the capability count: on a
      // new node with 7-slot arrays and a count of 1, a write to slot 3 is stored, but
      // GetStatus(3) reads slot 0.
      if (cap >= m_st.Length)
      {
        isy_logger.WriteEntry("Trying to set a device capability that doesn't exist.");
        isy_logger.WriteEntry("  " + this.Name + " capability = " + cap.ToString());
        cap = 0;
      }

      // Set before parsing, so even a value that fails to parse marks the node as configured.
      this.m_configured = true;

      // For a thermostat each slot parses the value into the thermostat object and then stores the
      // thermostat's own rendering. A failed parse is logged and leaves that slot's text and
      // integer as they were.
      if (this.category == insteon_type_t.TYPE_CLIMATE)
      {
        try
        {
          if (cap == (int)(isy_thermostat_cap_t.ISY_TH_TEMPERATURE))
          {
            // Getting new temperature reading
            this.Thermostat.Temperature = double.Parse(value);
            // Stores the halved reading: a value of "144" leaves m_st "72".
            m_st[cap] = this.Thermostat.Temperature.ToString();
            // Convert.ToInt32 rounds halves to even: "145" becomes 72.5 and is stored as 72, and
            // "147" becomes 73.5 and is stored as 74.
            this.m_value[cap] = Convert.ToInt32(this.Thermostat.Temperature);
          }
          else if (cap == (int)(isy_thermostat_cap_t.ISY_TH_HUMIDITY))
          {
            this.Thermostat.Humidity = double.Parse(value);
            m_st[cap] = this.Thermostat.Humidity.ToString();
            this.m_value[cap] = Convert.ToInt32(this.Thermostat.Humidity);
          }
          else if (cap == (int)(isy_thermostat_cap_t.ISY_TH_HEATSETPOINT))
          {
            // Stored halved like the temperature: "136" leaves m_st "68" and m_value 68.
            this.Thermostat.HeatSetPoint = double.Parse(value);
            m_st[cap] = this.Thermostat.HeatSetPoint.ToString();
            this.m_value[cap] = Convert.ToInt32(this.Thermostat.HeatSetPoint);
          }
          else if (cap == (int)(isy_thermostat_cap_t.ISY_TH_COOLSETPOINT))
          {
            this.Thermostat.CoolSetPoint = double.Parse(value);
            m_st[cap] = this.Thermostat.CoolSetPoint.ToString();
            this.m_value[cap] = Convert.ToInt32(this.Thermostat.CoolSetPoint);
          }
          else if (cap == (int)(isy_thermostat_cap_t.ISY_TH_MODE))
          {
            // The text slot gets the mode name, so "1" stores "Heat" in m_st and 1 in m_value.
            this.Thermostat.Mode = int.Parse(value);
            m_st[cap] = this.Thermostat.ModeName;
            this.m_value[cap] = this.Thermostat.Mode;
          }
          else if (cap == (int)(isy_thermostat_cap_t.ISY_TH_CALL))
          {
            this.Thermostat.HeatCoolState = int.Parse(value);
            m_st[cap] = this.Thermostat.StateName;
            this.m_value[cap] = this.Thermostat.HeatCoolState;
          }
          else if (cap == (int)(isy_thermostat_cap_t.ISY_TH_FAN))
          {
            this.Thermostat.Fan = int.Parse(value);
            m_st[cap] = this.Thermostat.FanModeName;
            this.m_value[cap] = this.Thermostat.Fan;
          }
        }
        catch
        {
          // Covers failures from both double.Parse and int.Parse; the timestamp is still refreshed
          // below.
          isy_logger.WriteEntry("node: Failed to parse " + value);
        }
      }
      else if (this.category == insteon_type_t.TYPE_CLIMATE_SUB)
      {
        // The text is stored before parsing, so a non-integer value keeps the new text but leaves
        // the old integer in m_value.
        try
        {
          this.m_st[cap] = value;
          this.m_value[cap] = int.Parse(value);
        }
        catch
        {
          isy_logger.WriteEntry("node: Failed to parse " + value);
        }
      }
      else
      {
        // Any text is accepted; "255" gives m_value 255, while "72.5" or "" leave m_value at 0.
        m_st[cap] = value;

        try
        {
          // Int32.Parse with the current culture; for a two-slot meter node this integer is what
          // ToString formats.
          m_value[cap] = Int32.Parse(m_st[cap]);
        }
        catch
        {
          m_value[cap] = 0;
        }
      }
      // Refreshed on every call, whether or not the value parsed.
      m_timestamp = DateTime.Now;
    }

    /// <summary>
    /// Warns on multi-capability nodes and returns slot 0's integer.
    /// </summary>
    public int CurrentValue
    {
      get
      {
        if (m_capabilities > 1)
        {
          isy_logger.WriteEntry("*WARNING* Getting value for multi-capability device without specifying the capability.");
        }
        return (this.m_value[this.m_capability]);
      }
    }

    /// <summary>
    /// Out-of-range capabilities fall back to slot 0 without logging, unlike GetStatus and GetID.
    /// </summary>
    public int Value(int cap)
    {
      if (cap >= this.Capabilities)
      {
        return (this.m_value[0]);
      }
      return (this.m_value[cap]);
    }

    /// <summary>
    /// Writes the raw value and reads back half of it, truncated to int: setting 141 reads back as
    /// 70.
    /// </summary>
    public int SetPoint
    {
      get { return (int) this.Thermostat.SetPoint; }
      set { this.Thermostat.SetPoint = value; }
    }

    /// <summary>
    /// Humidity passes through unchanged, but the getter drops any fraction: 45.7 reads as 45.
    /// </summary>
    public int Humidity		// Thermostat humidity setting - not that the ISY recognizes
    {
      get { return (int)this.Thermostat.Humidity; }
      set { this.Thermostat.Humidity = value; } 
    }

    public int ThermostatMode
    {
      get { return this.Thermostat.Mode; }
      set { this.Thermostat.Mode = value; }
    }

    public int FanMode
    {
      get { return this.Thermostat.Fan; }
      set { this.Thermostat.Fan = value; }
    }

    /// <summary>
    /// Only the exact text "on" stores "enabled"; anything else, including "On" and null, stores
    /// "disabled". A new node holds "" until this is set.
    /// </summary>
    public string ProgramState
    {
      get { return (m_pgm_state); }
      set
      {
        if (value == "on")
        {
          m_pgm_state = "enabled";
        }
        else
        {
          m_pgm_state = "disabled";
        }
      }
    }

    public bool Configured
    {
      get { return (m_configured); }
      set { m_configured = value; }
    }
    
    public int OnLevel
    {
      get { return (m_on_level); }
      set { m_on_level = value; }
    }

    /// <summary>
    /// The getter and setter work on the static m_location_compare, so a change through any node
    /// affects every node's CompareTo.
    /// </summary>
    public bool LocationCompare
    {
      get { return (m_location_compare); }
      set { m_location_compare = value; }
    }

    /// <summary>
    /// Text for the on-level column by category: thermostats show the raw value with " F", lighting
    /// shows a percent, weather nodes show the high temperature and energy nodes the meter-wide
    /// voltage.
    /// </summary>
    public string OnLevelStr
    {
      get
      {
        string s;
        switch (this.Category)
        {
          case insteon_type_t.TYPE_CLIMATE:
          case insteon_type_t.TYPE_CLIMATE_SUB:
            s = m_on_level.ToString() + " F";
            break;
          case insteon_type_t.TYPE_DIMMER:
          case insteon_type_t.TYPE_RELAY:
          case insteon_type_t.TYPE_SCENE:
          case insteon_type_t.TYPE_KEYPAD:
          case insteon_type_t.TYPE_KEYPAD_RELAY:
          case insteon_type_t.TYPE_SECURITY:
          case insteon_type_t.TYPE_X10:
          case insteon_type_t.TYPE_A10:
            // Same 0.39215686 scaling as ToString: an on level of 255 gives "100%" and 64 gives
            // "25%".
            int l = (int)(Math.Round((double)m_on_level * 0.39215686));
            s = l.ToString() + "%";
            break;
          case insteon_type_t.TYPE_CONTROLLER:
          case insteon_type_t.TYPE_IRRIGATION:
          case insteon_type_t.TYPE_PROGRAM:
            s = "N/A";
            break;
          case insteon_type_t.TYPE_WEATHER_MOD:
            double a = this.Weather.TemperatureHigh;
            // Uses the high temperature's own unit, so 80 with unit "F" gives "80F".
            s = a.ToString() + this.Weather.TemperatureHighUnit;
            break;
          case insteon_type_t.TYPE_ENERGY_MOD:
            // No unit is appended, only the number in the current culture.
            s = this.ElectricMeter.Volts.ToString();
            break;
          default:
            s = m_on_level.ToString();
            break;
        }
        return (s);
      }
    }

    public int RampRate
    {
      get { return (m_ramp_rate); }
      set { m_ramp_rate = value; }
    }

    /// <summary>
    /// Ramp rate is shown raw for lighting; weather nodes show the low temperature and energy nodes
    /// the meter-wide current here instead.
    /// </summary>
    public string RampRateStr
    {
      get
      {
        string s;
        switch (this.Category)
        {
          case insteon_type_t.TYPE_CLIMATE:
          case insteon_type_t.TYPE_CLIMATE_SUB:
            s = m_ramp_rate.ToString() + " F";
            break;
          case insteon_type_t.TYPE_DIMMER:
          case insteon_type_t.TYPE_RELAY:
          case insteon_type_t.TYPE_SCENE:
          case insteon_type_t.TYPE_KEYPAD:
          case insteon_type_t.TYPE_KEYPAD_RELAY:
          case insteon_type_t.TYPE_SECURITY:
            s = m_ramp_rate.ToString();
            break;
          case insteon_type_t.TYPE_CONTROLLER:
          case insteon_type_t.TYPE_IRRIGATION:
          case insteon_type_t.TYPE_PROGRAM:
            s = "N/A";
            break;
          case insteon_type_t.TYPE_WEATHER_MOD:
            // Uses the low temperature's own unit slot.
            double a = this.Weather.TemperatureLow;
            s = a.ToString() + this.Weather.TemperatureLowUnit;
            break;
          case insteon_type_t.TYPE_ENERGY_MOD:
            // Like OnLevelStr's voltage, this is the number alone without a unit.
            s = this.ElectricMeter.Amps.ToString();
            break;
          default:
            s = m_ramp_rate.ToString();
            break;
        }

        return (s);
      }
    }

    /// <summary>
    /// Every assignment reruns SetType, so assigning a thermostat or two-slot meter type again
    /// rebuilds the arrays and clears all statuses and ids.
    /// </summary>
    public string Type
    {
      get { return (m_type); }
      set
      {
        m_type = value;
        this.SetType();
      }
    }

    /// <summary>
    /// TYPE_UNKNOWN until Type is first assigned.
    /// </summary>
    public insteon_type_t Category
    {
      get { return (category); }
    }

    public string ElkID
    {
      get { return (m_elk_id); }
      set { m_elk_id = value; }
    }

    public string Group
    {
      get { return (m_group); }
      set { m_group = value; }
    }

    public int Flag
    {
      get { return (m_flag); }
      set { m_flag = value; }
    }

    /// <summary>
    /// Same field as ElkID, so setting either changes both.
    /// </summary>
    public string Key
    {
      get { return (m_elk_id); }
      set { m_elk_id = value; }
    }

    /// <summary>
    /// The setter changes only the count; the arrays keep their length until InitializeCapabilities
    /// replaces them.
    /// </summary>
    public int Capabilities
    {
      get { return (m_capabilities); }
      set { m_capabilities = value; }
    }

    /// <summary>
    /// Suffix that DisplayName appends; only thermostat and two-slot meter nodes get one, and
    /// capability 0 of a thermostat gets none.
    /// </summary>
    private string CapabilityName(int cap)
    {
      switch ( this.Category )
      {
        case insteon_type_t.TYPE_CLIMATE:
          switch ((isy_thermostat_cap_t)cap)
          {
            case isy_thermostat_cap_t.ISY_TH_TEMPERATURE:
              return ("");
            case isy_thermostat_cap_t.ISY_TH_HEATSETPOINT:
              return (" - HSP");
            case isy_thermostat_cap_t.ISY_TH_COOLSETPOINT:
              return (" - CSP");
            case isy_thermostat_cap_t.ISY_TH_HUMIDITY:
              return (" - HUM");
            case isy_thermostat_cap_t.ISY_TH_MODE:
              return (" - Mode");
            case isy_thermostat_cap_t.ISY_TH_CALL:
              return (" - State");
            case isy_thermostat_cap_t.ISY_TH_FAN:
              return (" - Fan");
            default:
              return ("");
          }
        case insteon_type_t.TYPE_IMETER_SOLO:
          switch ((isy_power_cap_t)cap)
          {
            case isy_power_cap_t.ISY_POWER_CPW:
              return (" - CPW");
            case isy_power_cap_t.ISY_POWER_TPW:
              return (" - TPW");
            default:
              return ("");
          }
        default:
          break;
      }
      return ("");
    }

    /// <summary>
    /// A capability at or above the count is logged and replaced by 0, as in GetStatus.
    /// </summary>
    public int GetID(int cap)
    {
      if (cap >= m_capabilities)
      {
        isy_logger.WriteEntry("*WARNING*  Trying to use capability " + cap.ToString() + ", for device " + this.Name);
        cap = 0;
      }

      return (this.m_id[cap]);
    }

    /// <summary>
    /// Not bounds-checked: cap must be below the array length, which is 7 on a new node and 1, 2 or
    /// 7 after SetType resizes; a larger cap throws IndexOutOfRangeException.
    /// </summary>
    public void SetID(int cap, int id)
    {
      this.m_id[cap] = id;
    }

    public string Location
    {
      get { return (this.m_location); }
      set { this.m_location = value; }
    }

    public string Location2
    {
      get { return (this.m_location2); }
      set { this.m_location2 = value; }
    }

    public string ParentFolder
    {
      get { return (this.m_parent_folder); }
      set { this.m_parent_folder = value; }
    }

    public string Folder
    {
      get { return (this.m_folder); }
      set { this.m_folder = value; }
    }

    public bool Enabled
    {
      get { return (this.m_enabled); }
      set { this.m_enabled = value; }
    }

    public int index
    {
      get { return (this.m_index); }
      set { this.m_index = value; }
    }

    /// <summary>
    /// Uses cap directly against m_st, without the fallback GetStatus applies, so cap must be below
    /// the array length.
    /// </summary>
    public string Info(int cap)
    {
      if (this.m_group != "")
      {
        return (this.m_name + "{" + this.m_group + ") " + this.m_address + " " + this.m_st[cap]);
      }
      return (this.m_name + " " + this.m_address + " " + this.m_st[cap]);
    }

    /// <summary>
    /// Time of construction, or of the last SetStatus call.
    /// </summary>
    public DateTime TimeStamp
    {
      get { return (this.m_timestamp); }
    }

    public ISY_DEVICE_CLASS DeviceClass
    {
      get { return (this.m_device_class); }
      set { this.m_device_class = value; }
    }

    public int Wattage
    {
      get { return (this.m_wattage); }
      set { this.m_wattage = value; }
    }

    public int DCPeriod
    {
      get { return (this.m_dc_period); }
      set { this.m_dc_period = value; }
    }

    /// <summary>
    /// Only the first m_capabilities ids are searched. A node built with the default constructor
    /// has id 0 in slot 0, so MatchID(0) is true for it, while the char constructor starts slot 0
    /// at -1.
    /// </summary>
    public bool MatchID(int id)
    {
      for (int i = 0; i < m_capabilities; i++)
      {
        if (m_id[i] == id)
        {
          return (true);
        }
      }
      return (false);
    }
    #endregion name, category, compare and addressing

    #region linking method group

    /// <summary>
    /// Links are appended without checking for duplicates; IsMember and MemberLevel stop at the
    /// first record with a matching address.
    /// </summary>
    public void Add(string value, int ol, int rr)
    {
      profile p = new profile(value, ol, rr);
      m_links.Add(p);
    }
    #endregion linking method group

    #region isy search, children and device information methods

    /// <summary>
    /// Name matching upper-cases both sides, so it ignores case; address matching upper-cases only
    /// the query, so a stored address must be upper-case to match. A null query throws inside both
    /// try blocks, is logged twice and returns false.
    /// </summary>
    public bool match(string value)
    {
      // Returns a match on name OR address
      try
      {
        // ToUpper uses the current culture.
        if (value.ToUpper() == this.m_name.ToUpper())
        {
          return (true);
        }
      }
      catch
      {
        isy_logger.WriteEntry("match: name matching failure");
      }

      try
      {
        // The stored address is compared as is, without upper-casing.
        if (value.ToUpper() == this.m_address)
        {
          return (true);
        }
      }
      catch
      {
        isy_logger.WriteEntry("match: address matching failure");
      }
      return (false);
    }

    /// <summary>
    /// Plain string equality: case-sensitive and exact, unlike match.
    /// </summary>
    public bool IsMember(string addr)
    {
      foreach (profile p in m_links)
      {
        if (p.Address == addr)
        {
          return (true);
        }
      }
      return (false);
    }

    /// <summary>
    /// Returns addresses in the order Add stored them; a node with no links gets an empty array,
    /// never null.
    /// </summary>
    public string[] Members()
    {
      string[] members;
      int i = 0;

      if (m_links.Count > 0)
      {
        members = new string[m_links.Count];
        foreach (profile p in m_links)
        {
          members[i++] = p.Address;
        }
        return (members);
      }

      // Returns an empty array, so callers can loop over the result without a null check.
      members = new string[0];
      return (members);
    }

    /// <summary>
    /// Returns the on level from the first link with this exact address, or -1 when the address is
    /// not linked.
    /// </summary>
    public int MemberLevel(string addr)
    {
      foreach (profile p in m_links)
      {
        if (p.Address == addr)
        {
          return p.OnLevel;
        }
      }
      return ((int) -1);
    }
    #endregion isy search, children and device information methods

    #region compare methods, IcomparableTo, CompareTo and CompareToLoc

    // Variable is used to determine whether or not we should include folder and location information.
    // This is useful when sorting, i.e. managing the displayed elements in treeviews
    // The default is false, need to check this member variable before comparing

    public int CompareTo(Object obj)
    {
      // Uses culture-sensitive string.Compare. With LocationCompare on, "Bedroom Lamp" sorts
      // before "Kitchen Lamp" whatever the names are.
      if (obj is node)
      {
        node temp = (node) obj;
        // Reads the shared static flag, so all nodes sort the same way at any moment.
        if (m_location_compare)
        {
          return (string.Compare(m_location + " " + m_name, temp.Location + " " + temp.Name));
        }
        else
        {
          return (string.Compare(this.m_name, temp.Name));
        }
      }
      // Anything that is not a node, null included, throws ArgumentException.
      throw new ArgumentException("Object is not of type node.");
    }

    /// <summary>
    /// Always puts location first, whatever LocationCompare is set to.
    /// </summary>
    public int CompareToLoc(Object obj)
    {
      if (obj is node)
      {
        node temp = (node)obj;
        return (string.Compare(this.m_location + " " + this.m_name, temp.Location + " " + temp.Name));
      }
      throw new ArgumentException("Object is not of type node.");
    }

    #endregion comparison

    #region derived virtual device string

    /// Derived virtual device string
    /// Using the deviceinfo string data, we can derive the actual device 
    /// name that Insteon/UPB assigns that device type.  Rather than use 
    /// the model number as a descriptor, we want to use the actual model
    /// name that INSTEON uses to describe the device.  The following string
    /// has been pulled from various documents on the INSTEON website and
    /// makes use of the hardware version that is provided from the INSTEON
    /// bus.
    ///
    /// Since this number is purely an Insteon specific attribute, I made
    /// this a function rather than effecting the data structure in the
    /// insync program with this minor difference.
    public string DeviceString()
    {
      // Turns the dotted Type into a model name with a version. Needs at least three fields with
      // an integer third field, because the version is parsed before any family is checked, even
      // for families that do not print it.
      string[] x = new string[4];

      // A Type with no dot, including "", returns "Scene", matching SetType's choice of
      // TYPE_SCENE.
      if (!this.Type.Contains("."))
      {
        return ("Scene");
      }

      x = this.Type.Split('.');
      // The third field's upper four bits give the major version and the lower four the minor:
      // "65" is 0x41, so major = 4 and minor = 1.
      int major = ((Int32.Parse(x[2]) & 0xf0) >> 4);
      int minor = (Int32.Parse(x[2]) & 0x0f);
      // For "65" this builds " V4.1". A missing third field throws IndexOutOfRangeException and a
      // non-integer one FormatException.
      string ver = " V" + major.ToString() + "." + minor.ToString();

      // First field picks the family and second field the model. An unlisted model returns the
      // family text, the version and the second field in brackets, e.g. "1.99.65" gives "Unknown
      // dimmer device V4.1(99)".
      if (x[0] == "0")		// Controller
      {
        switch (x[1])
        {
          case "0":
            return ("ControLinc 2430" + ver);
          case "4":
            return ("ControLinc 2430" + ver);
          case "5":
            return ("RemoteLinc 2440" + ver);
          case "6":
            return ("Icon Tabletop Controller 2830" + ver);
          case "8":
            return ("EZBridge/EZServer" + ver);
          case "9":
            return ("SignaLinc RF Signal Enhancer 2442" + ver);
          case "10":
            return ("Balboa Instrument's Poolux LCD Controller" + ver);
          case "11":
            return ("Access Point 2443" + ver);
          case "12":
            return ("IES Color Touchscreen" + ver);
          case "13":
            return ("SmartLabs KeyFOB" + ver);
          case "15":
            return ("RemoteLinc EZ" + ver);
          default:
            return ("Unknown control device" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "1")		// Dimmable Lighting
      {
        switch (x[1])
        {
          case "0":
            return ("LampLinc V2 2456D3" + ver);
          case "1":
            return ("SwitchLinc V2 Dimmer 600W 2476D" + ver);
          case "2":
            return ("In-LineLinc Dimmer 2475D" + ver);
          case "3":
            return ("Icon Switch Dimmer 2876D" + ver);
          case "4":
            return ("SwitchLinc V2 Dimmer 1000W 2476DH" + ver);
          case "5":
            return ("KeypadLinc Dimmer Countdown Timer 2484DWH8" + ver);
          case "6":
            return ("LampLinc 2-Pin 2456D2" + ver);
          case "7":
            return ("Icon LampLinc V2 2-Pin 2856D2" + ver);
          case "8":
            return ("SwitchLinc Dimmer count-down Timer 2484DWH8" + ver);
          case "9":
            return ("KeypadLinc Dimmer 2486D" + ver);
          case "10":
            return ("Icon In-Wall Controller 2886D" + ver);
          case "11":
            return ("Access point LampLinc 2458D3" + ver);
          case "12":
            return ("KeypadLinc Dimmer - 8 Button 2486DWH8" + ver);
          case "13":
            return ("SocketLinc 2454D" + ver);
          case "14":
            return ("LampLinc Dimmer, Dual-Band 2457D2" + ver);
          case "19":
            return ("Icon SwitchLinc Dimmer 2676D-B" + ver);
          case "23":
            return ("ToggleLinc Dimmer 2466DX" + ver);
          case "24":
            return ("Icon SL Dimmer Inline Companion 2474D" + ver);
          case "25":
            return ("SwitchLinc 600W with beeper 2476D" + ver);
          case "26":
            return ("In-LineLinc Dimmer with beeper 2475D" + ver);
          case "27":
            return ("KeypadLinc 6-button Dimmer 2486DWH6" + ver);
          case "28":
            return ("KeypadLinc 8-button Dimmer 2486DWH8" + ver);
          case "29":
            return ("SwitchLinc Dimmer 1000W with beeper 2476D" + ver);
          case "30":
            return ("Icon Dimmer 2876DB" + ver);
          case "31":
            return ("ToggleLinc Dimmer with beeper 2466DX" + ver);
          case "32":
            return ("SwitchLinc Dimmer Dual-Band 2477D" + ver);
          case "34":
            return ("LampLinc Dimmer 2-pin 2456D2X" + ver);
          case "35":
            return ("LampLinc Dual-Band EZ 2457D2EZ" + ver);
          case "36":
            return ("SwitchLinc Dual-Band 2 wire Dimmer 2474DWH" + ver);
          case "38":
            return ("LampLinc 2-pin 2457D2X" + ver);
          default:
            return ("Unknown dimmer device" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "2")		// Relay
      {
        switch (x[1])
        {
          case "5":
            return ("KeypadLinc Relay 8-Button 2486SWH8" + ver);
          case "6":
            return ("Outdoor ApplianceLinc 2456S3E" + ver);
          case "7":
            return ("TimerLinc 2456S3" + ver);
          case "8":
            return ("OutletLinc 2473S" + ver);
          case "9":
            return ("ApplianceLinc 2456S3" + ver);
          case "10":
            return ("SwitchLinc Relay 2476S" + ver);
          case "11":
            return ("Icon On Off Switch 2876S" + ver);
          case "12":
            return ("Icon Appliance Adapter 2856S3" + ver);
          case "13":
            return ("ToggleLinc Relay 2466S" + ver);
          case "14":
            return ("SwitchLinc Relay Countdown timer 2466ST" + ver);
          case "15":
            return ("KeypadLinc On/Off Switch 2486SWH6" + ver);
          case "16":
            return ("In-LineLinc Relay 2475D" + ver);
          case "17":
            return ("EZSwitch30 (240v, 30A load controller)" + ver);
          case "18":
            return ("Icon SL Relay Inline Companion" + ver);
          case "19":
            return ("Icon SwitchLinc Relay 2676R-B" + ver);
          case "20":
            return ("In-LineLinc Relay with Sense 2475S2" + ver);
          case "21":
            return ("SwitchLinc Relay with Sense 2476SS" + ver);
          case "22":
            return ("Icon On/Off Switch 2876S" + ver);
          case "23":
            return ("Icon Appliance Adapter 3-pin 2856S3" + ver);
          case "24":
            return ("SwitchLinc 220V Weatherproof 2494S220" + ver);
          case "25":
            return ("SwitchLinc 220V Weatherproof with beeper 2494S220" + ver);
          case "26":
            return ("ToggleLinc Relay with beeper 2466Sx" + ver);
          case "27":
            return ("OutletLinc with beeper 2473S" + ver);
          case "28":
            return ("SwitchLinc Relay 3-wire 2476S" + ver);
          default:
            return ("Unknown Lighting Control" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "3")		// Network Bridging
      {
        switch (x[1])
        {
          default:
            return ("Network Bridge" + ver);
        }
      }
      else if (x[0] == "4")		// Irrigation Control
      {
        switch (x[1])
        {
          case "0":
            return ("EZFlora Sprinkler Controller" + ver);
          default:
            return ("Irrigation Control" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "5")		// Climate Control
      {
        switch (x[1])
        {
          case "0":
            return ("Broan SMSC080 Exhaust Fan" + ver);
          case "1":
            return ("Compacta EZTherm" + ver);
          case "2":
            return ("Broan SMSC110 Exhaust Fan" + ver);
          case "3":
            return ("INSTEON Thermostat Adapter 2441V" + ver);
          case "4":
            return ("Compacta EZThermx Thermostat" + ver);
          case "5":
            return ("Broan, Venmar, BEST Rangehoods" + ver);
          case "6":
            return ("Broan SmartSense Make-up Damper" + ver);
          default:
            return ("Climate Control" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "6")		// Pool & Spa Control
      {
        switch (x[1])
        {
          case "0":
            return ("Compacta EZPool" + ver);
          case "1":
            return ("Low-end pool controller" + ver);
          case "2":
            return ("Mid-range pool controller" + ver);
          case "3":
            return ("Next generation pool controller" + ver);
          default:
            return ("Pool & Spa Control" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "7")		// Sensors/Switches, Accessory Controls
      {
        switch (x[1])
        {
          case "0":
            return ("INSTEON IOLinc 2450" + ver);
          case "1":
            return ("Compacta EZSns1W Sensor Module" + ver);
          case "2":
            return ("Compacta EZIO8T I/O Module" + ver);
          case "3":
            return ("Compacta EZIO2x4 #5010D I/O Modle" + ver);
          case "4":
            return ("Compacta EZIO8SA I/O Module" + ver);
          case "5":
            return ("Compacta EZSnsRF #5010E RF Module" + ver);
          case "6":
            return ("Compacta EZISnsRf Sensor Module" + ver);
          case "7":
            return ("EZIO6I (6 input)" + ver);
          case "8":
            return ("EZIO4O (4 output)" + ver);
          case "9":
            return ("SynchroLinc 2423A5" + ver);
          default:
            return ("Sensor / Actuator" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "8")		// Home Automation - gateway into home theater area
      {
        switch (x[1])
        {
          default:
            return ("Home Entertainment" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "9")		// Energy Management
      {
        switch (x[1])
        {
          case "0":
            return ("Compacta EZEnergy" + ver);
          case "1":
            return ("OnSitePro Leak Detector" + ver);
          case "2":
            return ("OnSitePro Control Valve" + ver);
          case "3":
            return ("Energy Inc. TED 5000 MTU" + ver);
          case "4":
            return ("Energy Inc. TED 5000 Gateway" + ver);
          case "5":
            return ("Energy Inc. TED 5000 Gateway" + ver);
          case "6":
            return ("Energy Inc. TED 3000 MTU" + ver);
          case "7":
            return ("iMeter Solo 2423A1" + ver);
          case "10":
            return ("240V 30A Load Controller NO 2477SA1" + ver);
          case "11":
            return ("240V 30A Load Controller NC 2477SA2" + ver);
          default:
            return ("Energy Management" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "10")		// Applicance Control
      {
        switch (x[1])
        {
          default:
            return ("Built-in Appliance Control" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "11")		// Plumbing
      {
        switch (x[1])
        {
          default:
            return ("Plumbing" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "12")		// Communication
      {
        switch (x[1])
        {
          default:
            return ("Communication" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "13")		// Computer Control
      {
        switch (x[1])
        {
          default:
            return ("Computer Control" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "14")		// Window Coverings
      {
        switch (x[1])
        {
          case "0":
            return ("Somfy Drape Controller RF Bridge" + ver);
          default:
            return ("Window Coverings" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "15")		// Access Control
      {
        switch (x[1])
        {
          case "0":
            return ("Weiland Doors' Central Drive Controller" + ver);
          case "1":
            return ("Weiland Doors' Secondary Drive" + ver);
          case "2":
            return ("Weiland Doors' Assist Drive" + ver);
          case "3":
            return ("Weiland Doors' Elevation Drive" + ver);
          case "4":
            return ("GarageHawk Garage Unit" + ver);
          case "5":
            return ("GarageHawk Remote Unit" + ver);
          case "6":
            return ("MorningLinc 2458A1" + ver);
          default:
            return ("Access Control" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "16")		// Security, Safety & Emergency
      {
        switch (x[1])
        {
          case "0":
            return ("First Alert ONELink RF Bridge" + ver);
          case "1":
            return ("Motion Sensor 2420M" + ver);
          case "2":
            return ("TriggerLinc 2421" + ver);
          default:
            return ("Security" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "17")		// Surveillance
      {
        switch (x[1])
        {
          default:
            return ("Surveillance" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "18")		// Automotive
      {
        switch (x[1])
        {
          default:
            return ("Automotive" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "19")		// Pet Care
      {
        switch (x[1])
        {
          default:
            return ("Pet Care" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "20")		// Toys
      {
        switch (x[1])
        {
          default:
            return ("Toys" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "21")		// Timekeeping
      {
        switch (x[1])
        {
          default:
            return ("Timekeeping" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "22")		// Holiday
      {
        switch (x[1])
        {
          default:
            return ("Holiday" + ver + "(" + x[1] + ")");
        }
      }
      else if (x[0] == "100")		// ISY Programs
      {
        // Programs return a fixed name; the version parsed above is not used.
        return ("Program");
      }
      else if (x[0] == "113")		// X10 Commands
      {
        switch (x[1])
        {
          case "1":
            return ("Generic X10 device");
          case "2":
            return ("Generic A10 device");
          case "3":
            return ("120/208VAC Split-Single Phase Coupler Repeater");
          case "4":
            return ("120/240VAC Split-Single Phase Coupler Repeater");
          case "5":
            return ("240/415VAC Split-Single Phase Coupler Repeater");
          case "6":
            return ("120/240VAC Split Single Phase High Leg Delta Coupler-Repeater");
          case "7":
            return ("277/480VAC Split-Single Phase Coupler Repeater");
          case "8":
            return ("120/208VAC 30A Box Mount Receiver");
          case "9":
            return ("240VAC 50/60Hz Box Mount Receiver");
          case "10":
            return ("277/480VAC Box Mount Receiver");
          case "11":
            return ("120VAC 300W Single Inductive Dimmer with Multi-Tap Feature");
          case "12":
            return ("120VAC 20A Isolated Contact Relay Fixure Receiver");
          case "13":
            return ("208/240VAC 20A Isolated Contact Relay Fixure Receiver");
          case "14":
            return ("208/240VAC 20A Isolated Contact Relay Fixure Receiver DIN Rail");
          case "15":
            return ("277VAC 20A Isolated Contact Relay Fixure Receiver");
          case "16":
            return ("120VAC 20A Transceiver to Four 20A Relay Outputs");
          case "17":
            return ("240VAC 50Hz 20A Transceiver to Four 20A Relay Outputs");
          case "18":
            return ("277VAC 20A Transceiver to Four 20A Relay Outputs");
          case "19":
            return ("120VAC 20A Transceiver Single address to Four 20A Relay Outputs");
          case "20":
            return ("240VAC 20A Transceiver Single address to Four 20A Relay Outputs");
          case "21":
            return ("277VAC 20A Transceiver Single address to Four 20A Relay Outputs");
          case "22":
            return ("120VAC Dual Address Receiver to Two 20A Relay Pair Outputs");
          case "23":
            return ("120VAC 15A Plug-In Relay Receiver");
          case "24":
            return ("120VAC 20A Wall Switch Receiver");
          case "25":
            return ("240VAC 20A Wall Switch Receiver");
          case "26":
            return ("277VAC 20A Wall Switch Receiver");
          case "27":
            return ("120VAC 15A Wall Switch Receiver");
          case "28":
            return ("120VAC 6 Channel Dry Contact Interface Transmitter");
          case "29":
            return ("208/240VAC 6 Channel Dry Contact Interface Transmitter");
          case "30":
            return ("277VAC 6 Channel Dry Contact Interface Transmitter");
          case "31":
            return ("120VAC 8 Button Wall Mounted Transmitter/Controller");
          case "32":
            return ("208/240VAC 8 Button Wall Mounted Transmitter/Controller");
          case "33":
            return ("277VAC 8 Button Wall Mounted Transmitter/Controller");
          case "34":
            return ("120VAC 50Hz PCC Hotel Room Unitary HVAC Control");
          case "35":
            return ("240VAC 50Hz Hotel Room Unitary HVAC Control");
          case "36":
            return ("120VAC RS232 to A10 Powerline Control DB-9");
          case "37":
            return ("120VAC RS232 to A10 Powerline Control RJ");
          case "38":
            return ("240VAC RS232 to A10 Powerline Control");
          case "39":
            return ("230VAC 50/60Hz RS232 to A10 Powerline Control");
          case "40":
            return ("230VAC 50/60Hz RS232 to A10 Powerline Control");
          case "41":
            return ("230VAC 50/60Hz RS232 to A10 Powerline Control DB-9");
          case "42":
            return ("230VAC 50/60Hz RS232 to A10 Powerline Control RJ");
          case "43":
            return ("120VAC 2-Button Wall Mounted Transmitter with Multi-Tap Control");
          case "44":
            return ("227VAC 2-Button Wall Mounted Transmitter with Multi-Tap Control");
          case "45":
            return ("120VAC 8-Button Wall Mounted Transmitter");
          case "46":
            return ("208/240VAC 8-Button Wall Mounted Transmitter");
          case "47":
            return ("277VAC 8-Button Wall Mounted Transmitter");
          default:
            // Unlisted second fields here give the generic name without the number or version.
            return ("Generic X10 device");
        }
      }
      else if (x[0] == "500")		// extended device module types
      {
        switch (x[1])
        {
          case "10":
            return "Electricity Meter";
          case "11":
            return "WeatherBug";
          case "6":
            return "Flex Your Power";
          default:
            return ("ISY Module");
        }
      }
      else if (x[0] == "600")
      {
        return ("NetworkResource");
      }
      else if (x[0] == "700")
      {
        switch (x[1])
        {
          case "1":
            return ("Integer Variable");
          case "2":
            return ("State Variable");
          default:
            return ("Variable");
        }
      }
      // First fields not listed above, e.g. "23", return the raw Type string.
      return (m_type);
    }

    #endregion derived virtual device string

    #region private methods

    /// <summary>
    /// Replaces all three arrays with new ones of length caps, so any earlier statuses, values and
    /// ids are discarded, and resets the current capability and the count. SetType calls it with 7,
    /// 1 or 2.
    /// </summary>
    private void InitializeCapabilities(int caps)
    {
      m_capability = 0;
      // New arrays rather than resized ones, so nothing from the previous arrays survives.
      m_id = new int[caps];
      m_st = new string[caps];
      m_value = new int[caps];

      // Unlike the constructors, which leave string slots 1 to 6 null, every slot here starts at
      // "0", so ToString and GetStatus never meet a null status in a resized node.
      for (int i = 0; i < caps; i++)
      {
        m_id[i] = 0;
        m_st[i] = "0";
        m_value[i] = 0;
      }
      m_capabilities = caps;
    }

    #endregion private methods
  }
}
