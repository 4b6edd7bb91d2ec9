/*
 * Event-argument types that carry node updates, connection status, controller notifications,
 * triggers and outgoing commands, plus CommandQueue, which runs commands one at a time on a single
 * background thread. A caller builds an isyCmdArgs and hands it to CommandQueue.Add, which appends
 * it under the queue lock and signals the worker. QueueLoop then takes entries in arrival order,
 * passes each to the isy instance's ProcessCommand, signals its CommandCompleteEvent, and removes
 * the entry. When a pass empties the queue, the worker reports COMMAND_QUEUE_EMPTY through
 * ProcessEvent. triggerEventArgs also holds the two-way mapping between ISY_TRIGGERS values and
 * their display names.
 */
namespace ISYCommon
{
    using CodecoreTechnologies.Elve.DriverFramework.Scripting;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Describes a change to one node. Constructors without a reason default it to "status", and
    /// those without a capability default it to 0.
    /// </summary>
    internal class updateEventArgs : EventArgs
    {
        private node m_node;
        private string m_reason;
        private int m_capability;


        internal updateEventArgs (node n)
        {
            this.m_node = n;
            this.m_reason = "status";
            this.m_capability = 0;
        }
        internal updateEventArgs (node n, string what)
        {
            this.m_node = n;
            this.m_reason = what;
            this.m_capability = 0;
        }
        internal updateEventArgs (node n, string what, int cap)
        {
            this.m_node = n;
            this.m_reason = what;
            this.m_capability = cap;
        }
        internal updateEventArgs (node n, int cap)
        {
            this.m_node = n;
            this.m_reason = "status";
            this.m_capability = cap;
        }

        internal string NodeName
        {
            get
            {
                return m_node.Name;
            }
        }
        internal string NodeStatus
        {
            get
            {
                // Every read writes a warning to the log before returning the node's status, so
                // reading this repeatedly adds a log line each time.
                isy_logger.WriteEntry("*WARNING* Using deprecated property NodeStatus.");
                return m_node.Status;
            }
        }
        internal string NodeAddress
        {
            get
            {
                return m_node.Address;
            }
        }

        internal int NodeCapability
        {
            get
            {
                return m_capability;
            }
        }
        internal string Reason
        {
            get
            {
                return m_reason;
            }
        }

        internal node Node
        {
            get
            {
                return m_node;
            }
        }
    }

    internal class statusEventArgs : EventArgs
    {
        private bool m_status;

        internal statusEventArgs (bool s)
        {
            this.m_status = s;
        }

        internal bool Status
        {
            get
            {
                return m_status;
            }
        }
    }

    internal class isyEventArgs : EventArgs
    {
        private isy.isyEvent notification;

        internal isyEventArgs (isy.isyEvent n)
        {
            this.notification = n;
        }

        internal isy.isyEvent Notice
        {
            get
            {
                return notification;
            }
        }
    }

    internal class triggerEventArgs : EventArgs
    {
        private string m_trigger_name;
        private string m_trigger_address;
        private string m_trigger_data;
        private string m_trigger_reason;
        private string m_trigger_instance;
        private node m_trigger_node;
        private ISY_TRIGGERS m_trigger;

        /// <summary>
        /// Builds a trigger record with the instance defaulting to an empty string; the other
        /// overload takes the instance explicitly.
        /// </summary>
        internal triggerEventArgs (ISY_TRIGGERS trigger, string address, string reason, string data, node device)
        {
            m_trigger = trigger;
            // Name reads m_trigger, so this assignment must come after the line above. Swapping
            // them would store the name for the enum's zero value instead of this trigger's.
            m_trigger_name = Name;
            m_trigger_address = address;
            m_trigger_reason = reason;
            m_trigger_data = data;
            m_trigger_node = device;
            m_trigger_instance = "";
        }
        internal triggerEventArgs (ISY_TRIGGERS trigger, string address, string reason, string data, node device, string instance)
        {
            m_trigger = trigger;
            m_trigger_name = Name;
            m_trigger_address = address;
            m_trigger_reason = reason;
            m_trigger_data = data;
            m_trigger_node = device;
            m_trigger_instance = instance;
        }

        internal string Reason
        {
            get
            {
                return m_trigger_reason;
            }
        }
        internal string Address
        {
            get
            {
                return m_trigger_address;
            }
        }
        internal ISY_TRIGGERS Trigger
        {
            get
            {
                return m_trigger;
            }
        }
        internal string Data
        {
            get
            {
                return m_trigger_data;
            }
        }
        internal string Instance
        {
            get
            {
                return m_trigger_instance;
            }
        }
        internal node Node
        {
            get
            {
                return m_trigger_node;
            }
        }

        /// <summary>
        /// Formats as "name: node full name[address] reason = data (instance)". The node is
        /// dereferenced unconditionally, so it must be non-null when this is called.
        /// </summary>
        public override string ToString()
        {
            return m_trigger_name + ": " +m_trigger_node.FullName + "[" +m_trigger_address + "] " +m_trigger_reason + " = "  + m_trigger_data + " (" + m_trigger_instance + ")";
        }

        internal string Name
        {
            get
            {
                return TriggerName(m_trigger);
            }
        }

        /// <summary>
        /// Maps a trigger kind to its display name. ISY_UNKNOWN and any value without a case both
        /// map to "ISY Unknown Trigger". Keep this switch in step with TriggerType, which reverses
        /// it.
        /// </summary>
        internal static string TriggerName(ISY_TRIGGERS trigger)
        {


            switch (trigger)
                {
                    case ISY_TRIGGERS.ISY_THERMOSTAT:
                        return "ISY Thermostat Trigger";
                    case ISY_TRIGGERS.ISY_THERMOSTAT_MODE:
                        return "ISY Thermostat Mode Trigger";
                    case ISY_TRIGGERS.ISY_THERMOSTAT_CALL:
                        return "ISY Thermostat Heat/Cool Call Trigger";
                    case ISY_TRIGGERS.ISY_PROGRAM:
                        return "ISY Program Trigger";
                    case ISY_TRIGGERS.ISY_DEVICE:
                        return "ISY Device Trigger";
                    case ISY_TRIGGERS.ISY_WEATHER:
                        return "ISY Weather Trigger";
                    case ISY_TRIGGERS.ISY_ENERGY:
                        return "ISY Energy Monitor Trigger";
                    case ISY_TRIGGERS.ISY_X10:
                        return "ISY X10 Trigger";
                    case ISY_TRIGGERS.ISY_IR:
                        return "ISY IR Trigger";
                    case ISY_TRIGGERS.ISY_ELK:
                        return "ISY ELK Trigger";
                    case ISY_TRIGGERS.ISY_FLEX:
                        return "ISY FLEX Trigger";
                    case ISY_TRIGGERS.ISY_NTP:
                        return "ISY NTP Trigger";
                    case ISY_TRIGGERS.ISY_ENERGY_USE:
                        return "ISY Energy Use Trigger";
                    case ISY_TRIGGERS.ISY_VARIABLE:
                        return "ISY Variable Trigger";
                    case ISY_TRIGGERS.ISY_UNKNOWN:
                        return "ISY Unknown Trigger";
                    default:
                        return "ISY Unknown Trigger";
                }

         

        }

        /// <summary>
        /// Reverses TriggerName. Matching is exact and case-sensitive, so "isy program trigger"
        /// returns ISY_UNKNOWN. "ISY Unknown Trigger" has no case of its own and reaches
        /// ISY_UNKNOWN through the default branch, which keeps name-to-type-to-name round trips
        /// consistent.
        /// </summary>
        internal static ISY_TRIGGERS TriggerType(string trigger_name)
        {
            switch (trigger_name)
            {
                case "ISY Thermostat Trigger":
                    return ISY_TRIGGERS.ISY_THERMOSTAT;
                case "ISY Thermostat Mode Trigger":
                    return ISY_TRIGGERS.ISY_THERMOSTAT_MODE;
                case "ISY Thermostat Heat/Cool Call Trigger":
                    return ISY_TRIGGERS.ISY_THERMOSTAT_CALL;
                case "ISY Program Trigger":
                    return ISY_TRIGGERS.ISY_PROGRAM;
                case "ISY Device Trigger":
                    return ISY_TRIGGERS.ISY_DEVICE;
                case "ISY Weather Trigger":
                    return ISY_TRIGGERS.ISY_WEATHER;
                case "ISY Energy Monitor Trigger":
                    return ISY_TRIGGERS.ISY_ENERGY;
                case "ISY X10 Trigger":
                    return ISY_TRIGGERS.ISY_X10;
                case "ISY IR Trigger":
                    return ISY_TRIGGERS.ISY_IR;
                case "ISY ELK Trigger":
                    return ISY_TRIGGERS.ISY_ELK;
                case "ISY FLEX Trigger":
                    return ISY_TRIGGERS.ISY_FLEX;
                case "ISY NTP Trigger":
                    return ISY_TRIGGERS.ISY_NTP;
                case "ISY Energy Use Trigger":
                    return ISY_TRIGGERS.ISY_ENERGY_USE;
                case "ISY Variable Trigger":
                    return ISY_TRIGGERS.ISY_VARIABLE;
                default:
                    return ISY_TRIGGERS.ISY_UNKNOWN;
            }
        }
    }

    internal class VariableParam
    {
        internal string value { get; set; }
    }

    /// <summary>
    /// A command request whose kind is fixed by the constructor overload: LANNORAServiceParam makes
    /// a device command, D2DParam a program command, QueryParam a query, and VariableParam a REST
    /// command. Only the device overload lets the caller set Wait; the others force it to false. No
    /// constructor sets Request or Command, so both start null.
    /// </summary>
    internal class isyCmdArgs : EventArgs
    {
        internal COMMAND_TYPES Type { get; set; }
        internal string Address { get; set; }
        internal LANNORAServiceParam ControlParams { get; set; }
        internal D2DParam D2DParams { get; set; }
        internal QueryParam QueryParams { get; set; }
        internal VariableParam VariableParams { get; set; }
        internal bool Wait { get; set; }
        internal string Request { get; set; }
        internal string Command { get; set; }
        internal string FullName { get; set; }

        internal isyCmdArgs(string address, string full_name, LANNORAServiceParam control, bool wait)
        {
            this.Type = COMMAND_TYPES.I_DEVICE_CMD;
            this.Wait = wait;
            this.FullName = full_name;
            this.Address = address;
            this.ControlParams = control;
        }

        internal isyCmdArgs(string address, string full_name, D2DParam control)
        {
            this.Type = COMMAND_TYPES.I_PROGRAM_CMD;
            this.Wait = false;
            this.FullName = full_name;
            this.Address = address;
            this.D2DParams = control;
        }
        internal isyCmdArgs(string address, string full_name, QueryParam control)
        {
            this.Type = COMMAND_TYPES.I_QUERY_CMD;
            this.Wait = false;
            this.FullName = full_name;
            this.Address = address;
            this.QueryParams = control;
        }

        internal isyCmdArgs(string address, string full_name, VariableParam control)
        {
            this.Type = COMMAND_TYPES.I_REST_CMD;
            this.Wait = false;
            this.FullName = full_name;
            this.Address = address;
            this.VariableParams = control;
        }


    }

    /// <summary>
    /// A single-consumer queue: any thread may call Add, but only the worker thread started in the
    /// constructor runs commands, one at a time in arrival order.
    /// </summary>
    internal class CommandQueue
    {
        /// <summary>
        /// The auto-reset event, one per queue, wakes this queue's worker once per Set. Several
        /// Adds made before the worker wakes are all drained in that single pass.
        /// </summary>
        private System.Threading.EventWaitHandle wait_on_notice = new System.Threading.AutoResetEvent(false);
        private isy the_isy;
        private System.Collections.ArrayList queue;
        private bool running;
        private bool flushing;
        private Thread q_thread;
        /// <summary>
        /// These are log category masks that combine the command-queue source bit with a severity
        /// level.
        /// </summary>
        private uint NOTICE = isy_logger.IL_CMDQ | isy_logger.IL_NOTICE;
        private uint DEBUG1 = isy_logger.IL_CMDQ | isy_logger.IL_DEBUG1;

        internal CommandQueue(isy i)
        {
            the_isy = i;
            running = true;
            flushing = false;
            queue = new ArrayList();
            // The worker is a background thread, so it does not keep the process alive on exit;
            // Shutdown only asks it to stop.
            this.q_thread = new Thread(new ThreadStart(this.QueueLoop));
            this.q_thread.IsBackground = true;
            this.q_thread.Start();
        }

        internal void Add(object sender, isyCmdArgs command)
        {
                lock (queue.SyncRoot)
                {
                    queue.Add(command);
                }
                isy_logger.WriteEntry(DEBUG1, "Command for " + command.FullName + " added to queue. Queue size = " + queue.Count.ToString());
            // This is assigned, not compared, so the isy instance sees the queue size right after
            // this Add, including any command still running.
            the_isy.MaxCommandBacklog = queue.Count;
            // Signalling after the append means the worker always finds the new entry when it
            // wakes.
            wait_on_notice.Set();
        }

        /// <summary>
        /// The count includes a command that is currently running, because entries are removed only
        /// after ProcessCommand returns.
        /// </summary>
        internal int Backlog()
        {
            isy_logger.WriteEntry(NOTICE, "The current command backlog is " + queue.Count.ToString() + " commands.");
            return queue.Count;
        }

        /// <summary>
        /// Blocks the caller by spinning without sleeping until the worker has removed every entry.
        /// While flushing is set, the worker drops entries without running them, so pending
        /// commands are discarded rather than executed.
        /// </summary>
        internal void Flush()
        {
            flushing = true;
            do
            {
                ;
            } while (queue.Count > 0);
            flushing = false;
        }

        internal void Shutdown()
        {
            // The worker sees this at its next loop check: within 250 ms when idle, or after it
            // finishes draining the current pass.
            running = false;
        }

        private void QueueLoop()
        {
            while (running)
            {
                // The 250 ms timeout lets the loop re-check running even when no Add signals it.
                if (wait_on_notice.WaitOne(250, false))
                {
                    // Drains everything present, including commands added during this pass, before
                    // waiting again.
                    while (queue.Count > 0)
                    {
                        // The head entry is read and left in place while it runs, so Count stays
                        // above zero until it finishes; Flush depends on that.
                        isyCmdArgs cmd = (isyCmdArgs)queue[0];

                        // During a Flush, commands are skipped, so neither ProcessCommand nor
                        // CommandCompleteEvent runs for them.
                        if (!flushing)
                        {

                            isy_logger.WriteEntry(DEBUG1, "Processing Command for "+ cmd.FullName + ". Queue size = " + queue.Count.ToString());

                            the_isy.ProcessCommand(this,cmd);

                            // This is signalled after each processed command, so code waiting on
                            // CommandCompleteEvent learns that one command has completed.
                            the_isy.CommandCompleteEvent.Set();

                        }

                        isy_logger.WriteEntry(DEBUG1, "Command for " + cmd.FullName + " finished and removed from queue. Queue size = "+queue.Count.ToString());
                        // Removal happens only after processing, under the same lock that Add uses
                        // for appending.
                        lock (queue.SyncRoot)
                        {
                            queue.RemoveAt(0);
                        }
                    }

                    // Raised once per drained pass, after the queue has reached zero.
                    the_isy.ProcessEvent(this, new isyEventArgs(new isy.isyEvent(isy.EventTypes.COMMAND_QUEUE_EMPTY)));
                }
            }
        }
    }

}
