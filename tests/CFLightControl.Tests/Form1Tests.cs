/*
 * Each test builds a Network serving the named lights, runs its Serve loop on a background thread
 * and shows the form. It then presses the form's buttons by control name and compares the
 * deviceList combo box and the status label with the lights' On flags. xUnit makes a new instance
 * for every test, so each test gets its own form, and Dispose closes that form and stops the
 * listener. Start must run before Click, Status or StatusOf, which use network and the shown form.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LightNetwork;
using Xunit;

namespace CFLightControl.Tests {
	/// <summary>
	/// Drives the real form against a LightNetwork serving the lights named by each test.
	/// </summary>
	public class Form1Tests : IDisposable
	{
		private Network network;
		private Form1 form = new Form1();

		private void Start(params string[] names)
		{
			network = new Network(names);
			// Serve blocks in GetContext, so it needs its own thread; IsBackground stops that
			// thread from keeping the process alive.
			new Thread(network.Serve) { IsBackground = true }.Start();
			form.Show();
		}

		public void Dispose()
		{
			form.Dispose();
			network.Stop();
		}

		// Clicks the button, then pumps messages until the list holds count lights or five seconds pass.
		private ComboBox Click(string button, int count)
		{
			((Button)form.Controls[button]).PerformClick();
			ComboBox deviceList = (ComboBox)form.Controls["deviceList"];
			// Reaching the time limit is not a failure here: Click returns the list anyway and the
			// caller's assertion reports it. A count of 0 returns at once.
			for(DateTime end = DateTime.Now.AddSeconds(5); deviceList.Items.Count < count && DateTime.Now < end; ) 
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			return deviceList;
		}

		private string Status
		{
			get { return form.Controls["status"].Text; }
		}

		private string StatusOf(ComboBox deviceList)
		{
			// Find gives null if no light carries the selected name, and then this line throws.
			return network.Lights.Find(light => light.Name == deviceList.Text).On ? "Status: ON" : "Status: OFF";
		}

		[Fact]
		public void SearchListsEachLightAndChoosingOneShowsItsState()
		{
			Start("Kitchen", "Hall");
			network.Lights[1].On = true;
			ComboBox deviceList = Click("searchButton", 2);
			// Sorting makes the check independent of the order the lights are listed in.
			Assert.Equal(new[] { "Hall", "Kitchen" }, deviceList.Items.Cast<object>().Select(item => item.ToString()).OrderBy(name => name));
			Assert.Equal(0, deviceList.SelectedIndex);
			Assert.Equal(StatusOf(deviceList), Status);

			deviceList.SelectedIndex = 1;
			Assert.Equal(StatusOf(deviceList), Status);
		}

		[Fact]
		public void SearchListsEachLightOfAReplyWithAnOddNumberOfParts()
		{
			Start("Kitchen");
			// The discovery reply then ends with a space, so splitting it on spaces gives three
			// parts for one light, the last one empty.
			network.ReplyEnd = " ";
			// A failed search shows a message box; closing it lets the test fail instead of waiting.
			using(System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer()) 
			{
				closer.Tick += delegate { foreach(Form open in Application.OpenForms.Cast<Form>().ToArray()) if(open != form) open.Close(); };
				closer.Start();
				Assert.Equal("Kitchen", Click("searchButton", 1).Text);
				// The reply now names light 0's description a second time, giving three URLs, and
				// the list is expected to hold two entries.
				network.ReplyEnd = " " + Network.Prefix + "0/description.xml";
				Assert.Equal(2, Click("searchButton", 2).Items.Count);
			}
		}

		[Fact]
		public void OnOffAndRefreshStatusSwitchAndReadTheSelectedLight()
		{
			Start("Kitchen");
			Light kitchen = network.Lights[0];
			Click("searchButton", 1);
			Click("onButton", 1);
			Assert.Equal("Status: ON", Status);
			Assert.True(kitchen.On);
			Click("offButton", 1);
			Assert.Equal("Status: OFF", Status);
			Assert.False(kitchen.On);

			// This changes only the served light, so the ON that follows can only come from a new
			// GetStatus request.
			kitchen.On = true;
			Click("statusButton", 1);
			Assert.Equal("Status: ON", Status);
		}

		[Fact]
		public void SearchWithNoLightLeavesTheListEmptyAndOnChangesNothing()
		{
			// With no lights, Discover answers "No matching services".
			Start();
			ComboBox deviceList = Click("searchButton", 0);
			Assert.Empty(deviceList.Items);
			Assert.True(form.Controls["searchButton"].Enabled);

			Click("onButton", 0);
			Assert.Equal("Press 'Search for lights'", Status);
		}
	}
}
