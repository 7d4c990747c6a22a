/*
 * Puts up a tray icon for the test runner server, showing the embedded launch.ico with the
 * server's TestRunnerManagerURL as its tooltip. The menu's Stop ends the application and Debug
 * offers to attach a debugger. Info or a double-click opens a modal dialog about the server.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using TestDriven.TestRunner.Framework;

namespace TestDriven.TestRunner.Server
{
	public class TestRunnerControl : UserControl
	{
		private NotifyIcon TestRunnerNotifyIcon;
		private ContextMenu TestRunnerContextMenu;
		private MenuItem StopMenuItem;
		private MenuItem InfoMenuItem;
		private MenuItem DebugMenuItem;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		private TestRunnerServer _server;

		public TestRunnerControl(TestRunnerServer server)
		{
			// Must run first, since it creates the NotifyIcon that the following lines configure;
			// the tooltip it sets is then replaced by the URL.
			InitializeComponent();

			Stream iconStream = this.GetType().Assembly.GetManifestResourceStream(this.GetType(), "launch.ico");
			Icon icon = new Icon(iconStream);
			this.TestRunnerNotifyIcon.Icon = icon;
			TestRunnerNotifyIcon.Text = server.TestRunnerManagerURL;

			this._server = server;
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The NotifyIcon belongs to this container, so disposing the container also
				// removes the tray icon.
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(TestDriven.TestRunner.Server.TestRunnerControl));
			this.components = new System.ComponentModel.Container();
			this.TestRunnerNotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.TestRunnerContextMenu = new System.Windows.Forms.ContextMenu();
			this.StopMenuItem = new System.Windows.Forms.MenuItem();
			this.DebugMenuItem = new System.Windows.Forms.MenuItem();
			this.InfoMenuItem = new System.Windows.Forms.MenuItem();
			// 
			// TestRunnerNotifyIcon
			// 
			this.TestRunnerNotifyIcon.ContextMenu = this.TestRunnerContextMenu;
			this.TestRunnerNotifyIcon.Text = "Test Runner";
			this.TestRunnerNotifyIcon.Visible = true;
			this.TestRunnerNotifyIcon.DoubleClick += new System.EventHandler(this.TestRunnerNotifyIcon_DoubleClick);
			// 
			// TestRunnerContextMenu
			// 
			this.TestRunnerContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																								   this.StopMenuItem,
																								   this.DebugMenuItem,
																								   this.InfoMenuItem});

			// 
			// StopMenuItem
			// 
			this.StopMenuItem.Index = 0;
			this.StopMenuItem.Text = "Stop";
			this.StopMenuItem.Click += new System.EventHandler(this.StopMenuItem_Click);
			// 
			// DebugMenuItem
			// 
			this.DebugMenuItem.Index = 1;
			this.DebugMenuItem.Text = "Debug";
			this.DebugMenuItem.Click += new EventHandler(this.DebugMenuItem_Click);

			// 
			// InfoMenuItem
			// 
			this.InfoMenuItem.Index = 2;
			this.InfoMenuItem.Text = "Info";
			this.InfoMenuItem.Click += new System.EventHandler(this.TestRunnerNotifyIcon_DoubleClick);
			// 
			// TestRunnerControl
			// 
			this.Name = "TestRunnerControl";
			this.Size = new System.Drawing.Size(150, 130);

		}
		#endregion

		private void StopMenuItem_Click(object sender, System.EventArgs e)
		{
			Application.Exit();
		}

		/// <summary>
		/// Also handles the Info menu item; the dialog is disposed once it closes.
		/// </summary>
		private void TestRunnerNotifyIcon_DoubleClick(object sender, System.EventArgs e)
		{
			using (TestRunnerServerFrom form = new TestRunnerServerFrom(_server))
				form.ShowDialog(this);
		}

		private void DebugMenuItem_Click(object sender, EventArgs e)
		{
			Debugger.Launch();
		}
	}
}
