/*
 * Builds the sharing settings window from a Glade file, connects to the background sharing service
 * over D-Bus, fills the widgets from the service, and writes the edited values back when the
 * window is closed. Start must run first, because it binds the widgets and sets the service proxy
 * that every handler relies on. The Close button checks the input, sends each setting and enables
 * sharing last. Deleting the window skips saving. Both paths stop the service when the sharing
 * checkbox is unchecked.
 */
using System;
using System.Text.RegularExpressions;

using Gtk;
using Gnome;
using Glade;
using Mono.Unix;

namespace GShare.GUI
{
	public class GShareManager
	{
		/// <summary>
		/// Glade's Autoconnect in Start fills these fields by matching their names to widgets in
		/// the Glade file, so they stay null until then.
		/// </summary>
		[Widget] private Gtk.Window iMainWindow;
		[Widget] private Gtk.CheckButton iAllowAnonCheckBox;
		[Widget] private Gtk.Table iLoginTable;
		[Widget] private Gtk.Entry iUsernameEntry;
		[Widget] private Gtk.Entry iPasswordEntry;
		[Widget] private Gtk.CheckButton iAllowChangesCheckBox;
		[Widget] private Gtk.VBox iMiddleVBox;
		[Widget] private Gtk.CheckButton iEnableServiceCheckBox;
		[Widget] private Gtk.Entry iShareNameEntry;
		[Widget] private Gtk.SpinButton iServerPortSpinner;
		
		/// <summary>
		/// Set in Start and replaced after a version upgrade; the save, reset and shutdown paths
		/// all call through it.
		/// </summary>
		private IGShareService iDBusService;
		private Gnome.Program iProgram;
		
		public GShareManager()
		{
		}
		
		public void OnEnableServiceCheckBoxToggled(object o, System.EventArgs args)
		{
			SetUIState();
		}
		
		public void OnMainWindowDelete(object o, Gtk.DeleteEventArgs args)
		{
			// Closing the window throws away any edits, but Quit still stops the service if
			// sharing is unchecked.
			Quit(false);
		}
		
		public void OnAllowAnonCheckBoxToggled(object o, System.EventArgs args)
		{
			SetLoginUIState();
		}

		public void OnCloseButtonClicked(object o, System.EventArgs args)
		{
			Quit(true);
		}
		
		public void OnHelpButtonClicked(object o, System.EventArgs args)
		{
			Gnome.Help.DisplayDesktopOnScreen(iProgram, "/usr/share/gnome/help/gshare", "gshare.xml", "gshare-getting-started", iMainWindow.Screen);
		}
		
		/// <summary>
		/// With saveChanges true, failed validation or a failed enable returns early, so the window
		/// stays open and the main loop keeps running.
		/// </summary>
		private void Quit(bool saveChanges)
		{
			//Save changes
			if (saveChanges == true)
			{
				if (ValidSettings() == false)
				{
					//Invalid settings, return
					return;
				}
				
				iDBusService.SetAllowAnonymousLogin(iAllowAnonCheckBox.Active);
				iDBusService.SetLogin(iUsernameEntry.Text.Trim(), iPasswordEntry.Text);
				
				// The single "allow changes" checkbox sets both permission flags to the same
				// value; ResetUIState reads them back with OR, so either flag being on shows as
				// checked.
				iDBusService.SetPermissions(iAllowChangesCheckBox.Active, iAllowChangesCheckBox.Active);
				iDBusService.SetShareName(iShareNameEntry.Text);
				iDBusService.SetServerPort((int)iServerPortSpinner.Value);
				
				//Set this last
				bool ok = iDBusService.SetSharingEnabled(iEnableServiceCheckBox.Active);
				
				// On failure, ResetUIState reloads every widget from the service, which replaces
				// the user's unsaved edits with the stored values.
				if (ok == false)
				{
					//Something went wrong, revert UI state and return
					ResetUIState();
					return;
				}
			}
			
			//If we're not sharing anymore, kill the daemon
			if (iEnableServiceCheckBox.Active == false)
			{
				// Reached after a successful save or on a discard close, so the service ends
				// whenever sharing is left off.
				iDBusService.Shutdown();
			}
			
			Gtk.Application.Quit();
		}
		
		private bool ValidSettings()
		{
			// Username and password are checked only when anonymous access is off. The checks use
			// trimmed copies, and Quit sends the trimmed username.
			if (iAllowAnonCheckBox.Active == false)
			{
				string username = iUsernameEntry.Text.Trim();
				string password = iPasswordEntry.Text.Trim();
				
				if (username.Length == 0)
				{
					using (Gtk.MessageDialog dialog = new Gtk.MessageDialog(iMainWindow, Gtk.DialogFlags.Modal, Gtk.MessageType.Error, Gtk.ButtonsType.Close, Catalog.GetString("Username cannot be empty")))
					{
						dialog.WindowPosition = Gtk.WindowPosition.CenterOnParent;
						dialog.Run();
						dialog.Destroy();
					}
					
					iUsernameEntry.GrabFocus();
					return false;
				}
				else if (Regex.IsMatch(username, @"[^\w]"))
				{
					using (Gtk.MessageDialog dialog = new Gtk.MessageDialog(iMainWindow, Gtk.DialogFlags.Modal, Gtk.MessageType.Error, Gtk.ButtonsType.Close, Catalog.GetString("Username contains invalid characters.\nValid characters are a-z, A-Z, 0-9 and _.")))
					{
						dialog.WindowPosition = Gtk.WindowPosition.CenterOnParent;
						dialog.Run();
						dialog.Destroy();
					}
					
					iUsernameEntry.GrabFocus();
					iUsernameEntry.SelectRegion(0, -1);
					return false;
				}
				else if (password.Length == 0)
				{
					using (Gtk.MessageDialog dialog = new Gtk.MessageDialog(iMainWindow, Gtk.DialogFlags.Modal, Gtk.MessageType.Error, Gtk.ButtonsType.Close, Catalog.GetString("Password cannot be empty")))
					{
						dialog.WindowPosition = Gtk.WindowPosition.CenterOnParent;
						dialog.Run();
						dialog.Destroy();
					}
					
					iPasswordEntry.GrabFocus();
					return false;
				}
			}
			
			return true;
		}
		
		private void ResetUIState()
		{
			iEnableServiceCheckBox.Active = iDBusService.GetSharingEnabled();
			iAllowAnonCheckBox.Active = iDBusService.GetAllowAnonymousLogin();
			iPasswordEntry.Text = iDBusService.GetPassword();
			iUsernameEntry.Text = iDBusService.GetUsername();
			iAllowChangesCheckBox.Active = iDBusService.GetAllowDelete() || iDBusService.GetAllowWrite();
			iShareNameEntry.Text = iDBusService.GetShareName();
			iServerPortSpinner.Value = iDBusService.GetServerPort();
			// Sets the enabled and disabled widget states again from the checkbox values just
			// loaded.
			SetUIState();
		}
		
		private void SetUIState()
		{
			// Turning off the whole middle box greys out its children, whatever the login table's
			// own setting is.
			iMiddleVBox.Sensitive = iEnableServiceCheckBox.Active;
			SetLoginUIState();
		}
		
		private void SetLoginUIState()
		{
			iLoginTable.Sensitive = !iAllowAnonCheckBox.Active;
		}
		
		public IGShareService GetDBusService()
		{
			// On failure, shows an error dialog with no parent and returns null, so callers must
			// check the result before using it.
			IGShareService dBusService = GShareService.FindDBusInstance();
			if (dBusService == null)
			{
				//Failed to connect. Abort
				using (Gtk.MessageDialog dialog = new Gtk.MessageDialog(null, Gtk.DialogFlags.Modal, Gtk.MessageType.Error, Gtk.ButtonsType.Close, Catalog.GetString("Failed to connect to file sharing service.")))
				{
					dialog.WindowPosition = Gtk.WindowPosition.Center;
					dialog.Run();
					dialog.Destroy();
				}
				return null;
			}
			
			return dBusService;
		}
		
		public void Start(string[] args)
		{
			//Initialize Gtk (mono version of main)
			Gtk.Application.Init("gshare-manager", ref args);
			
			//Load translation file
			Catalog.Init("gshare", "/usr/share/locale");

			// Formats the version to two decimals; for example, 0.5 becomes "0.50".
			iProgram = new Gnome.Program("gshare", Utility.GShareVersion.ToString("0.00"), Gnome.Modules.UI, args);
			// Loads only the tree rooted at iMainWindow. Autoconnect then binds the [Widget]
			// fields and the On… signal handlers on this object.
			Glade.XML glade = new Glade.XML(null, "gshare-manager.glade", "iMainWindow", "gshare");
			glade.Autoconnect(this);
			
			//Find the D-Bus service
			iDBusService = GetDBusService();
			// Returning here skips Gtk.Application.Run, so Main finishes without showing the
			// window.
			if (iDBusService == null)
			{
				//Failed to connect. Abort
				return;
			}
			
			double daemonVersion = iDBusService.GetDaemonVersion();
			
			// Only a daemon older than this program is replaced. For example, a daemon at 0.90
			// with the program at 1.00 is shut down and looked up again, while an equal or newer
			// one is kept.
			if (daemonVersion < Utility.GShareVersion)
			{
				//An upgrade has happened. Kill old daemon and connect to the new one
				iDBusService.Shutdown();
				iDBusService = GetDBusService();
				
				if (iDBusService == null)
				{
					//Failed to connect. Abort
					return;
				}
			}
			
			//Setup UI
			iMainWindow.Show();
			// The widgets are filled from the service only after the connection and the version
			// check are done.
			ResetUIState();
			
			//If it's the first time, show a message about usage
			if (iDBusService.IsFirstTime())
			{
				using (Gtk.MessageDialog dialog = new Gtk.MessageDialog(iMainWindow, Gtk.DialogFlags.Modal, Gtk.MessageType.Info, Gtk.ButtonsType.Close, Catalog.GetString("Because this is the first time you're running GShare a 'Shared Files' directory has been created in your home folder.\n\nTo share files with other users, you must link or copy the files to this directory.")))
	        {
	            dialog.WindowPosition = Gtk.WindowPosition.CenterOnParent;
	            dialog.TransientFor = iMainWindow;
	            dialog.Run();
	            dialog.Destroy();
	        }
			}
			
			//Start GTK GUI
			Gtk.Application.Run();
		}

		static public void Main(string[] args)
		{
			//Create new GShareManager instance
			GShareManager gShareManager = new GShareManager();
			// Start blocks inside Gtk.Application.Run until Quit calls Gtk.Application.Quit.
			gShareManager.Start(args);
		}
	}
}
