/*
 * Runs GShareManager.Start against the daemon stand-in, with the steps run from GLib timeouts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

using DBus;
using NUnit.Framework;

using GShare.GUI;

namespace GShare.Tests
{
	[TestFixture]
	public class GShareManagerTest
	{
		/// <summary>
		/// Read once and joined to the same paths the daemon stub uses, so the test can plant or
		/// remove its settings file and share directory.
		/// </summary>
		private static string iHome = Environment.GetEnvironmentVariable("HOME");
		private GShareManager iManager;
		/// <summary>
		/// Text of each message dialog the timeout in Start closed, in the order they appeared.
		/// </summary>
		private List<string> iDialogs;
		
		[SetUp]
		public void SetUp()
		{
			// Any running daemon is shut down and its files removed, so each test's
			// FindDBusInstance starts a fresh daemon that reports a first run.
			if (Bus.Session.NameHasOwner(GShareService.Name))
			{
				GShareService.FindDBusInstance().Shutdown();
			}
			File.Delete(iHome + "/.gshare");
			if (Directory.Exists(iHome + "/Shared Files"))
			{
				Directory.Delete(iHome + "/Shared Files");
			}
		}
		
		/// <summary>
		/// Runs the program's main loop with a 100 ms timeout that closes at most one visible
		/// message dialog per tick and otherwise queues the next step. After the last step it
		/// counts idle ticks, and at 50 it quits as a fallback. With two steps, for example, next
		/// reaches 2 after two ticks and 52 fifty ticks later, which fails the assertion.
		/// </summary>
		private void Start(params Action[] steps)
		{
			iManager = new GShareManager();
			iDialogs = new List<string>();
			int next = 0;
			uint timeout = GLib.Timeout.Add(100, delegate {
				foreach (Gtk.Window window in Gtk.Window.ListToplevels())
				{
					if (window is Gtk.MessageDialog && window.Visible)
					{
						iDialogs.Add(((Gtk.MessageDialog)window).Text);
						((Gtk.Dialog)window).Respond(Gtk.ResponseType.Close);
						// A tick that closes a dialog does not advance next, so a dialog never
						// uses up a step or a fallback tick.
						return true;
					}
				}
				if (next < steps.Length)
				{
					// From an idle, so that a dialog it opens can be closed by this timeout.
					Action step = steps[next++];
					GLib.Idle.Add(delegate { step(); return false; });
				}
				else if (++next == steps.Length + 50)
				{
					Gtk.Application.Quit();
				}
				return true;
			});
			// Returns only when the main loop ends, so the timeout is then removed before it can
			// fire in a later test's loop.
			iManager.Start(new string[0]);
			GLib.Source.Remove(timeout);
			Assert.Less(next, steps.Length + 50, "the program did not quit");
		}
		
		private T Widget<T>(string name) where T : Gtk.Widget
		{
			// The private main window field is read by reflection, and names are looked up in its
			// Glade widget tree.
			object window = typeof(GShareManager).GetField("iMainWindow", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(iManager);
			return (T)Glade.XML.GetWidgetTree((Gtk.Window)window).GetWidget(name);
		}
		
		private void Set(string checkBox, bool active)
		{
			Widget<Gtk.ToggleButton>(checkBox).Active = active;
		}
		
		private void Click(string button)
		{
			Widget<Gtk.Button>(button).Click();
		}
		
		[Test]
		public void NoServiceShowsErrorAndExits()
		{
			// A file in the way of ~/Shared Files stops the daemon from starting.
			File.WriteAllText(iHome + "/Shared Files", "");
			// With no steps, the test passes only if the program quits by itself after its single
			// error dialog.
			Start();
			File.Delete(iHome + "/Shared Files");
			Assert.AreEqual(new string[] { "Failed to connect to file sharing service." }, iDialogs);
		}
		
		[Test]
		public void StartFillsWindowAndTellsOfFirstRunOnce()
		{
			string shareName = null;
			Start(delegate { shareName = Widget<Gtk.Entry>("iShareNameEntry").Text; Click("iCloseButton"); });
			Assert.AreEqual(Environment.UserName, shareName);
			StringAssert.Contains("'Shared Files' directory has been created", iDialogs[0]);
			// Closing the window leaves no daemon owning the service name.
			Assert.IsFalse(Bus.Session.NameHasOwner(GShareService.Name));
			Start(delegate { Click("iCloseButton"); });
			// The second run finds the share directory, so no first-run dialog appears.
			Assert.IsEmpty(iDialogs);
		}
		
		[Test]
		public void OlderDaemonIsReplaced()
		{
			// The daemon stub's optional argument makes it report version 0.1; the loop waits
			// until it owns the name or dies.
			Process old = Process.Start("mono", "\"" + AppDomain.CurrentDomain.BaseDirectory + "gshare-daemon.exe\" 0.1");
			while (Bus.Session.NameHasOwner(GShareService.Name) == false && old.HasExited == false)
			{
				Thread.Sleep(100);
			}
			double version = 0;
			Start(delegate { version = GShareService.FindDBusInstance().GetDaemonVersion(); Click("iCloseButton"); });
			Assert.IsTrue(old.WaitForExit(5000));
			Assert.AreEqual(Utility.GShareVersion, version);
		}
		
		[Test]
		public void CheckBoxesGreyTheirBoxes()
		{
			List<bool> sensitive = new List<bool>();
			Action note = delegate {
				sensitive.Add(Widget<Gtk.Widget>("iMiddleVBox").Sensitive);
				sensitive.Add(Widget<Gtk.Widget>("iLoginTable").Sensitive);
			};
			Start(note, delegate {
				Set("iEnableServiceCheckBox", true);
				Set("iAllowAnonCheckBox", false);
			}, note, delegate { iManager.OnMainWindowDelete(null, null); });
			// Both boxes start greyed and become sensitive after sharing is enabled and anonymous
			// login is turned off.
			Assert.AreEqual(new bool[] { false, false, true, true }, sensitive);
		}
		
		[Test]
		public void CloseChecksInputThenSavesAndShares()
		{
			// Port 0 gets a free port from the system, and keeping it bound makes the daemon's
			// bind fail.
			TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
			taken.Start();
			int port = ((IPEndPoint)taken.LocalEndpoint).Port;
			bool enabled = true;
			Start(delegate {
				Set("iAllowAnonCheckBox", false);
				Click("iCloseButton");
			}, delegate {
				Widget<Gtk.Entry>("iUsernameEntry").Text = "a b";
				Click("iCloseButton");
			}, delegate {
				Widget<Gtk.Entry>("iUsernameEntry").Text = "a_1";
				Click("iCloseButton");
			}, delegate {
				Widget<Gtk.Entry>("iPasswordEntry").Text = "secret";
				Widget<Gtk.Entry>("iShareNameEntry").Text = "Music";
				Widget<Gtk.SpinButton>("iServerPortSpinner").Value = port;
				Set("iAllowChangesCheckBox", true);
				Set("iEnableServiceCheckBox", true);
				Click("iCloseButton");
			}, delegate {
				// The port was taken, so the window was reset from the daemon and stayed open.
				enabled = Widget<Gtk.ToggleButton>("iEnableServiceCheckBox").Active;
				taken.Stop();
				Set("iEnableServiceCheckBox", true);
				Click("iCloseButton");
			});
			Assert.IsFalse(enabled);
			// Entry 0 is the first-run message, so the three validation messages start at index 1.
			Assert.AreEqual(new string[] { "Username cannot be empty", "Username contains invalid characters.\nValid characters are a-z, A-Z, 0-9 and _.", "Password cannot be empty" }, iDialogs.GetRange(1, 3));
			// The lines follow the daemon stub's setting order; the one changes check box sets
			// both delete and write.
			Assert.AreEqual(new string[] { "False", "a_1", "secret", "True", "True", "Music", port.ToString(), "True" }, File.ReadAllLines(iHome + "/.gshare"));
			// Connecting shows the daemon is listening after the retry.
			new TcpClient("127.0.0.1", port).Close();
		}
		
		[Test]
		public void DeletingTheWindowSavesNothing()
		{
			Start(delegate { Widget<Gtk.Entry>("iShareNameEntry").Text = "Music"; iManager.OnMainWindowDelete(null, null); });
			Assert.IsFalse(Bus.Session.NameHasOwner(GShareService.Name));
			// A newly started daemon reads the settings file, which still holds the user name.
			Assert.AreEqual(Environment.UserName, GShareService.FindDBusInstance().GetShareName());
		}
		
		[Test]
		public void HelpOpensTheGettingStartedPage()
		{
			// The tests directory goes first on PATH, so a yelp placed there runs in place of the
			// real one.
			Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + "../tests:" + Environment.GetEnvironmentVariable("PATH"));
			Start(delegate { Click("iHelpButton"); }, delegate { Click("iCloseButton"); });
			// Help starts yelp without waiting for it, so it is given time to write its file.
			Thread.Sleep(1000);
			Assert.AreEqual(Environment.GetEnvironmentVariable("DISPLAY") + ".0 ghelp:/usr/share/gnome/help/gshare/C/gshare.xml?gshare-getting-started\n", File.ReadAllText(iHome + "/yelp.txt"));
		}
	}
}
