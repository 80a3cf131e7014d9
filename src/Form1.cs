/*
 * Finds UPnP binary lights and switches them through a small Windows Forms panel. Search asks a
 * discovery web service for device URLs, keeps every other token, and builds a UPnPDeviceFactory
 * per URL. The factory's AddDevice callback passes each device that exposes a switch power service
 * to ThreadAddDevice through Invoke, which wraps it in CpSwitchPower and adds it to the combo box.
 * On and Off call the selected item's synchronous target setter, while selecting an item or
 * pressing Refresh reads its state back into the status label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Threading;
using System.ComponentModel;

namespace CFLightControl {
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Label status;
		private System.Windows.Forms.ComboBox deviceList;
		private System.Windows.Forms.Button searchButton;
		private System.Windows.Forms.Button onButton;
		private System.Windows.Forms.Button offButton;
		private System.Windows.Forms.Button statusButton;

		protected override void Dispose(bool disposing) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private System.ComponentModel.IContainer components = null;

		private void InitializeComponent() {
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.status = new System.Windows.Forms.Label();
			this.deviceList = new System.Windows.Forms.ComboBox();
			this.searchButton = new System.Windows.Forms.Button();
			this.onButton = new System.Windows.Forms.Button();
			this.offButton = new System.Windows.Forms.Button();
			this.statusButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// status
			// 
			this.status.Location = new System.Drawing.Point(0, 0);
			this.status.Name = "status";
			this.status.Size = new System.Drawing.Size(240, 20);
			this.status.Text = "Press \'Search for lights\'";
			// 
			// deviceList
			// 
			this.deviceList.Location = new System.Drawing.Point(0, 29);
			this.deviceList.Name = "deviceList";
			this.deviceList.Size = new System.Drawing.Size(240, 22);
			this.deviceList.TabIndex = 1;
			this.deviceList.SelectedIndexChanged += new System.EventHandler(this.deviceList_SelectedIndexChanged);
			// 
			// searchButton
			// 
			this.searchButton.Location = new System.Drawing.Point(0, 80);
			this.searchButton.Name = "searchButton";
			this.searchButton.Size = new System.Drawing.Size(240, 47);
			this.searchButton.TabIndex = 2;
			this.searchButton.Text = "Search for lights";
			this.searchButton.Click += new System.EventHandler(this.searchButton_Click);
			// 
			// onButton
			// 
			this.onButton.Location = new System.Drawing.Point(0, 127);
			this.onButton.Name = "onButton";
			this.onButton.Size = new System.Drawing.Size(240, 47);
			this.onButton.TabIndex = 3;
			this.onButton.Text = "On";
			this.onButton.Click += new System.EventHandler(this.onButton_Click);
			// 
			// offButton
			// 
			this.offButton.Location = new System.Drawing.Point(0, 174);
			this.offButton.Name = "offButton";
			this.offButton.Size = new System.Drawing.Size(240, 47);
			this.offButton.TabIndex = 4;
			this.offButton.Text = "Off";
			this.offButton.Click += new System.EventHandler(this.offButton_Click);
			// 
			// statusButton
			// 
			this.statusButton.Location = new System.Drawing.Point(0, 221);
			this.statusButton.Name = "statusButton";
			this.statusButton.Size = new System.Drawing.Size(240, 47);
			this.statusButton.TabIndex = 5;
			this.statusButton.Text = "Refresh Status";
			this.statusButton.Click += new System.EventHandler(this.statusButton_Click);
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.statusButton);
			this.Controls.Add(this.offButton);
			this.Controls.Add(this.onButton);
			this.Controls.Add(this.searchButton);
			this.Controls.Add(this.deviceList);
			this.Controls.Add(this.status);
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Name = "Form1";
			this.Text = "CFLightControl";
			this.ResumeLayout(false);
		}
		#endregion

		public Form1()
		{
			InitializeComponent();
		}

		static void Main()
		{
			Application.Run(new Form1());
		}

		private delegate void myMethodDelegate(Intel.UPNP.UPnPDevice device);



		private string[] searchForLights() 
		{
			try 
			{
				//Call to web service here to look for supported devices
				PocketDiscoveryService.PocketDiscoveryImplService ser = new CFLightControl.PocketDiscoveryService.PocketDiscoveryImplService();

				searchButton.Text = "Searching...";
				//Disable button until serch is complete...
				searchButton.Enabled = false;
				// This is a synchronous call, so the search button stays disabled only until the
				// reply returns.
				string ret = ser.getService("type:urn:schemas-upnp-org:device:binarylight:1 protocol:upnp");
				searchButton.Text = "Search";
				searchButton.Enabled = true;

				// Only a non-null, non-empty reply that is neither of the two listed messages is
				// parsed; any other reply yields an empty array.
				if(ret != "No matching services" && ret != "Error: Unknown service protocol" && ret != null && ret.Length > 0) 
				{
					//Split into seperate URLS
					string[] urls = ret.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
					//Only need to return every other URL (discards XML url)
					string[] retArr = new string[(urls.Length + 1)/2];
			
					// Takes the even-indexed tokens, e.g. "u1 x1 u2 x2" gives 4 tokens, an array
					// of (4+1)/2 = 2, filled with u1 and u2; 5 tokens give 3 slots holding indexes
					// 0, 2 and 4.
					for(int i =0; i < urls.Length; i+=2) 
					{
						retArr[i/2] = urls[i];
					}
					return retArr;
				}
				//No results!
				return new string[0];
			} 
			catch(Exception ex) 
			{
				// On any failure three message boxes are shown, the button is restored and an
				// empty array is returned, so the caller's loop creates no factories.
				MessageBox.Show("Could not search for lights");
				MessageBox.Show(ex.Message);
				MessageBox.Show(ex.StackTrace);
				searchButton.Text = "Search";
				searchButton.Enabled = true;
				return new string[0];
			}
		}




		//Callback when the XML URL for a UPnP device is discovered and downloaded and parsed
		private void AddDevice(Intel.UPNP.UPnPDeviceFactory sender, Intel.UPNP.UPnPDevice device,System.Uri URL)
		{
			// Devices without at least one switch power service are ignored; Invoke runs
			// ThreadAddDevice on the thread that owns the combo box.
			if(device.GetServices(Intel.DeviceBuilder.CpSwitchPower.SERVICE_NAME).Length >= 1) 
			{
				this.deviceList.Invoke(new myMethodDelegate(this.ThreadAddDevice), new object[] { device});
			}
		}

		//
		// Callback when the device parsing times out, or there is a problem
		// parsing an invalid XML URL
		//
		private void FailedDevice(Intel.UPNP.UPnPDeviceFactory sender, System.Uri URL, System.Exception e)
		{
		}


		private void searchButton_Click(object sender, System.EventArgs e)
		{
			//Clear existing devices...
			deviceList.Items.Clear();
			//Get a list of currently active UPnP devices
			string[] newLightList = searchForLights();	
			//For each found 
			foreach(string lightUrl in newLightList) 
			{
				//Create a new UPnP device and await its XML URL
				Intel.UPNP.UPnPDeviceFactory cf = new Intel.UPNP.UPnPDeviceFactory(new System.Uri(lightUrl), 10, new Intel.UPNP.UPnPDeviceFactory.UPnPDeviceHandler(AddDevice), new Intel.UPNP.UPnPDeviceFactory.UPnPDeviceFailedHandler(FailedDevice));
				
			}
		}

		private void onButton_Click(object sender, System.EventArgs e)
		{
			try 
			{
				// With nothing selected the cast gives null and the call throws; the empty catch
				// then leaves the status label unchanged.
				Intel.DeviceBuilder.CpSwitchPower activeDevice = (Intel.DeviceBuilder.CpSwitchPower)deviceList.SelectedItem;
				activeDevice.Sync_SetTarget(true);
				status.Text = "Status: ON";

			} 
			catch(Exception) 
			{
			}
		}
		private void offButton_Click(object sender, System.EventArgs e)
		{
			try 
			{
				Intel.DeviceBuilder.CpSwitchPower activeDevice = (Intel.DeviceBuilder.CpSwitchPower)deviceList.SelectedItem;
				activeDevice.Sync_SetTarget(false);
				status.Text = "Status: OFF";

			} catch(Exception) 
			{
			}
		}
		private void statusButton_Click(object sender, System.EventArgs e)
		{
			UpdateStatus();
		}


		//Thread safe add of device to combo box
		private void ThreadAddDevice(Intel.UPNP.UPnPDevice device) 
		{
			// Wraps only the first matching service of the device.
			Intel.DeviceBuilder.CpSwitchPower bl = new Intel.DeviceBuilder.CpSwitchPower(device.GetServices(Intel.DeviceBuilder.CpSwitchPower.SERVICE_NAME)[0]);
			deviceList.Items.Add(bl);
			if(deviceList.Items.Count == 1) 
			{
				// Selecting the first added light raises SelectedIndexChanged, which reads its
				// status at once.
				deviceList.SelectedItem = bl;
			}
		}

		private void deviceList_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			UpdateStatus();
		}
		private void UpdateStatus() 
		{
			try 
			{
				Intel.DeviceBuilder.CpSwitchPower activeDevice = (Intel.DeviceBuilder.CpSwitchPower)deviceList.SelectedItem;
				// If the overload that returns the state throws, the catch retries with the
				// out-parameter overload; an error box appears only when both fail.
				bool currentState =  activeDevice.Sync_GetStatus();	
				if(currentState) status.Text = "Status: ON";
				else status.Text = "Status: OFF";

			} 
			catch(Exception) 
			{
				try 
				{
					bool ret = false;
					Intel.DeviceBuilder.CpSwitchPower activeDevice = (Intel.DeviceBuilder.CpSwitchPower)deviceList.SelectedItem;
					activeDevice.Sync_GetStatus(out ret);
					if(ret) status.Text = "Status: ON";
					else status.Text = "Status: OFF";
				} 
				catch(Exception ex) 
				{
					MessageBox.Show("Error getting light status" + ex.Message);
				}
			}
		}
	}
}
