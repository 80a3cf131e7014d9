// Stand-in for the hosts CFLightControl talks to: the discovery web service, at /PocketDiscovery,
// and one UPnP binary light per name given, all on http://localhost:8642/.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace LightNetwork {
	public class Light
	{
		public string Name;
		public bool On;
	}

	public class Network
	{
		public const string Prefix = "http://localhost:8642/";
		const string DeviceType = "urn:schemas-upnp-org:device:BinaryLight:1";
		const string ServiceType = "urn:schemas-upnp-org:service:SwitchPower:1";
		public List<Light> Lights = new List<Light>();
		// Added to the end of the discovery reply, for tests of replies of other forms.
		public string ReplyEnd = "";
		private HttpListener listener = new HttpListener();

		static void Main(string[] names)
		{
			Network network = new Network(names);
			Console.WriteLine("Serving " + names.Length + " light(s) on " + Prefix);
			network.Serve();
		}

		public Network(string[] names)
		{
			foreach(string name in names) 
			{
				Light light = new Light();
				light.Name = name;
				Lights.Add(light);
			}
			listener.Prefixes.Add(Prefix);
			listener.Start();
		}

		public void Stop()
		{
			listener.Close();
		}

		public void Serve()
		{
			while(listener.IsListening) 
			{
				HttpListenerContext context;
				try 
				{
					context = listener.GetContext();
				} 
				catch(Exception) 
				{
					return;
				}
				try 
				{
					byte[] reply = Encoding.UTF8.GetBytes(Reply(context.Request));
					context.Response.ContentType = "text/xml; charset=\"utf-8\"";
					context.Response.OutputStream.Write(reply, 0, reply.Length);
				} 
				catch(Exception) 
				{
					context.Response.StatusCode = 500;
				}
				context.Response.Close();
			}
		}

		// Paths are /PocketDiscovery, and /<light number>/description.xml and /<light number>/control.
		private string Reply(HttpListenerRequest request)
		{
			XmlDocument body = new XmlDocument();
			if(request.HasEntityBody) body.Load(request.InputStream);
			string[] path = request.Url.AbsolutePath.Split('/');
			if(path[1] == "PocketDiscovery") 
			{
				return Envelope("<getServiceResponse xmlns=\"http://tempuri.org/\"><getServiceResult>" + SecurityElement.Escape(Discover(body.GetElementsByTagName("query")[0].InnerText)) + "</getServiceResult></getServiceResponse>");
			}
			Light light = Lights[int.Parse(path[1])];
			if(path[2] == "description.xml") 
			{
				// SCPDURL names scpd.xml, but this stub serves no SCPD: a request for it fails
				// with status 500. A UPnP device serves its service description at that URL.
				return "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><deviceType>" + DeviceType + "</deviceType><friendlyName>" + SecurityElement.Escape(light.Name) + "</friendlyName><serviceList><service><serviceType>" + ServiceType + "</serviceType><SCPDURL>scpd.xml</SCPDURL><controlURL>control</controlURL></service></serviceList></device></root>";
			}
			XmlNode action = body.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild;
			string outArguments = "";
			if(path[2] == "control" && action.LocalName == "SetTarget") 
			{
				light.On = action["newTargetValue"].InnerText == "1";
				Console.WriteLine(light.Name + (light.On ? ": ON" : ": OFF"));
			}
			else if(path[2] == "control" && action.LocalName == "GetStatus") 
			{
				outArguments = "<ResultStatus>" + (light.On ? "1" : "0") + "</ResultStatus>";
			}
			else throw new ArgumentException("Unknown action " + action.LocalName);
			return Envelope("<u:" + action.LocalName + "Response xmlns:u=\"" + ServiceType + "\">" + outArguments + "</u:" + action.LocalName + "Response>");
		}

		private static string Envelope(string body)
		{
			return "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + body + "</s:Body></s:Envelope>";
		}

		/// <summary>
		/// Answers a query of name:value terms, where a value may hold colons, with the description and
		/// SCPD URL of each light of the asked type.
		/// </summary>
		private string Discover(string query)
		{
			string type = null, protocol = null;
			foreach(string term in query.Split(' ')) 
			{
				int colon = term.IndexOf(':');
				if(colon < 0) continue;
				if(term.Substring(0, colon) == "type") type = term.Substring(colon + 1);
				if(term.Substring(0, colon) == "protocol") protocol = term.Substring(colon + 1);
			}
			if(protocol != "upnp") return "Error: Unknown service protocol";
			if(Lights.Count == 0 || !string.Equals(type, DeviceType, StringComparison.OrdinalIgnoreCase)) return "No matching services";
			List<string> urls = new List<string>();
			for(int i = 0; i < Lights.Count; i++) 
			{
				urls.Add(Prefix + i + "/description.xml " + Prefix + i + "/scpd.xml");
			}
			return string.Join(" ", urls) + ReplyEnd;
		}
	}
}
