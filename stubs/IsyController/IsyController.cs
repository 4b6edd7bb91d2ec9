// Stand-in for the Universal Devices ISY-99 Insteon controller, which cannot be had here. It plays
// the controller on 127.0.0.1:<port> as the driver's controller library talks to it: the /desc
// document, the SOAP actions and the held-open event socket. Its whole starting state comes from a
// house file; the commands it receives change that state and come back as events.
//
// Each line given to Push (or on standard input) is one event the house reports:
//   control action node [eventInfo]
// where node is one word, or "quoted" when it holds spaces ("" for none), and the rest of the line
// is the event info, e.g.  ST 255 "1A 2B 3C 1"  or  _1 3 "" [ 1A 2B 3C 1]  DON 255
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace IsyStandIn
{
    public class IsyController
    {
        class Device
        {
            public string Address, Name, Type, Flag;
            // Control name to its current value, e.g. ST, OL, CLISPH; in house file order.
            public List<KeyValuePair<string, string>> State = new List<KeyValuePair<string, string>>();

            public string Get(string control, string otherwise)
            {
                foreach (KeyValuePair<string, string> value in State)
                {
                    if (value.Key == control) return value.Value;
                }
                return otherwise;
            }

            public void Set(string control, string value)
            {
                State.RemoveAll(v => v.Key == control);
                State.Add(new KeyValuePair<string, string>(control, value));
            }
        }

        class Scene
        {
            public string Address, Name, Flag;
            public List<KeyValuePair<string, int>> Members = new List<KeyValuePair<string, int>>();
        }

        List<Device> m_devices = new List<Device>();
        List<Scene> m_scenes = new List<Scene>();
        List<string[]> m_weather = new List<string[]>();
        List<string[]> m_programs = new List<string[]>();
        List<string[]> m_features = new List<string[]>();
        string m_authorization;
        TcpListener m_listener;
        int m_port;
        int m_seqnum;
        List<Stream> m_subscribers = new List<Stream>();
        List<string> m_received = new List<string>();
        Timer m_heartbeat;

        public IsyController(string houseFile, string username, string password)
        {
            m_authorization = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(username + ":" + password));
            XmlDocument house = new XmlDocument();
            house.Load(houseFile);
            foreach (XmlElement e in house.DocumentElement.SelectNodes("device"))
            {
                Device d = new Device { Address = e.GetAttribute("address"), Name = e.GetAttribute("name"), Type = e.GetAttribute("type"), Flag = e.GetAttribute("flag") };
                foreach (XmlAttribute a in e.Attributes)
                {
                    if (a.Name != "address" && a.Name != "name" && a.Name != "type" && a.Name != "flag") d.Set(a.Name, a.Value);
                }
                m_devices.Add(d);
            }
            foreach (XmlElement e in house.DocumentElement.SelectNodes("scene"))
            {
                Scene s = new Scene { Address = e.GetAttribute("address"), Name = e.GetAttribute("name"), Flag = e.GetAttribute("flag") };
                foreach (XmlElement m in e.SelectNodes("member"))
                {
                    s.Members.Add(new KeyValuePair<string, int>(m.GetAttribute("address"), int.Parse(m.GetAttribute("OL"))));
                }
                m_scenes.Add(s);
            }
            foreach (XmlElement e in house.DocumentElement.SelectNodes("weather/value"))
            {
                m_weather.Add(new string[] { e.GetAttribute("index"), e.GetAttribute("value"), e.GetAttribute("unit") });
            }
            if (m_weather.Count > 0) m_features.Add(new string[] { "21020", "Weather Information" });
            foreach (XmlElement e in house.DocumentElement.SelectNodes("feature"))
            {
                m_features.Add(new string[] { e.GetAttribute("id"), e.GetAttribute("desc") });
            }
            foreach (XmlElement e in house.DocumentElement.SelectNodes("program"))
            {
                m_programs.Add(new string[] { e.GetAttribute("id"), e.GetAttribute("name"), e.GetAttribute("status") });
            }
        }

        /// <summary>
        /// What the driver asked for: each LANNORAService as "control action node", each
        /// D2DCommand as "command id".
        /// </summary>
        public string[] Received
        {
            get { lock (m_received) return m_received.ToArray(); }
        }

        /// <summary>
        /// Listens on 127.0.0.1 (port 0 takes a free one) and returns the port.
        /// </summary>
        public int Start(int port)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            m_port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
            m_heartbeat = new Timer(delegate { Send("_0", "120", "", ""); }, null, 30000, 30000);
            return m_port;
        }

        public void Stop()
        {
            m_heartbeat.Dispose();
            m_listener.Stop();
            Drop();
        }

        /// <summary>
        /// Closes every event socket, as the device does when it restarts; a subscriber then has
        /// to subscribe again.
        /// </summary>
        public void Drop()
        {
            lock (m_subscribers)
            {
                foreach (Stream s in m_subscribers) s.Close();
                m_subscribers.Clear();
            }
        }

        /// <summary>
        /// Pushes one event line from the house; an ST or CLI* line also changes the device's state.
        /// </summary>
        public void Push(string line)
        {
            Match m = Regex.Match(line.Trim(), "^(\\S+)\\s+(\\S+)(?:\\s+(\"[^\"]*\"|\\S+))?\\s*(.*)$");
            if (!m.Success)
            {
                Console.WriteLine("not an event: " + line);
                return;
            }
            string control = m.Groups[1].Value, action = m.Groups[2].Value, address = m.Groups[3].Value.Trim('"');
            lock (m_devices)
            {
                Device d = m_devices.Find(x => x.Address == address);
                if (d != null && (control == "ST" || control.StartsWith("CLI"))) d.Set(control, action);
                if (control == "_3" && action == "ND")
                {
                    // A device added at the house is one the controller now has.
                    XmlDocument added = new XmlDocument();
                    added.LoadXml(m.Groups[4].Value);
                    Device n = new Device { Address = address, Name = added.SelectSingleNode("//name").InnerText, Type = added.SelectSingleNode("//type").InnerText, Flag = "128" };
                    n.Set("ST", "0");
                    m_devices.Add(n);
                }
            }
            Send(control, action, address, m.Groups[4].Value);
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = m_listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        static string ReadLine(Stream s)
        {
            StringBuilder line = new StringBuilder();
            int c;
            while ((c = s.ReadByte()) != -1 && c != '\n') line.Append((char)c);
            if (c == -1 && line.Length == 0) return null;
            return line.ToString().TrimEnd('\r');
        }

        void Serve(TcpClient client)
        {
            Stream s = client.GetStream();
            try
            {
                string request = ReadLine(s);
                if (request == null) return;
                Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string header;
                while (!string.IsNullOrEmpty(header = ReadLine(s)))
                {
                    int colon = header.IndexOf(':');
                    if (colon > 0) headers[header.Substring(0, colon).Trim()] = header.Substring(colon + 1).Trim();
                }
                string length;
                byte[] body = new byte[headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
                for (int read = 0, n; read < body.Length && (n = s.Read(body, read, body.Length - read)) > 0; read += n) ;
                string path = request.Split(' ')[1];
                string soapAction;
                headers.TryGetValue("SOAPAction", out soapAction);
                string action = soapAction == null ? "" : soapAction.Substring(soapAction.IndexOf('#') + 1);
                Console.WriteLine(request.Split(' ')[0] + " " + path + " " + action);

                string auth;
                if (path == "/desc")
                {
                    Reply(s, 200, Desc());
                }
                else if (!headers.TryGetValue("Authorization", out auth) || auth != m_authorization)
                {
                    Reply(s, 401, "");
                }
                else if (action == "Subscribe")
                {
                    Subscribe(s);
                    return;
                }
                else if (path.StartsWith("/services"))
                {
                    Reply(s, 200, Soap(action, Encoding.ASCII.GetString(body)));
                }
                else
                {
                    Reply(s, 404, "");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("request failed: " + e.Message);
            }
            client.Close();
        }

        static void Reply(Stream s, int status, string body)
        {
            string reason = status == 200 ? "OK" : status == 401 ? "Unauthorized" : "Not Found";
            byte[] content = Encoding.ASCII.GetBytes(body);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: text/xml\r\nContent-Length: " +
                content.Length + "\r\nConnection: close\r\n\r\n");
            s.Write(head, 0, head.Length);
            s.Write(content, 0, content.Length);
            s.Flush();
        }

        static string Arg(string body, string name)
        {
            return Regex.Match(body, "<" + name + ">(.*?)</" + name + ">").Groups[1].Value;
        }

        static string Escape(string text)
        {
            return SecurityElement.Escape(text);
        }

        const string Declaration = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
        const string DefaultResponse = Declaration + "<LANNORADefaultResponse><status>200</status></LANNORADefaultResponse>";

        string Desc()
        {
            return Declaration + "<root><specVersion><major>1</major><minor>0</minor></specVersion>" +
                "<URLBase>http://127.0.0.1:" + m_port + "</URLBase><device>" +
                "<deviceType>urn:udi-com:device:X_Insteon_Lighting_Device:1</deviceType>" +
                "<modelDescription>X_Insteon_Lighting_Device</modelDescription><modelName>Insteon Web Controller</modelName>" +
                "<modelNumber>1.0</modelNumber><UDN>uuid:00:21:b9:00:00:01</UDN><serviceList><service>" +
                "<serviceType>urn:udi-com:service:X_Insteon_Lighting_Service:1</serviceType>" +
                "<SCPDURL>/desc.xml</SCPDURL><controlURL>/services</controlURL><eventSubURL>/eventing</eventSubURL>" +
                "</service></serviceList></device></root>";
        }

        string Soap(string action, string body)
        {
            StringBuilder reply = new StringBuilder();
            switch (action)
            {
                case "GetISYConfig":
                    reply.Append(Declaration + "<configuration><deviceSpecs><make>Universal Devices Inc.</make><model>Insteon Web Controller</model></deviceSpecs>" +
                        "<app>Insteon_UD99</app><app_version>2.8.16</app_version><platform>ISY-C-99</platform>" +
                        "<build_timestamp>2011-01-01-00:00:00</build_timestamp><product><id>1020</id><desc>ISY 99i 1024</desc></product><features>");
                    foreach (string[] f in m_features)
                    {
                        reply.Append("<feature><id>" + f[0] + "</id><desc>" + Escape(f[1]) + "</desc><isInstalled>true</isInstalled><isAvailable>true</isAvailable></feature>");
                    }
                    reply.Append("</features></configuration>");
                    break;
                case "GetDebugLevel":
                    reply.Append(Declaration + "<DBG><current>1</current><options><option>1</option></options></DBG>");
                    break;
                case "GetNodesConfig":
                    reply.Append(Declaration + "<nodes><root>ISY</root>");
                    lock (m_devices)
                    {
                        foreach (Device d in m_devices)
                        {
                            reply.Append("<node flag=\"" + d.Flag + "\"><address>" + d.Address + "</address><name>" + Escape(d.Name) +
                                "</name><type>" + d.Type + "</type><enabled>true</enabled><ELK_ID>A01</ELK_ID></node>");
                        }
                    }
                    foreach (Scene sc in m_scenes)
                    {
                        reply.Append("<group flag=\"" + sc.Flag + "\"><address>" + sc.Address + "</address><name>" + Escape(sc.Name) +
                            "</name><ELK_ID>B01</ELK_ID><deviceGroup>16</deviceGroup></group>");
                    }
                    reply.Append("</nodes>");
                    break;
                case "GetSceneProfiles":
                    reply.Append(Declaration + "<SceneProfiles>");
                    Scene scene = m_scenes.Find(x => x.Address == Arg(body, "controller"));
                    if (scene != null)
                    {
                        foreach (KeyValuePair<string, int> m in scene.Members)
                        {
                            reply.Append("<SP><node>" + m.Key + "</node><OL>" + m.Value + "</OL><RR>28</RR></SP>");
                        }
                    }
                    reply.Append("</SceneProfiles>");
                    break;
                case "GetAllD2D":
                    // The driver reads this one without a declaration.
                    reply.Append("<D2D><key>KEY1</key><programs>");
                    foreach (string[] p in m_programs)
                    {
                        reply.Append("<program><info><id>" + p[0] + "</id><name>" + Escape(p[1]) + "</name><parent>0</parent></info></program>");
                    }
                    reply.Append("</programs></D2D>");
                    break;
                case "GetAllD2DStatus":
                    reply.Append("<CList>");
                    foreach (string[] p in m_programs)
                    {
                        reply.Append("<status><id>" + int.Parse(p[0]).ToString("X4") + "</id><s>" + p[2] + "</s><r/><f/></status>");
                    }
                    reply.Append("</CList>");
                    break;
                case "LANNORAService":
                    Command(Arg(body, "control"), Arg(body, "action"), Arg(body, "node"));
                    reply.Append(DefaultResponse);
                    break;
                case "D2DCommand":
                    D2DCommand(Regex.Match(body, "<cmd><(\\w+)").Groups[1].Value, Arg(body, "id"));
                    reply.Append(DefaultResponse);
                    break;
                default:
                    // Authenticate reaches here once its credentials have passed; SetDebugLevel too.
                    reply.Append(DefaultResponse);
                    break;
            }
            return reply.ToString();
        }

        /// <summary>
        /// Does what the device does with a command, then reports the resulting state.
        /// </summary>
        void Command(string control, string action, string address)
        {
            lock (m_received) m_received.Add(control + " " + action + " " + address);
            Console.WriteLine("command " + control + " " + action + " [" + address + "]");
            Scene scene = m_scenes.Find(x => x.Address == address);
            // Each reported event as { control, action, node }.
            List<string[]> events = new List<string[]>();
            lock (m_devices)
            {
                if (scene != null)
                {
                    foreach (KeyValuePair<string, int> m in scene.Members)
                    {
                        Device member = m_devices.Find(x => x.Address == m.Key);
                        if (member == null) continue;
                        string level = control == "DON" || control == "DFON" ? m.Value.ToString() : control == "DOF" || control == "DFOF" ? "0" : Level(member, control, "");
                        member.Set("ST", level);
                        events.Add(new[] { "ST", level, member.Address });
                    }
                }
                Device d = m_devices.Find(x => x.Address == address);
                if (d != null && d.Type.StartsWith("5."))
                {
                    if (control == "BRT" || control == "DIM")
                    {
                        int step = control == "BRT" ? 2 : -2;
                        d.Set("CLISPH", (int.Parse(d.Get("CLISPH", "0")) + step).ToString());
                        d.Set("CLISPC", (int.Parse(d.Get("CLISPC", "0")) + step).ToString());
                        events.Add(new[] { "CLISPH", d.Get("CLISPH", "0"), address });
                        events.Add(new[] { "CLISPC", d.Get("CLISPC", "0"), address });
                    }
                    else if (control.StartsWith("CLI"))
                    {
                        d.Set(control, action);
                        events.Add(new[] { control, action, address });
                    }
                }
                else if (d != null)
                {
                    d.Set("ST", Level(d, control, action));
                    events.Add(new[] { "ST", d.Get("ST", "0"), address });
                }
            }
            foreach (string[] e in events)
            {
                Send(e[0], e[1], e[2], "");
            }
        }

        /// <summary>
        /// A light's level after a command: DON takes its level, or the on-level when it has none.
        /// </summary>
        static string Level(Device d, string control, string action)
        {
            int level = int.Parse(d.Get("ST", "0"));
            int parsed;
            switch (control)
            {
                case "DON":
                    level = int.TryParse(action, out parsed) && parsed > 0 ? parsed : int.Parse(d.Get("OL", "255"));
                    break;
                case "DFON":
                    level = 255;
                    break;
                case "DOF":
                case "DFOF":
                    level = 0;
                    break;
                case "BRT":
                    level = Math.Min(255, level + 8);
                    break;
                case "DIM":
                    level = Math.Max(0, level - 8);
                    break;
            }
            // A relay is either off or fully on.
            if (d.Type.StartsWith("2.") && level > 0) level = 255;
            return level.ToString();
        }

        void D2DCommand(string command, string id)
        {
            lock (m_received) m_received.Add(command + " " + id);
            Console.WriteLine("command " + command + " " + id);
            string[] program = m_programs.Find(p => p[0] == id);
            if (program == null) return;
            program[2] = command == "runelse" ? "31" : "21";
            Send("_1", "0", "", "<id>" + int.Parse(id).ToString("X4") + "</id><s>" + program[2] + "</s><on/>");
        }

        void Subscribe(Stream s)
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCONTENT-LENGTH: 0\r\n\r\n");
            lock (m_subscribers)
            {
                s.Write(head, 0, head.Length);
                // The current state of the house, as the device reports it to a new subscriber.
                lock (m_devices)
                {
                    foreach (Device d in m_devices)
                    {
                        foreach (KeyValuePair<string, string> v in d.State) Write(s, v.Key, v.Value, d.Address, "");
                    }
                }
                foreach (string[] w in m_weather)
                {
                    Write(s, "_11", w[0], "", "<value>" + w[1] + "</value><unit>" + w[2] + "</unit>");
                }
                m_subscribers.Add(s);
            }
        }

        void Send(string control, string action, string address, string eventInfo)
        {
            lock (m_subscribers)
            {
                foreach (Stream s in m_subscribers.ToArray())
                {
                    try
                    {
                        Write(s, control, action, address, eventInfo);
                    }
                    catch (Exception)
                    {
                        m_subscribers.Remove(s);
                    }
                }
            }
        }

        void Write(Stream s, string control, string action, string address, string eventInfo)
        {
            Console.WriteLine("event " + control + " " + action + " [" + address + "] " + eventInfo);
            string body = "<?xml version=\"1.0\"?><Event seqnum=\"" + (++m_seqnum) + "\" sid=\"uuid:1\"><control>" + control +
                "</control><action>" + Escape(action) + "</action><node>" + address + "</node><eventInfo>" + eventInfo + "</eventInfo></Event>";
            byte[] bytes = Encoding.ASCII.GetBytes("POST reuse_socket HTTP/1.1\r\nCONTENT-TYPE: text/xml\r\nCONTENT-LENGTH: " +
                body.Length + "\r\n\r\n" + body);
            s.Write(bytes, 0, bytes.Length);
            s.Flush();
        }

        /// <summary>
        /// IsyController PORT HOUSEFILE USERNAME PASSWORD; then one event a line on standard input.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: IsyController PORT HOUSEFILE USERNAME PASSWORD");
                return 1;
            }
            IsyController controller = new IsyController(args[1], args[2], args[3]);
            Console.WriteLine("ISY stand-in on 127.0.0.1:" + controller.Start(int.Parse(args[0])));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() != "") controller.Push(line);
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
