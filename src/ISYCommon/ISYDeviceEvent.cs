using System.Collections;
using System.Threading;

namespace ISYCommon
{
    //
    // This class supports "Device Event Received" messages from the ISY.
    // 
    // Instead of executing a callback, the event is queued here for an
    // interested consumer to search/retrieve.  We don't add a callback
    // because, unlike the notifications received from the isy/events
    // port, this message only serves to confirm successful initiation of
    // a device operation...  It is not a report of the completed operation
    // recommended by the ISY documentation.
    //
    static class ISYDeviceEvent
    {
        // Singleton private storage, we just care about current events
        static private ArrayList m_device_event_queue = new ArrayList();
        /// <summary>
        /// One queued confirmation: the device address and its event type.
        /// </summary>
        private struct EventRecord
        {
            internal string       address;
            internal isy.EventTypes   etype;
        }

        // Adds an event to the list, lock around it to serialize 
        // access to the list from multiple potential notice threads
        static internal void QueueDeviceEvent( string address, isy.EventTypes etype)
        {
            // Only the newest ten records are kept. The eleventh add drops the oldest.
            lock (m_device_event_queue)
            {
                EventRecord e = new EventRecord();

                e.address   = address;
                e.etype     = etype;
                m_device_event_queue.Add( e );
                if( m_device_event_queue.Count > 10 )
                    m_device_event_queue.RemoveAt( 0 );
            }
        }

        // Clears out unclaimed messages...  Typically this is at
        // the beginning of an operation where we don't want to 
        // see historical messages lying around.
        static internal void Flush()
        {
            lock( m_device_event_queue )
            {
                m_device_event_queue.Clear();
            }
        }

        // Checks for a received event for the indicated address.
        // The matching event is removed.  Note that this is a blocking 
        // function...   It will wait until it finds a match or EOT.
        static internal bool Check( string address, int timeout )
        {
            // NONE matches any event type for the address.
            return Check( address, isy.EventTypes.NONE, timeout );
        }

        static internal bool Check( string address, isy.EventTypes e, int timeout )
        {
            // When no timeout is specified, use a minimum of 1/10 second
            if( timeout < 100 ) timeout = 100;

            while ( timeout > 0 )
            {
                lock (m_device_event_queue)
                {
                    for (int i = 0; i < m_device_event_queue.Count; i++)
                    {
                        EventRecord cur = (EventRecord)m_device_event_queue[i];
                        if (cur.address == address)
                        {
                            if (e == isy.EventTypes.NONE || e == cur.etype)
                            {
                                // Only the first, oldest match is removed, so duplicate
                                // confirmations satisfy separate calls. Returning inside the lock
                                // releases it.
                                m_device_event_queue.RemoveAt(i);
                                return true;
                            }
                        }
                    }
                }
                // The sleep is outside the lock, so QueueDeviceEvent can add while a caller waits.
                Thread.Sleep( 100 );
                timeout -= 100;
            }
            return false;
        }

    }
}
