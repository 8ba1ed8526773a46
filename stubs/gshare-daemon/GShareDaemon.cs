/*
 * Stand-in for the background sharing daemon, an outside server. It keeps the settings in
 * ~/.gshare and listens on the port on loopback while sharing is on, but serves no files.
 * An optional argument sets the version it reports.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;

using DBus;

namespace GShare
{
	public class GShareDaemon : IGShareService
	{
		private static string iHome = Environment.GetEnvironmentVariable("HOME");
		
		private double iVersion;
		private bool iFirstTime;
		private bool iRunning = true;
		private TcpListener iListener;
		// Anonymous login, username, password, allow delete, allow write, share name, port, sharing.
		private string[] iSettings = { "True", "", "", "False", "False", Environment.UserName, "8080", "False" };
		
		public GShareDaemon(double version)
		{
			iVersion = version;
			iFirstTime = Directory.Exists(iHome + "/Shared Files") == false;
			Directory.CreateDirectory(iHome + "/Shared Files");
			if (File.Exists(iHome + "/.gshare"))
			{
				iSettings = File.ReadAllLines(iHome + "/.gshare");
				SetSharingEnabled(GetSharingEnabled());
			}
		}
		
		private void Set(int index, object value)
		{
			iSettings[index] = value.ToString();
			File.WriteAllLines(iHome + "/.gshare", iSettings);
		}
		
		public double GetDaemonVersion() { return iVersion; }
		public bool IsFirstTime() { return iFirstTime; }
		public bool GetAllowAnonymousLogin() { return bool.Parse(iSettings[0]); }
		public string GetUsername() { return iSettings[1]; }
		public string GetPassword() { return iSettings[2]; }
		public bool GetAllowDelete() { return bool.Parse(iSettings[3]); }
		public bool GetAllowWrite() { return bool.Parse(iSettings[4]); }
		public string GetShareName() { return iSettings[5]; }
		public int GetServerPort() { return int.Parse(iSettings[6]); }
		public bool GetSharingEnabled() { return bool.Parse(iSettings[7]); }
		
		public void SetAllowAnonymousLogin(bool allow) { Set(0, allow); }
		public void SetLogin(string username, string password) { Set(1, username); Set(2, password); }
		public void SetPermissions(bool allowDelete, bool allowWrite) { Set(3, allowDelete); Set(4, allowWrite); }
		public void SetShareName(string shareName) { Set(5, shareName); }
		public void SetServerPort(int port) { Set(6, port); }
		
		// False when the port cannot be bound; sharing is then left off.
		public bool SetSharingEnabled(bool enabled)
		{
			StopListener();
			if (enabled)
			{
				try
				{
					iListener = new TcpListener(IPAddress.Loopback, GetServerPort());
					iListener.Start();
				}
				catch (SocketException)
				{
					iListener = null;
				}
			}
			Set(7, iListener != null);
			return (iListener != null) == enabled;
		}
		
		private void StopListener()
		{
			if (iListener != null)
			{
				iListener.Stop();
				iListener = null;
			}
		}
		
		public void Shutdown()
		{
			StopListener();
			Bus.Session.ReleaseName(GShareService.Name);
			iRunning = false;
		}
		
		public static void Main(string[] args)
		{
			GShareDaemon daemon = new GShareDaemon(args.Length > 0 ? double.Parse(args[0], CultureInfo.InvariantCulture) : Utility.GShareVersion);
			Bus.Session.Register(new ObjectPath(GShareService.Path), daemon);
			Bus.Session.RequestName(GShareService.Name);
			// Iterate blocks until a message arrives; once the bus is gone it reads a null message.
			Bus.Session.Monitors += delegate(DBus.Protocol.Message message) { daemon.iRunning &= message != null; };
			while (daemon.iRunning)
			{
				Bus.Session.Iterate();
			}
		}
	}
}
