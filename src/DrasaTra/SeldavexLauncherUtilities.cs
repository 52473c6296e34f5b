/*
 * Static helpers for Windows role checks, the running executable's file version and the per-user
 * local application data path.
 */
using System;
using System.IO;
using System.Security.Principal;
using Data.Standard.Models;
using Data.Standard.Services;
using System.Diagnostics;

namespace DrasaTra
{
	public static class SeldavexLauncherUtilities
	{
		public static bool IsRunAsAdministrator
		{
			get
			{
				WindowsIdentity current = WindowsIdentity.GetCurrent();
				WindowsPrincipal windowsPrincipal = new WindowsPrincipal(current);
				return windowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
			}
		}

		public static VersionSeldavex GetRunningVersion()
		{
			// Reads the version from the main module file of the current process, so it reports
			// the version of the executable that is actually running.
			string fileName = Process.GetCurrentProcess().MainModule?.FileName;
			return UtilsVerifyFile.GetFileVersion(new FileInfo(fileName));
		}
		public static string GetAppDataFolderPath(string folderName = "SeldavexLauncher")
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), folderName);
		}

		public static bool IsUserInAdminGroup()
		{
			if(SeldavexLauncherUtilities.IsRunAsAdministrator)
			{
				return true;
			}

			WindowsIdentity current = WindowsIdentity.GetCurrent();
			WindowsPrincipal windowsPrincipal = new WindowsPrincipal(current);

			foreach (var groupClaim in windowsPrincipal.UserClaims)
			{
				// When the role check fails, this scans the current user's claims and matches any
				// claim value that contains the fixed SID string, not only an exact match.
				if (groupClaim.Value.Contains("S-1-5-32-544"))
				{
					return true;
				}
			}
			return false;
		}
	}
}
