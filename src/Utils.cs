using System;
using System.IO;
using System.DirectoryServices;
using System.Management;
using System.Runtime.InteropServices;

namespace CMRC
{
	internal class Utils
	{
		public static string logPath;
		/// <summary>
		/// True from a successful CreateShare until a successful DeleteShare; because it is one
		/// static flag, it tracks only the share made last.
		/// </summary>
		public static bool shareCreated = false;

		public static void Log(string message)
		{
			// Setup may log before Init has read LOG_FILE, and LOG_FILE may be unset.
			if (logPath == null || logPath == String.Empty)
				return;
			using (StreamWriter writer = File.AppendText(logPath))
			{
				writer.WriteLine(DateTime.Now.ToString() + " " + message);
			}
		}

		public static void Log(Exception e)
		{
			Log(e.Message + Environment.NewLine + e.StackTrace);
		}

		/// <summary>
		/// Copies only the files that match pattern at each level, overwriting existing ones, but
		/// creates every folder of the tree even where nothing matches.
		/// </summary>
		public static void DeepCopy(string source, string target, string pattern)
		{
			try
			{
				Directory.CreateDirectory(target);
				foreach (string file in Directory.GetFiles(source, pattern))
					File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
				foreach (string dir in Directory.GetDirectories(source))
					DeepCopy(dir, Path.Combine(target, Path.GetFileName(dir)), pattern);
			}
			catch (Exception e)
			{
				Log(e);
				throw e;
			}
		}

		public static void VerifyIIS(string server)
		{
			try
			{
				using (DirectoryEntry w3svc = new DirectoryEntry(string.Format("IIS://{0}/W3SVC", server)))
				{
					// Reading the class binds the entry, which fails when the server has no IIS.
					string schemaClassName = w3svc.SchemaClassName;
				}
			}
			catch (Exception e)
			{
				Log(e);
				throw new ApplicationException(String.Format("Cannot reach IIS on {0}", server), e);
			}
		}

		/// <summary>
		/// Matches the first IIsWebServer child whose ServerComment equals website, comparing
		/// case-sensitively; no match and a logged failure both give an empty string.
		/// </summary>
		public static string FindVDirPath(string adsSite, string website)
		{
			try
			{
				using (DirectoryEntry w3svc = new DirectoryEntry(adsSite))
				{
					foreach (DirectoryEntry site in w3svc.Children)
					{
						if (site.SchemaClassName == "IIsWebServer" && (string)site.Properties["ServerComment"].Value == website)
							return site.Path;
					}
				}
			}
			catch (Exception e)
			{
				Log(e);
			}
			return String.Empty;
		}

		public static void CreateWebSite(string adsSite, string website, string vdir, string schemaClassName, string defaultPage, string path, int authFlags)
		{
			try
			{
				// When the site is not found, the path is just /ROOT, so that failure only shows
				// up once root is first used.
				using (DirectoryEntry root = new DirectoryEntry(FindVDirPath(adsSite, website) + "/ROOT"))
				{
					DirectoryEntry vdirEntry;
					// Find throws a COMException when the child is missing; falling back to Add
					// lets a rerun update the existing virtual directory instead of failing.
					try
					{
						vdirEntry = root.Children.Find(vdir, schemaClassName);
					}
					catch (COMException)
					{
						vdirEntry = root.Children.Add(vdir, schemaClassName);
					}
					vdirEntry.Properties["Path"].Value = path;
					vdirEntry.Properties["DefaultDoc"].Value = defaultPage;
					vdirEntry.Properties["AuthFlags"].Value = authFlags;
					vdirEntry.Properties["AccessRead"].Value = true;
					vdirEntry.Properties["AccessScript"].Value = true;
					// The settings are saved before AppCreate runs on the entry; AppFriendlyName
					// is set after it and needs the second commit.
					vdirEntry.CommitChanges();
					vdirEntry.Invoke("AppCreate", true);
					vdirEntry.Properties["AppFriendlyName"].Value = vdir;
					vdirEntry.CommitChanges();
				}
			}
			catch (Exception e)
			{
				Log(e);
				throw e;
			}
		}

		public static bool IsNETFrameworkInstalled(string server)
		{
			return ScriptMapsContain(server, "aspnet_isapi.dll");
		}

		/// <summary>
		/// ToString(3) gives major.minor.build, so version 2.0.50727 is looked for as
		/// \v2.0.50727\aspnet_isapi.dll; a Version built with only two parts makes ToString(3)
		/// throw.
		/// </summary>
		public static void VerifyNETFramework(string server, Version version)
		{
			if (ScriptMapsContain(server, @"\v" + version.ToString(3) + @"\aspnet_isapi.dll") == false)
				throw new ApplicationException(String.Format(".NET Framework {0} is not installed on {1}", version, server));
		}

		/// <summary>
		/// Checks the ScriptMaps of the W3SVC service as a whole, not those of one site, using a
		/// case-insensitive substring match, and returns on the first hit.
		/// </summary>
		private static bool ScriptMapsContain(string server, string handler)
		{
			try
			{
				using (DirectoryEntry w3svc = new DirectoryEntry(string.Format("IIS://{0}/W3SVC", server)))
				{
					foreach (object scriptMap in w3svc.Properties["ScriptMaps"])
					{
						if (scriptMap.ToString().ToLower().IndexOf(handler.ToLower()) != -1)
							return true;
					}
				}
				return false;
			}
			catch (Exception e)
			{
				Log(e);
				throw e;
			}
		}

		/// <summary>
		/// shareCreated is set only after the commit succeeds; the result is the UNC path, e.g.
		/// server REMOTEIIS and share TT_A give \\REMOTEIIS\TT_A.
		/// </summary>
		public static string CreateShare(string server, string path, string shareName)
		{
			try
			{
				using (DirectoryEntry lanman = new DirectoryEntry(string.Format("WinNT://{0}/LanmanServer", server)))
				{
					DirectoryEntry share = lanman.Children.Add(shareName, "FileShare");
					share.Properties["Path"].Value = path;
					share.CommitChanges();
				}
				shareCreated = true;
				return string.Format(@"\\{0}\{1}", server, shareName);
			}
			catch (Exception e)
			{
				Log(e);
				throw e;
			}
		}

		public static void DeleteShare(string server, string shareName)
		{
			try
			{
				using (DirectoryEntry lanman = new DirectoryEntry(string.Format("WinNT://{0}/LanmanServer", server)))
				{
					// If the share is already gone, Find throws; the exception is logged and
					// rethrown, and shareCreated stays true.
					lanman.Children.Remove(lanman.Children.Find(shareName, "FileShare"));
				}
				shareCreated = false;
			}
			catch (Exception e)
			{
				Log(e);
				throw e;
			}
		}

		/// <summary>
		/// Win32_Process.Create does not wait for the process, so ReturnValue tells only whether it
		/// started, not how it ended.
		/// </summary>
		public static void Execute(string commandLine, string machine, int successCode, bool showWindow)
		{
			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\cimv2", machine));
				ManagementObject startup = new ManagementClass(scope, new ManagementPath("Win32_ProcessStartup"), null).CreateInstance();
				// SW_SHOWNORMAL or SW_HIDE
				startup["ShowWindow"] = (ushort)(showWindow ? 1 : 0);
				ManagementClass process = new ManagementClass(scope, new ManagementPath("Win32_Process"), null);
				ManagementBaseObject inParams = process.GetMethodParameters("Create");
				inParams["CommandLine"] = commandLine;
				inParams["ProcessStartupInformation"] = startup;
				ManagementBaseObject outParams = process.InvokeMethod("Create", inParams, null);
				int returnValue = Convert.ToInt32(outParams["ReturnValue"]);
				if (returnValue != successCode)
					throw new ApplicationException(String.Format("{0} failed on {1} with {2}", commandLine, machine, returnValue));
			}
			catch (Exception e)
			{
				Log(e);
				throw e;
			}
		}

		/// <summary>
		/// Finds the site by ServerComment through the IIS WMI provider; site Name W3SVC/1 and vdir
		/// TTWeb give IIsWebVirtualDirSetting.Name='W3SVC/1/ROOT/TTWeb'. The object is bound
		/// lazily, so a missing vdir fails only when it is first read.
		/// </summary>
		public static ManagementObject LocateWebsite(string machine, string website, string vdir)
		{
			try
			{
				ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\MicrosoftIISv2", machine));
				foreach (ManagementObject site in new ManagementClass(scope, new ManagementPath("IIsWebServerSetting"), null).GetInstances())
				{
					if ((string)site["ServerComment"] == website)
						return new ManagementObject(scope, new ManagementPath(string.Format("IIsWebVirtualDirSetting.Name='{0}/ROOT/{1}'", site["Name"], vdir)), null);
				}
				throw new ApplicationException(String.Format("Cannot find web site {0} on {1}", website, machine));
			}
			catch (Exception e)
			{
				Log(e);
				throw e;
			}
		}

		public static string FixPath(string path)
		{
			return path.Replace('\\', '/');
		}
	}
}
