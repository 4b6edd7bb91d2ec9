/*
 * Client for one ISY controller: it finds the controller, signs in, loads devices, scenes,
 * programs, modules and variables into a shared node list, and then keeps that list current from
 * events while sending commands. Discovery reads the UPnP description at a given address or
 * listens for SSDP announcements. SendRequest posts SOAP calls to the control URL and REST issues
 * authenticated GETs under the base URL, and both report failure with an empty result. Initialize
 * must run before queries: it authenticates and loads the configuration that later firmware checks
 * read, then fills the static isy_node list, which readers and writers guard with the
 * nodelist_in_use mutex. ProcessEvent turns decoded isyEvent notices into subscriber events, and
 * Control and D2DCommand queue commands that ProcessCommand sends with retries.
 */
using System;
using System.Collections;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.IO;
using System.Threading;
using System.Xml;
using System.Reflection;
using System.Globalization;
using System.Collections.Generic;
using CodecoreTechnologies.Elve.Common.Logging;

namespace ISYCommon
{
    internal partial class isy
    {
		/// <summary>
		/// Parsed GetISYConfig reply, null until Initialize's configuration step succeeds. The
		/// Manufacturer-style properties guard against null, but GetModulesConfig, InitialGetNodes
		/// and the isyEvent firmware checks read its fields directly, so they depend on Initialize
		/// having run first.
		/// </summary>
		private configuration     m_configuration;
		private isy_subscription  m_subscription;
		private EventQueue        m_queue;
		private CommandQueue      c_queue;
		/// <summary>
		/// Major and minor version, taken from the description's specVersion or set through
		/// Version.
		/// </summary>
		private int               m_major;
		private int               m_minor;
		private string            m_friendly_name;
		private string            m_model_description;
		private string            m_model_name;
		private string            m_model_number;
		private string            m_udn;
		private string            m_upc;
		private string            m_service_type;
		private string            m_service_id;
		/// <summary>
		/// URLBase from the UPnP description. parse_desc prefixes the config, node, SCPD, control
		/// and event paths with it, and REST appends its request paths to it.
		/// </summary>
		private string            m_base_url;
		private string            m_scpd_url;
		/// <summary>
		/// Target of every SOAP request in SendRequest. It stays unset until parse_desc finds the
		/// lighting service in the description.
		/// </summary>
		private string            m_control_url;
		private string            m_event_url;
		private string            m_config_url;
		private string            m_node_cfg_url;
		private string            m_presentation_url;
		private string            m_username;
		private string            m_password;
		private string            m_ip_address;
		private string            m_description_url;
		/// <summary>
		/// Connection stage: 0 unknown, 1 description parsed, 2 authenticated, 3 configuration
		/// loaded, 4 nodes queried. ConnectionStatus reports connected only at 4, and Authenticate
		/// refuses at 0.
		/// </summary>
		private int               m_connection;
		/// <summary>
		/// Enabled value given to nodes created from configuration, events and modules.
		/// </summary>
		private bool              m_enabled_default;
		private bool              m_paused;
		/// <summary>
		/// When true, ProcessEvent re-derives scene states on every device UPDATE.
		/// </summary>
		private bool              m_scenetracking;
		/// <summary>
		/// Base64 of username:password, refreshed by Authorize on every request; Authenticate
		/// treats a non-empty value as already signed in.
		/// </summary>
		private string            m_authorization;
		/// <summary>
		/// Number of BUSY notices since the last IDLE.
		/// </summary>
		private int               m_busy_cnt;
		/// <summary>
		/// Delimiter handed to each node constructor created here.
		/// </summary>
		private char              m_name_parse_delim;
		/// <summary>
		/// Module flags set by GetModulesConfig for installed features.
		/// </summary>
		private bool              m_flex_module;
		private bool              m_weather_module;
		private bool              m_energy_module;
		private bool              m_network_module;
		private bool              m_x10_module;
		/// <summary>
		/// Counts the UPDATE events that ProcessEvent handled.
		/// </summary>
		private int               m_devices_updated;

        internal LANNORADateTime GetSystemDateTime()
        {
			LANNORADateTime time = new LANNORADateTime();
			XmlDocument xmlDoc = SendRequest("GetSystemTime");
			
			// SendRequest returns an empty document on any transport or parse failure, so empty
			// inner text is the only failure signal; the caller then gets a LANNORADateTime with
			// default field values.
			if (xmlDoc.InnerText == "")
			{
				isy_logger.WriteEntry(ERROR, "Failed to get ISY System Date/Time.");
				return time;
			}
			
			try
			{
				XmlNode xmlNode = xmlDoc.ChildNodes[1];
				
				// ChildNodes[1] skips the first child, normally the XML declaration, and the //DT
				// paths search from the document root anyway, so each value is found wherever the
				// DT element sits.
				time.nTP       = XmlParseFunc.GetLong(xmlNode.SelectSingleNode("//DT/NTP"));
				time.tMZOffset = XmlParseFunc.GetInt(xmlNode.SelectSingleNode("//DT/TMZOffset"));
				time.dST       = XmlParseFunc.GetBool(xmlNode.SelectSingleNode("//DT/DST"));
				time.lat       = XmlParseFunc.GetFloat(xmlNode.SelectSingleNode("//DT/Lat"));
				time.longitude = XmlParseFunc.GetFloat(xmlNode.SelectSingleNode("//DT/Long"));
				time.sunrise   = XmlParseFunc.GetLong(xmlNode.SelectSingleNode("//DT/Sunrise"));
				time.sunset    = XmlParseFunc.GetLong(xmlNode.SelectSingleNode("//DT/Sunset"));
			}
			catch 
			{
				isy_logger.WriteEntry(ERROR, "Failed to get ISY System Date/Time info.");
			}
			
			return time;
        }

        /// <summary>
        /// Static, so every isy instance shares one device list; the constructor and Restart
        /// replace it with a new, empty list.
        /// </summary>
        static internal ArrayList isy_node=null;
        /// <summary>
        /// Guards every walk or change of isy_node. A Mutex belongs to the thread that took it, so
        /// each WaitOne must be matched by a ReleaseMutex on the same thread, early returns
        /// included, as FindNode and delete_node do. The owning thread can take it again without
        /// blocking, which lets locked sections call FindNode.
        /// </summary>
        static internal Mutex     nodelist_in_use=new Mutex(false);
        /// <summary>
        /// Serializes writes to BusyFlag; reads are not locked.
        /// </summary>
        static internal Mutex     busy_lock = new Mutex(false);
        /// <summary>
        /// Query(ref node) waits up to 500 ms on this event after sending a query.
        /// </summary>
        static EventWaitHandle wait_on_status = new AutoResetEvent(false );

        // diagnostic log levels
        private static uint ERROR    = isy_logger.IL_ISY | isy_logger.IL_ERROR;
        /// <summary>
        /// Log levels combine the ISY source with a severity; isyEvent's undeclared WARNING, NOTICE
        /// and DEBUG1 resolve to these too.
        /// </summary>
        private static uint WARNING  = isy_logger.IL_ISY | isy_logger.IL_WARNING;
        private static uint NOTICE   = isy_logger.IL_ISY | isy_logger.IL_NOTICE;
        private static uint DEBUG1   = isy_logger.IL_ISY | isy_logger.IL_DEBUG1;
        private static uint DEBUG2   = isy_logger.IL_ISY | isy_logger.IL_DEBUG2;
        private static uint DUMP     = isy_logger.IL_ISY | isy_logger.IL_ALL;

		/// <summary>
		/// Re-derives the on/off state of every scene containing the changed device. A scene counts
		/// as on when each member's slot 0 status equals that member's level in the scene; members
		/// at 255 and 128, with scene levels 255 and 128, make it on.
		/// </summary>
		private void CheckForSceneActivated(string address)
		{
			// see if this node is a member of any scene
			node n;
			bool bIsMemberOfScene;
			
			foreach (node scene in GetNodes(node.insteon_type_t.TYPE_SCENE, false))
			{
				if (scene.IsMember(address))
				{
					bIsMemberOfScene = true;
					// for each member of "scene", see if its status
					// != scene.MemberLevel(member);
					// if so, then that scene is not active
					foreach (string member in scene.Members())
					{
						n = FindNode(member);
						// Compared as text, so the level's ToString must equal the stored status
						// exactly.
						if (scene.MemberLevel(member).ToString() != n.GetStatus(0))
						{
							bIsMemberOfScene = false;
						}
					}
					
					// Status flips only when it disagrees with the derived state, so repeated
					// updates do not raise duplicate notifications; 255 and 0 are the on and off
					// values scenes use here.
					if (bIsMemberOfScene && (scene.Status == "0"))
					{
						isy_logger.WriteEntry(isy.NOTICE, "Scene " + scene.FullName + " should be ON");
						scene.Status = "255";
						// if the status changed, notify subscribers for the node
						if (node_subscribers != null)
						{
							isy_logger.WriteEntry(isy.DEBUG2, "Subscribe: Raising event to update node status" );
							node_subscribers(this, new updateEventArgs(scene)); 
							isy_logger.WriteEntry(isy.DEBUG1, "Subscribe: " + scene.FullName + " now at " + scene.Status);
						}
					}
					
					else if (!bIsMemberOfScene && (scene.Status == "255"))
					{
						isy_logger.WriteEntry(isy.NOTICE, "Scene " + scene.FullName + " should be OFF");
						scene.Status = "0";
						// if the status changed, notify subscribers for the node
						if (node_subscribers != null)
						{
							isy_logger.WriteEntry(isy.DEBUG2, "Subscribe: Raising event to update node status" );
							node_subscribers(this, new updateEventArgs(scene)); 
							isy_logger.WriteEntry(isy.DEBUG1, "Subscribe: " + scene.FullName + " now at " + scene.Status);
						}
					}
				}
			}
		}
	   
		/// <summary>
		/// Sets every scene's status from its members and notifies node subscribers for each scene
		/// whose state is known. SceneInit calls it once devices report as configured.
		/// </summary>
		internal void UpdateAllScenes()
		{          
			isy_logger.WriteEntry(DEBUG1, "Starting Scene Update Process.");
			int newState;
			node n;
			
			foreach (node scene in GetNodes(node.insteon_type_t.TYPE_SCENE, false))
			{
				isy_logger.WriteEntry(DEBUG1, "Checking scene " + scene.FullName);
				// Starts as on and is overwritten member by member: a mismatch sets 0, an
				// unconfigured member sets -1, and a match leaves it unchanged. The last member
				// that changes it wins, so members [match, unconfigured, mismatch] end at 0 (off),
				// while [mismatch, unconfigured] end at -1 (unknown).
				newState = 1;
				foreach (string member in scene.Members())
				{
					n = FindNode( member);
					if (n.Configured)
					{
						// Each member is compared against its own level in the scene.
						if (scene.MemberLevel(n.Address).ToString() != n.GetStatus(0))
						{
							newState = 0;
						}
					}
				   	else
				   	{
				   		newState = -1;
				   	}
				}
				if (newState == 1)
				{
					isy_logger.WriteEntry(isy.NOTICE, "  Scene " + scene.FullName + " should be ON");
					scene.Status = "255";
					SetNodeStatus(scene);
					// always notify subscribers of scene status because members may have changed scenes.
					if (node_subscribers != null)
					{
						isy_logger.WriteEntry(isy.DEBUG2, "Subscribe: Raising event to update node status" );
						node_subscribers(this, new updateEventArgs(scene)); 
					}
				}
				else if (newState == 0)
				{
					isy_logger.WriteEntry(isy.NOTICE, "  Scene " + scene.FullName + " should be OFF");
					scene.Status = "0";
					SetNodeStatus(scene);
					// always notify subscribers of scene status because members may have changed scenes.
					if (node_subscribers != null)
					{
						isy_logger.WriteEntry(isy.DEBUG2, "Subscribe: Raising event to update node status" );
						node_subscribers(this, new updateEventArgs(scene)); 
					}
				}
				else
				{
					isy_logger.WriteEntry(isy.NOTICE, "  Scene " + scene.FullName + " status is unknown.");
				}
			}
			isy_logger.WriteEntry(DEBUG1, "Scene update process finished.");
		}
		
		/// <summary>
		/// Diagnostic dump of every scene's profiles to the log. It holds the node list lock
		/// through one SOAP call per scene, pausing 25 ms between scenes, so other list users wait
		/// for the whole pass.
		/// </summary>
		internal void GetSceneInfo()
		{
			if (isy_node == null)
			{
				return;
			}
			
			nodelist_in_use.WaitOne();                                            
			
			for (int i = 0; i < isy_node.Count; i++)
			{
				node n = (node)isy_node[i];
			   
				if (n.Category == node.insteon_type_t.TYPE_SCENE)
				{
					SceneProfile[] Profile;
					Profile = GetSceneProfiles(n.Address, "none");
					if (Profile == null)
					{
						isy_logger.WriteEntry(WARNING, "ISY scene configuration " + n.FullName + " has a NULL profile.");
						continue;
					}
					isy_logger.WriteEntry(NOTICE, "Scene " + n.FullName + " has " + Profile.Length.ToString() + " profiles.");
					foreach (SceneProfile p in Profile)
					{
						isy_logger.WriteEntry(NOTICE, "   " + p.node + " OL: " + p.ol.ToString() + " RR: " + p.rr.ToString() +
						   " olspec: " + p.olSpecified.ToString() + " rrspec: " + p.rrSpecified.ToString());
					}
					System.Threading.Thread.Sleep(25);
				}
			}       
			nodelist_in_use.ReleaseMutex();
		}

		/// <summary>
		/// Runs when the subscription asks for a scene check. It waits 10 s, then polls
		/// NodesConfigured up to 20 times at 4.5 s, about 100 s at most, and refreshes scenes
		/// whether or not every device reported.
		/// </summary>
		private void SceneInit(object sender, EventArgs e)
		{
			int retries = 20;
			
			System.Threading.Thread.Sleep(10000);
			
			// retries-- tests the old value, so after 20 failed polls the loop ends with retries
			// at -1.
			while (!NodesConfigured() && (retries-- != 0))
			{
				System.Threading.Thread.Sleep(4500);
			}
			
			if (retries < 0)
			{
				isy_logger.WriteEntry(isy.ERROR, "ISY scene configuration timeout waiting for nodes to be configured.");
			}
			
			UpdateAllScenes();
			
			isy_logger.WriteEntry(isy.DEBUG1, "SceneInit process finished.");
		}
		
		/// <summary>
		/// Confirms a sent command by comparing the device's stored state with what was requested.
		/// Thermostat commands compare the slot their control writes: 4 mode, 6 fan, 2 heat
		/// setpoint, 3 cool setpoint. Other thermostat commands and TYPE_IMETER_SOLO nodes give
		/// false; every other category compares the slot 0 status text. An unknown address gives
		/// false.
		/// </summary>
		private bool CheckDeviceStatus(string address, ControlTypes command, string status)
		{
			node n;
			bool result = false;
			
			n = FindNode(address);
			if (!n.Empty)
			{
				switch (n.Category)
				{
					case node.insteon_type_t.TYPE_IMETER_SOLO:
						return result;
						
					case node.insteon_type_t.TYPE_CLIMATE:
						switch (command)
						{
							case ControlTypes.CLIMD:
								if (n.Value(4).ToString() == status)
								{
									result = true;
								}
								else
								{
									isy_logger.WriteEntry(DEBUG1, "Comparing mode: " + status + " with " + n.Value(4).ToString());
								}
								break;
							case ControlTypes.CLIFS:
								if (n.Value(6).ToString() == status)
								{
									result = true;
								}
								else
								{
									isy_logger.WriteEntry(DEBUG1, "Comparing fan mode: " + status + " with " + n.Value(6).ToString());
								}
								break;
							case ControlTypes.CLISPH:
								if (n.Value(2).ToString() == status)
								{
									result = true;
								}
								else
								{
									isy_logger.WriteEntry(DEBUG1, "Comparing heatsp: " + status + " with " + n.Value(2).ToString());
								}
								break;
							case ControlTypes.CLISPC:
								if (n.Value(3).ToString() == status)
								{
									result = true;
								}
								else
								{
									isy_logger.WriteEntry(DEBUG1, "Comparing coolsp: " + status + " with " + n.Value(3).ToString());
								}
								break;
							default:
								break;
						}
						return result;
						
					default:
						break;
				}
				
				// For DON with action 255 this succeeds once slot 0 holds 255.
				if (n.GetStatus(0) == status)
				{
					result = true;
				}
				else
				{
					isy_logger.WriteEntry(DEBUG1, "Comparing " + status + " with " + n.GetStatus(0));
				}
			}
			return result;
		}
		
		/// <summary>
		/// Wraps a service call in a SOAP envelope, with each argument becoming an element named by
		/// its key. For GetDebugLevel with no arguments the body is an empty u:GetDebugLevel
		/// element in the lighting service namespace. Values are inserted as given.
		/// </summary>
		internal string XMLRequest(string service, Dictionary<string,string> args)
		{
			string request = "<?xml version='1.0' encoding='utf-8'?>";
			request += "<s:Envelope>";
			request += "<s:Body>";
			request += "<u:" + service;
			request += " xmlns:u='urn:lannora-com:service:X_Insteon_Lighting_Service:1'>";
			foreach (KeyValuePair<string,string> arg in args)
			{
				request += "<" + arg.Key + ">" + arg.Value + "</" + arg.Key + ">";
			}
			request += "</u:" + service + ">";
			request += "</s:Body>";
			request += "</s:Envelope>";
			request += "\r\n";
			return request;
		}
		
		/// <summary>
		/// Overload for services that take no arguments.
		/// </summary>
		internal XmlDocument SendRequest(string service)
		{
			Dictionary<string,string> args = new Dictionary<string, string>();
			return SendRequest(service, args);
		}
		
		/// <summary>
		/// Posts one SOAP call to the control URL and returns the reply as a document. Failures,
		/// from building the request to parsing the reply, are logged and yield the empty document
		/// created at the start, so callers test InnerText or InnerXml for empty rather than
		/// catching.
		/// </summary>
		internal XmlDocument SendRequest(string service, Dictionary<string,string> args)
		{
			HttpWebRequest  request;
			HttpWebResponse response;
			StreamWriter    writer;
			StreamReader    reader;
			string          body = "";
			XmlDocument     doc = new XmlDocument();
			doc.XmlResolver = null;
			
			try
			{
				request = (HttpWebRequest)WebRequest.Create(m_control_url);
				// A new connection is made per request, and Authorize recomputes the credentials
				// each time.
				request.KeepAlive = false;
				request.Method = "POST";
				request.ContentType = "text/xml; charset=utf-8";
				request.Headers.Add("Authorization", Authorize());
				request.Headers.Add("SOAPAction", "urn:lannora-com:device:X_Insteon_Lighting_Service:1#" + service);
			}
			catch (Exception e)
			{
				isy_logger.WriteEntry(ERROR, "ISY Communication: Failed to establish a connection with ISY.");
				isy_logger.WriteEntry(DEBUG1, " - " + e.Message);
				return doc;
			}
			
			try
			{
				writer = new StreamWriter(request.GetRequestStream());
				writer.Write(XMLRequest(service, args));
				writer.Flush();
				writer.Close();
			}
			catch (Exception e)
			{
				isy_logger.WriteEntry(ERROR, "ISY Communication: Failed to send request to ISY.");
				isy_logger.WriteEntry(DEBUG1, " - " + e.Message);
				return doc;
			}
			
			try
			{
				response = (HttpWebResponse)request.GetResponse();
				// Only a 200 reply with a known, positive length is parsed; a reply sent without a
				// length reports ContentLength -1 and leaves the document empty.
				if ((response.StatusCode == HttpStatusCode.OK) && (response.ContentLength > 0))
				{
					reader = new StreamReader(response.GetResponseStream());
					body = reader.ReadToEnd();
					reader.Close();
					try
					{
						doc.LoadXml(body);
					}
					catch
					{
						// wrap a response that has more than one top level element.
						string wrapped = "<root>" + body.Substring(21) + "</root>";
						// The wrapper drops the first 21 characters of the body and encloses the
						// rest in a root element; if that parse also fails, the document stays
						// empty.
						try
						{
							doc.LoadXml(wrapped);
						}
						catch (Exception e)
						{
							isy_logger.WriteEntry(ERROR, "Poorly defined XML - " + body);
							isy_logger.WriteEntry(ERROR, e.Message);
						}
					}
				}
				else if (response.StatusCode == HttpStatusCode.NotImplemented)
				{
					isy_logger.WriteEntry(ERROR, "ISY Communication Error: Bad command [" + service + "]");
				}
				response.Close();
			}
			catch (WebException e)
			{
				isy_logger.WriteEntry(ERROR, "Failed to get response from ISY (" + e.Message + ").");
				isy_logger.WriteEntry(ERROR, "for command: [" + service + "]");
			}
			return doc;
		}
		
		/// <summary>
		/// Subscriber events: status for connection changes, node for value updates, change for
		/// add, rename and delete, trigger for triggers of every kind, and update for program key
		/// changes.
		/// </summary>
		internal event StatusUpdate status_subscribers;
		internal event NodeUpdate node_subscribers;
		internal event NodeChange change_subscribers;
		internal event TriggerEvent trigger_subscribers;
		internal event UpdateEvent update_subscribers;
		internal EventWaitHandle CommandCompleteEvent = new AutoResetEvent(false);
		/// <summary>
		/// Waited on by isy_watchdog, which raises its timeout when no signal comes in time.
		/// </summary>
		internal EventWaitHandle WatchdogEvent = new AutoResetEvent(false);
		
		private ArrayList m_controls   = new ArrayList(); 
		/// <summary>
		/// Base delay in milliseconds for busy polling and retry loops; IsBusy's longest wait is
		/// 5000 of these.
		/// </summary>
		private int m_delay            = 100;
		/// <summary>
		/// Event backlog above which EVENT_QUEUE_EMPTY logs queue figures; defaults to 10.
		/// </summary>
		private int m_event_q_threshold = 10;
		private object block = new Object();
		
		private ArrayList m_action_list = new ArrayList();
				
		/// <summary>
		/// Builds the client and finds the ISY at once; GetDescURL may fall back to listening for
		/// SSDP, which can block for a long time. Only after the address is known are the
		/// subscription, event queue and command queue created and wired. Nothing is authenticated
		/// or loaded until Initialize runs.
		/// </summary>
		internal isy(string ip)
		{
			m_username      = ""; m_password          = "";
			m_config_url    = ""; m_scpd_url          = "";
			m_node_cfg_url  = ""; m_authorization     = "";
			m_description_url      = "";
			m_connection            = 0;
			m_paused                = false;
			m_enabled_default       = false;
			m_scenetracking         = true;
			status_subscribers = null; node_subscribers = null; change_subscribers = null;
			trigger_subscribers = null; update_subscribers = null;
			
			isy_node        = new ArrayList();
			isy_node.Clear();
			
			isy_logger.WriteEntry("Creating isy class instance: [" + ip + "]");

			// Empty when neither the given address nor discovery produced a parsable description.
			m_ip_address = GetDescURL( ip);
			
			m_subscription  = new isy_subscription(this, m_ip_address);
			m_queue         = new EventQueue(this );
			c_queue          = new CommandQueue(this );
			// Notices go through the event queue, the subscription's scene request starts
			// SceneInit, and communication errors start rediscovery in FindISY.
			m_subscription.notice_subscribers += new NotificationEvent(m_queue.Add);
			m_subscription.scene_subscribers += new StartSceneCheck(SceneInit);
			m_subscription.comm_err_subscribers += new CommunicationError(FindISY);

		}

		/// <summary>
		/// Tries the given address's /desc page first and falls back to SSDP discovery. Returns the
		/// host part of whichever description parsed, or empty, and sets the stage to 1 on success.
		/// </summary>
		private string GetDescURL( string ip)
		{
			string s_host;
			int    n_port;
			string ip_address = "";
			
			if (ip != "")
			{
				m_description_url = "http://" + ip + "/desc";
				isy_logger.WriteEntry(DEBUG1, "Parse description URL (" + m_description_url + ")");
				if (!parse_desc(m_description_url)) 
				{
					// Nuke the description URL - might have been wrong, lets
					// see if we can find it through auto-discovery.
					m_description_url = "";
				}
				else
				{
					ip_address = ip;
					m_connection = 1;
				}
			}
				
			if (m_description_url == "") // autodiscover
			{
				isy_logger.WriteEntry(NOTICE, "Attempting to auto-discover ISY");
				m_description_url = IsyAutoDetect();
				isy_logger.WriteEntry(DEBUG1, "Found URL " + m_description_url);
				if (m_description_url != "")
				{
					isy_logger.WriteEntry(DEBUG1, "Parse description URL");
					if (!parse_desc(m_description_url))
					{
						isy_logger.WriteEntry(ERROR, "ISY initialization unable to parse description URL: " + m_description_url);
					}
					else
					{
						// Split the url into the IP:Port and Query strings
						s_host = m_description_url.Substring(7);
						n_port = s_host.IndexOf('/');
						ip_address = s_host.Substring(0, n_port);
						m_connection = 1;
					}
				}
				else
				{
					isy_logger.WriteEntry(ERROR, "ISY initialization failed to locate an ISY on the network.");
				}
			}
			
			return ip_address;
		}
		
		/// <summary>
		/// Unlike the constructor, Restart wires notices straight to ProcessEvent with no event
		/// queue. SceneInit and FindISY are subscribed as in the constructor.
		/// </summary>
		internal void Restart( string ip)
		{
			try
			{
				m_subscription.Shutdown();
			}
			catch 
			{
				isy_logger.WriteEntry(isy.DEBUG2, "Failed to abort subscription thread.");
			}
			
			// Credentials and URLs are cleared, so a username and password must be set again
			// before Initialize can succeed.
			m_username = ""; m_password         = "";
			m_config_url = ""; m_scpd_url       = "";
			m_node_cfg_url = ""; m_authorization= "";
			m_description_url = "";
			m_connection = 0 ;
			m_ip_address = ip;
			isy_node        = new ArrayList();
			isy_node.Clear();
			m_subscription  = new isy_subscription(this, ip);
			m_subscription.notice_subscribers += new NotificationEvent(ProcessEvent);
			m_subscription.scene_subscribers += new StartSceneCheck(SceneInit);
			m_subscription.comm_err_subscribers += new CommunicationError(FindISY);
			isy_logger.WriteEntry(NOTICE, "isy instance reset to initial values.");
		}

		internal char NameParseDelimiter
		{
			get {return m_name_parse_delim;}
			set {m_name_parse_delim = value;}
		}
		
		internal bool EnableDefault
		{
			get {return m_enabled_default;}
			set {m_enabled_default = value;}
		}
		
		/// <summary>
		/// Pausing stops the subscription. Resuming builds a new subscription wired like the
		/// constructor's, empties the node list and reloads everything through InitializeQuery.
		/// Setting the current value again does nothing.
		/// </summary>
		internal bool PauseResume
		{
			get {return m_paused;}
			set 
			{ 
				if (value && !m_paused)
				{
				 	try
				 	{   
						m_subscription.Shutdown();
					}		
					catch
					{
						isy_logger.WriteEntry(isy.DEBUG2, "Failed to abort subscription thread.");
					}
				}
				else if (!value && m_paused)
				{
					m_subscription = new isy_subscription(this, m_ip_address);
					m_subscription.notice_subscribers += new NotificationEvent(m_queue.Add);
					m_subscription.scene_subscribers += new StartSceneCheck(SceneInit);
					m_subscription.comm_err_subscribers += new CommunicationError(FindISY);
					nodelist_in_use.WaitOne();                                            
					isy_node.Clear();
					nodelist_in_use.ReleaseMutex();
					InitializeQuery();
				}
				
				m_paused = value; 
			}
		}
		
		/// <summary>
		/// Shuts down the subscription and both queues, empties the shared node list, and clears
		/// credentials and URLs, leaving the stage at 0.
		/// </summary>
		internal void Stop()
		{
			try
			{
				m_subscription.Shutdown();
			}
			catch 
			{
				isy_logger.WriteEntry(isy.DEBUG2, "Failed to abort subscription thread.");
			}
			m_queue.Shutdown();
			c_queue.Shutdown();
			
			nodelist_in_use.WaitOne();                                            
			isy_node.Clear();
			nodelist_in_use.ReleaseMutex();

			m_username = ""; m_password         = "";
			m_config_url = ""; m_scpd_url       = "";
			m_node_cfg_url = ""; m_authorization= "";
			m_description_url = "";
			m_connection = 0;
		}
		
		/// <summary>
		/// ISY clock from the last NTP event; it is only stored when trigger subscribers exist.
		/// </summary>
		System.DateTime m_isy_time;
		internal System.DateTime LastISYTime
		{
			get { return m_isy_time;}
		}

		/// <summary>
		/// Asks the ISY for its clock on every read. The NTP field counts seconds from the 1900
		/// epoch built here, so 86400 gives one day after it.
		/// </summary>
		internal System.DateTime ISYTime
		{
			get 
			{ 
				try
				{
					LANNORADateTime now = GetSystemDateTime();
					System.DateTime ISY_Time;
					TimeSpan ts = TimeSpan.FromSeconds((double)now.nTP);
					ISY_Time = new System.DateTime(1900,1,1);
					ISY_Time += ts;
					return ISY_Time;
				}
				catch
				{
					isy_logger.WriteEntry(isy.ERROR, "ISY configuration failed to get current date & time.");
					return new System.DateTime(1900,1,1);
				}
			}
		}
		
		internal int CommandBacklog
		{
			// Live size of the command queue, as opposed to the recorded figures below.
			get { return c_queue.Backlog();}
		}
		
		int m_command_q_max = 0;
		internal int MaxCommandBacklog
		{
			get { return m_command_q_max;}
			// Only raises values: with max 7 and current 3, setting 5 leaves max at 7 and makes
			// current 5, while setting 2 changes neither. Current is cleared when the queue
			// empties above its threshold.
			set { if (value > m_command_q_max) m_command_q_max = value; if (value > m_command_q_bl) m_command_q_bl = value;}
		}

		int m_command_q_bl = 0;
		internal int CurCommandBacklog
		{
			get { return m_command_q_bl;}
			set { m_command_q_bl = value;}
		}
		
		/// <summary>
		/// Defaults to 0, so any backlog is logged when the command queue empties.
		/// </summary>
		int m_command_q_threshold = 0;
		internal int ThresholdCommandBacklog
		{
			get { return m_command_q_threshold;}
			set { m_command_q_threshold = value;}
		}
		
		internal int EventBacklog
		{
			get { return m_queue.Backlog();}
		}
		
		int m_event_q_max = 0;
		internal int MaxEventBacklog
		{
			get { return m_event_q_max;}
			// Same ratchet as MaxCommandBacklog, for the event queue.
			set { if (value > m_event_q_max) m_event_q_max = value; if (value > m_event_q_bl) m_event_q_bl = value;}
		}
		
		int m_event_q_bl = 0;
		internal int CurEventBacklog
		{
			get { return m_event_q_bl;}
			set { m_event_q_bl = value;}
		}
		
		internal int ThresholdEventBacklog
		{
			get { return m_event_q_threshold;}
			set { m_event_q_threshold = value;}
		}
		
		bool m_busy = false;
		/// <summary>
		/// Set by isyEvent from busy and idle notices, and cleared by IsBusy after it has waited.
		/// </summary>
		internal bool BusyFlag
		{
			get { return m_busy;}
			set 
			{ 
				busy_lock.WaitOne();
				m_busy = value; 
				busy_lock.ReleaseMutex();
			}
		}

		internal string Username
		{
			get {return m_username;}
			set {m_username = value;}
		}

		internal string DescriptionURL
		{
			get {return m_description_url;}
			set {m_description_url = value;}
		}

		/// <summary>
		/// Setting the address also resets the description URL to that address's /desc page.
		/// </summary>
		internal string IPAddr
		{
			get {return m_ip_address;}
			set {
					m_ip_address = value;
					m_description_url = "http://" + value + "/desc";
				}
		}
				
		internal string Password
		{
			get {return m_password;}
			set {m_password = value;}
		}
		
		internal string Version
		{
			get {return m_major.ToString() + "." + m_minor.ToString();}
			// Expects major.minor: 2.8 gives major 2 and minor 8, and text without a dot throws.
			set {
					char [] delim = {'.'};
					m_major = int.Parse(value.Split(delim)[0]);
					m_minor = int.Parse(value.Split(delim)[1]);
				}
		}
		
		internal string DeviceType(node n)
		{
			string [] sX = new string[4];
			
			if (n.Type == "") return "ISY Scene";
			sX = n.Type.Split(new Char[] {'.'});
			switch (sX[0])
			{
				case "0" : return "ISY Controller";
				case "1" : return "ISY Dimmer";
				case "2" : return "ISY Relay";
				case "3" : return "ISY Bridge";
				case "4" : return "ISY Irrigation";
				case "5" : return "ISY Climate";
				case "6" : return "ISY Pool & Spa";
				case "7" : return "ISY Sensor";
				case "8" : return "ISY A/V";
				case "9" : return "ISY Energy Management";
				case "14": return "ISY Window Coverings";
				case "15": return "ISY Access Control";
				case "16": return "ISY Security";
				case "100": return "ISY Program";
				case "113": return "ISY X10/A10 Device";
				case "500": return "ISY Module";
				case "600": return "ISY Network Resource";
				case "700": return "ISY Variable";
				default: return "ISY Unknown";
			}
		}

		internal string FriendlyName
		{
			get {return m_friendly_name;}
			set {m_friendly_name = value;}
		}

		internal string Manufacturer
		{
			get {
					// The configuration-backed getters return Unknown until Initialize has loaded
					// the configuration.
					if (m_configuration == null) return "Unknown";
					return m_configuration.deviceSpecs.make;
				}
		}

		internal string ManufacturerUrl
		{
			get {
					if (m_configuration == null) return "Unknown";
					return m_configuration.deviceSpecs.manufacturerURL;
				}
		}

		internal string ModelDescription
		{
			get {
					if (m_configuration == null) return "Unknown";
					return m_configuration.app;
				}
			set {m_model_description = value;}
		}

		internal string ModelName
		{
			get {
					if (m_configuration == null) return "Unknown";
					return m_configuration.deviceSpecs.model;
				}
			set {m_model_name = value;}
		}

		internal string ModelNumber
		{
			get {
					if (m_configuration == null) return "Unknown";
					return m_configuration.app_version;
				}
			set {m_model_number = value;}
		}

		internal string Platform
		{
			get {
					if (m_configuration == null) return "Unknown";
					return m_configuration.platform;
				}
		}

		internal string Description
		{
			get {
					if (m_configuration == null) return "Unknown";
					return m_configuration.product.desc;
				}
		}

		internal string UDN
		{
			get {return m_udn;}
			set {m_udn = value;}
		}

		internal string UPC
		{
			get {return m_upc;}
			set {m_upc = value;}
		}

		internal string ServiceType
		{
			get {return m_service_type;}
			set {m_service_type = value;}
		}

		internal string ServiceId
		{
			get {return m_service_id;}
			set {m_service_id = value;}
		}

		internal string SCPDURL
		{
			get {return m_scpd_url;}
			set {m_scpd_url = value;}
		}

		internal string ControlURL
		{
			get {return m_control_url;}
			set {m_control_url = value;}
		}

		internal string EventURL
		{
			get {return m_event_url;}
			set {m_event_url = value;}
		}

		internal string ConfigURL
		{
			get {return m_config_url;}
			set {m_config_url = value;}
		}
		
		internal string NodeCfgURL
		{
			get {return m_node_cfg_url;}
			set {m_node_cfg_url = value;}
		}

		internal string PresentationURL
		{
			get { return m_presentation_url;}
			set { m_presentation_url = value;}
		}
		
		internal bool SceneTracking
		{
			get { return m_scenetracking;}
			set { m_scenetracking = value;}
		}
		
		internal int SubscriptionReadTimeout
		{
			// Passes straight through to the current subscription, so a value set now is not
			// carried over to a subscription created later by Restart or a resume.
			get { return m_subscription.TimeOut;}
			set { m_subscription.TimeOut = value;}
		}

		internal bool FlexModule
		{
			get { return m_flex_module;}
		}
		
		internal bool EnergyModule
		{
			get { return m_energy_module;}
		}
		
		internal bool WeatherModule
		{
			get { return m_weather_module;}
		}
		
		internal bool NetworkModule
		{
			get { return m_network_module;}
		}
		
		internal bool X10Module
		{
			get { return m_x10_module;}
		}
		
		/// <summary>
		/// Counts every climate node, sub-nodes included; GetThermostatNodes returns only
		/// primaries.
		/// </summary>
		internal int Thermostats
		{
			get { return (GetNodes(node.insteon_type_t.TYPE_CLIMATE, true).Length);}
		}
		
		// miscellaneous useful functions
		internal bool IsConfigured()
		{
			// True only when username, password and description URL are all set.
			if ((m_username != "") && (m_password != "") && (m_description_url != "")) return true; else return false;
		}

		// returns percentage as an integer
		internal int Level2Percent(int level)
		{
			// Scales a 0 to 255 level to a percentage with the factor 100/255: 255 gives 100 and
			// 128 gives 50.
			return (int)Math.Round((((double)level)*(0.39215686)));
		}
		
		internal int Percent2Level(int percent)
		{
			// Inverse scaling: 50 gives 127.5, which Math.Round takes to the even neighbour 128,
			// and 100 gives 255.
			return (int)Math.Round((((double)percent)/100.00*255.00));
		}
		
		// returns percentage ("xx%") as a string
		internal string Level2Percent(string level)
		{
			// Same rounding with a percent sign appended, so 255 gives 100%; non-numeric input
			// throws.
			int l = int.Parse(level);
			l = (int)Math.Round((((double)l)*(0.39215686)));
			
			return (l.ToString() + "%");
		}

		/// <summary>
		/// Reads the ISY debug level and raises it to 1 when it is 0. Skipped while the ISY is
		/// busy; each failed read or write waits 200 ms and retries, up to 10 passes.
		/// </summary>
		private void SetISYLogLevel()
		{
			DBG Debug = new DBG();
			bool retry = true;
			int    retried = 0;
			string excp = "";
			
			if (!BusyFlag)
			{
				while (retry && (retried++ < 10))
				{
					try
					{
						Debug = GetDebugLevel();
						retry = false;
						if (Debug.current == "0")
						{
							try
							{
								SetDebugLevel("1");
								retry =  false;
							}
							catch( Exception e)
							{
								isy_logger.WriteEntry(ERROR, "ISY configuration failed to set log level to 1.");
								isy_logger.WriteEntry(DEBUG2, "  --> " + e.Message);
								retry= true;
								Thread.Sleep( 200);
							}
						}
					}
					catch (Exception e)
					{
						excp = e.Message;
						retry = true;
						Thread.Sleep( 200);
					}
				}
				if (retried >= 10)
				{
					isy_logger.WriteEntry(ERROR, "ISY configuration failed to get current log level.");
					isy_logger.WriteEntry(DEBUG2, "  --> " + excp);
				}
			}
		}
		/// <summary>
		/// Takes the client from a found ISY to a loaded node list, moving the stage from 2 to 4.
		/// Returns false at the first missing prerequisite or failed step; true means the
		/// subscription may start.
		/// </summary>
		internal bool Initialize()
		{			
			// An empty description URL means construction did not find the ISY, so discovery runs
			// again and the subscription is pointed at the new address.
			if (m_description_url == "")
			{
				isy_logger.WriteEntry(isy.DEBUG1, "Calling GetDescURL(" + m_ip_address + ")");
				m_ip_address = GetDescURL( m_ip_address);
				m_subscription.IPAddress = m_ip_address;
			}


			if (!IsConfigured())
			{
				if (m_description_url == "")
				{
					isy_logger.WriteEntry(ERROR, "ISY initialization failed to locate an ISY on the network.");
					return false;
				}
				if (m_username == "")
				{
					isy_logger.WriteEntry(ERROR, "ISY initialization Username is missing.");
					return false;
				}
				
				if (m_password == "")
				{
					isy_logger.WriteEntry(ERROR, "ISY initialization failed Password is missing.");
					return false;
				}
				
				isy_logger.WriteEntry(ERROR, "ISY initialization failed, Unknown reason.");
				return false;
			}
			

			// Call the appropriate 'Request' functions (see XML sample request string for details)
			isy_logger.WriteEntry(NOTICE, "Attempt to authenticate ISY access.");
			if(Authenticate())
			{
				if (InitializeWS( m_ip_address))
				{				
					int retries = 0;
					bool retry = true;
					m_connection = 2;
					IsBusy();
					
					// Tries the configuration query at most 10 times. The loop body is empty, and
					// InitializeConfig runs in the increment with attempt numbers 1 to 10; the
					// loop stops at the first success, which returns false.
					for (; retries++ < 10 && retry != false; retry = InitializeConfig(retries));
					if (retry == true)
					{
						isy_logger.WriteEntry(ERROR, "ISY configuration query failed.");
						return false;
					}

					try
					{
						isy_logger.WriteEntry(NOTICE, "ISY " + m_configuration.app + " " + 
													m_configuration.app_version + " " +
													m_configuration.build_timestamp);
					}
					catch ( Exception e)
					{
						isy_logger.WriteEntry( "GetISYConfig: " + e.Message);
					}
					// The log level is adjusted before the node query; stage 3 marks configuration
					// done and stage 4 a loaded list.
					SetISYLogLevel();
					m_connection = 3;
					InitializeQuery();
					m_connection = 4;

					isy_logger.WriteEntry(DEBUG1, "Initialization finished, ok to subscribe!");
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				isy_logger.WriteEntry(ERROR, "ISY initialization Username / Password authentication failed.");
				return false;
			}
		}
		
		/// <summary>
		/// Order matters: ThermostatLinks needs the climate nodes just loaded, GetModulesConfig
		/// needs the configuration's feature list, and GetAllD2DStatus sets status on the program
		/// nodes GetAllD2D has just added.
		/// </summary>
		private void InitializeQuery()
		{
			isy_logger.WriteEntry(DEBUG1, "Calling InitialGetNodes ...");
			InitialGetNodes();
			ThermostatLinks();
			isy_logger.WriteEntry(DEBUG1, "Calling GetModulesConfig ...");
			GetModulesConfig();
			CreateDummyNodes(0);
			isy_logger.WriteEntry(DEBUG1, "Calling GetD2D ...");
			GetAllD2D();
			isy_logger.WriteEntry(DEBUG1, "Calling GetD2DStatus ...");
			GetAllD2DStatus();
			isy_logger.WriteEntry(DEBUG1, "Calling QueryNetworkResources ...");
			RESTQueryNetworkResources();
			isy_logger.WriteEntry(DEBUG1, "Calling QueryVariables ...");
			RESTQueryAllVariables();
		}
				
		/// <summary>
		/// Inverted result: true asks Initialize to try again after a 200 ms pause, false means the
		/// configuration is usable.
		/// </summary>
		internal bool InitializeConfig( int retries)
		{
			try
			{
				// GetISYConfig catches its own parse errors. An empty or unparsed reply leaves the
				// features, read last, null, and is retried like a failed query.
				m_configuration = GetISYConfig();
				if (m_configuration.features == null) throw new Exception("Empty or unreadable configuration reply.");
				return false;
			}
			catch( Exception e)
			{
				isy_logger.WriteEntry( WARNING, "ISY configuration query attempt " + retries.ToString() +
											" failed.");
				isy_logger.WriteEntry( DEBUG2, " --> " + e.Message);
				Thread.Sleep( 200);
				return true;
			}
		}

		internal bool ConnectionStatus()
		{
			// Connected only once Initialize has reached stage 4.
			if (m_connection < 4) return false;
			return true;
		}
		
		internal int CurrentConnectionStatus
		{
			get {return m_connection;}
		}
				   
		/// <summary>
		/// Records a new stage and tells status subscribers whether it counts as connected, using
		/// the same threshold of 4.
		/// </summary>
		internal bool ConnectionStatus(int value)
		{
			m_connection = value;
			if (m_connection < 4) 
			{
				if (status_subscribers != null)
				{
					status_subscribers(this, new statusEventArgs( false));
				}
				return false;
			}
			else 
			{
				if (status_subscribers != null)
				{
					status_subscribers(this, new statusEventArgs( true));
				}
				return true;
			}
		}

		/// <summary>
		/// Listens for SSDP announcements on the UPnP multicast group at port 1900 and returns the
		/// LOCATION of the first one carrying the marker text checked below, or empty. It only
		/// listens and sends no search request. Each receive waits up to 90 s, and 100 non-matching
		/// packets end the search.
		/// </summary>
		internal static string IsyAutoDetect()
		{
			UdpClient listener;
			IPAddress groupAddress;
			IPEndPoint endpoint;
			string newUrl = "";
			byte [] bytes_received;
			int upnp_url_ind;
			string strData = "";
			int    attempts = 100;

			isy_logger.WriteEntry(NOTICE, "Starting auto-discovery");
			listener = new UdpClient();
			// Address reuse lets this socket share port 1900 with other UPnP listeners on the same
			// machine.
			listener.ExclusiveAddressUse = false;   
			listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			groupAddress = IPAddress.Parse("239.255.255.250");
			endpoint = new IPEndPoint(IPAddress.Any, 1900);
			
			try
			{                                             
				listener.Client.Bind(endpoint);
			}
			catch ( Exception ex)
			{
				isy_logger.WriteEntry(ERROR, "ISY initialization failed to locate an ISY on the network.");
				isy_logger.WriteEntry(DEBUG1, "   (" + ex.Message + ")");
				return "";
			}
		
			listener.EnableBroadcast = true;
			try
			{
				listener.JoinMulticastGroup(groupAddress);
			}
			catch (Exception ex)
			{
				isy_logger.WriteEntry(ERROR, "ISY initialization failed to locate an ISY on the network.");
				isy_logger.WriteEntry(DEBUG1, "   (" + ex.Message + ")");
				listener.Close();
				return "";
			}
			listener.Client.ReceiveTimeout = 90000;
			
			while (newUrl == "")
			{
				try
				{
					bytes_received = listener.Receive(ref endpoint);
				}
				catch
				{
					isy_logger.WriteEntry(WARNING, "ISY initialization broadcast timeout.");
					listener.Close();
					return "";
				}
				
				if (bytes_received.Length != 0)
				{
					strData = Encoding.ASCII.GetString( bytes_received );
					if ( strData.Contains("X_Insteon") == false )
					{
						isy_logger.WriteEntry(NOTICE, "Found a NON-ISY UPNP device.");
						if (--attempts == 0)
						{
							isy_logger.WriteEntry(ERROR, "ISY initialization failed to locate an ISY on the network.");
							isy_logger.WriteEntry(DEBUG1, "   After 100 attempts.");
							listener.Close();
							return "";
						}
					}
					else
					{
						// A matching packet without a LOCATION header keeps the loop going without
						// counting toward the 100 attempts.
						upnp_url_ind = strData.IndexOf("LOCATION:");
						if (upnp_url_ind > 0)
						{
							// The URL is the text after the 9 characters of LOCATION: up to the
							// next carriage return.
							newUrl = strData.Substring(upnp_url_ind + 9).Split( '\r')[0];
						}
					}
				}
				else
				{
					isy_logger.WriteEntry(ERROR, "ISY initialization UPNP Broadcast return no data.");
				}
			}
		
			listener.DropMulticastGroup(groupAddress);
			listener.Close();
			isy_logger.WriteEntry(NOTICE, "Found an ISY: " + newUrl);
			return newUrl;
		}
	   
	
		/// <summary>
		/// Handler for the subscription's communication errors. It rediscovers the ISY by SSDP and,
		/// if the description parses, moves the client and the subscription to the new host. It
		/// does not authenticate or reload nodes.
		/// </summary>
		internal void FindISY(object sender )
		{
			isy_logger.WriteEntry(NOTICE, "Communication Failure, Attempting to locate ISY.");
			m_description_url = IsyAutoDetect();
			if (m_description_url != "")
			{
				isy_logger.WriteEntry(DEBUG1, "Parse description URL");
				if (!parse_desc(m_description_url))
				{
					isy_logger.WriteEntry(ERROR, "FindISY: Unable to parse description URL: " + m_description_url);
				}
				else
				{
					string sHost = m_description_url.Substring(7);
					int    ind = sHost.IndexOf('/');
					m_ip_address = sHost.Substring(0, ind);
					m_subscription.IPAddress = m_ip_address;
					InitializeWS(m_ip_address);
				}
			}
			else
			{
				isy_logger.WriteEntry(ERROR, "ISY initialization failed to locate an ISY on the network.");
			}
		}
		
		// sets the m_authorization field based on m_username and m_password.
		// returns the Basic authorization header value.
		internal string Authorize()
		{
			ASCIIEncoding textConverter = new ASCIIEncoding();
			
			m_authorization = Convert.ToBase64String(textConverter.GetBytes(m_username + ":" + m_password));
			isy_logger.WriteEntry(DUMP, "Authorize: credentials encoded.");
			return "Basic " + m_authorization;
		}
		
		/// <summary>
		/// Gives the same header value as Authorize and also refreshes m_authorization.
		/// </summary>
		internal string Authorize_new()
		{
			ASCIIEncoding textConverter = new ASCIIEncoding();
			
			m_authorization = Convert.ToBase64String(textConverter.GetBytes(m_username + ":" + m_password));
			isy_logger.WriteEntry(DUMP, "Authorize: credentials encoded.");
			return "Basic " + m_authorization;
		}
		
		/// <summary>
		/// Wire names of the control types. Control compares the upper-cased command with these
		/// strings, and an unlisted type gives empty text.
		/// </summary>
		internal string Control2String(ControlTypes ctrl)
		{
			switch (ctrl)
			{
				case ControlTypes.DON: return "DON";		
				case ControlTypes.DFON: return "DFON";		
				case ControlTypes.DOF: return "DOF";		
				case ControlTypes.DFOF: return "DFOF";		
				case ControlTypes.ST: return "ST";	
				case ControlTypes.OL: return "OL";			
				case ControlTypes.RR: return "RR";	
				case ControlTypes.BMAN: return "BMAN";	
				case ControlTypes.SMAN: return "SMAN";	
				case ControlTypes.BEEP: return "BEEP";		
				case ControlTypes.CLISP: return "CLISP";	
				case ControlTypes.CLISPH: return "CLISPH";
				case ControlTypes.CLISPC: return "CLISPC";
				case ControlTypes.CLIFS: return "CLIFS";	
				case ControlTypes.CLIMD: return "CLIMD";	
				case ControlTypes.CLIHUM: return "CLIHUM";
				case ControlTypes.CLIHCS: return "CLIHCS";
				case ControlTypes.BRT: return "BRT";		
				case ControlTypes.DIM: return "DIM";		
				case ControlTypes.X10: return "X10";
				case ControlTypes.UOM: return "UOM";		
				case ControlTypes.RESET: return "RESET";	
				case ControlTypes.CPW: return "CPW";
				case ControlTypes.TPW: return "TPW";		
				default: break;
			};
			return "";
		}
		
		// Authenticate ***************************************************
		// Checks with the ISY whether the username/password are enough
		// to get service.
		private bool Authenticate()
		{
			int status;
			Dictionary<string,string> args = new Dictionary<string, string>();
			// Refuses before a description has been parsed. The SOAP check runs only while
			// m_authorization is empty, and because SendRequest calls Authorize, the check itself
			// fills that field; later calls return true without contacting the ISY.
			if (m_connection == 0) return false;
			if ((m_authorization == "") && (m_username != ""))
			{
				isy_logger.WriteEntry( NOTICE, "Authenticating with ISY");
				args.Add("name", m_username);
				args.Add("id", m_password);
				XmlDocument xml = SendRequest("Authenticate", args);
				// validate and return true/false
				XmlNode xmlNode;
				try
				{
					xmlNode = xml.ChildNodes[1];
					// Success requires the default response's status element to read 200.
					string statusCode = xmlNode.SelectSingleNode("//LANNORADefaultResponse/status").InnerText;
					status = int.Parse(statusCode);
					isy_logger.WriteEntry(DEBUG1,"Authenticate returned " + status.ToString());
					if (status != 200) return false;
				}
				catch
				{
					return false;
				}
			}
			else if (m_authorization == "")
			{
				return false;			
			}
			return true;
		}
	
		/// <summary>
		/// Sends a GET for m_base_url plus url with Basic credentials. Returns the body only for
		/// status 200 with a positive content length; every other outcome is logged and gives
		/// empty, with 404 logged at debug level rather than as an error.
		/// </summary>
		internal string REST( string url)
		{
			HttpWebRequest request;
			HttpWebResponse response;
			StreamReader reader;
			string body = "";
			string service = m_base_url + url;
			int    status;
			
			if (service == "")
			{
				isy_logger.WriteEntry(ERROR, "ISY REST called with missing URL.");
				isy_logger.WriteEntry(DEBUG2, "  Does this mean there's no connection to an ISY?");
				return "";
			}
			
			isy_logger.WriteEntry(DEBUG2,"REST: " + service );
			request = (HttpWebRequest)WebRequest.Create(service);
			request.Headers.Add("Authorization", this.Authorize());

			try
			{
				response = (HttpWebResponse)request.GetResponse();
				if (response.ContentLength > 0)
				{
				    status = (int)response.StatusCode;
						
				    if (status != 200) 
				    {
				    	if (status == 404)
				    	{
						    isy_logger.WriteEntry(DEBUG1, "REST request " + url + " failed " + response.StatusDescription);
				    	}
				    	else
				    	{
						    isy_logger.WriteEntry(ERROR, "ISY REST request to URL, " + url + ", failed with " + response.StatusDescription);
						}
				    }
				    else
				    {
		  				reader = new StreamReader(response.GetResponseStream());
						body = reader.ReadToEnd();
						isy_logger.WriteEntry(DEBUG2, "REST got: " + body);
						reader.Close();
					}
				}
				response.Close();
			}
			catch( WebException e)
			{
				// Error statuses arrive as a WebException, whose Response, when present, supplies
				// the status to log.
				if (e.Response != null)
				{
					HttpWebResponse rsp = (HttpWebResponse)e.Response;
					status = (int)rsp.StatusCode;
					if ((status == 404) || (status == 200))
					{
					    isy_logger.WriteEntry(DEBUG1, "REST request " + url + " failed {" + status + "} " + rsp.StatusDescription);
					}
					else
					{
					    isy_logger.WriteEntry(ERROR, "ISY REST request to URL, " + url + ", failed with {" + status + "} " + rsp.StatusDescription);
					}
					rsp.Close();
				}
				else
				{
					isy_logger.WriteEntry(ERROR, "ISY REST request " + url + " failed with " + e.Message);
				}
			}
			return body;
		}
		
		/// <summary>
		/// Requests the resource's own path, which is how a network resource is activated here, and
		/// returns the reply body.
		/// </summary>
		internal string RESTActivateNetworkResource( string id)
		{
			string path = "/rest/networking/resources/" + id;
			string xml = REST( path);
			return xml;
		}
		
		internal void RESTQueryNetworkResources()
		{
			string path = "/rest/networking/resources";
			string xml = REST( path);
			if (xml == "")
			{
				isy_logger.WriteEntry(DEBUG1, "No network resources available.");
				return;
			}
			
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml( xml);
            // FirstChild is taken as the resource list, so the reply must not start with an XML
            // declaration.
            XmlNode root = doc.FirstChild;
            XmlNodeList all_rules = root.ChildNodes;
            XmlNodeList children;
            node the_node;
            XmlNodeList rchildren;
            
            foreach (XmlNode rule in all_rules)
            {
            	isy_logger.WriteEntry(DEBUG1, "rule: " + rule.Name + " = " + rule.InnerText);
            	the_node = new node(m_name_parse_delim);
            	
            	children = rule.ChildNodes;
            	foreach (XmlNode node in children)
            	{
					if (node.Name == "ControlInfo")
					{
						rchildren = node.ChildNodes;
					}
					else if (node.Name == "name")
					{
						the_node.Name = node.InnerText;
					}
					else if (node.Name == "id")
					{
						the_node.Address = "NR_" + node.InnerText;
					}
					else
					{
						isy_logger.WriteEntry(WARNING, "ISY network configuration query found unknown element " + node.Name);
					}
				}
			
				the_node.Type = "600.0.0.0";
				the_node.Status = "1";
				
				isy_logger.WriteEntry(NOTICE, "Adding " + the_node.Name + " / " + the_node.Address);
				the_node.Empty = false;
				nodelist_in_use.WaitOne();                                            
				isy_node.Add(the_node);
				nodelist_in_use.ReleaseMutex();
				
				if (node_subscribers != null)
				{
					node_subscribers( this, new updateEventArgs( the_node));  // Notify the subscriber of the new node.
				} 
			}
		}

		internal string RESTQueryDevice( string id)
		{
			string path = "/rest/status/" + id;
			string xml = REST( path);
			return xml;
		}

		internal string RESTNodeInfo( string id)
		{
			string path = "/rest/nodes/" + id + "/";
			string xml = REST( path);
			return xml;
		}
		
		internal string RESTPgmInfo( string id)
		{
			string path = "/rest/programs/" + id;
			string xml = REST( path);
			return xml;
		}
		
		internal string RESTConfig()
		{
			string path = "/rest/config";
			string xml = REST( path);
			return xml;
		}
		
		/// <summary>
		/// Loads variables of types 1 to 5, fetching each type's names first so the nodes can carry
		/// them.
		/// </summary>
		internal void RESTQueryAllVariables()
		{
			Dictionary<string,string> names;
			
			isy_logger.WriteEntry("Start Query for Integer variables.");
			names = RESTQueryVariableNames("1");
			RESTQueryVariables("1", names);
			
			names = RESTQueryVariableNames("2");
			RESTQueryVariables("2", names);

			names = RESTQueryVariableNames("3");
			RESTQueryVariables("3", names);

			names = RESTQueryVariableNames("4");
			RESTQueryVariables("4", names);

			names = RESTQueryVariableNames("5");
			RESTQueryVariables("5", names);
		}
		
		/// <summary>
		/// Maps each variable id to its defined name for one type. Returns an empty map when the
		/// ISY replies with nothing; a repeated id throws from Add.
		/// </summary>
		internal Dictionary<string,string> RESTQueryVariableNames(string var_type)
		{
			Dictionary<string,string> names = new Dictionary<string, string>();
			
			string path = "/rest/vars/definitions/" + var_type + "/";
			string xml = REST( path);
			if (xml == "")
			{
				return names;
			}
			
			if (xml.StartsWith("<?xml"))
			{
				xml = xml.Substring(38);	// remove the leading processing instruction.
			}
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml( xml);
            XmlNode root = doc.FirstChild;
            XmlNodeList children = root.ChildNodes;
            string  id;
            string  name;
            
            foreach (XmlNode child in children)
            {
            	id = child.Attributes.GetNamedItem("id").InnerText;
            	name = child.Attributes.GetNamedItem("name").InnerText;
		        isy_logger.WriteEntry(DEBUG1, "Definition: " + child.Name + " = " + id + " - " + name);
		        names.Add(id, name);
			}
            return names;
		}
		
		internal void RESTQueryVariables( string var_type, Dictionary<string,string> names)
		{
            node the_node;
			string path = "/rest/vars/get/" + var_type + "/";
			string xml = REST( path);
			if (xml == "")
			{
				isy_logger.WriteEntry(NOTICE, "No variables of type " + var_type + " available.");
				return;
			}
			
			if (xml.StartsWith("<?xml"))
			{
				xml = xml.Substring(38);	// remove the leading processing instruction.
			}
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml( xml);
            XmlNode root = doc.FirstChild;
            XmlNodeList children = root.ChildNodes;
            string  id, type;
            
            foreach (XmlNode var in children)
            {
		        isy_logger.WriteEntry(DEBUG1, "variable: " + var.Name + " = " + var.InnerText);
            	type = var.Attributes.GetNamedItem("type").InnerText;
            	id = var.Attributes.GetNamedItem("id").InnerText;
            	the_node = new node(m_name_parse_delim);
            	switch (type)
            	{
            		case "1":
            			the_node.Name = "Integer ";
            			break;
            		case "2":
            			the_node.Name = "State ";
            			break;
            		default:
            			the_node.Name = "";
            			break;
            	}
            	// A default name is built first and replaced when a definition exists. Type 1 with
            	// id 3 gives Integer Variable 3, type 2 gives State Variable 3, and other types
            	// give just Variable 3.
            	the_node.Name += "Variable " + id;
            	// The VAR_type_id address matches the Node that isyEvent builds for variable
            	// changes.
            	the_node.Address = "VAR_" + type + "_" + id;
            	if (names.ContainsKey( id))
            	{
            		the_node.Name = names[id];
            	}
            	foreach (XmlNode node in var.ChildNodes)
            	{
					if (node.Name == "init")
					{
					}
					else if (node.Name == "val")
					{
						the_node.SetStatus(0, node.InnerText);
					}
					else if (node.Name == "ts")
					{
					}
					else
					{
						isy_logger.WriteEntry(WARNING, "ISY variable configuration query found unknown element " + node.Name);
					}
				}
				// Type 700.type.0.0 makes DeviceType report ISY Variable.
				the_node.Type = "700." + type + ".0.0";
				
				isy_logger.WriteEntry(NOTICE, "Adding " + the_node.Name + " / " + the_node.Address);
				the_node.Empty = false;
				nodelist_in_use.WaitOne();                                            
				isy_node.Add(the_node);
				nodelist_in_use.ReleaseMutex();
				
				if (node_subscribers != null)
				{
					node_subscribers( this, new updateEventArgs( the_node));  // Notify the subscriber of the new node.
				} 
			}
		}
		
		/// <summary>
		/// Sets a variable by rebuilding the REST path from its VAR_type_id address, so VAR_1_5
		/// with 42 gives /rest/vars/set/1/5/42. The local value is updated only when the ISY
		/// answers with a non-empty body.
		/// </summary>
		internal void RESTSetIntegerVariable( string id, int value)
		{
			string path;
			string xml;
			node the_node = FindNode(id);
			if (the_node.Empty)
			{
				isy_logger.WriteEntry(ERROR, "Attempt to set an unknown variable, " + id + ".");
				return;
			}
			string [] s = id.Split('_');
			path = "/rest/vars/set/" + s[1] + "/" + s[2] + "/" + value.ToString();
			xml = REST( path);
			if (xml == "")
			{
				isy_logger.WriteEntry(WARNING, "No response from ISY.");
				return;
			}
			
			the_node.SetStatus( 0, value.ToString());
		}
		
		/// <summary>
		/// Only checks that the variable can be read: returns -1 for an empty reply and 0
		/// otherwise, without parsing the value in the reply.
		/// </summary>
		internal int RESTGetIntegerVariable( string id)
		{		
			string path;
			string xml;
			string [] s = id.Split('_');
			path = "/rest/vars/get/" + s[1] + "/" + s[2] + "/";
			xml = REST( path);
			if (xml == "")
			{
				isy_logger.WriteEntry(WARNING, "No variable " + id + " available.");
				return -1;
			}
			return 0;
		}
		
		// Get the node configuration ***********************************
		// Loads the folders, nodes and groups defined on the ISY.
		internal nodes GetNodesConfig()
		{
			nodes           nodeConfig = new nodes();
			XmlDocument     doc = SendRequest("GetNodesConfig");
					
			if (doc.InnerText == "") return nodeConfig;
			try
			{
				XmlNodeList     node_list, children;
				XmlNode         nodes = doc.ChildNodes[1];

				node_list = nodes.SelectNodes("//nodes/folder");
				if (node_list.Count > 0)
				{
					nodeConfig.folder = new iFolder[node_list.Count];
					int x = 0;
					foreach (XmlNode node in node_list)
					{
						nodeConfig.folder[x] = new iFolder();
						try
						{
							nodeConfig.folder[x].address = node.SelectSingleNode("address").InnerText;
							nodeConfig.folder[x].name    = node.SelectSingleNode("name").InnerText;
							// The flag attribute is required for folders; a missing one makes
							// Value on null throw, and the folder is logged as failed.
							nodeConfig.folder[x].flag    = short.Parse(node.SelectSingleNode("@flag").Value);
							try
							{
								nodeConfig.folder[x].parent = new NodeParent();
								XmlNode pnt = node.SelectSingleNode("parent");
								nodeConfig.folder[x].parent.Value = pnt.InnerText;
								// Parent data is optional; a failure inside this block is ignored,
								// leaving the parent object partly filled.
								nodeConfig.folder[x].parent.type = sbyte.Parse(node.SelectSingleNode("@type").Value);
							}
							catch
							{}
						}
						catch
						{
							isy_logger.WriteEntry(ERROR, "Failed to parse folder data.");
							isy_logger.WriteEntry(ERROR, " - " + node.InnerXml);
						}
						x++;
					}
				}

				node_list = nodes.SelectNodes("//nodes/node");
				if (node_list.Count > 0)
				{
					nodeConfig.node = new iNode[node_list.Count];
					int x = 0;
					foreach (XmlNode node in node_list)
					{
						nodeConfig.node[x] = new iNode();
						try
						{
							nodeConfig.node[x].address = node.SelectSingleNode("address").InnerText;
							nodeConfig.node[x].name    = node.SelectSingleNode("name").InnerText;
							// Address, name, ELK_ID and type are required for nodes, and a missing
							// one logs the node as failed; numeric fields go through the
							// XmlParseFunc helpers.
							nodeConfig.node[x].flag   = XmlParseFunc.GetShort( node.SelectSingleNode("@flag"));
							try
							{
								nodeConfig.node[x].parent = new NodeParent();
								XmlNode pnt = node.SelectSingleNode("parent");
								nodeConfig.node[x].parent.Value = pnt.InnerText;
								nodeConfig.node[x].parent.type = XmlParseFunc.GetSbyte(pnt.SelectSingleNode("@type"));
							}
							catch
							{}
							nodeConfig.node[x].ELK_ID = node.SelectSingleNode("ELK_ID").InnerText;
							nodeConfig.node[x].type    = node.SelectSingleNode("type").InnerText;
							nodeConfig.node[x].enabled = XmlParseFunc.GetBool(node.SelectSingleNode("enable"));
							if (node.SelectSingleNode("deviceClass") != null)
							{
								nodeConfig.node[x].deviceClass   = node.SelectSingleNode("deviceClass").InnerText;
							}
							else
							{
								nodeConfig.node[x].deviceClass   = "";
							}
							nodeConfig.node[x].wattage = XmlParseFunc.GetInt(node.SelectSingleNode("wattage"));
							nodeConfig.node[x].dcPeriod = XmlParseFunc.GetInt(node.SelectSingleNode("dcPeriod"));
						}
						catch
						{
							isy_logger.WriteEntry(ERROR, "Failed to parse node data.");
							isy_logger.WriteEntry(ERROR, " - " + node.InnerXml);
						}
						x++;
					}
				}

				node_list = nodes.SelectNodes("//nodes/group");
				if (node_list.Count > 0)
				{
					nodeConfig.group = new iGroup[node_list.Count];
					int x = 0;
					foreach (XmlNode node in node_list)
					{
						nodeConfig.group[x] = new iGroup();
						try
						{
							nodeConfig.group[x].address = node.SelectSingleNode("address").InnerText;
							nodeConfig.group[x].name    = node.SelectSingleNode("name").InnerText;
							nodeConfig.group[x].flag    = short.Parse(node.SelectSingleNode("@flag").Value);
							try
							{
								nodeConfig.group[x].parent = new NodeParent();
								XmlNode pnt = node.SelectSingleNode("parent");
								nodeConfig.group[x].parent.Value = pnt.InnerText;
								nodeConfig.group[x].parent.type = XmlParseFunc.GetSbyte(pnt.SelectSingleNode("@type"));
							}
							catch
							{}
							nodeConfig.group[x].ELK_ID = node.SelectSingleNode("ELK_ID").InnerText;
							if (node.SelectSingleNode("deviceGroup") != null)
							{
								nodeConfig.group[x].deviceGroup   = node.SelectSingleNode("deviceGroup").InnerText;
							}
							else
							{
								nodeConfig.group[x].deviceGroup   = "";
							}

							// Links
							children = node.SelectNodes("link");
							// A link keeps its type attribute only when present, and typeSpecified
							// records whether it was.
							if (children != null && children.Count > 0)
							{
								nodeConfig.group[x].link = new UDLink[children.Count];
								int j = 0;
								foreach (XmlNode child in children)
								{
									nodeConfig.group[x].link[j] = new UDLink();
									if (child.SelectSingleNode("@type") != null)
									{
										nodeConfig.group[x].link[j].type = XmlParseFunc.GetShort(child.SelectSingleNode("@type"));
										nodeConfig.group[x].link[j].typeSpecified = true;
									}
									else
									{
										nodeConfig.group[x].link[j].type = 0;
										nodeConfig.group[x].link[j].typeSpecified = false;
									}
									nodeConfig.group[x].link[j].value = child.InnerText;										
									j++;
								}					
							}        
						}
						catch
						{
							isy_logger.WriteEntry(ERROR, "Failed to parse group data.");
							isy_logger.WriteEntry(ERROR, " - " + node.InnerXml);
						}
						x++;
					}
				}				
			}
			catch (Exception e)
			{
				isy_logger.WriteEntry( "Caught error: " + e.Message);
			}
			
			return nodeConfig;
		}

		/// <summary>
		/// Always reports success; Initialize and FindISY call it as a setup step.
		/// </summary>
		private bool InitializeWS(string ip_address)
		{
			return true;
		}

		/// <summary>
		/// Rebuilds the device and scene part of the node list from GetNodesConfig. The list is
		/// cleared only after a non-empty configuration arrives, so a failed query keeps whatever
		/// was loaded before.
		/// </summary>
		private void InitialGetNodes()
		{
			nodes         nodeConfig = null;
			iNode         device;
			iGroup        group;
			iFolder       folder;
			node          new_node;
			int           retries = 0;
			int           attempts = 0;
			int           x;
			bool          retry = true;
			Hashtable     folders = new Hashtable();
			Hashtable     parents = new Hashtable();

			IsBusy();	
			do
			{
				try
				{
					nodeConfig = GetNodesConfig();
					retry = false;                                                   
				}
				catch ( Exception e)
				{
					// Retries every m_delay (100 ms), warning on every 400th failure, about every
					// 40 s, and giving up at 4000, about 400 s.
					if ((++attempts % 400) == 0)
					{
						isy_logger.WriteEntry( WARNING, "ISY node configuration query failed: " + e.Message);
						if (attempts == 4000)
						{
							isy_logger.WriteEntry(ERROR, "ISY node configuration query failed.");
							return;
						}
					}
					retry = true;
					Thread.Sleep(m_delay);
				}
			}
			while (retry);
			
			try
			{
				// retries first totals nodes and groups to tell whether anything came back, and is
				// reused later as a per-array count for logging.
				retries += nodeConfig.node.Length;
			}
			catch
			{
				isy_logger.WriteEntry(WARNING, "ISY node configuration query returned an empty device list.");
			}
			
			try
			{
				retries += nodeConfig.group.Length;
			}
			catch
			{
				isy_logger.WriteEntry(WARNING, "ISY node configuration query returned an empty scene list.");
			}

			if (retries == 0)
			{	
				isy_logger.WriteEntry(ERROR, "ISY node configuration query returned no devices or scenes.");
				return;
			}
			
			nodelist_in_use.WaitOne();                                            
			isy_node.Clear();
			nodelist_in_use.ReleaseMutex();
			// Folders are collected only on firmware after 2.7.5; on older firmware the folder
			// tables stay empty and no node gets a folder.
			if (FirmwareVersion( m_configuration.app_version) > FirmwareVersion("2.7.5"))
			{
				try
				{
					retries = nodeConfig.folder.Length;
					for (x = 0; x < nodeConfig.folder.Length; x++)
					{
						try
						{
							folder = nodeConfig.folder[x];
							folders.Add( folder.address, folder.name);
							isy_logger.WriteEntry(DEBUG2, "Found " + folder.name + "(" + folder.address + ")" );
						}
						catch
						{
							isy_logger.WriteEntry(ERROR, "ISY node configuration folder enumeration failed at " + x.ToString());
						}
					}

					for (x = 0; x < nodeConfig.folder.Length; x++)
					{
						try
						{
							folder = nodeConfig.folder[x];
							try
							{
								if (folder.parent.Value != "")
								{
									// parents maps a folder to the name of its own parent folder,
									// so folder B inside folder A gives parents[B] = A. A
									// duplicate address or a missing parent throws into the empty
									// catch and is skipped.
									parents.Add( folder.address, folders[folder.parent.Value]);
								}
							}
							catch
							{
							
							}
						}
						catch
						{}
					}
				}
				catch
				{
					isy_logger.WriteEntry( NOTICE, "ISY sent no user defined device/scene folders.");
				}
			}
			try
			{
				retries = nodeConfig.node.Length;
				isy_logger.WriteEntry(DEBUG2, "Found " + retries.ToString() + " Nodes in array." );
				for (x = 0; x < nodeConfig.node.Length; x++)
				{
					try
					{
						device = nodeConfig.node[x];
						new_node = new node(m_name_parse_delim);
						new_node.Address = device.address;
						new_node.Flag = device.flag;
						new_node.Name = device.name;
						new_node.ElkID = device.ELK_ID;
						new_node.Type = device.type;
						try
						{
							isy_logger.WriteEntry(DEBUG2, "Device: " + device.name + " is class: " + device.deviceClass);
							new_node.DeviceClass = (ISY_DEVICE_CLASS) int.Parse(device.deviceClass);
						}
						catch
						{
							new_node.DeviceClass = ISY_DEVICE_CLASS.UNKNOWN;
						}
						if (device.wattageSpecified)
						{
							new_node.Wattage = device.wattage;
						}
						if (device.dcPeriodSpecified)
						{
							new_node.DCPeriod = device.dcPeriod;
						}
						new_node.Enabled = EnableDefault;
						// Climate nodes whose address ends in 1 are marked primary; the other
						// climate nodes sharing the prefix are its sub-nodes.
						if ((new_node.Category == node.insteon_type_t.TYPE_CLIMATE) && new_node.Address.EndsWith("1"))
						{
							new_node.Thermostat.Primary = true;
						}
						try
						{
							if (device.parent.Value != "")
							{
								// Parent type 3 is looked up as a folder, and type 1 as another
								// node whose folder is inherited. That parent node must already be
								// in the list, so it has to come earlier in the configuration.
								if (device.parent.type == 3)
								{
									string s = (string)folders[device.parent.Value];
									if (s != null)
									{
										new_node.Folder = s;
										isy_logger.WriteEntry(DEBUG2, "NODE " + new_node.Name + " is in " + new_node.Folder);
										if (parents[device.parent.Value] != null)
										{
											new_node.ParentFolder = (string)parents[device.parent.Value];
										}
									}
								}
								else if (device.parent.type == 1)
								{
									node pnode = FindNode( device.parent.Value);
									if (pnode.Name != "") 
									{
										new_node.Folder = pnode.Folder;
										new_node.ParentFolder = pnode.ParentFolder;
										isy_logger.WriteEntry(DEBUG2, "NODE " + new_node.Name + " is in " + new_node.Folder);
									}
								}
							}
						}
						catch 
						{
							isy_logger.WriteEntry( DUMP, "Node " + device.name + " has no parent.");
						}
						new_node.Empty = false;
						nodelist_in_use.WaitOne();                                            
						isy_node.Add(new_node);
						nodelist_in_use.ReleaseMutex();
						isy_logger.WriteEntry( DEBUG1, "Added Node " +
							   new_node.Name + " [" +new_node.Address + "]");
						// new node to notify subscribers
						if (node_subscribers != null)
						{
							node_subscribers( this, new updateEventArgs( new_node));
						}
					}
					catch ( Exception e)
					{
						isy_logger.WriteEntry(DEBUG1, "Something wrong with node " + x.ToString() + " - " + e.Message);
					}
				}
			}
			catch
			{
				isy_logger.WriteEntry(WARNING, "ISY node configuration query internal error.");
			}
			
			try
			{
				retries = nodeConfig.group.Length;
				isy_logger.WriteEntry(DEBUG2, "Found " + retries.ToString() + " groups in array.");
				for (x = 0; x < nodeConfig.group.Length; x++)
				{
					group = nodeConfig.group[x];
					// A group is loaded when flag bit 0x4 is set and bit 0x8 is clear. With 0x8
					// set it is skipped silently; with both clear it is logged as skipped.
					if (((group.flag & 0x4) == 0x4) && ((group.flag & 0x8) == 0))
					{
						new_node = new node(m_name_parse_delim);
						new_node.Address = group.address;
						new_node.Flag = group.flag;
						new_node.Name = group.name;
						new_node.Group = group.deviceGroup;
						new_node.ElkID = group.ELK_ID;
						new_node.Type = "";      // groups don't have the device type attribute
						new_node.Enabled = EnableDefault;
						try
						{
							if (group.parent.Value != "")
							{
								new_node.Folder = (string)folders[group.parent.Value];
								isy_logger.WriteEntry(DEBUG2, "GROUP " + new_node.Name + " is in " + new_node.Folder);
								if (parents[group.parent.Value] != null)
								{
									new_node.ParentFolder = (string)parents[group.parent.Value];
								}
							}
						}
						catch 
						{
							isy_logger.WriteEntry( DUMP, "Group " + group.name + " has no parent.");
						}
						SceneProfile[] Profile = null;
						// Retries every m_delay until the profile call returns; an empty profile
						// array means a scene without members.
						do
	                    {
	                        try
	                        {
	                            Profile = GetSceneProfiles(group.address, "none");
	                            retry = false;
	                        }
	                        catch
	                        {
	                            retry = true;
	                            Thread.Sleep(m_delay);
	                        }
	                    }
	                    while (retry);
            
						if (Profile.Length > 0)
						{
							foreach (SceneProfile p in Profile)
							{
								// Members are stored with their on level and ramp rate truncated
								// to integers.
								new_node.Add(p.node, (int)p.ol, (int)p.rr);
							}
						}
						else
						{
							isy_logger.WriteEntry(DEBUG1, "Group " + group.name + " has no members.");
						}
						new_node.Empty = false;
						nodelist_in_use.WaitOne();                                            
						isy_node.Add(new_node);
						nodelist_in_use.ReleaseMutex();
						isy_logger.WriteEntry( DEBUG1, "Added Group " + new_node.Name + " ["
								+new_node.Address + "] " + new_node.Flag.ToString());
						// new node to notify subscribers
						if (node_subscribers != null)
						{
							node_subscribers( this, new updateEventArgs( new_node));
						}
					}
					else if ((group.flag & 0x8) != 0x8)
					{
						isy_logger.WriteEntry(WARNING, "Skipping group " + group.name + ":");
						isy_logger.WriteEntry(WARNING, "   flag = " + group.flag.ToString());
						isy_logger.WriteEntry(WARNING, "   address = " + group.address);
						isy_logger.WriteEntry(WARNING, "   deviceGroup = " + group.deviceGroup);
					}
				}
			}
			catch
			{
				isy_logger.WriteEntry(WARNING, "ISY group configuration query internal error.");
			}
		}
		
		/// <summary>
		/// Waits for the ISY to leave a busy period before a request. Without a running
		/// subscription no busy notices arrive, so it just sleeps 200 ms. Otherwise it polls
		/// BusyFlag every 100 ms for up to 5000 polls, about 500 s, then clears the flag either
		/// way. The return value is always false.
		/// </summary>
		private bool IsBusy()
		{
			int retries = 5000;
			if (!m_subscription.Running)
			{
				isy_logger.WriteEntry(DEBUG1, "Busy Check - delay only.");
				Thread.Sleep(m_delay*2);
				return false;
			}
			while (BusyFlag && (retries-- > 0))
			{
				Thread.Sleep(m_delay);
			}
			// After a timeout the post-decrement leaves retries at -1.
			if (retries < 0)
			{
				isy_logger.WriteEntry(WARNING, "ISY busy timeout waiting for ISY to be idle.");
			}
			BusyFlag = false;
			return false;            
		}

		// Removes a device from the local node list.
		private void delete_node( string id)
		{
			// Removes the first entry whose address equals id; an unknown id changes nothing.
			if (isy_node == null)
			{
				return;
			} 
			
			nodelist_in_use.WaitOne();                                            
			for (int i = 0; i < isy_node.Count; i++)
			{
				node n = (node)isy_node[i];
				if (n.Address == id)
				{
					isy_logger.WriteEntry( isy.NOTICE,"NOTICE: removing device "+ id);
					isy_node.RemoveAt(i);
					nodelist_in_use.ReleaseMutex();
					return;
				}
			}                                 
			nodelist_in_use.ReleaseMutex();
		}
		
		// Parse description ************************************************
		// Parses the UPNP device description XML.
		private bool parse_desc( string desc_xml)
		{
			// Loads the UPnP description from a URL and picks out the version, URL base, config
			// and node URLs, model details, and the lighting service's URLs. Returns false only
			// when loading fails or the document is empty; a description without that service
			// still returns true with the control URL unset.
			XmlDocument   xmlDoc = new XmlDocument();
			XmlNodeList   xmlNodelist;
			string        str;
			char[]        delim = {'.'};
			bool          isIsy = false;
			
			xmlDoc.XmlResolver = null;
			try
			{
				// Load with a URL fetches the document over HTTP, so this blocks on the network.
				xmlDoc.Load(desc_xml);
			}
			catch
			{
				return false;
			}
			if (xmlDoc.InnerText == "")
			{
				isy_logger.WriteEntry(isy.ERROR, "ISY initialization bad description document - " + desc_xml);
				return false;
			}
			xmlNodelist = xmlDoc.ChildNodes;
			if (xmlNodelist.Count > 1)
			{
				// Child 1 is taken as the root element, with child 0 expected to be the XML
				// declaration.
				XmlNode documentNode = xmlNodelist.Item(1);
				foreach (XmlNode specsNode in documentNode.ChildNodes)
				{
					// URLBase must come before device in the document, since device URLs are built
					// by prefixing it as they are read.
					if (specsNode.Name == "specVersion")
					{
						str = specsNode.ChildNodes[0].InnerText + "." + specsNode.ChildNodes[1].InnerText;
						m_major = int.Parse(str.Split(delim)[0]);
						m_minor = int.Parse(str.Split(delim)[1]);
					}
					else if (specsNode.Name == "URLBase")
					{
						m_base_url = specsNode.InnerText;
					}
					else if (specsNode.Name == "device")
					{
						foreach (XmlNode deviceNode in specsNode.ChildNodes)
						{
							if (deviceNode.Name == "__CU")
							{
								m_config_url = m_base_url + deviceNode.InnerText;
							}
							else if (deviceNode.Name == "__NU")
							{
								m_node_cfg_url = m_base_url + deviceNode.InnerText;
							}
							else if (deviceNode.Name == "modelDescription")
							{
								m_model_description = deviceNode.InnerText;
							}
							else if (deviceNode.Name == "modelName")
							{
								m_model_name = deviceNode.InnerText;
							}
							else if (deviceNode.Name == "modelNumber")
							{
								m_model_number = deviceNode.InnerText;
							}
							else if (deviceNode.Name == "UDN")
							{
								m_udn = deviceNode.InnerText;
							}                                      
							else if (deviceNode.Name == "manufacturer")
							{
							}
							else if (deviceNode.Name == "serviceList")
							{                                      
								foreach (XmlNode serviceNode in deviceNode.ChildNodes)
								{
									if (serviceNode.Name == "service")
									{
										// Each service starts as not matching, and its serviceType
										// must come before its URL elements for those URLs to be
										// kept.
										isIsy = false;
										foreach (XmlNode childService in serviceNode.ChildNodes)
										{
											if (childService.Name == "serviceType")
											{
												isy_logger.WriteEntry("Checking service type: " + childService.InnerText);
												if (childService.InnerText.Contains("Insteon_Lighting"))
												{
													isIsy = true;
												}
											}
											else if (childService.Name == "SCPDURL")
											{
												if (isIsy == true)
												{
													m_scpd_url = m_base_url + childService.InnerText;
												}
												else
												{
													isy_logger.WriteEntry("Skipping [" + childService.InnerText + "]");
												}
											}
											else if (childService.Name == "controlURL")
											{
												if (isIsy == true)
												{
													m_control_url = m_base_url + childService.InnerText;
												}
												else
												{
													isy_logger.WriteEntry("Skipping [" + childService.InnerText + "]");
												}
											}
											else if (childService.Name == "eventSubURL")
											{
												if (isIsy == true)
												{
													m_event_url = m_base_url + childService.InnerText;
												}
												else
												{
													isy_logger.WriteEntry("Skipping [" + childService.InnerText + "]");
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Turns installed feature modules from the configuration into nodes addressed by feature
		/// id and sets the matching module flags. Platforms whose name contains ISY-C-2 are
		/// skipped.
		/// </summary>
		private void GetModulesConfig()
		{	
			Feature[] features;
			node module_node;

			if (m_configuration.platform.Contains("ISY-C-2")) return;
			try
			{
				features = m_configuration.features;
			}
			catch (Exception e)
			{
				isy_logger.WriteEntry("ISY module configuration feature query failed. " + e.Message);
				return;
			}
			try
			{
				// Length on a null feature array throws here, so a configuration that did not
				// fully parse ends the method.
				isy_logger.WriteEntry( NOTICE, "Found " + features.Length.ToString() + " features.");
			}
			catch( Exception e)
			{
				isy_logger.WriteEntry( ERROR, "ISY module configuration query failed.");
				isy_logger.WriteEntry( DEBUG1, "\t " + e.Message);
				return;
			}
			if (features.Length > 0)
			{
				foreach (Feature feature in features)
				{
					if (feature.isInstalled)
					{
					   	module_node = new node();
					   	module_node.Name = feature.desc;
					   	module_node.Address = feature.id.ToString();
					   	module_node.Enabled = EnableDefault;
					   	
						switch (feature.id)
						{
							case 21040:
								module_node.Type = "500.40.0.0";
								isy_logger.WriteEntry(NOTICE, "Enabling support for Network Resources.");
								module_node.Empty = false;
								module_node.Status = "Installed";
								nodelist_in_use.WaitOne();                                            
								isy_node.Add(module_node);
								nodelist_in_use.ReleaseMutex();
								m_network_module = true;
								break;
							case 21060:
								module_node.Type = "500.60.0.0";
								isy_logger.WriteEntry(NOTICE, "Enabling support for A10/X10 Devices.");
								module_node.Empty = false;
								module_node.Status = "Installed";
								nodelist_in_use.WaitOne();                                            
								isy_node.Add(module_node);
								nodelist_in_use.ReleaseMutex();
								m_x10_module = true;
								break;
							case 21020:
								module_node.Type = "500.11.0.0";
								isy_logger.WriteEntry(NOTICE, "Adding WeatherBug Module");
								module_node.Empty = false;
								nodelist_in_use.WaitOne();                                            
								isy_node.Add(module_node);
								nodelist_in_use.ReleaseMutex();
								m_weather_module = true;
								break;
							case 21011:
								module_node.Type = "500.10.0.0";
								isy_logger.WriteEntry(NOTICE, "Adding Electricity Meter Module");
								module_node.Empty = false;
								nodelist_in_use.WaitOne();                                            
								isy_node.Add(module_node);
								nodelist_in_use.ReleaseMutex();
								m_energy_module = true;
								break;
							case 21010:
								module_node.Type = "500.6.0.0";
								isy_logger.WriteEntry(NOTICE, "Adding FLEX Your Power Module");
								module_node.Empty = false;
								module_node.Status = "Installed";
								nodelist_in_use.WaitOne();                                            
								isy_node.Add(module_node);
								nodelist_in_use.ReleaseMutex();
								m_flex_module = true;
								break;
							default:
								isy_logger.WriteEntry(WARNING, "ISY module configuration " + feature.desc + " ( " +
														feature.id.ToString() + ") is not currently supported.");
								break;
						} // end switch(feature.id)
					}
					isy_logger.WriteEntry(DEBUG2, "Module " + feature.desc + " (" + feature.id.ToString()+")");
					isy_logger.WriteEntry(DEBUG2, "   IsAvailable = " + feature.isAvailable.ToString());
					isy_logger.WriteEntry(DEBUG2, "   IsAvailableSpecified = " + feature.isAvailableSpecified.ToString());
					isy_logger.WriteEntry(DEBUG2, "   IsInstalled = " + feature.isInstalled.ToString());
					isy_logger.WriteEntry(DEBUG2, "   IsInstalledSpecified = " + feature.isInstalledSpecified.ToString());
				} // end for each feature
			} // end if features.Length > 0
		} // end GetModules
		
		/// <summary>
		/// Packs major.minor.patch into one integer, with the patch in the low 8 bits and the minor
		/// in the next 8: 2.8.0 is 0x020800 and 2.7.5 is 0x020705. Comparing the integers compares
		/// versions while each field stays under 256. Text without exactly three fields counts as
		/// 1.1.1.
		/// </summary>
		internal int FirmwareVersion( string ver_str)
		{
			string [] vers = ver_str.Split('.');
			int n;
			if (vers.Length == 3)
			{
				n = (int.Parse(vers[0]) << 16) | 
					(int.Parse(vers[1]) <<  8) |
					int.Parse(vers[2]);
			}
			else
			{
				n = 0x00010101;
			}
			return n;
		}
		
		/// <summary>
		/// Derives each primary thermostat's companion addresses from the first three words of its
		/// address: AA BB CC 1 gives cool AA BB CC 2, heat AA BB CC 3 and off AA BB CC 4.
		/// </summary>
		private void ThermostatLinks()
		{
			string CoolLink;
			string [] parts;
			foreach (node n in GetNodes(node.insteon_type_t.TYPE_CLIMATE, false))
			{
				if (n.Thermostat.Primary)
				{
					parts = n.Address.Split(' ');
					CoolLink = parts[0] + " " + parts[1] + " " + parts[2];
					n.Thermostat.CoolAddress = CoolLink + " 2";
					n.Thermostat.HeatAddress = CoolLink + " 3";
					n.Thermostat.OffAddress  = CoolLink + " 4";
				}
			}
		}
		
		/// <summary>
		/// Adds test nodes by bit: bit 1 a thermostat, bit 2 a TYPE_IMETER_SOLO-style meter. The
		/// thermostat branch returns, so setting both bits still gives only the thermostat, and 0,
		/// as InitializeQuery passes, adds nothing.
		/// </summary>
		private void CreateDummyNodes(int nodemap)
		{
			node dummy;
			
			if ((nodemap & 0x00000001) == 1)
			{
				isy_logger.WriteEntry("Creating dummy thermostat node FF FF 01");
				dummy = new node(m_name_parse_delim);
				dummy.Address           = "FF FF 01 1" ;
				dummy.Flag              = 1;
				dummy.Name              = "DUMMY:Dummy Thermostat";
				dummy.ElkID             = "";
				dummy.Type              = "5.0.0.0";
				dummy.SetStatus(0, "142");
				
				dummy.ThermostatMode    = 1;
				dummy.Thermostat.CoolSetPoint = 138.0;
				dummy.Thermostat.HeatSetPoint = 158.0;
				dummy.FanMode           = 8;
				dummy.Humidity          = 25;
				
				dummy.Configured        = true;
				dummy.Enabled           = EnableDefault;
				isy_node.Add(dummy);
				return;
			}
			if ((nodemap & 0x00000002) == 2)
			{
				isy_logger.WriteEntry("Creating dummy iMeterSolo node FF FF 02");
				dummy = new node(m_name_parse_delim);
				dummy.Address           = "FF FF 02 1" ;
				dummy.Flag              = 0x04;
				dummy.Name              = "DUMMY:Dummy iMeter";
				dummy.ElkID             = "";
				dummy.Type              = "9.7.0.0";
				dummy.Status			= "1000";
				
				dummy.Configured        = true;
				dummy.Enabled           = EnableDefault;
				isy_node.Add(dummy);
			}
		}
		
		internal void RenameNode(IDNameParam p)
		{
			Dictionary<string,string> args = new Dictionary<string, string>();
			
			args.Add("id", p.id);
			// XMLRequest inserts values as they are, so the name is escaped here.
			args.Add("name", System.Security.SecurityElement.Escape(p.name));
			SendRequest("RenameNode", args);
		}

		/// <summary>
		/// The name is escaped because XMLRequest inserts values as given.
		/// </summary>
		internal void RenameGroup(IDNameParam p)
		{
			Dictionary<string, string> args = new Dictionary<string, string>();
			args.Add("id", p.id);
			args.Add("name", System.Security.SecurityElement.Escape(p.name));
			SendRequest("RenameGroup", args);
		}
		
		/// <summary>
		/// Sends one device command; the flag is the node flag as masked by Control.
		/// </summary>
		internal void LANNORAService(LANNORAServiceParam p)
		{
			Dictionary<string,string> args = new Dictionary<string, string>();
			
			args.Add("control", p.control.ToString());
			args.Add("action", p.action);
			args.Add("node", p.node);
			args.Add("flag", p.flag.ToString());
			
			SendRequest("LANNORAService", args);
		}
		
		/// <summary>
		/// Returns default values when the request fails or a field cannot be read.
		/// </summary>
		internal SystemStatus GetSystemStatus()
		{
			SystemStatus status = new SystemStatus();
			XmlDocument xmlDoc = SendRequest("GetSystemStatus");
				
			if (xmlDoc.InnerText == "") return status;
			
			try
			{
				XmlNode xmlNode = xmlDoc.ChildNodes[1];
				
				status.Stat             = XmlParseFunc.GetInt  (xmlNode.SelectSingleNode("//SysStat/Stat"));
				status.NumRemainingOps  = XmlParseFunc.GetInt  (xmlNode.SelectSingleNode("//SysStat/NumRemainingOps"));
				status.DelayBetweenOps  = XmlParseFunc.GetInt  (xmlNode.SelectSingleNode("//SysStat/DelayBetweenOps"));
				status.InSafeMode       = XmlParseFunc.GetBool (xmlNode.SelectSingleNode("//SysStat/InSafeMode"));
			}
			catch
			{}
			
			return status;
		}

		/// <summary>
		/// Loads programs in three passes over the same entries: folder ids to names, then each
		/// folder to its parent folder's name, then one node per entry, folders included. Every
		/// node gets the reply's key, which D2DCommand must send back.
		/// </summary>
		internal void GetAllD2D()
		{
			IsBusy();
			isy_logger.WriteEntry(NOTICE, "Starting query for Programs.");
			
			XmlDocument xmlDoc = SendRequest("GetAllD2D");
			isy_logger.WriteEntry(DUMP, xmlDoc.InnerXml);
			
			if (xmlDoc.InnerXml != "")
			{
				XmlNode     data, allNodes, key;
				XmlNodeList all_children;
				node        new_node;
				String      id, name, parent;
				bool        isFolder;
				Hashtable   folders = new Hashtable();
				Hashtable   parents = new Hashtable();

				data = xmlDoc.FirstChild;
				// The reply's first child is the key and its second holds the program entries.
				key = data.ChildNodes[0];
				allNodes = data.ChildNodes[1];
				all_children = allNodes.ChildNodes;
				isy_logger.WriteEntry(DEBUG2, "Key = " + key.InnerText);
				
				foreach (XmlNode node in all_children)
				{
					id = ""; name = ""; isFolder = false;
					XmlNode info = node.ChildNodes[0];
					foreach (XmlNode child in info.ChildNodes)
					{
						if (child.Name == "id")
						{
							id = child.InnerText;
						}
						else if (child.Name == "name")
						{
							name = child.InnerText;
						}
						else if (child.Name == "folder")
						{
							isFolder = true;
						}
					}
					if (isFolder)
					{
						folders.Add(id,name);
					}
				}
				foreach (XmlNode node in all_children)
				{
					id = ""; name = ""; isFolder = false; parent = "";
					XmlNode info = node.ChildNodes[0];
					foreach (XmlNode child in info.ChildNodes)
					{
						if (child.Name == "id")
						{
							id = child.InnerText;
						}
						else if (child.Name == "name")
						{
							name = child.InnerText;
						}
						else if (child.Name == "folder")
						{
							isFolder = true;
						}
						else if (child.Name == "parent")
						{
							parent = child.InnerText;
						}
					}
				    // A parent of 0 or empty means a top-level folder, which gets no parent name.
				    if (isFolder && (parent != "") && (parent != "0"))
					{
						parents.Add( id, folders[parent]);
					}
				}
				foreach (XmlNode program in all_children)
				{
					XmlNode info = program.ChildNodes[0];
					new_node = new node(m_name_parse_delim);
					foreach (XmlNode child in info.ChildNodes)
					{
						if (child.Name == "id")
						{
							new_node.Address = child.InnerText;
						}
						else if (child.Name == "name")
						{
							new_node.Name = child.InnerText;
						}
						else if (child.Name == "folder")
						{
						}
						else if (child.Name == "parent")
						{
							if (folders[child.InnerText] != null)
							{
								new_node.Folder = (string)folders[child.InnerText];
								if (parents[child.InnerText] != null)
								{
									new_node.ParentFolder = (string)parents[child.InnerText];
								}
							}
						}
						else 
						{
							isy_logger.WriteEntry(DEBUG2, "Program element (" + child.Name + ") skipped.");
						}
					}
					new_node.Key = key.InnerText;
					new_node.Type = "100.0.0.0";
					// Programs start with the fixed status 31, which GetAllD2DStatus overwrites
					// for the programs it reports.
					new_node.Status = "31";
					isy_logger.WriteEntry(NOTICE, "Adding " + new_node.Name + " / " + new_node.Address);
					new_node.Empty = false;
					new_node.Enabled = EnableDefault;
					nodelist_in_use.WaitOne();                                            
					isy_node.Add( new_node);
					nodelist_in_use.ReleaseMutex();
				}
			}
			else
			{
				isy_logger.WriteEntry(ERROR, "ISY program configuration query failed.");
			}
		}

		/// <summary>
		/// Queues a program command; ProcessCommand sends it through the D2DParam overload.
		/// </summary>
		internal void D2DCommand(node prgm, string command)
		{
			D2DParam p;
			
			p.command = command;
			p.id = prgm.Address;
			p.key = prgm.Key;

			// define a D2D command
			c_queue.Add( this, new isyCmdArgs( prgm.Address, prgm.FullName, p));
		}
		
		internal void D2DCommand(D2DParam p)
		{
			Dictionary<string,string> args = new Dictionary<string, string>();
			// The command is sent as an empty element inside cmd, so runif becomes <cmd><runif
			// /></cmd>.
			string cdata = "<cmd><" + p.command + " /></cmd>";
			args.Add("id", p.id);
			args.Add("key", p.key);
			args.Add("CDATA", cdata);
			SendRequest("D2DCommand", args);
		}
		
		/// <summary>
		/// Copies program status onto program nodes. Entries with an r, f or non-empty nsr child
		/// are applied, and the others are logged as filtered. Ids are hex and are converted to
		/// decimal for the lookup, so 00FF is looked up as 255.
		/// </summary>
		internal void GetAllD2DStatus()
		{
			XmlDocument xmlDoc = SendRequest("GetAllD2DStatus");
			
			if (xmlDoc.InnerXml != "")
			{
				XmlNode     data;
				XmlNodeList all_children, info_children;
				node        the_node;
				string      id = "", value = "";
				bool        gotOne = false;
				
				data = xmlDoc.FirstChild;
				all_children = data.ChildNodes;
				
				foreach (XmlNode info in all_children)
				{
					if (info.Name == "status")
					{
						id = ""; value = ""; gotOne = false;
						info_children = info.ChildNodes;
						foreach (XmlNode child in info_children)
						{
							if (child.Name == "id")
							{
								int num = int.Parse(child.InnerText, NumberStyles.AllowHexSpecifier);
								id = num.ToString();
							}
							else if (child.Name == "s")
							{
								value = child.InnerText;
							}
							else if (child.Name == "r")
							{
								gotOne = true;
							}
							else if (child.Name == "f")
							{
								gotOne = true;
							}
							else if (child.Name == "nsr" && child.InnerXml != "")
							{
								gotOne = true;
							}
						}
						if (gotOne)
						{
							the_node = FindNode( id);
							if (the_node.Name != "")
							{
								isy_logger.WriteEntry(NOTICE, "  Setting " + the_node.Name + " to " + value);
								the_node.Status = value;
							}
						}
						else
						{
							isy_logger.WriteEntry(DEBUG2, "Program " + id + " should be filtered.");
						}
					}
				}
			}
		}
		
		private void D2DKeyUpdate( string new_key)
		{
			nodelist_in_use.WaitOne();
			// Walks backwards so that RemoveAt does not shift entries still to be visited;
			// programs and their status are then reloaded with the new key.
			for (int i = isy_node.Count-1; i >= 0; i--)
			{
				node n = (node)isy_node[i];
				if ( n.Category == node.insteon_type_t.TYPE_PROGRAM)
				{
					isy_node.RemoveAt(i);
				}
			}                                  
			nodelist_in_use.ReleaseMutex();
			// redo program scan ...
			GetAllD2D();
			GetAllD2DStatus();
		}
		
		/// <summary>
		/// Announces every program node again after a reload.
		/// </summary>
		private void D2DNotify()
		{
            foreach (node n in GetNodes(node.insteon_type_t.TYPE_PROGRAM, true))
            {
                isy_logger.WriteEntry(NOTICE, "Updating " + n.Name + "(" + n.Status + ")" );
                if (node_subscribers != null)
                {
                    node_subscribers( this, new updateEventArgs( n));
                }
            }
		}
		
		/// <summary>
		/// Asks the ISY to query the node; the values come back later as status notices.
		/// </summary>
		internal void Query(QueryParam p)
		{
			Dictionary<string,string> args = new Dictionary<string, string>();
			args.Add("node", p.node);
			args.Add("flag", p.flag.ToString());
			SendRequest("QueryAll", args);
		}
		
		// return the ISY configuration
		internal configuration GetISYConfig()
		{
			configuration   config = new configuration();
			XmlDocument     xmlDoc = SendRequest("GetISYConfig");
			
			if (xmlDoc.InnerText == "")
			{
				isy_logger.WriteEntry( "Error: empty XML response for GetISYConfig.");
				return config;
			}
			
			try
			{
				XmlNode     xmlNode = xmlDoc.ChildNodes[1];
				XmlNodeList nodeList;
				
				// deviceSpecs
				nodeList = xmlNode.SelectNodes("//deviceSpecs/*");
				config.deviceSpecs = new DeviceSpecifications();
				foreach (XmlNode node in nodeList)
				{
					switch( node.Name)
					{
						case "make":
						{
							config.deviceSpecs.make = node.InnerText;
							break;
						}
						case "manufacturerURL":
						{
							config.deviceSpecs.manufacturerURL = node.InnerText;
							break;
						}
						case "model":
						{
							config.deviceSpecs.model = node.InnerText;
							break;
						}
						case "icon":
						{
							config.deviceSpecs.icon = node.InnerText;
							break;
						}
						case "archive":
						{
							config.deviceSpecs.archive = node.InnerText;
							break;
						}
						case "chart":
						{
							config.deviceSpecs.chart = node.InnerText;
							break;
						}
						case "queryOnInit":
						{
							if (node.InnerText.ToLower() == "true")
							{
								config.deviceSpecs.queryOnInit = true;
							}
							else 
							{
								config.deviceSpecs.queryOnInit = false;
							}
							break;
						}
						case "oneNodeAtATime":
						{
							if (node.InnerText.ToLower() == "true")
							{
								config.deviceSpecs.oneNodeAtATime = true;
							}
							else 
							{
								config.deviceSpecs.oneNodeAtATime = false;
							}
							break;
						}
						default:
						{
							break;
						}
					}                        //- switch node.Name
				}
				nodeList = xmlNode.SelectNodes("//upnpSpecs/*");
				config.upnpSpecs = new UPnPSpecifications();
				foreach (XmlNode node in nodeList)
				{
					switch (node.Name)
					{
						case "upnpDevice":
						{                      
							config.upnpSpecs.upnpDevice = new UPnPInfo();
							config.upnpSpecs.upnpDevice.utype = node.SelectSingleNode("utype").InnerText;
							config.upnpSpecs.upnpDevice.version = node.SelectSingleNode("version").InnerText;
							break;
						}
						case "upnpService":
						{
							config.upnpSpecs.upnpService = new UPnPInfo();
							config.upnpSpecs.upnpService.utype = node.SelectSingleNode("utype").InnerText;
							config.upnpSpecs.upnpService.version = node.SelectSingleNode("version").InnerText;
							break;
						}
						default:
						{
							break;
						}
					}
				}
				nodeList = xmlNode.SelectNodes("//app");
				config.app = nodeList[0].InnerText;
				nodeList = xmlNode.SelectNodes("//app_version");
				config.app_version = nodeList[0].InnerText;
				nodeList = xmlNode.SelectNodes("//platform");
				config.platform = nodeList[0].InnerText;
				nodeList = xmlNode.SelectNodes("//build_timestamp");
				config.build_timestamp = nodeList[0].InnerText;
				nodeList = xmlNode.SelectNodes("//product/*");
				config.product = new Product();
				foreach (XmlNode node in nodeList)
				{
					switch (node.Name)
					{
						case "id":
						{
							config.product.id = node.InnerText;
							break;
						}
						case "desc":
						{
							config.product.desc = node.InnerText;
							break;
						}
						default:
						{
							break;
						}
					}
				}
				// Features are counted first to size the array. A feature missing any child gets
				// id 0, which matches no module case in GetModulesConfig.
				nodeList = xmlNode.SelectNodes("//features/*");
				int count = 0;
				foreach (XmlNode node in nodeList)
				{
					count++;
				}
				config.features = new Feature[count];
				count = 0;
				foreach (XmlNode node in nodeList)
				{
					config.features[count] = new Feature();
					try
					{
						config.features[count].id          = int.Parse(node.SelectSingleNode("id").InnerText);
						config.features[count].desc        = node.SelectSingleNode("desc").InnerText;
						config.features[count].isInstalledSpecified = true;
						if (node.SelectSingleNode("isInstalled").InnerText == "true")
						{
							config.features[count].isInstalled = true;
						}
						else
						{
							config.features[count].isInstalled = false;
						}
						config.features[count].isAvailableSpecified = true;
						if (node.SelectSingleNode("isAvailable").InnerText == "true")
						{
							config.features[count].isAvailable = true;
						}
						else
						{
							config.features[count].isAvailable = false;
						}
					}
					catch
					{
						isy_logger.WriteEntry("Failed to find valid feature XML");
						config.features[count].id = 0;
					}
					count++;
				}
			}
			catch (Exception e)          
			{
				isy_logger.WriteEntry("Error: XML Processing error ");
				isy_logger.WriteEntry("   " + e.Message);
			}
			
			return config;
		}
				
		internal DBG GetDebugLevel()
		{
			DBG       level = new DBG();
			XmlDocument xmlDoc = SendRequest("GetDebugLevel");
			
			if (xmlDoc.InnerText == "") return level;
			
			try
			{
				XmlNode     xmlNode = xmlDoc.ChildNodes[1];
				XmlNodeList nodeList;
				
				level.current = xmlNode.SelectSingleNode("//DBG/current").InnerText;
				nodeList = xmlNode.SelectNodes("//DBG/options");
				if (nodeList.Count > 0)
				{
					level.options = new string[nodeList.Count];
					int x = 0;
					foreach (XmlNode node in nodeList)
					{
						level.options[x++] = node.SelectSingleNode("option").InnerText;
					}
				}
			}
			catch
			{}
			return level;
		}
		
		internal void SetDebugLevel(string level)
		{
			Dictionary<string,string> args = new Dictionary<string,string>();
			
			args.Add("option", level);
			SendRequest("SetDebugLevel", args);
		}

		/// <summary>
		/// Returns the scene's member profiles, or an empty array when the request fails. A parse
		/// failure partway keeps the sized array with its later entries unfilled.
		/// </summary>
		internal SceneProfile[] GetSceneProfiles(string group, string owner)
		{
			SceneProfile[]  SceneProfiles;
			XmlDocument     xmlDoc;
			XmlNodeList     node_list;
			XmlNode         xmlNode;
			int             i;
			Dictionary<string,string> args = new Dictionary<string,string>();
			
			SceneProfiles = new SceneProfile[0];
			args.Add("controller", group);
			args.Add("node", owner);
			xmlDoc = SendRequest("GetSceneProfiles", args);
			
			if (xmlDoc.InnerText == "") return SceneProfiles;
			
			try
			{
				xmlNode = xmlDoc.ChildNodes[1];
				node_list = xmlNode.SelectNodes("//SceneProfiles/SP");
				
				isy_logger.WriteEntry(DEBUG1, "Found " + node_list.Count.ToString() + " profiles");
				
				if (node_list.Count > 0)
				{
					// enumerate the profiles into the structure...
					SceneProfiles = new SceneProfile[node_list.Count];
					i = 0;
					foreach (XmlNode node in node_list)
					{
						SceneProfiles[i] = new SceneProfile();
						SceneProfiles[i].node = node.SelectSingleNode("node").InnerText;
						SceneProfiles[i].ol   = XmlParseFunc.GetFloat(node.SelectSingleNode("OL"));
						SceneProfiles[i].rr = XmlParseFunc.GetFloat(node.SelectSingleNode("RR"));
						i++;
					}
				}
			}
			catch
			{
				isy_logger.WriteEntry(ERROR, "Failed to parse scene profiles.");
			}
			
			return SceneProfiles;
		} // end GetSceneProfile
		
		/// <summary>
		/// Turns one decoded event into subscriber notifications. Each typed event is first
		/// recorded with ISYDeviceEvent under its node's address, which ProcessCommand later
		/// consults through ISYDeviceEvent.Check with the same address. The event is then logged
		/// and dispatched by type.
		/// </summary>
		internal void ProcessEvent(object sender, isyEventArgs evnt)
		{
			// Event log levels, where the class constants log as the ISY source.
			uint          warning = isy_logger.IL_EVNT | isy_logger.IL_WARNING;
			uint          status  = isy_logger.IL_EVNT | isy_logger.IL_STATUS;
			uint          notice  = isy_logger.IL_EVNT | isy_logger.IL_NOTICE;
			uint          d1  = isy_logger.IL_EVNT | isy_logger.IL_DEBUG1;
			uint          d2  = isy_logger.IL_EVNT | isy_logger.IL_DEBUG2;
			isy.isyEvent  e = evnt.Notice;
			
			if (e.Type == isy.EventTypes.NONE) return;
						
			node          n;
			try
			{
				ISYDeviceEvent.QueueDeviceEvent( e.getNode.Address, e.Type);
			}
			catch( Exception ex)
			{
				isy_logger.WriteEntry( warning, "ISY Status Event Check: " + ex.Message);
			}
			if (e.Message != "")
			{
				isy_logger.WriteEntry( status, e.Message);
			}
			
			switch (e.Type)
			{
				case isy.EventTypes.UPDATE:
					// With scene tracking on, each device update re-derives the scenes containing
					// the device before subscribers hear of the update.
					if (SceneTracking)
					{
						isy_logger.WriteEntry(d1, "SceneTracking Enabled: " + e.getNode.Address);
						CheckForSceneActivated(e.getNode.Address);
					}
					m_devices_updated++;
					if (node_subscribers != null)
					{
						node_subscribers( this, new updateEventArgs( e.getNode, e.Capability));
					}
					break;
					
				case isy.EventTypes.UPDATE_TEMP:
					n = e.getNode;
					if (node_subscribers != null)
					{
						node_subscribers(this, new updateEventArgs( n, "Temperature", e.Capability));
					}
					isy_logger.WriteEntry(d1, "Notify subscribers of temperature trigger event.");
					if (trigger_subscribers != null)
					{
						// A temperature event raises two triggers: the reading itself and a
						// generic CLICHANGE.
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_THERMOSTAT, e.getNode.Address, "temp", e.getNode.Thermostat.Temperature.ToString(), n));
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_THERMOSTAT, e.getNode.Address, "CLICHANGE", "", n));
					}
					break;

				case isy.EventTypes.UPDATE_SETPOINT:
					n = e.getNode;

					isy_logger.WriteEntry(warning, "Generic Setpoint event.");
					isy_logger.WriteEntry(d1, "Notify subscribers of setpoint trigger event.");
					
					// set point number 2 is the heat sp, 3 is the cool sp
					if (n.Thermostat.Mode == 1 || n.Thermostat.Mode == 6)
					{
						if (node_subscribers != null)
						{
							node_subscribers(this, new updateEventArgs( n, "HeatSP", e.Capability)); 
						}
						if (trigger_subscribers != null)
						{
							trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_THERMOSTAT, e.getNode.Address, "setpoint", e.getNode.Thermostat.HeatSetPoint.ToString(), n));
						}
					}
					else if (n.Thermostat.Mode == 2 || n.Thermostat.Mode == 7)
					{
						if (node_subscribers != null)
						{
							node_subscribers(this, new updateEventArgs( n, "CoolSP", e.Capability)); 
						}
						if (trigger_subscribers != null)
						{
							trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_THERMOSTAT, e.getNode.Address, "setpoint", e.getNode.Thermostat.CoolSetPoint.ToString(), n));
						}
					}  
					break;

				case isy.EventTypes.UPDATE_HEAT_SETPOINT:
					n = e.getNode;

					if (node_subscribers != null)
					{
						node_subscribers(this, new updateEventArgs( e.getNode, "HeatSP", e.Capability)); 
					}
					isy_logger.WriteEntry(d1, "Notify subscribers of setpoint trigger event.");
					if (trigger_subscribers != null)
					{
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_THERMOSTAT, e.getNode.Address, "setpoint", e.getNode.Thermostat.HeatSetPoint.ToString(), n));
					}  
					break;
					
				case isy.EventTypes.UPDATE_COOL_SETPOINT:
					n = e.getNode;
					if (node_subscribers != null)
					{
						node_subscribers(this, new updateEventArgs( n, "CoolSP", e.Capability)); 
					}
					isy_logger.WriteEntry(d1, "Notify subscribers of setpoint trigger event.");
					if (trigger_subscribers != null)
					{
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_THERMOSTAT, e.getNode.Address, "setpoint", e.getNode.Thermostat.CoolSetPoint.ToString(), n));
					}  
					break;
					
				case isy.EventTypes.UPDATE_CLIMD:
					n = e.getNode;
					if (node_subscribers != null)
					{
						node_subscribers(this, new updateEventArgs( n, "Mode", e.Capability)); 
					}
					isy_logger.WriteEntry(d1, "Notify subscribers of thermostat mode trigger event.");
					if (trigger_subscribers != null)
					{
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_THERMOSTAT, e.getNode.Address, "operating mode", e.getNode.Thermostat.Mode.ToString(), n));
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_THERMOSTAT_MODE, e.getNode.Address, "operating mode", e.getNode.Thermostat.Mode.ToString(), n));
					}
					break;
					
				case isy.EventTypes.UPDATE_HUMIDITY:
					n = e.getNode;
					if (node_subscribers != null)
					{
						node_subscribers(this, new updateEventArgs( n, "Humidity", e.Capability)); 
					}
					isy_logger.WriteEntry(d1, "Notify subscribers of humidity trigger event.");
					if (trigger_subscribers != null)
					{
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_THERMOSTAT, e.getNode.Address, "humidity", e.getNode.Thermostat.Humidity.ToString(), n));
					}
					break;
					
				case isy.EventTypes.UPDATE_FAN:
					n = e.getNode;
					if (node_subscribers != null)
					{
						node_subscribers(this, new updateEventArgs( n, "Fan", e.Capability)); 
					}
					isy_logger.WriteEntry(d1, "Notify subscribers of fan mode trigger event.");
					if (trigger_subscribers != null)
					{
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_THERMOSTAT, e.getNode.Address, "fan mode", e.getNode.Thermostat.Fan.ToString(), n));
					}
					break;
					
				case isy.EventTypes.UPDATE_HEAT_COOL_CALL:
					if (node_subscribers != null)
					{
						node_subscribers(this, new updateEventArgs( e.getNode, e.Capability)); 
					}
					isy_logger.WriteEntry(d1, "Notify subscribers of fan mode trigger event.");
					if (trigger_subscribers != null)
					{
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_THERMOSTAT_CALL, e.getNode.Address, "Call for Heat/Cool", e.getNode.Thermostat.HeatCoolState.ToString(), e.getNode));
					}
					break;

				case isy.EventTypes.UPDATE_HEAT_COOL_STATE:
					if (node_subscribers != null)
					{
						node_subscribers(this, new updateEventArgs( e.getNode, e.Capability)); 
					}
					isy_logger.WriteEntry(d1, "Notify subscribers of fan mode trigger event.");
					if (trigger_subscribers != null)
					{
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_THERMOSTAT_CALL, e.getNode.Address, "Call for Heat/Cool", e.getNode.Thermostat.HeatCoolState.ToString(), e.getNode));
					}
					break;
					
				case isy.EventTypes.PGM_STATUS:
					// SetNodeStatus copies status only onto a different object with the same
					// address; when the event's node is the list entry itself it copies nothing.
					SetNodeStatus( e.getNode);
					isy_logger.WriteEntry(d1, "Notify subscribers of program trigger events.");
					if (trigger_subscribers != null)
					{
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_PROGRAM, e.getNode.Address, "program status", e.getNode.Status, e.getNode));
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_PROGRAM, e.getNode.Address, "program state", e.getNode.ProgramState, e.getNode));
					}
					if (node_subscribers != null)
					{
						node_subscribers( this, new updateEventArgs( e.getNode, e.Capability));
					}
					break;
					
				case isy.EventTypes.RENAME:
					isy_logger.WriteEntry(d1, "Device node " + e.Address + " renamed to " + e.newName);
					if (change_subscribers != null)
					{
						change_subscribers( this, new updateEventArgs( e.getNode, "rename"));
					}
					break;
					
				case isy.EventTypes.ADD:
					n = e.getNode;
					// Nodes built by isyEvent for ND and GD messages enter the list here.
					n.Empty = false;
					nodelist_in_use.WaitOne();                                            
					isy_node.Add( n);
					nodelist_in_use.ReleaseMutex();
					if (change_subscribers != null)
					{
						change_subscribers( this, new updateEventArgs( n, "add"));
					}
					isy_logger.WriteEntry(d2, "New device node added - " + e.Address);
					break;
					
				case isy.EventTypes.DELETE:
					// Subscribers are told before removal, so they can still look the node up.
					if (change_subscribers != null)
					{
						change_subscribers( this, new updateEventArgs( e.getNode, "delete"));
					}
					delete_node( e.Address);
					isy_logger.WriteEntry(d2, "Device node " + e.Address + " deleted.");
					break;
					
				case isy.EventTypes.PGM_KEY:
					isy_logger.WriteEntry(d1, "Key Update Trigger");
					// The new key is picked up by reloading every program; the update notification
					// and D2DNotify then announce the reloaded programs.
					D2DKeyUpdate( e.Key);
					isy_logger.WriteEntry(d1, "Notify subscribers of update events - Key change.");
					if (update_subscribers != null)
					{
						update_subscribers( this, new updateEventArgs( e.getNode, e.Trigger));
					}
					D2DNotify();
					break;
					
				case isy.EventTypes.TRIGGER:
					SetNodeStatus( e.getNode);
					isy_logger.WriteEntry(d1, "Notify subscribers of device trigger event.");
					if (trigger_subscribers != null)
					{
						// Trigger is the translated word, such as on, and Status the raw value,
						// such as 255.
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_DEVICE, e.getNode.Address, e.Trigger, e.Status, e.getNode)); 
					}
					break;
					
				case isy.EventTypes.SYSTEM_BUSY:
					isy_logger.WriteEntry(d2, "ISY is BUSY.");
					m_busy_cnt++;
					break;
					
				case isy.EventTypes.SYSTEM_IDLE:
					isy_logger.WriteEntry(d2, "ISY is IDLE.");
					m_busy_cnt = 0;
					break;
					
				case isy.EventTypes.CLIMATE:
					if (node_subscribers != null)
					{
						node_subscribers(this, new updateEventArgs( e.getNode, e.Capability)); 
					}
					isy_logger.WriteEntry(d2, "Notify subscribers of weatherbug trigger event.");
					if (trigger_subscribers != null)
					{
						// The trigger index is turned back into a weather label; a non-numeric
						// index throws from int.Parse.
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_WEATHER, e.getNode.Address, e.getNode.Weather.Label(int.Parse(e.Trigger)), e.Level, e.getNode));
					}
					break;

				case isy.EventTypes.ENERGY:
					if (node_subscribers != null)
					{
						node_subscribers(this, new updateEventArgs( e.getNode, e.Capability)); 
					}
					isy_logger.WriteEntry(d2, "Notify subscribers of energy trigger event.");
					if (trigger_subscribers != null)
					{
						int ch;
						// Channel data fans out five triggers, one per quantity, with values read
						// back from the meter for that channel; a channel of 0 or less, or one
						// that does not parse, sends none.
						if (e.Trigger == "channel data")
						{
							try
							{
								ch = int.Parse(e.Channel);
								if (ch > 0)
								{
									trigger_subscribers(this, new triggerEventArgs(ISY_TRIGGERS.ISY_ENERGY, e.getNode.Address, "utilization",  e.getNode.ElectricMeter.GetUtilization(ch).ToString(),  e.getNode, e.Channel));
									trigger_subscribers(this, new triggerEventArgs(ISY_TRIGGERS.ISY_ENERGY, e.getNode.Address, "total",        e.getNode.ElectricMeter.GetTotal(ch).ToString(),  e.getNode, e.Channel));
									trigger_subscribers(this, new triggerEventArgs(ISY_TRIGGERS.ISY_ENERGY, e.getNode.Address, "polarized",    e.getNode.ElectricMeter.GetPolarized(ch).ToString(),  e.getNode, e.Channel));
									trigger_subscribers(this, new triggerEventArgs(ISY_TRIGGERS.ISY_ENERGY, e.getNode.Address, "voltage",      e.getNode.ElectricMeter.GetVoltage(ch).ToString(),  e.getNode, e.Channel));
									trigger_subscribers(this, new triggerEventArgs(ISY_TRIGGERS.ISY_ENERGY, e.getNode.Address, "current",      e.getNode.ElectricMeter.GetCurrent(ch).ToString(),  e.getNode, e.Channel));
								}
							}
							catch
							{
								isy_logger.WriteEntry(ERROR, "ISY Energy Triggery: Channel (" + e.Channel + ") not valid.");
							}
						}
						else if (e.Trigger == "Status")
						{
							// Status and Current Power both report slot 0 as CPW; Total Power
							// reports slot 1 as TPW.
							trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_ENERGY_USE, e.getNode.Address, "CPW", e.getNode.Value(0).ToString(), e.getNode));
						}
						else if (e.Trigger == "Current Power")
						{
							trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_ENERGY_USE, e.getNode.Address, "CPW", e.getNode.Value(0).ToString(), e.getNode));
						}
						else if (e.Trigger == "Total Power")
						{
							trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_ENERGY_USE, e.getNode.Address, "TPW", e.getNode.Value(1).ToString(), e.getNode));
						}
						else
						{
							trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_ENERGY, e.getNode.Address, e.Trigger, e.Level, e.getNode, e.Channel));
						}
					}
					break;

				case isy.EventTypes.NODE_ERROR:
					isy_logger.WriteEntry(d2, "Notify subscribers of device error trigger event.");
					if (trigger_subscribers != null)
					{
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_DEVICE, e.getNode.Address, e.Trigger, "[error]", e.getNode)); 
					}
					break;

				case isy.EventTypes.X10_MESSAGE:
					isy_logger.WriteEntry(d2, "Notify subscribers of X10 trigger event.");
					if (trigger_subscribers != null)
					{
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_X10, e.Trigger, e.Level, "[X10]", new node() ));
					}
					break;

				case isy.EventTypes.IR_EVENT:
					isy_logger.WriteEntry(d2, "Notify subscribers of IR trigger event.");
					if (trigger_subscribers != null)
					{
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_IR, "IR", e.Trigger, e.Level, new node() ));
					}
					break;
					
				case isy.EventTypes.SECURITY:
					isy_logger.WriteEntry(d2, "Notify subscribers of ELK security trigger event.");
					if (trigger_subscribers != null)
					{
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_ELK, "ELK", "Security", e.Trigger, new node() ));
					}
					break;
					
				case isy.EventTypes.FLEX_ALERT:
					if (node_subscribers != null)
					{
						node_subscribers( this, new updateEventArgs( e.getNode, e.Capability));
					}
					isy_logger.WriteEntry(d2, "Notify subscribers of Flex Alert trigger event.");
					if (trigger_subscribers != null)
					{
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_FLEX, e.Address, e.Trigger, "", new node() ));
					}
					break;

				case isy.EventTypes.NTP_TIME:
					// The seconds count is added to the 1900 epoch to get the ISY clock; storing
					// it and the drift check run only when trigger subscribers exist.
					TimeSpan ts = TimeSpan.FromSeconds((double)e.NTP);
					System.DateTime ISY_Time;
					ISY_Time = new System.DateTime(1900,1,1);
					ISY_Time += ts;
					isy_logger.WriteEntry(d2, "Notify subscribers of NTP Time event.");
					if (trigger_subscribers != null)
					{
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_NTP, "NTP", "Time Update", ISY_Time.ToString(), new node() ));
						m_isy_time = ISY_Time;
						// Ticks are 100 ns, so the difference is divided by TicksPerSecond. The
						// 50,000,000 threshold is 5 s. The ISY time is
						// built as local time from an NTP count, so time zones affect the
						// difference.
						long difference = ISY_Time.Ticks - System.DateTime.Now.Ticks;
						isy_logger.WriteEntry(notice, "Time difference between ISY and computer is " + (difference/TimeSpan.TicksPerSecond).ToString() + " seconds.");
						if (difference > 50000000)
						{
							trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_NTP, "NTP", "ahead", "", new node() ));
						}
						else if (difference < -50000000)
						{
							trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_NTP, "NTP", "behind", "", new node() ));
						}
					}
					break;
																						
				case isy.EventTypes.UPDATE_VARIABLE:
					if (node_subscribers != null)
					{
						node_subscribers(this, new updateEventArgs( e.getNode, e.Capability)); 
					}
					if (trigger_subscribers != null)
					{
						trigger_subscribers(this, new triggerEventArgs( ISY_TRIGGERS.ISY_VARIABLE, e.getNode.Address, "variable", e.getNode.ToString(0), e.getNode));
					}
					break;

				case isy.EventTypes.EVENT_QUEUE_EMPTY:
					// Backlog figures are logged only when the current backlog exceeded its
					// threshold, and current is then reset so the next report starts from zero.
					if (CurEventBacklog > ThresholdEventBacklog)
					{
						isy_logger.WriteEntry(status, "Event queue backlog: " + CurEventBacklog.ToString() +
																		". Max backlog since start: " + MaxEventBacklog.ToString());
						CurEventBacklog = 0;
					}
					break;
				
				case isy.EventTypes.COMMAND_QUEUE_EMPTY:
					if (CurCommandBacklog > ThresholdCommandBacklog)
					{
						isy_logger.WriteEntry(status, "Command queue backlog: " + CurCommandBacklog.ToString() +
																		". Max backlog since start: " + MaxCommandBacklog.ToString());
						CurCommandBacklog = 0;
					}
					break;
				
				case isy.EventTypes.NONE:
				case isy.EventTypes.PROGRESS:
				case isy.EventTypes.UPDATE_RR:
				case isy.EventTypes.UPDATE_OL:
					break;
				
				default:
					isy_logger.WriteEntry(warning, "ISY Message: type " + e.Type.ToString() + " is not supported.");
					break;
			}
		}
		
		/// <summary>
		/// Looks a node up by id under the list lock. An id of the form node::endpoint is matched
		/// on the part before ::, so AA BB CC 1::2 looks up AA BB CC 1. Returns the list's own
		/// entry, or a new blank node when nothing matches, so callers test Name or Empty rather
		/// than null.
		/// </summary>
		internal node FindNode(string id)
		{
			string   rawid;
			string[] embed = {"::"};

			if (isy_node == null)
			{
				isy_logger.WriteEntry(ERROR, "ISY device list is empty.");
				return new node();
			}
			
			// check for multi-endpoint id, node::endpoint
			if (id.Contains("::"))
			{
				rawid = id.Split(embed, StringSplitOptions.None)[0];
			}
			else
			{
				rawid = id;
			}
			
			nodelist_in_use.WaitOne();                                            
			if ((isy_node != null) && (isy_node.Count > 0))
			{
				foreach (node i in isy_node)
				{
					if (i.match(rawid))
					{
						nodelist_in_use.ReleaseMutex();
						return i;
					}
				}
			}
			nodelist_in_use.ReleaseMutex();
			return new node();
		}

		/// <summary>
		/// Copies the_node's status onto the list entry with the same address, unless that entry is
		/// the_node itself; only the first match counts.
		/// </summary>
		internal void SetNodeStatus(node the_node)
		{
			if (isy_node == null)
			{
			   return;
			}
			
			nodelist_in_use.WaitOne();                                            
			for (int i = 0; i < isy_node.Count; i++)
			{
				if (((node)isy_node[i]).Address == the_node.Address)
				{
					if ((node)isy_node[i] != the_node)
					{
						((node)isy_node[i]).Status = the_node.Status;
					}
					nodelist_in_use.ReleaseMutex();
					return;
				}
			}                                        
			nodelist_in_use.ReleaseMutex();
		}
		
		/// <summary>
		/// Maps a control code to the value slot it writes, as isyEvent does: CLIMD 4, CLISPH 2,
		/// CLISPC 3, CLIHUM 1, CLIHCS 5, and 0 for everything else. The node type matters only for
		/// ST, and both of its outcomes are 0.
		/// </summary>
		internal int Capability(node.insteon_type_t type, string control)
		{
			switch (control)
			{
				case "ST":
					if (type == node.insteon_type_t.TYPE_CLIMATE) return 0; else break;
				case "RR":
					return 0;
				case "OL":
					return 0;
				case "CLIMD":
					return 4;
				case "CLIFS":
					return 0;
				case "CLISPH":
					return 2;
				case "CLISPC":
					return 3;
				case "CLIHUM":
					return 1;
				case "CLIHCS":
					return 5;
				default:
					return 0;
			}
			return 0;
		}
	
		// below are the ISY object public function implementations
		internal bool NodesConfigured()
		{
			// True when every relay, keypad and dimmer node reports Configured; other categories
			// are ignored, and a null list gives false.
			bool result = true;                                        
			if (isy_node == null)
			{
				return false;
			}
			nodelist_in_use.WaitOne();                                            
			for (int i = 0; i < isy_node.Count; i++)
			{
				node n = (node)isy_node[i];
				if ( n.Category == node.insteon_type_t.TYPE_RELAY ||
					 n.Category == node.insteon_type_t.TYPE_KEYPAD_RELAY ||
					 n.Category == node.insteon_type_t.TYPE_KEYPAD ||
					 n.Category == node.insteon_type_t.TYPE_DIMMER)
				{
					if (!n.Configured)
					{
						result = false;
					}
				}
			}
			nodelist_in_use.ReleaseMutex();
			return result;
		}
		
		/// <summary>
		/// Compares the upper-cased id with each address exactly. true or yes, in any case, enables
		/// the node; any other text disables it.
		/// </summary>
		internal void EnableNode( string id, string flag)
		{
			if (isy_node == null)
			{
			   return;
			}
			nodelist_in_use.WaitOne();                                            
			for ( int x =0; x < isy_node.Count; x++)
			{
	            node n = (node)isy_node[x];
	            if( id.ToUpper() == n.Address)
	            {
	                if ((flag.Equals("true", StringComparison.CurrentCultureIgnoreCase)) ||
	                	(flag.Equals("yes", StringComparison.CurrentCultureIgnoreCase)))
	                {
	           			n.Enabled = true;
	           			isy_logger.WriteEntry(isy.DEBUG2, "Setting device " + n.Name + " Enabled");
	                }
	                else
	                {
	                    n.Enabled = false;
	                }
	                isy_node[x] = n;
	            }
			}                                         
			nodelist_in_use.ReleaseMutex();
		}
		
		/// <summary>
		/// Disables every node in the list under the lock.
		/// </summary>
		internal void DisableAllNodes( )
		{
			if (isy_node == null)
			{
				return;
			}
			nodelist_in_use.WaitOne();
			for (int x = 0; x < isy_node.Count; x++)
			{
				node n = (node)isy_node[x];
				n.Enabled = false;
				isy_node[x] = n;
			}
			nodelist_in_use.ReleaseMutex();
		}
		
		internal node FindNodeByID(int id)
		{
			nodelist_in_use.WaitOne();                                            
			foreach (node currentNode in isy_node)
			{
				if (currentNode.MatchID(id))
				{
					nodelist_in_use.ReleaseMutex();
					return currentNode;
				}
			}
			nodelist_in_use.ReleaseMutex();
			return new node();
		}

		/// <summary>
		/// Replaces the first entry with the same address by new_node; nothing is added when no
		/// entry matches.
		/// </summary>
		internal void UpdateNode(node new_node)
		{
			nodelist_in_use.WaitOne();                                            
			for (int i = 0; i < isy_node.Count; i++)
			{
				node currentNode = (node)isy_node[i];
				if (currentNode.Address == new_node.Address)
				{
					isy_node[i] = new_node;
					nodelist_in_use.ReleaseMutex();
					return;
				}
			}
			nodelist_in_use.ReleaseMutex();
		}
		
		/// <summary>
		/// Uses only the first character of delim; an empty string throws.
		/// </summary>
		internal void DoNameParsing(string delim)
		{
			char d = delim.ToCharArray(0, 1)[0];
			nodelist_in_use.WaitOne();
			for (int i = 0; i < isy_node.Count; i++)
			{
				((node)isy_node[i]).ParseName( d);
			}
			nodelist_in_use.ReleaseMutex();
		}

		// returns true if able to update the device.
		internal bool Query(ref node the_node)
		{
			QueryParam p = new QueryParam( );

			switch (the_node.Category)
			{
				case node.insteon_type_t.TYPE_UNKNOWN:
				case node.insteon_type_t.TYPE_SCENE:
				case node.insteon_type_t.TYPE_PROGRAM:
				case node.insteon_type_t.TYPE_ENERGY_MGMT:
				case node.insteon_type_t.TYPE_WEATHER_MOD:
				case node.insteon_type_t.TYPE_ENERGY_MOD:
				case node.insteon_type_t.TYPE_WEB_MOD:
				case node.insteon_type_t.TYPE_NETWORK:
				case node.insteon_type_t.TYPE_FLEX_MOD:
					isy_logger.WriteEntry(DEBUG1, "Skipping " + the_node.Name + " - not queryable.");
					return false;
				default:
					break;        
			}
			
			p.node = the_node.Address;
			// Keeps bits 0x1, 0x4 and 0x8 of the node flag, since 13 is 0x1 | 0x4 | 0x8.
			p.flag = (sbyte)(the_node.Flag & 13);
			IsBusy();		// Is the ISY busy? 
			try
			{
				Query( p);
				wait_on_status.WaitOne(500, false);
			}
			catch (Exception e)
			{
				isy_logger.WriteEntry(DEBUG1, "Query failed: " + e.Message);
			}  
			return true;
		}
		
		// returns updated device as call parameter
		// since .NET won't pass ref parameters on threaded calls.
		internal bool Control(ref node the_node, ref string command, ref string action)
		{
		   int attempts = 0;
		   bool            bAlreadyThere = false;
		   double          dNewLevel;
		   QueryParam      qp;
		   VariableParam   vp;
		   LANNORAServiceParam p = new LANNORAServiceParam();

			try
			{
				if ((command == null) || (command == ""))
				{
					isy_logger.WriteEntry(ERROR, "ISY control command is NULL.");
					return false;
				}
			}
			catch
			{
				isy_logger.WriteEntry(ERROR, "ISY control command is NULL.");
			}
		       
			if (command.ToUpper() == Control2String(ControlTypes.DON))
			{
				p.control = ControlTypes.DON;
			}
			else if (command.ToUpper() == Control2String(ControlTypes.DOF))
			{
				p.control = ControlTypes.DOF;
			}
			else if (command.ToUpper() == Control2String(ControlTypes.DFON))
			{
				p.control = ControlTypes.DFON;
			}
			else if (command.ToUpper() == Control2String(ControlTypes.DFOF))
			{
				p.control = ControlTypes.DFOF;
			}
			else if (command.ToUpper() == Control2String(ControlTypes.DIM))
			{
				p.control = ControlTypes.DIM;
			}
			else if (command.ToUpper() == Control2String(ControlTypes.BRT))
			{
				p.control = ControlTypes.BRT;
			}
			else if (command.ToUpper() == Control2String(ControlTypes.SMAN))
			{
				p.control = ControlTypes.SMAN;
			}
			else if (command.ToUpper() == Control2String(ControlTypes.BMAN))
			{
				p.control = ControlTypes.BMAN;
			}
			else if (command.ToUpper() == Control2String(ControlTypes.CLIFS))
			{
				p.control = ControlTypes.CLIFS;
			}
			else if (command.ToUpper() == Control2String(ControlTypes.CLIHUM))
			{
				bAlreadyThere = true;      // we can't set a node's humidity value
			}
			else if (command.ToUpper() == Control2String(ControlTypes.CLIMD))
			{
				p.control = ControlTypes.CLIMD;
			}
			else if (command.ToUpper() == Control2String(ControlTypes.CLISPC))
			{
				p.control = ControlTypes.CLISPC;
				try
				{
					// The setpoint is doubled before sending, so 72 becomes 144; text that does
					// not parse is sent unchanged.
					dNewLevel = double.Parse(action);
					dNewLevel *= 2.0;
					action = dNewLevel.ToString();
				}
				catch
				{}
			}
			else if (command.ToUpper() == Control2String(ControlTypes.CLISPH))
			{
				p.control = ControlTypes.CLISPH;
				try
				{
					dNewLevel = double.Parse(action);
					dNewLevel *= 2.0;
					action = dNewLevel.ToString();
				}
				catch
				{}
			}
			else if (command.ToUpper() == Control2String(ControlTypes.CLIHCS))
			{
				p.control = ControlTypes.CLIHCS;
				bAlreadyThere = true;
			}
			else if (command.ToUpper() == Control2String(ControlTypes.RESET))
			{
				p.control = ControlTypes.RESET;
				bAlreadyThere = true;
			}
			else if (command.ToUpper() == Control2String(ControlTypes.X10))
			{
				p.control = ControlTypes.X10;
			}
			else if (command.ToUpper() == "RUNIF")
			{
				D2DCommand( the_node, "runif");
				return true;
			}
			else if (command.ToUpper() == "RUNELSE")
			{
				D2DCommand( the_node, "runelse");
				return true;
			}
			else if (command.ToUpper() == "RUNTHEN")
			{
				D2DCommand( the_node, "runthen");
				return true;
			}
			else if (command.ToUpper() == "TOGGLE")
			{
				// Toggle reads the stored value: anything above 0 sends DOF with 0, otherwise DON
				// at the node's on level.
				if (the_node.CurrentValue > 0)
				{
					p.control = ControlTypes.DOF;
					command = "DOF";
					action = "0";
				}
				else
				{
					p.control = ControlTypes.DON;
					command = "DON";
					action = the_node.OnLevel.ToString();
				}
			}
			else if (command.ToUpper() == Control2String(ControlTypes.BEEP))
			{
				p.control = ControlTypes.BEEP;
				bAlreadyThere = true;
			}
			else if (command.ToUpper() == "QUERY")
			{
				qp = new QueryParam( );
				qp.node = the_node.Address;
				qp.flag = (sbyte)(the_node.Flag & 13);
				c_queue.Add( this, new isyCmdArgs( the_node.Address, the_node.FullName, qp));
				return true;
			}
			else if (command.ToUpper() == "SETVARIABLE")
			{
				vp = new VariableParam();
				vp.value = action;
				c_queue.Add( this, new isyCmdArgs( the_node.Address, the_node.FullName, vp));
				return true;
			}
			else
			{
				isy_logger.WriteEntry(WARNING, "ISY internal unknown command: " + command);
			}

            p.action = action;
            p.node = the_node.Address;
            p.flag = (sbyte)(the_node.Flag & 13);
		   
		   // set it to return immediately if we alreadly see the command/action state for this device.
		   int iAction;
		   // bAlreadyThere is set when the stored value already matches the request. DON with
		   // action 0, or with unparsable text, compares against the on level; DON with 128
		   // compares against 128. Fast on compares against 255, and both offs compare against 0.
		   if (command.ToUpper() == "DON")
		   {
		   		try
		   		{
		   			iAction = int.Parse(action);
		   		}
		   		catch
		   		{
		   			iAction = 0;
		   		}
		   		if (iAction == 0)
		   		{
					if (the_node.CurrentValue == the_node.OnLevel) 
					{
		   				bAlreadyThere = true;
		   			}
		   		}
		   		else
		   		{
		   			if (iAction == the_node.CurrentValue)
		   			{
		   				bAlreadyThere = true;
		   			}
		   		}
		   }
		   else if (command.ToUpper() == "DFON")
		   {
				if (the_node.CurrentValue == 255) bAlreadyThere = true;
		   }
		   else if (command.ToUpper() == "DOF")
			{
				if (the_node.CurrentValue == 0) bAlreadyThere = true;
			}
			else if (command.ToUpper() == "DFOF")
			{
				if (the_node.CurrentValue == 0) bAlreadyThere = true;
			}
			// Scene commands are always marked as already there.
			if (the_node.Category == node.insteon_type_t.TYPE_SCENE)
			{
				bAlreadyThere = true;
			}
		    
			c_queue.Add( this, new isyCmdArgs( the_node.Address, the_node.FullName, p, bAlreadyThere));
			
			isy_logger.WriteEntry(DEBUG2, "Exit control function");
			
			// attempts is never changed, so the method returns true whenever it gets this far.
			return (attempts == 0);
		}
	
		/// <summary>
		/// Renames on the ISY first and then in the list; programs are left alone, and an unknown
		/// address is only logged.
		/// </summary>
		internal void RenameNode( node the_node, string name)
		{       
			int            i = -1;
			IDNameParam    p = new IDNameParam();
			
			p.id            = the_node.Address;
			p.name          = name;
			
			nodelist_in_use.WaitOne();
			for (int j = 0; j < isy_node.Count; j++)
			{
                if (((node)isy_node[j]).Address == the_node.Address)
                {
                    i = j;
                    break;
				}
			}
			nodelist_in_use.ReleaseMutex();
			if ( i == -1)
			{
				isy_logger.WriteEntry(ERROR, "ISY tried to rename an unknown device " + the_node.Address + ".");
				return;
			}
			
			if (the_node.Category == node.insteon_type_t.TYPE_SCENE)
			{
				RenameGroup(p);
				((node)isy_node[i]).Name = name;
			}
			else if (the_node.Category == node.insteon_type_t.TYPE_PROGRAM)
			{
				// nothing to rename for programs - cancel it.
				return;
			}
			else
			{
				RenameNode( p);
				((node)isy_node[i]).Name = name;
			}
		}

		internal int Count()
		{
			return isy_node.Count;
		}
		
		/// <summary>
		/// Returns null for an index past the end; a negative index throws from the list.
		/// </summary>
		internal node GetNodeByIndex( int index)
		{
			if (index < isy_node.Count)
			{
				return (node)isy_node[index];
			}
			
			isy_logger.WriteEntry(WARNING, "ISY internal device lookup with invalid index, " + index.ToString() + ".");
			return null;
		}              
		
		/// <summary>
		/// Collects the nodes of one category under the lock, counting first to size the array, and
		/// sets LocationCompare on each to loc. The new array is sorted outside the lock, but its
		/// elements are the list's own entries.
		/// </summary>
		internal node[] GetNodes( node.insteon_type_t type, bool loc)
		{
			int x;
			int match = 0;
			node[] nodes = new node[0];
			                           
			nodelist_in_use.WaitOne();                                            

			for (x = 0; x < isy_node.Count; x++)
			{
				node n = (node)isy_node[x];
				if ( n.Category == type)
				{
					match++;
				}
			}
			if (match > 0)
			{
				nodes = new node[match];
				match = 0;
				for (x = 0; x < isy_node.Count; x++)
				{
					node n = (node)isy_node[x];
					if ( n.Category == type)
					{
						n.LocationCompare = loc;
						nodes[match++] = n;
					}
				}
			}
			else
			{
				isy_logger.WriteEntry(DEBUG1, "GetNodes: No matching nodes of type " + type.ToString() + " found.");
			}
			nodelist_in_use.ReleaseMutex();
			Array.Sort( nodes);
			return nodes;
		}
		
		/// <summary>
		/// Same as the single-category version for several categories. Results are gathered in the
		/// order of types before sorting, so a category listed twice yields its nodes twice.
		/// </summary>
		internal node[] GetNodes( node.insteon_type_t[] types, bool loc)
		{
			int x, y;
			int match = 0;
			node[] nodes = new node[0];
			nodelist_in_use.WaitOne();                                            

			for (y = 0; y < types.Length; y++)
			{
				for (x = 0; x < isy_node.Count; x++)
				{
					node n = (node)isy_node[x];
					if ( n.Category == types[y])
					{
						match++;
					}
				}
			}
			if (match > 0)
			{
				nodes = new node[match];
				match = 0;
				for (y = 0; y < types.Length; y++)
				{
					for (x = 0; x < isy_node.Count; x++)
					{
						node n = (node)isy_node[x];
						if ( n.Category == types[y])
						{
							n.LocationCompare = loc;
							nodes[match++] = n;
						}
					}
				}
			}
			else
			{
				isy_logger.WriteEntry(DEBUG1, "GetNodes: No matching nodes of type found.");
			}
			nodelist_in_use.ReleaseMutex();
			Array.Sort( nodes);
			return nodes;
		}
		
		/// <summary>
		/// Snapshot of every node, sorted; each node keeps whatever LocationCompare it last had.
		/// </summary>
		internal node[] GetNodes()
		{
			int x;
			node[] nodes = new node[0];

			nodelist_in_use.WaitOne();                                            
			nodes = new node[isy_node.Count];
			
			for (x = 0; x < isy_node.Count; x++)
			{
				node n = (node)isy_node[x];
				nodes[x] = n;
			}
				
			nodelist_in_use.ReleaseMutex();
			Array.Sort( nodes);
			return nodes;
		}

		/// <summary>
		/// Only primary thermostat nodes.
		/// </summary>
		internal node[] GetThermostatNodes()
		{
			int x;
			int match = 0;
			node[] nodes = new node[0];
			                           
			nodelist_in_use.WaitOne();                                            

			for (x = 0; x < isy_node.Count; x++)
			{
				node n = (node)isy_node[x];
				if ( n.Category == node.insteon_type_t.TYPE_CLIMATE)
				{
					if (n.Thermostat.Primary)
					{
						match++;
					}
				}
			}
			if (match > 0)
			{
				nodes = new node[match];
				match = 0;
				for (x = 0; x < isy_node.Count; x++)
				{
					node n = (node)isy_node[x];
					if ( n.Category == node.insteon_type_t.TYPE_CLIMATE)
					{
						if (n.Thermostat.Primary)
						{
							nodes[match++] = n;
						}
					}
				}
			}
			else
			{
				isy_logger.WriteEntry(DEBUG1, "GetThermostatNodes: No matching nodes of type Thermostat found.");
			}
			nodelist_in_use.ReleaseMutex();
			Array.Sort( nodes);
			return nodes;
		}

		/// <summary>
		/// Sets the id for a capability on the stored node with the same address, then notifies
		/// node subscribers after releasing the lock.
		/// </summary>
		internal void SetID( node the_node, int id, int cap)
		{
			nodelist_in_use.WaitOne();                                            
			for (int x = 0; x < isy_node.Count; x++)
			{
				node n = (node)isy_node[x];
				if (n.Address == the_node.Address)
				{
					n.SetID(cap, id);
					isy_node[x] = n;
					nodelist_in_use.ReleaseMutex();
					if (node_subscribers != null)
					{
						node_subscribers(this, new updateEventArgs(n)); 
					}
					return;
				}
			}                                           
			nodelist_in_use.ReleaseMutex();
		}

		internal void FlushEvents()
		{
			m_queue.Flush();
		}
		
		/// <summary>
		/// Sends one queued command with retries. Program and query commands try up to five times,
		/// stopping at the first attempt that does not throw, and variable commands try once.
		/// Device commands wait for an idle ISY and send. Unless cmd.Wait is set, they confirm by
		/// an event for the address through ISYDeviceEvent.Check with 5000 or else by
		/// CheckDeviceStatus. Five failures give up, with m_delay between attempts.
		/// </summary>
		internal void ProcessCommand(object sender, isyCmdArgs cmd)
		{
			int errs = 0;
			switch (cmd.Type)
			{
				case COMMAND_TYPES.I_PROGRAM_CMD:
					do
					{
						isy_logger.WriteEntry( NOTICE, "Sending " + cmd.D2DParams.command + 
								",  to " + cmd.FullName + " Attempt " + errs.ToString());
						try
						{
							D2DCommand( cmd.D2DParams);
							errs = 0;
						}
						catch( Exception e)
						{
							isy_logger.WriteEntry( ERROR, "ISY network communication failure: Failed to send command to ISY.");
							isy_logger.WriteEntry( ERROR, "  - " + e.Message);
							errs++;
						}
						if (errs > 0)
						{
							// A successful send resets errs and ends the loop; 5 failures give up.
							if (errs >= 5) break;
						}
					}
					while (errs > 0);
					break;
				case COMMAND_TYPES.I_QUERY_CMD:
			        do
			        {
			            isy_logger.WriteEntry(NOTICE, "Sending query to " + cmd.FullName + " Attempt " + errs.ToString());
						try
						{
							Query( cmd.QueryParams);
							// For queries a missed status report is only logged and does not count
							// as a failure.
							if (!ISYDeviceEvent.Check( cmd.Address, 5000))
							{
								isy_logger.WriteEntry( WARNING, "ISY network communication failure: missed  status report for device " + 
										cmd.FullName + ". (" + cmd.Address + ")");
							}
							errs = 0;
						}
						catch ( Exception e)
						{
							isy_logger.WriteEntry(ERROR, "ISY network communication failure: Failed to send command to ISY.");
							isy_logger.WriteEntry( ERROR, "  - " + e.Message);
							errs++;
						}
						if (errs > 0)
						{
							if (errs >= 5)
							{
								break;
							}
						}
			        }
			        while (errs > 0);
					break;
			        
				case COMMAND_TYPES.I_REST_CMD:
					isy_logger.WriteEntry(NOTICE, "Sending REST command to " + cmd.FullName);
					int val;
					try
					{
						// The value text must parse as an integer; failures are logged without a
						// retry.
						val = int.Parse(cmd.VariableParams.value);
						RESTSetIntegerVariable(cmd.Address, val);
					}
					catch ( Exception e)
					{
						isy_logger.WriteEntry(ERROR, "ISY network communication failure: Failed to send REST command to ISY.");
						isy_logger.WriteEntry( ERROR, "  - " + e.Message);
					}
					break;
				
				case COMMAND_TYPES.I_DEVICE_CMD:
					do
			        {
						IsBusy();
						isy_logger.WriteEntry(DEBUG1, "Sending " + cmd.ControlParams.control + ", " + 
											cmd.ControlParams.action + " to " + cmd.FullName + 
											" Attempt " + errs.ToString());
						try
						{
							LANNORAService(cmd.ControlParams);
							if (!cmd.Wait)
							{
								if (!ISYDeviceEvent.Check( cmd.Address, 5000))
								{
									if (!CheckDeviceStatus(cmd.Address, cmd.ControlParams.control, cmd.ControlParams.action))
									{
										errs++;
										isy_logger.WriteEntry( WARNING, "ISY network communication failure: missed  status report for device " + 
										cmd.FullName + ". (" + cmd.Address + ") " + cmd.Command);
									}
									else
									{
										errs = 0;
									}
			                	}
			                	else
			                	{
			               			errs = 0;
			               		}
			               	}
			               	else
			               	{
		            			errs = 0;
		            		}
						}
						catch ( Exception e)
						{
							isy_logger.WriteEntry( ERROR, "ISY network communication failure: Failed to send command to ISY.");
							isy_logger.WriteEntry( ERROR, "  - " + e.Message);
							errs++;
						}
						if (errs > 0)
						{
							Thread.Sleep( m_delay);
						}
					}
					while ((errs > 0) && (errs < 5));
					break;
				
				default:
					break;
			}
			
		}
    }                                         // end ISY class
}
