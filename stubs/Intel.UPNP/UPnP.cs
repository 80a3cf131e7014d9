// Stand-in for Intel's UPnP stack (namespaces Intel.UPNP and Intel.DeviceBuilder), with only the
// members CFLightControl calls: it fetches and parses device descriptions over HTTP and sends UPnP
// SOAP actions to a service's control URL.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace Intel.UPNP {
	public class UPnPDeviceFactory
	{
		public delegate void UPnPDeviceHandler(UPnPDeviceFactory sender, UPnPDevice device, Uri URL);
		public delegate void UPnPDeviceFailedHandler(UPnPDeviceFactory sender, Uri URL, Exception e);

		/// <summary>
		/// Fetches and parses the description on a worker thread, waiting at most maxSeconds, then
		/// hands the device to deviceHandler, or the exception to failedHandler.
		/// </summary>
		public UPnPDeviceFactory(Uri descriptionUrl, int maxSeconds, UPnPDeviceHandler deviceHandler, UPnPDeviceFailedHandler failedHandler)
		{
			Thread worker = new Thread(delegate()
			{
				UPnPDevice device;
				try 
				{
					HttpWebRequest request = (HttpWebRequest)WebRequest.Create(descriptionUrl);
					request.Timeout = maxSeconds * 1000;
					XmlDocument description = new XmlDocument();
					using(WebResponse response = request.GetResponse()) 
					{
						description.Load(response.GetResponseStream());
					}
					device = new UPnPDevice(description, descriptionUrl);
				} 
				catch(Exception e) 
				{
					failedHandler(this, descriptionUrl, e);
					return;
				}
				deviceHandler(this, device, descriptionUrl);
			});
			worker.IsBackground = true;
			worker.Start();
		}
	}

	public class UPnPDevice
	{
		public readonly string FriendlyName;
		private List<UPnPService> services = new List<UPnPService>();

		internal UPnPDevice(XmlDocument description, Uri descriptionUrl)
		{
			FriendlyName = description.GetElementsByTagName("friendlyName")[0].InnerText;
			foreach(XmlElement service in description.GetElementsByTagName("service")) 
			{
				services.Add(new UPnPService(this, service["serviceType"].InnerText, new Uri(descriptionUrl, service["controlURL"].InnerText)));
			}
		}

		public UPnPService[] GetServices(string serviceType)
		{
			return services.FindAll(delegate(UPnPService service) { return service.ServiceType == serviceType; }).ToArray();
		}
	}

	public class UPnPService
	{
		public readonly UPnPDevice Device;
		public readonly string ServiceType;
		public readonly Uri ControlURL;

		internal UPnPService(UPnPDevice device, string serviceType, Uri controlURL)
		{
			Device = device;
			ServiceType = serviceType;
			ControlURL = controlURL;
		}

		/// <summary>
		/// POSTs the action with its in arguments, given as name and value pairs, and returns its out
		/// arguments by name. An HTTP error or a SOAP fault throws a WebException.
		/// </summary>
		public Dictionary<string, string> Invoke(string action, params string[] inArguments)
		{
			StringBuilder body = new StringBuilder("<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>");
			body.AppendFormat("<u:{0} xmlns:u=\"{1}\">", action, ServiceType);
			for(int i = 0; i < inArguments.Length; i += 2) 
			{
				body.AppendFormat("<{0}>{1}</{0}>", inArguments[i], SecurityElement.Escape(inArguments[i + 1]));
			}
			body.AppendFormat("</u:{0}></s:Body></s:Envelope>", action);

			WebClient client = new WebClient();
			client.Encoding = Encoding.UTF8;
			client.Headers["Content-Type"] = "text/xml; charset=\"utf-8\"";
			client.Headers["SOAPACTION"] = "\"" + ServiceType + "#" + action + "\"";
			XmlDocument reply = new XmlDocument();
			reply.LoadXml(client.UploadString(ControlURL, body.ToString()));
			XmlNode response = reply.GetElementsByTagName(action + "Response", ServiceType)[0];
			if(response == null) throw new WebException("No " + action + "Response in the reply");
			Dictionary<string, string> outArguments = new Dictionary<string, string>();
			foreach(XmlNode argument in response.ChildNodes) 
			{
				outArguments[argument.LocalName] = argument.InnerText;
			}
			return outArguments;
		}
	}
}

namespace Intel.DeviceBuilder {
	public class CpSwitchPower
	{
		public const string SERVICE_NAME = "urn:schemas-upnp-org:service:SwitchPower:1";
		private Intel.UPNP.UPnPService service;

		public CpSwitchPower(Intel.UPNP.UPnPService service)
		{
			this.service = service;
		}

		public void Sync_SetTarget(bool newTargetValue)
		{
			service.Invoke("SetTarget", "newTargetValue", newTargetValue ? "1" : "0");
		}

		public void Sync_GetStatus(out bool ResultStatus)
		{
			ResultStatus = Sync_GetStatus();
		}

		// UPnP writes a true boolean as "1", "true" or "yes".
		public bool Sync_GetStatus()
		{
			string value = service.Invoke("GetStatus")["ResultStatus"];
			return value == "1" || value == "true" || value == "yes";
		}

		public override string ToString()
		{
			return service.Device.FriendlyName;
		}
	}
}
