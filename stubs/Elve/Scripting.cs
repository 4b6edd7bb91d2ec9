// Stand-in for the Elve host's script types (see Driver.cs): values that hold what they are given,
// and arrays that keep their items by index.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CodecoreTechnologies.Elve.DriverFramework.Scripting
{
    public interface IScriptObject { }

    public interface IScriptArray : IScriptObject
    {
        IScriptObject this[int index] { get; }
        int[] Indexes { get; }
    }

    public enum ScriptObjectInvokeResult
    {
        Success,
        NotFound
    }

    public class ScriptString : IScriptObject
    {
        private string m_value;

        public ScriptString() : this("") { }

        public ScriptString(string value)
        {
            m_value = value;
        }

        public int ToPrimitiveInt32()
        {
            return int.Parse(m_value);
        }

        public override string ToString()
        {
            return m_value;
        }
    }

    public class ScriptNumber : IScriptObject
    {
        private double m_value;

        public ScriptNumber() : this(0) { }

        public ScriptNumber(double value)
        {
            m_value = value;
        }

        public int ToPrimitiveInt32()
        {
            return Convert.ToInt32(m_value);
        }

        public static explicit operator double(ScriptNumber number)
        {
            return number.m_value;
        }

        public override string ToString()
        {
            return m_value.ToString();
        }
    }

    public class ScriptBoolean : IScriptObject
    {
        private bool m_value;

        public ScriptBoolean(bool value)
        {
            m_value = value;
        }

        public override string ToString()
        {
            return m_value.ToString();
        }
    }

    /// <summary>
    /// Items by index; an index with no item reads as null.
    /// </summary>
    public abstract class ScriptArray : IScriptArray
    {
        private SortedDictionary<int, IScriptObject> m_items = new SortedDictionary<int, IScriptObject>();

        public IScriptObject this[int index]
        {
            get
            {
                IScriptObject item;
                m_items.TryGetValue(index, out item);
                return item;
            }
        }

        public int[] Indexes
        {
            get { return m_items.Keys.ToArray(); }
        }

        public void SetItemInternal(int index, IScriptObject item)
        {
            m_items[index] = item;
        }
    }

    public class ScriptArrayMarshalByValue : ScriptArray
    {
        public ScriptArrayMarshalByValue() { }

        public ScriptArrayMarshalByValue(bool first, bool second) { }
    }

    public class ScriptArrayMarshalByReference : ScriptArray
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ScriptObjectPropertyAttribute : Attribute
    {
        public ScriptObjectPropertyAttribute(string name, string description) { }
        public ScriptObjectPropertyAttribute(string name, string description, double min, double max) { }
        public ScriptObjectPropertyAttribute(string name, string description, string getText, string setText) { }
        public ScriptObjectPropertyAttribute(string name, string description, double min, double max, string getText, string setText) { }
        public ScriptObjectPropertyAttribute(string name, string description, string getText, string setText, Type setType, double min, double max, string namesProperty) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ScriptObjectMethodAttribute : Attribute
    {
        public ScriptObjectMethodAttribute(string name, string description, string text) { }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ScriptObjectMethodParameterAttribute : Attribute
    {
        public ScriptObjectMethodParameterAttribute(string name, string description) { }
        public ScriptObjectMethodParameterAttribute(string name, string description, double min, double max) { }
        public ScriptObjectMethodParameterAttribute(string name, string description, double[] values, string[] names) { }
    }
}
