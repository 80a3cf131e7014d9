using System.Configuration;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace CFLightControl.PocketDiscoveryService {
	/// <summary>
	/// Proxy for the discovery web service; its address comes from App.config.
	/// </summary>
	[WebServiceBinding(Namespace = "http://tempuri.org/")]
	public class PocketDiscoveryImplService : SoapHttpClientProtocol
	{
		public PocketDiscoveryImplService()
		{
			this.Url = ConfigurationManager.AppSettings["CFLightControl.PocketDiscoveryService.PocketDiscoveryImplService"];
		}

		[SoapDocumentMethod]
		public string getService(string query)
		{
			object[] results = this.Invoke("getService", new object[] { query });
			return (string)results[0];
		}
	}
}
