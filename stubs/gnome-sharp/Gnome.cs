/*
 * Stand-in for the called members of gnome-sharp, which is not served; Help runs yelp.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Gnome
{
	public class ModuleInfo
	{
	}
	
	public class Modules
	{
		public static readonly ModuleInfo UI = new ModuleInfo();
	}
	
	public class Program
	{
		/// <summary>
		/// Empty in this stub, while gnome-sharp's Program constructor initializes the GNOME
		/// program through libgnome.
		/// </summary>
		public Program(string appId, string appVersion, ModuleInfo module, string[] args)
		{
		}
	}
	
	public class Help
	{
		public static void DisplayDesktopOnScreen(Program program, string docPath, string fileName, string linkId, Gdk.Screen screen)
		{
			string path = Path.Combine(Path.Combine(docPath, "C"), fileName);
			if (File.Exists(path) == false)
			{
				throw new FileNotFoundException("Help file not found", path);
			}
			
			ProcessStartInfo info = new ProcessStartInfo("yelp", "\"ghelp:" + path + "?" + linkId + "\"");
			info.UseShellExecute = false;
			info.EnvironmentVariables["DISPLAY"] = screen.MakeDisplayName();
			Process.Start(info);
		}
	}
}
