// Stand-in for the Elve host program, which loads this driver and cannot be had here. It holds
// only the driver framework types and members that the project calls, written from those calls,
// and does the host's plain work: it logs to the console, keeps a record of the property changes
// and device events that the driver reports, and finds script properties by name.
using System;
using System.Collections.Generic;
using System.Reflection;
using CodecoreTechnologies.Elve.Common.Logging;
using CodecoreTechnologies.Elve.DriverFramework.Scripting;

namespace CodecoreTechnologies.Elve.Common.Logging
{
    /// <summary>
    /// The host's log: each line goes to the console with its level and is kept for reading.
    /// </summary>
    public class Logger
    {
        private List<string> m_lines = new List<string>();

        public string[] Lines
        {
            get { lock (m_lines) return m_lines.ToArray(); }
        }

        public void Debug(string message) { Write("Debug", message); }
        public void Info(string message) { Write("Info", message); }
        public void Warning(string message) { Write("Warning", message); }
        public void Error(string message) { Write("Error", message); }
        public void Fatal(string message) { Write("Fatal", message); }

        private void Write(string level, string message)
        {
            string line = level + ": " + message;
            lock (m_lines) m_lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace CodecoreTechnologies.Elve.DriverFramework
{
    /// <summary>
    /// One change of a bound property, as the driver reported it.
    /// </summary>
    public class DevicePropertyChange
    {
        public string PropertyName;
        public object Index;
        public object Value;
    }

    /// <summary>
    /// One device event, as the driver raised it.
    /// </summary>
    public class RaisedDeviceEvent
    {
        public DriverEvent Event;
        public DriverEventParameterDictionary Parameters;
        public DriverEventArgDictionary Args;
    }

    public abstract class Driver
    {
        private List<DevicePropertyChange> m_changes = new List<DevicePropertyChange>();
        private List<RaisedDeviceEvent> m_events = new List<RaisedDeviceEvent>();

        /// <summary>
        /// As the host does when it creates a driver, each [DriverEvent] field gets an event named
        /// from its attribute.
        /// </summary>
        protected Driver()
        {
            Logger = new Logger();
            foreach (FieldInfo field in GetType().GetFields())
            {
                DriverEventAttribute attribute = (DriverEventAttribute)Attribute.GetCustomAttribute(field, typeof(DriverEventAttribute));
                if (attribute != null)
                {
                    field.SetValue(this, new DriverEvent(attribute.Name));
                }
            }
        }

        public Logger Logger { get; private set; }

        public string LocalDeviceDataDirectoryPath { get; set; }

        public DevicePropertyChange[] PropertyChanges
        {
            get { lock (m_changes) return m_changes.ToArray(); }
        }

        public RaisedDeviceEvent[] RaisedEvents
        {
            get { lock (m_events) return m_events.ToArray(); }
        }

        public abstract bool StartDriver(Dictionary<string, byte[]> configFileData);

        public abstract void StopDriver();

        /// <summary>
        /// Finds a public property by name; with an index, the item of the array it returns.
        /// </summary>
        public virtual ScriptObjectInvokeResult GetProperty(string propertyName, object[] index, out IScriptObject result)
        {
            result = null;
            PropertyInfo property = GetType().GetProperty(propertyName);
            if (property == null)
            {
                return ScriptObjectInvokeResult.NotFound;
            }
            result = (IScriptObject)property.GetValue(this, null);
            if (index != null && index.Length > 0 && result is IScriptArray)
            {
                result = ((IScriptArray)result)[Convert.ToInt32(index[0])];
            }
            return ScriptObjectInvokeResult.Success;
        }

        protected void DevicePropertyChangeNotification(string propertyName, object index, object value)
        {
            lock (m_changes) m_changes.Add(new DevicePropertyChange { PropertyName = propertyName, Index = index, Value = value });
            Console.WriteLine("Property " + propertyName + "[" + index + "] = " + value);
        }

        protected void DevicePropertyChangeNotification(string propertyName, object value)
        {
            lock (m_changes) m_changes.Add(new DevicePropertyChange { PropertyName = propertyName, Value = value });
            Console.WriteLine("Property " + propertyName + " = " + value);
        }

        protected void RaiseDeviceEvent(DriverEvent driverEvent, DriverEventParameterDictionary parameters, DriverEventArgDictionary args)
        {
            lock (m_events) m_events.Add(new RaisedDeviceEvent { Event = driverEvent, Parameters = parameters, Args = args });
            string line = "Event " + driverEvent.Name + ":";
            foreach (KeyValuePair<string, string> parameter in parameters)
            {
                line += " " + parameter.Key + "=" + parameter.Value;
            }
            line += " |";
            foreach (KeyValuePair<string, IScriptObject> arg in args)
            {
                line += " " + arg.Key + "=" + arg.Value;
            }
            Console.WriteLine(line);
        }
    }

    public class DriverEvent
    {
        public DriverEvent(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class DriverEventArgDictionary : Dictionary<string, IScriptObject>
    {
    }

    public class DriverEventParameterDictionary : Dictionary<string, string>
    {
        public void Add(string name, string value, bool isRequired)
        {
            this[name] = value;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class DriverEventAttribute : Attribute
    {
        public DriverEventAttribute(string name, string description)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class DriverEventArgAttribute : Attribute
    {
        public DriverEventArgAttribute(string name, string description, Type type) { }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class DriverEventParameterAttribute : Attribute
    {
        public DriverEventParameterAttribute(string name, string description, bool isRequired) { }
        public DriverEventParameterAttribute(string name, string description, string[] values, bool isRequired) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DriverSettingAttribute : Attribute
    {
        public DriverSettingAttribute(string name, string description, string defaultValue, bool isRequired) { }
        public DriverSettingAttribute(string name, string description, Type editor, string defaultValue, bool isRequired) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SupportsDriverPropertyBindingAttribute : Attribute
    {
        public SupportsDriverPropertyBindingAttribute(string name, string description) { }
    }
}

namespace CodecoreTechnologies.Elve.DriverFramework.DriverInterfaces
{
    public interface IClimateControlDriver { }
    public interface IWeatherDriver { }
    public interface ILightingAndElectricalDriver { }
}

namespace CodecoreTechnologies.Elve.DriverFramework.DeviceSettingEditors
{
    public class HiddenTextDriverSettingEditor { }
}
