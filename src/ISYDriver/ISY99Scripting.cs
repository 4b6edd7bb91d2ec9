/*
 * Exposes the driver's light and scene levels to scripts as arrays keyed by node ID. Both
 * constructors fill a cache from the driver's current node statuses, converting each raw level
 * through Level2Percent. Only the light array forwards writes to the driver.
 */
namespace ISYDriver {
    using System.Xml.Serialization;


    using System.Net.Sockets;
    using CodecoreTechnologies.Elve.DriverFramework;

    using ISYCommon;
    using CodecoreTechnologies.Elve.DriverFramework.Scripting;

    /// <summary>
    /// Script array of light levels, indexed by node id.
    /// </summary>
    public class ScriptLightLevelArray : ScriptArrayMarshalByReference
    {
        // Internal sref to parent driver
        ISY99Driver _parent;

        /// <summary>
        /// Initialize a new LightLevelArray
        /// </summary>
        public ScriptLightLevelArray(ISY99Driver parentDriver)
        {
            _parent = parentDriver;

            // Only dimmer, relay, keypad and keypad-relay nodes are loaded, so indexes for other
            // nodes are left unset.
            foreach (node n in _parent.GetNodes(new node.insteon_type_t[] { 
                                                     node.insteon_type_t.TYPE_DIMMER, 
                                                     node.insteon_type_t.TYPE_RELAY, 
                                                     node.insteon_type_t.TYPE_KEYPAD, 
                                                     node.insteon_type_t.TYPE_KEYPAD_RELAY }, true))
            {
                int index = _parent.GetID(n.Address);
                // Keeps the low 16 bits of the ID, so an ID of 0x12345 becomes index 0x2345.
                index = index & 0xffff;
                // int.Parse throws if a node's status is not an integer string, and that aborts
                // construction.
                SetItemInternal(index, new ScriptNumber(_parent.Level2Percent(int.Parse(n.Status))));
            }

        }

        /// <summary>
        /// Indexer into the array
        /// </summary>
        [ScriptObjectProperty("", "Gets or sets the light level for the specified index.", 0, 100)]
        public new ScriptNumber this[int index]
        {
            get
            {
                // Returns the cached value without querying the driver.
                return (ScriptNumber)base[index];
            }
            set
            {
                ScriptNumber indexOfTheNode = new ScriptNumber(index);
                // The driver is told first and the cache is updated after, so if SetLightLevel
                // throws, the stored level stays unchanged.
                _parent.SetLightLevel(indexOfTheNode, value);
                SetItemInternal(index, value);
            }
        }
    }

    /// <summary>
    /// The scene counterpart defines no indexer of its own, so nothing in this class forwards
    /// writes to the driver.
    /// </summary>
    public class ScriptSceneLevelArray : ScriptArrayMarshalByValue
    {
        // Internal sref to parent driver
        ISY99Driver _parent;

        /// <summary>
        /// Initialize a new SceneLevelArray
        /// </summary>
        public ScriptSceneLevelArray(ISY99Driver parentDriver)
        {
            _parent = parentDriver;



            foreach (node n in _parent.GetNodes(new node.insteon_type_t[] { 
                                                node.insteon_type_t.TYPE_SCENE}, true))
            {
                int index = _parent.GetID(n.Address);
                // Uses the same 16-bit masking as the light array. Two IDs that share their low 16
                // bits land on one index, and the later one wins.
                index = index & 0xffff;
                SetItemInternal(index, new ScriptNumber(_parent.Level2Percent(int.Parse(n.Status))));
            }

        }

    }
}
