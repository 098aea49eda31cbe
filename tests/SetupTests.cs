using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Xunit;

namespace TT.Tests
{
	// The SQL Server stand-in, started once on a free loopback port for all the tests.
	public class SqlServerFixture : IDisposable
	{
		public readonly int Port;
		public readonly string RecordFile = Path.Combine(Path.GetTempPath(), "batches-" + Guid.NewGuid() + ".sql");
		private Process _server;

		public SqlServerFixture()
		{
			// Port 0 lets the operating system choose a free port; the probe is stopped at once so
			// the stub can bind the same port.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			ProcessStartInfo start = new ProcessStartInfo("dotnet");
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SqlServer.dll"));
			start.ArgumentList.Add(Port.ToString());
			start.ArgumentList.Add("sa");
			start.ArgumentList.Add("secret");
			start.ArgumentList.Add(RecordFile);
			start.RedirectStandardOutput = true;
			_server = Process.Start(start);
			// The stub prints its first line only after its listener has started, so waiting for
			// that line keeps tests from connecting too early.
			_server.StandardOutput.ReadLine();
		}

		public void Dispose()
		{
			_server.Kill();
			_server.WaitForExit();
			File.Delete(RecordFile);
		}
	}

	public class SetupTests : IClassFixture<SqlServerFixture>, IDisposable
	{
		private SqlServerFixture _sql;
		/// <summary>
		/// xUnit builds a new instance for every test, so each test gets its own scratch folder.
		/// </summary>
		private string _dir = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid());
		private string _target;
		private string _output;

		public SetupTests(SqlServerFixture sql)
		{
			_sql = sql;
			// On Windows, Path.Combine returns the rooted C:\tt itself; elsewhere C:\tt is an
			// ordinary name, giving a folder of that name inside _dir.
			_target = Path.Combine(_dir, @"C:\tt");
			// The fixture's record file outlives each test; deleting it here leaves only this
			// test's batches and lets failing runs be checked by its absence.
			File.Delete(sql.RecordFile);
			// store is a prepared ADSI tree in the build output; copying it lets each test change
			// entries without affecting the others.
			CopyTree(Path.Combine(AppContext.BaseDirectory, "store"), Path.Combine(_dir, "adsi"));
			Directory.CreateDirectory(Path.Combine(_dir, "web", "images"));
			Directory.CreateDirectory(Path.Combine(_dir, "mobile"));
			Directory.CreateDirectory(Path.Combine(_dir, "db"));
			File.WriteAllText(Path.Combine(_dir, "web", "TimeEntry.aspx"), "web");
			File.WriteAllText(Path.Combine(_dir, "web", "images", "logo.gif"), "logo");
			File.WriteAllText(Path.Combine(_dir, "mobile", "TimeSheet.aspx"), "mobile");
			// The lowercase, space-padded go line checks that Setup splits batches
			// case-insensitively. The placeholders should come out as DB_NAME, DB_OWNER_LOGIN and
			// DB_OWNER_PWD, as AssertScriptsRan expects.
			File.WriteAllText(Path.Combine(_dir, "db", "CreateDB.sql"),
				"CREATE DATABASE [~~##CMRCStarterKitDB##~~]\n go \nCREATE LOGIN [~~##CMRCStarterKitUser##~~] WITH PASSWORD = '~~##CMRCUserPWD##~~'\n");
		}

		public void Dispose()
		{
			Directory.Delete(_dir, true);
		}

		private static void CopyTree(string source, string target)
		{
			Directory.CreateDirectory(target);
			foreach (string file in Directory.GetFiles(source))
				File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
			foreach (string dir in Directory.GetDirectories(source))
				CopyTree(dir, Path.Combine(target, Path.GetFileName(dir)));
		}

		// Runs Setup in the scratch folder with every input of a FULL install, then the given arguments.
		private int Run(params string[] args)
		{
			// Extra arguments follow the defaults, and the tests count on a later NAME=value
			// winning: the WEB test's DB_OWNER_PWD replaces ttpwd in the connection string.
			ProcessStartInfo start = new ProcessStartInfo("dotnet");
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Setup.dll"));
			string[] inputs = { "WEB_FILES_DIR=web", "MOBILE_FILES_DIR=mobile", @"TARGET_DIR=C:\tt", "WEB_SITE=Default Web Site",
				"WEB_VDIR=TTWeb", "MOBILE_VDIR=TTMobile", "DB_CONNECTION=SQL", "DB_SERVER=localhost," + _sql.Port, "DB_NAME=TTdb",
				"DB_OWNER_LOGIN=ttuser", "DB_OWNER_PWD=ttpwd", "SQL_ADMIN_USER=sa", "SQL_ADMIN_PWD=secret", "DB_FILES_DIR=db" };
			foreach (string arg in inputs)
				start.ArgumentList.Add(arg);
			foreach (string arg in args)
				start.ArgumentList.Add(arg);
			start.WorkingDirectory = _dir;
			// Setup takes LOCALIIS as the local machine, which is why the checked ADSI paths are
			// under IIS/LOCALIIS.
			start.Environment["COMPUTERNAME"] = "LOCALIIS";
			start.Environment["ADSI_STORE"] = Path.Combine(_dir, "adsi");
			start.RedirectStandardOutput = true;
			using (Process setup = Process.Start(start))
			{
				// Output is read to the end before WaitForExit so that a full pipe cannot block
				// the child.
				_output = setup.StandardOutput.ReadToEnd();
				setup.WaitForExit();
				return setup.ExitCode;
			}
		}

		private XmlDocument WebConfig(string appName)
		{
			XmlDocument config = new XmlDocument();
			config.Load(Path.Combine(_target, appName, "Web.config"));
			return config;
		}

		private string[] VirtualDirectory(string vdir)
		{
			return File.ReadAllLines(Path.Combine(_dir, "adsi", "IIS", "LOCALIIS", "W3SVC", "1", "ROOT", vdir, "entry.ini"));
		}

		private void AssertVirtualDirectories()
		{
			string[] web = VirtualDirectory("TTWeb");
			Assert.Contains("Path=" + Path.Combine(@"C:\tt", "TTWebVBVS"), web);
			Assert.Contains("DefaultDoc=default.aspx", web);
			Assert.Contains("AuthFlags=5", web);
			string[] mobile = VirtualDirectory("TTMobile");
			Assert.Contains("Path=" + Path.Combine(@"C:\tt", "TTMobileVBVS"), mobile);
			Assert.Contains("DefaultDoc=SignIn.aspx", mobile);
		}

		private void AssertScriptsRan()
		{
			// The stub appends each batch followed by a GO line, so three batches leave an empty
			// piece after the last separator, hence 4. The first batch, a query of sysservers, is
			// sent by Setup before the script's own two.
			string[] batches = File.ReadAllText(_sql.RecordFile).Split("\nGO\n");
			Assert.Equal(4, batches.Length);
			Assert.Equal("Select * from sysservers", batches[0].Trim());
			Assert.Equal("CREATE DATABASE [TTdb]", batches[1].Trim());
			Assert.Equal("CREATE LOGIN [ttuser] WITH PASSWORD = 'ttpwd'", batches[2].Trim());
			// Setup must leave the script folder holding only the original script.
			Assert.Equal(new string[] { Path.Combine(_dir, "db", "CreateDB.sql") }, Directory.GetFiles(Path.Combine(_dir, "db")));
		}

		[Fact]
		public void CopyOnlyCopiesBothTrees()
		{
			Assert.Equal(0, Run("INSTALL_OPTION=COPY_ONLY"));
			Assert.Equal("web", File.ReadAllText(Path.Combine(_target, "TTWebVBVS", "TimeEntry.aspx")));
			Assert.Equal("logo", File.ReadAllText(Path.Combine(_target, "TTWebVBVS", "images", "logo.gif")));
			Assert.Equal("mobile", File.ReadAllText(Path.Combine(_target, "TTMobileVBVS", "TimeSheet.aspx")));
		}

		[Fact]
		public void WebWritesWebConfigAndMakesVirtualDirectories()
		{
			// Passwords with a quote or an ampersand are written as they were given.
			Assert.Equal(0, Run("INSTALL_OPTION=WEB", @"ASP_IMPERSONATE_ID=DOMAIN\tt", "ASP_IMPERSONATE_PWD=id&pwd", "DB_OWNER_PWD=tt\"p&wd"));
			foreach (string app in new string[] { "TTWebVBVS", "TTMobileVBVS" })
			{
				XmlDocument config = WebConfig(app);
				Assert.Equal("Data Source=localhost," + _sql.Port + ";User Id=ttuser;Password=tt\"p&wd;Initial Catalog=TTdb;",
					config.SelectSingleNode("/configuration/appSettings/add[@key='ConnectionString']/@value").Value);
				XmlNode identity = config.SelectSingleNode("/configuration/system.web/identity");
				Assert.Equal("true", identity.Attributes["impersonate"].Value);
				Assert.Equal(@"DOMAIN\tt", identity.Attributes["userName"].Value);
				Assert.Equal("id&pwd", identity.Attributes["password"].Value);
				Assert.Equal("true", config.SelectSingleNode("/configuration/system.web/pages/@validateRequest").Value);
				// With no Application_Code given, no defaultLanguage is written.
				Assert.Null(config.SelectSingleNode("/configuration/system.web/compilation/@defaultLanguage"));
			}
			Assert.True(File.Exists(Path.Combine(_target, "TTMobileVBVS", "TimeSheet.aspx")));
			AssertVirtualDirectories();
		}

		[Fact]
		public void DbRunsScriptsWithValuesFilledIn()
		{
			Assert.Equal(0, Run("INSTALL_OPTION=DB"));
			AssertScriptsRan();
			// DB alone never creates the target folder.
			Assert.False(Directory.Exists(_target));
		}

		// Also Web.config's other branches: no impersonation ID turns impersonation off, JSharp sets the language.
		[Fact]
		public void FullInstallsWebAndDb()
		{
			Assert.Equal(0, Run("INSTALL_OPTION=FULL", "Application_Code=JSharp"));
			XmlDocument config = WebConfig("TTWebVBVS");
			Assert.Equal("false", config.SelectSingleNode("/configuration/system.web/identity/@impersonate").Value);
			Assert.Equal("VJ#", config.SelectSingleNode("/configuration/system.web/compilation/@defaultLanguage").Value);
			AssertVirtualDirectories();
			AssertScriptsRan();
		}

		[Fact]
		public void RemoteServerCopiesThroughTemporaryShare()
		{
			// The stub only shares an existing folder, so the target is made first; Setup then
			// copies through a share whose name starts with TT_.
			Directory.CreateDirectory(_target);
			// LOG_FILE given as an argument overrides setup.ini's.
			Assert.Equal(0, Run("INSTALL_OPTION=WEB", "IIS_SERVER=REMOTEIIS", "LOG_FILE=remote.log"));
			Assert.True(File.Exists(Path.Combine(_target, "TTWebVBVS", "TimeEntry.aspx")));
			Assert.True(File.Exists(Path.Combine(_target, "TTMobileVBVS", "TimeSheet.aspx")));
			Assert.Contains(@" to \\REMOTEIIS\TT_", File.ReadAllText(Path.Combine(_dir, "remote.log")));
			AssertNoShareLeft();
			// The remote Web.config has no pages element, unlike the local WEB install, which sets
			// validateRequest.
			Assert.Null(WebConfig("TTWebVBVS").SelectSingleNode("/configuration/system.web/pages"));
			Assert.True(File.Exists(Path.Combine(_dir, "adsi", "IIS", "REMOTEIIS", "W3SVC", "1", "ROOT", "TTWeb", "entry.ini")));
		}

		[Fact]
		public void RemoteShareIsRemovedWhenSetupFails()
		{
			Directory.CreateDirectory(_target);
			// A file where the web folder should go makes the copy fail, and the share must still
			// be removed.
			File.WriteAllText(Path.Combine(_target, "TTWebVBVS"), "a file where the folder goes");
			Assert.Equal(255, Run("INSTALL_OPTION=COPY_ONLY", "IIS_SERVER=REMOTEIIS"));
			AssertNoShareLeft();
		}

		private void AssertNoShareLeft()
		{
			// The stub makes each committed share a link named \\SERVER\name in the current
			// folder, here _dir. Neither such a link nor its LanmanServer entry may remain.
			Assert.Empty(Directory.GetFileSystemEntries(_dir, @"\\*"));
			Assert.Empty(Directory.GetDirectories(Path.Combine(_dir, "adsi", "WinNT", "REMOTEIIS", "LanmanServer")));
		}

		[Theory]
		[InlineData("Expected WEB/DB/FULL/COPY_ONLY for INSTALL_OPTION", "INSTALL_OPTION=ALL")]
		[InlineData("Expected name value pair, not TARGET_DIR", "INSTALL_OPTION=COPY_ONLY", "TARGET_DIR")]
		[InlineData("TARGET_DIR input must be a fully qualified path - tt", "INSTALL_OPTION=COPY_ONLY", "TARGET_DIR=tt")]
		[InlineData("is the right source for Time Tracker web files", "INSTALL_OPTION=WEB", "WEB_FILES_DIR=mobile")]
		[InlineData("Make sure IIS_SERVER: LOCALIIS and WEBSITE: Intranet are correct", "INSTALL_OPTION=WEB", "WEB_SITE=Intranet")]
		[InlineData("Login failed for user 'sa'.", "INSTALL_OPTION=FULL", "SQL_ADMIN_PWD=wrong")]
		[InlineData("DB_CONNECTION must be SQL", "INSTALL_OPTION=FULL", "DB_CONNECTION=Oracle")]
		public void FailureEndsWithMinusOneAndDoesNothing(string message, params string[] args)
		{
			Assert.Equal(255, Run(args)); // -1 as this system reports an exit code
			Assert.Contains(message, _output);
			// These three checks show that no copy, no SQL batch and no virtual directory
			// happened.
			Assert.False(Directory.Exists(_target));
			Assert.False(File.Exists(_sql.RecordFile));
			Assert.Empty(Directory.GetDirectories(Path.Combine(_dir, "adsi", "IIS", "LOCALIIS", "W3SVC", "1", "ROOT")));
		}
	}
}
