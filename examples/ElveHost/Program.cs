// Plays the Elve host's part in starting this driver: it creates ISY99Driver, applies its
// settings, starts it, runs script calls against it and stops it.
//   ElveHost Setting=value... call...
// where a call is Name (print a property), Name[i]=v (set an array item), Name:a,b (call a
// method) or sleep:N (wait N seconds while notifications and events print).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CodecoreTechnologies.Elve.DriverFramework;
using CodecoreTechnologies.Elve.DriverFramework.Scripting;
using ISYDriver;

namespace ElveHost
{
    /// <summary>
    /// Reads its whole job from the command line: Main applies the leading settings and starts the
    /// driver, then passes each later argument to Run, which turns text values into script objects
    /// through ToScript.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Returns 0 even when calls fail, because each failure is printed rather than ended on.
        /// </summary>
        static int Main(string[] args)
        {
            ISY99Driver driver = new ISY99Driver();
            driver.LocalDeviceDataDirectoryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

            // Both loops share next: settings stop at the first argument that is not a known
            // setting, and calls start from there; for "Host=h Lights", next is 1 after the loop
            // if Host is a setting.
            int next = 0;
            PropertyInfo setting;
            // The argument counts as a setting only if it holds "=", the text before its first "="
            // names a public property, and that property itself carries DriverSettingAttribute;
            // "Name[i]=v" fails the second test, so it is taken as a call.
            while (next < args.Length && args[next].Contains("=") &&
                   (setting = typeof(ISY99Driver).GetProperty(args[next].Split('=')[0])) != null &&
                   setting.IsDefined(typeof(DriverSettingAttribute), false))
            {
                // Everything after the first "=" is the value, so "Password=a=b" sets "a=b".
                string value = args[next].Substring(args[next].IndexOf('=') + 1);
                // A value that cannot convert to the property's type throws here, outside any
                // catch, before the driver starts.
                setting.SetValue(driver, Convert.ChangeType(value, setting.PropertyType, CultureInfo.InvariantCulture), null);
                next++;
            }

            // No config files are passed, and the start result is not checked, so the calls run
            // either way.
            driver.StartDriver(new Dictionary<string, byte[]>());

            for (; next < args.Length; next++)
            {
                try
                {
                    Run(driver, args[next]);
                }
                catch (Exception e)
                {
                    // Invoke wraps an exception thrown inside the driver in
                    // TargetInvocationException, so the inner message is the driver's own; one
                    // failing call does not stop the rest.
                    Console.WriteLine(args[next] + ": " + (e.InnerException ?? e).Message);
                }
            }

            driver.StopDriver();
            return 0;
        }

        /// <summary>
        /// The form is chosen by tests in this order: a "sleep:" prefix, any ":", then any "=",
        /// else a property read; so a set whose value holds ":" is taken as a method call.
        /// </summary>
        static void Run(ISY99Driver driver, string call)
        {
            if (call.StartsWith("sleep:"))
            {
                // N is in seconds and only this thread waits; text that is not a number throws
                // FormatException.
                Thread.Sleep(int.Parse(call.Substring(6)) * 1000);
            }
            else if (call.Contains(":"))
            {
                string name = call.Substring(0, call.IndexOf(':'));
                // Values split on commas, so no value can hold one; "SetLevel:3,50" gives "3" and
                // "50".
                string[] values = call.Substring(name.Length + 1).Split(',');
                // An unknown name gives null and fails on the next line; an overloaded name throws
                // AmbiguousMatchException.
                MethodInfo method = typeof(ISY99Driver).GetMethod(name);
                ParameterInfo[] parameters = method.GetParameters();
                object[] arguments = new object[parameters.Length];
                // Values match parameters by position: too few throws IndexOutOfRangeException,
                // extra ones are ignored.
                for (int i = 0; i < parameters.Length; i++)
                {
                    arguments[i] = ToScript(parameters[i].ParameterType, values[i]);
                }
                method.Invoke(driver, arguments);
                Console.WriteLine(call + " done");
            }
            else if (call.Contains("="))
            {
                // Name[i]=v sets the item through the array's own indexer, as a script does.
                string name = call.Substring(0, call.IndexOf('['));
                // For "Lights[3]=255" the name is "Lights" (6 characters), so the index text
                // starts at 7 and runs 8 - 6 - 1 = 1 character, giving 3.
                int index = int.Parse(call.Substring(name.Length + 1, call.IndexOf(']') - name.Length - 1));
                object array = typeof(ISY99Driver).GetProperty(name).GetValue(driver, null);
                PropertyInfo indexer = null;
                // Starts at the array's runtime type and climbs base types, looking at each level
                // alone, until one declares a public writable Item; if none does, type reaches
                // null and the next lookup throws.
                for (Type type = array.GetType(); indexer == null; type = type.BaseType)
                {
                    indexer = type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                                  .FirstOrDefault(p => p.Name == "Item" && p.CanWrite);
                }
                indexer.SetValue(array, ToScript(indexer.PropertyType, call.Substring(call.IndexOf('=') + 1)), new object[] { index });
                Console.WriteLine(call + " done");
            }
            else
            {
                IScriptObject result;
                // Goes through the driver's script entry point with an empty index, so an array
                // property comes back whole.
                if (driver.GetProperty(call, new object[0], out result) != ScriptObjectInvokeResult.Success)
                {
                    Console.WriteLine(call + ": no such property");
                }
                else if (result is IScriptArray)
                {
                    Console.WriteLine(call + ":");
                    // Prints only the indexes that hold an item, in the order Indexes gives them.
                    foreach (int i in ((IScriptArray)result).Indexes)
                    {
                        Console.WriteLine("  " + i + " = " + ((IScriptArray)result)[i]);
                    }
                }
                else
                {
                    Console.WriteLine(call + " = " + result);
                }
            }
        }

        /// <summary>
        /// ScriptNumber text is parsed with the invariant culture, so "21.5" works in any locale;
        /// bool.Parse ignores case; every other parameter type gets the raw text as a ScriptString.
        /// </summary>
        static IScriptObject ToScript(Type type, string text)
        {
            if (type == typeof(ScriptNumber))
            {
                return new ScriptNumber(double.Parse(text, CultureInfo.InvariantCulture));
            }
            if (type == typeof(ScriptBoolean))
            {
                return new ScriptBoolean(bool.Parse(text));
            }
            return new ScriptString(text);
        }
    }
}
