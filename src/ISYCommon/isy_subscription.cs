using System;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using System.IO;
using System.Security;
using System.Text;

namespace ISYCommon
{
    #region isy_subscription
    /// <summary>
    /// Holds one long-lived event subscription to the ISY on a background thread. It reconnects
    /// after failures and passes each parsed notice to NotificationSubscribers.
    /// </summary>
    internal class isy_subscription
    {
        #region Local Data
        private NotificationEvent    NotificationSubscribers    = null;
        private StartSceneCheck      StartSceneSubscribers      = null;
        private CommunicationError   CommErrorSubscriber        = null;

        private System.Threading.Thread    m_sub_thread             = null;
        private bool	                   m_ready                  = false;
        private bool                       m_stopping               = false;
        private int                        m_isy_timeout            = 90000;
        private string                     m_ip_address             = null;
        private isy                        m_isy                    = null;
        #endregion

        #region Log message priorities
        /// <summary>
        /// Each priority ORs the ISY source bit with a level. isy_logger keeps only the low four
        /// bits as the level, so DUMP (IL_ALL, 7) is written only when Level is 7 or more, and
        /// NOTICE (3) is hidden at the default Level of 2.
        /// </summary>
        private static uint ERROR                 = ( isy_logger.IL_ISY | isy_logger.IL_ERROR );
        private static uint WARNING               = ( isy_logger.IL_ISY | isy_logger.IL_WARNING );
        private static uint NOTICE                = ( isy_logger.IL_ISY | isy_logger.IL_NOTICE );
        private static uint DEBUG1                = ( isy_logger.IL_ISY | isy_logger.IL_DEBUG1 );
        private static uint DEBUG2                = ( isy_logger.IL_ISY | isy_logger.IL_DEBUG2 );
        private static uint DUMP                  = ( isy_logger.IL_ISY | isy_logger.IL_ALL );

        #endregion

        #region Events, delegates and public functions

        // Notification Event Support
        internal event NotificationEvent notice_subscribers
        {
            add
            {
                // Make sure add/removes are synchronized.
                lock (this)
                {
                    // Combining creates a new delegate, so a reader still holding the previous one
                    // is not affected by this change.
                    NotificationSubscribers += value;
                }
            }

            remove
            {
                // Make sure add/removes are synchronized.
                lock (this)
                {
                    NotificationSubscribers -= value;
                }
            }
        }

        // Start Scene Check support
        internal event StartSceneCheck scene_subscribers
        {
            add
            {
                // Make sure add/removes are synchronized.
                lock (this)
                {
                    StartSceneSubscribers += value;
                }
            }

            remove
            {
                // Make sure add/removes are synchronized.
                lock (this)
                {
                    StartSceneSubscribers -= value;
                }
            }
        }

        // Communications Error Event support
        internal event CommunicationError comm_err_subscribers
        {
            add
            {
                // Make sure add/removes are synchronized.
                lock (this)
                {
                    CommErrorSubscriber += value;
                }
            }

            remove
            {
                // Make sure add/removes are synchronized.
                lock (this)
                {
                    CommErrorSubscriber -= value;
                }
            }
        }

        /// <summary>
        /// The status listener is registered before the thread starts, so the thread's wait loop
        /// can see the first operational report from the isy.
        /// </summary>
        internal isy_subscription(isy the_isy, string ip)
        {
            m_isy                  = the_isy;
            m_ip_address           = ip;
            m_ready	               = false;
            m_stopping             = false;
            NotificationSubscribers = null;
            StartSceneSubscribers   = null;
            CommErrorSubscriber     = null;

            // Add a subscriber listener to detect a Operational status change
            m_isy.status_subscribers += new StatusUpdate(StatusChange);

            // Start a subscription thread.
            m_sub_thread = new System.Threading.Thread( new ThreadStart( SubscribeToISY )  );
            // A background thread does not keep the process alive if Shutdown is never called.
            m_sub_thread.IsBackground = true;
            m_sub_thread.Start();
        }

        // A call to stop the subscription thread
        internal void Shutdown()
        {
            // Only suppresses the read-failure warning for errors raised while the thread is being
            // stopped.
            m_stopping = true;

            // Collect the subscription thread.
            if( m_sub_thread.IsAlive )
            {
                // Waits up to one second, then aborts. The abort lands in the ThreadAbortException
                // handler of SubscribeToISY, and aborting a thread that has already finished has
                // no effect.
                m_sub_thread.Join(1000);
                m_sub_thread.Abort();
            }
        }

        // Returns true if this subscription is active
        internal bool Running
        {
            // Reflects the last status reported by the isy, not whether the socket is connected.
            get { return m_ready; }
        }

        // ISY Timeout
        internal int TimeOut
        {
            get
            {
                // Milliseconds, used as the socket ReceiveTimeout. The default 90000 is 90 s.
                return m_isy_timeout;
            }

            set
            {
                // Takes effect on the next connection only.
                m_isy_timeout = value;
            }
        }

        internal string IPAddress
        {
            set
            {
                // Used from the next connection attempt on; a live connection keeps its address.
                m_ip_address = value;
            }
        }
        #endregion

        // Called when an operation status even is received from the ISY
        private void StatusChange( Object sender, statusEventArgs e )
        {
            // A true status also releases the startup wait loop in SubscribeToISY.
            m_ready = e.Status;
        }

        // ISY is running in an STA environment, this function needs to run in the MTA,
        // therefore it is run through a kluge by executing it on a thread.
        private void SubscribeToISY()
        {
            // Connects, sends one Subscribe POST, then reads the reply stream as header lines,
            // each header block possibly followed by a Content-Length body. Any failure closes the
            // socket and returns to the connect step.
            string               get_request;
            TcpClient            s = null;
            StreamWriter         reqWriter = null;
            StreamReader         resReader = null;
            string               resp = "";
            bool                 ContentLengthFound = false;
            bool                 running = false;
            int                  errcount = 0;

            try
            {
                isy_logger.WriteEntry( NOTICE, "Subscription thread started" );

                // Wait until we are good to go...
                while( !this.m_ready )
                {
                    // Polls once a second, and no connection is attempted until the isy reports
                    // operational.
                    Thread.Sleep( 1000 );
                }

                // Pause for 2 seconds to allow the ISY boot to complete
                Thread.Sleep( 2000 );

                // Prepare the subscription request here
                get_request  = "<s:Envelope><s:Body>";
                // Built once and resent unchanged on every reconnect. REUSE_SOCKET asks for
                // notices on this same connection, and infinite keeps the subscription open.
                get_request += ( "<u:Subscribe" );
                get_request += ( " xmlns:u='urn:lannora-com:service:X_Insteon_Lighting_Service:1'>" );
                get_request += ( "<reportURL>REUSE_SOCKET</reportURL>" );
                get_request += ( "<duration>infinite</duration>" );
                get_request += ( "</u:Subscribe></s:Body></s:Envelope>\r\n" );

                // There is no normal exit; only the ThreadAbortException from Shutdown ends the
                // loop.
                while( true )
                {
                    //
                    // Below this line should be most of the ISY event processing work....
                    //

                    // Establish a TCP connection so we can watch for notices...
                    try
                    {
                        // After 5 connections failures in a row, post a communications error, sleep 5 Minutes, reset
                        // counter and retry...
                        if( errcount++ == 5 )
                        {
                            // Indicate a bad connection to the isy
                            CommunicationError comm_err = CommErrorSubscriber;
                            if( comm_err != null ) comm_err( this );

                            // Write an alert
                            isy_logger.WriteEntry( ERROR, "ISY Network Communication: Multiple connection failures. Retry in 5 minutes." );

                            // Allow time for network recovery
                            Thread.Sleep( ( 5 * 60 ) * 1000 );

                            // Retry
                            errcount = 0;
                            // The post-increment compares before counting, so the sixth pass
                            // pauses for 5 minutes. After the reset the next pass counts from one
                            // again.
                            continue;
                        }

                        isy_logger.WriteEntry( NOTICE, "Connecting to " + m_ip_address );
                        s = new TcpClient();
                        // "host:port" is split on the colon, so "host:8080" connects to port 8080,
                        // and a plain host uses port 80. A bad port number fails int.Parse and
                        // takes the two-minute retry below.
                        if( m_ip_address.Contains( ":" ) )
                        {
                            string[] tokens = m_ip_address.Split( ':' );
                            s.Connect( tokens[0], int.Parse( tokens[1] ) );
                        }
                        else
                            s.Connect( m_ip_address, 80 );
                    }
                    catch( SocketException ex )
                    {
                        isy_logger.WriteEntry( WARNING, "Subscription Connect: Socket failure " + ex.ErrorCode.ToString() );
                        s.Close();
                        // A socket failure waits two minutes before the next attempt.
                        Thread.Sleep( 2 * 60000 );
                        continue;
                    }
                    catch( Exception ex )
                    {
                        isy_logger.WriteEntry( WARNING, "Subscription Connect: " + ex.Message );
                        isy_logger.WriteEntry( NOTICE, "Will retry connection in 2 minutes." );
                        Thread.Sleep( 2 * 60000 );
                        continue;
                    }

                    // Create the request writer here and close the TCP connection if met with an error
                    try
                    {
                        // The writer and the reader wrap the same NetworkStream, and closing
                        // either one closes it.
                        reqWriter = new StreamWriter( s.GetStream() );
                    }
                    catch( Exception ex )
                    {
                        isy_logger.WriteEntry( ERROR, "ISY network communication failure: Failed to create subscription write stream." );
                        isy_logger.WriteEntry( ERROR, "  - " + ex.Message );
                        s.Close();
                        continue;
                    }

                    // Create the response reader here and close the TCP connection if met with an error
                    s.ReceiveTimeout = m_isy_timeout;
                    // ReceiveTimeout is set before any read, so a silent ISY makes ReadLine throw
                    // after TimeOut ms and forces a reconnect.
                    try
                    {
                        resReader = new StreamReader( s.GetStream() );
                    }
                    catch( Exception ex )
                    {
                        isy_logger.WriteEntry( ERROR, "ISY network communication failure: Failed to create subscription read stream." );
                        isy_logger.WriteEntry( ERROR, "  - " + ex.Message );
                        reqWriter.Close();
                        s.Close();
                        continue;
                    }

                    // Send the Subscribe packet on the write stream, then flush it. Close the TCP connection if met with an error...
                    try
                    {
                        // WriteLine ends each header with Environment.NewLine. Content-Length
                        // counts the characters of get_request, including its trailing \r\n.
                        reqWriter.WriteLine( "POST /services HTTP/1.1" );
                        reqWriter.WriteLine( "ContentType: text/xml; charset=utf-8" );
                        // Authorization is requested from the isy again on every connect.
                        reqWriter.WriteLine( "Authorization: " + this.m_isy.Authorize() );
                        reqWriter.WriteLine( "Content-Length: " + get_request.Length.ToString() );
                        reqWriter.WriteLine( "SOAPAction: urn:lannora-com:device:X_Insteon_Lighting_Service:1#Subscribe" );
                        reqWriter.WriteLine();
                        reqWriter.Write( get_request );
                        reqWriter.Flush();
                    }
                    catch( Exception ex )
                    {
                        isy_logger.WriteEntry( ERROR, "ISY network communication failure: Subscription request write failed." );
                        isy_logger.WriteEntry( ERROR, "  - " + ex.Message );
                        reqWriter.Close();
                        resReader.Close();
                        s.Close();
                        continue;
                    }

                    // Subscription established
                    isy_logger.WriteEntry( DEBUG1, "Status update: Subscribed to ISY Messages." );
                    // Only failures in a row count towards the communications error.
                    errcount = 0;
                    // Stays true until a read failure, a null read or a failed body read ends this
                    // connection.
                    running = true;
                    ContentLengthFound = false;

                    // Notify the status event listener of our good news.
                    // BeginInvoke takes a delegate with one target, so each handler is started alone.
                    StartSceneCheck scene_check = StartSceneSubscribers;
                    if( scene_check != null )
                        foreach( StartSceneCheck check in scene_check.GetInvocationList() )
                            check.BeginInvoke( this, new System.EventArgs(), null, null );

                    try
                    {
                        // Begin HTTP response processing...
                        int length = 0;
                        // A CONTENT-LENGTH line records the body size, and the blank line that
                        // ends the headers reads exactly that many characters. Every other line is
                        // ignored.
                        while( running )
                        {
                            try
                            {
                                // Read the ISY response line by line
                                resp = resReader.ReadLine();
                            }
                            catch( OutOfMemoryException ex )
                            {
                                isy_logger.WriteEntry( ERROR, "ISY network communication out of memory error." );
                                isy_logger.WriteEntry( DEBUG1, "  -->  " + ex.Message );

                                // Give some time...
                                System.Threading.Thread.Sleep( 30000 );

                                // Close the connection
                                s.Close();
                                running = false;
                                // With running false, continue leaves the read loop and goes back
                                // to the connect step.
                                continue;
                            }
                            catch( Exception ex )
                            {
                                if( !m_stopping )
                                {
                                    isy_logger.WriteEntry( WARNING, "ISY network communication read timeout: " );
                                    isy_logger.WriteEntry( WARNING, "  --> " + ex.Message );
                                }

                                // Close the connection
                                s.Close();
                                running = false;
                                // A short pause before reconnecting after a timeout or other read
                                // error.
                                Thread.Sleep( 5 * 1000 );
                                continue;
                            }

                            // Check for a dead subscription
                            if( resp == null )
                            {
                                // Close the connection, streams, and start over...
                                isy_logger.WriteEntry( WARNING, "ISY network communication read returned NULL, forcing subscription restart." );
                                // ReadLine returns null at end of stream, so the ISY has closed
                                // the connection. All three objects are closed before
                                // reconnecting.
                                resReader.Close();
                                reqWriter.Close();
                                s.Close();
                                running = false;
                                Thread.Sleep( 10 * 1000 );
                                continue;
                            }
                            else
                            {
                                isy_logger.WriteEntry( DUMP, "Got a message of: " + resp );
                            }

                            // Check for the Content-Length: header and store the msg size if found
                            if( resp.Contains( "CONTENT-LENGTH" ) )
                            {
                                int parsed_length;
                                // Substring(15) skips "CONTENT-LENGTH:", which is 15 characters,
                                // so "CONTENT-LENGTH: 512" parses as 512. A negative or unparsable
                                // value clears the flag, and the next blank line then reads no
                                // body.
                                if( resp.Length >= 15 && int.TryParse( resp.Substring( 15 ), out parsed_length ) && parsed_length >= 0 )
                                {
                                    length = parsed_length;
                                    ContentLengthFound = true;
                                    isy_logger.WriteEntry( DUMP, "Found content length of " + length.ToString() );
                                }
                                else
                                {
                                    length = 0;
                                    ContentLengthFound = false;
                                    isy_logger.WriteEntry( WARNING, "Ignoring invalid content length header: " + resp );
                                }
                            }
                            else
                                // At the end of the packet header there is a blank line `\r`
                                if( resp == "" )
                            {
                                // If the content-length was found and we have a message length, dump the ISY Event to a log
                                if( ContentLengthFound && length > 0 )
                                {
                                    isy.isyEvent data = null;

                                    isy_logger.WriteEntry( DUMP, "Reading content length size block" );
                                    
                                    // Extract the message and process it (+2 for \r\n extra)
                                    StringBuilder block = new StringBuilder();
                                    char[] buffer = new char[4096];
                                    try
                                    {
                                        int remaining = length;
                                        while( remaining > 0 )
                                        {
                                            // The body must come from resReader, because it may
                                            // already have buffered body characters past the
                                            // header. ReadBlock can return fewer than asked, so
                                            // the loop runs until the length is reached or the
                                            // stream ends (count 0). A body cut short is then
                                            // processed as read.
                                            int count = resReader.ReadBlock( buffer, 0, Math.Min( buffer.Length, remaining ) );
                                            if( count <= 0 )
                                                break;
                                            block.Append( buffer, 0, count );
                                            remaining -= count;
                                        }
                                    }
                                    catch( Exception ex )
                                    {
                                       // Close the connection, streams, and start over...
                                        isy_logger.WriteEntry( ERROR, "ISY network communication failed to read message data: " + ex.Message );
                                        resReader.Close();
                                        reqWriter.Close();
                                        s.Close();
                                        running = false;
                                        Thread.Sleep( 10 * 1000 );
                                        continue;
                                    }

                                    // Destringize it
                                    length = 0;
                                    // Two NUL characters follow the body and become part of the
                                    // text passed on.
                                    block.Append( '\0', 2 );
                                    resp = block.ToString();
                                    isy_logger.WriteEntry( DUMP, "Read block: " + resp );

                                    // If it is an event packet (starts with <?xml> ), log it, else ignore it
                                    if( resp.StartsWith( "<?xml" ) )
                                    {
                                        // Rip off the prefix to isolate the XML data
                                        string m_xml = resp.Substring( 21 );
                                        isy_logger.WriteEntry( DUMP, "m_xml = " + m_xml );

                                        // Process it.
                                        isy_logger.WriteEntry( DEBUG2, "Received ISY Notice." );
                                        data = new isy.isyEvent( m_isy, m_xml );

                                        // Call the event handler, read once so an unsubscribe in between can't null it
                                        NotificationEvent notify = NotificationSubscribers;
                                        if( notify != null ) notify( this, new isyEventArgs( data ) );
                                    }
                                    else
                                        isy_logger.WriteEntry( DEBUG2, "Not XML data" );
                                }
                                // Reset after every blank line, so a recorded length applies to
                                // one body only.
                                ContentLengthFound = false;
                            }
                            else
                            {
                                isy_logger.WriteEntry( DUMP, "Ignoring: " + resp );
                            }
                        }
                    }
                    catch( Exception ex ) when( !( ex is ThreadAbortException ) )
                    {
                        // A notice that fails to parse or to be handled lands here too. Drops the
                        // socket and returns to the connect step after a 10 s pause.
                        isy_logger.WriteEntry( ERROR, "ISY network communication connection dropped: " + ex.Message );

                        // Wait 10 seconds and try again by dumping the connection and restarting the while loop
                        running = false;
                        Thread.Sleep( 10 * 1000 );
                        s.Close();
                    }
                }
            }
            catch( ThreadAbortException ex )
            {
                // Reached through Shutdown's Abort. The runtime re-raises the abort when this
                // block ends, so the thread finishes.
                isy_logger.WriteEntry( DEBUG1, "Subscribe: Caught abort: " + ex.Message );
            }
        }
    }
    #endregion

}
