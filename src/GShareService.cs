/*
 * The background sharing service on D-Bus, how it is found, and this program's version.
 */
using System;

using DBus;

namespace GShare
{
	[Interface("org.gnome.GShare")]
	public interface IGShareService
	{
		double GetDaemonVersion();
		bool IsFirstTime();
		void Shutdown();
		bool GetSharingEnabled();
		bool SetSharingEnabled(bool enabled);
		bool GetAllowAnonymousLogin();
		void SetAllowAnonymousLogin(bool allow);
		string GetUsername();
		string GetPassword();
		void SetLogin(string username, string password);
		bool GetAllowDelete();
		bool GetAllowWrite();
		void SetPermissions(bool allowDelete, bool allowWrite);
		string GetShareName();
		void SetShareName(string shareName);
		int GetServerPort();
		void SetServerPort(int port);
	}
	
	public class GShareService
	{
		public const string Name = "org.gnome.GShare";
		public const string Path = "/org/gnome/GShare";
		
		// Has the bus start the service when nobody owns its name; null on any failure.
		public static IGShareService FindDBusInstance()
		{
			try
			{
				if (Bus.Session.NameHasOwner(Name) == false)
				{
					Bus.Session.StartServiceByName(Name);
				}
				
				return Bus.Session.GetObject<IGShareService>(Name, new ObjectPath(Path));
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
	
	public class Utility
	{
		public const double GShareVersion = 0.5;
	}
}
