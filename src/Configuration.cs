/*
 * Installs a web application, its mobile counterpart and its database from a command-line setup
 * program. Main runs Init, which builds the settings from defaults, a setup.ini beside the
 * executable and name=value arguments, validates them for the chosen INSTALL_OPTION, decides where
 * files are copied and builds the connection string; Config then carries out the chosen install.
 * Local installs copy straight into TARGET_DIR, while remote ones copy through a temporary share
 * on the IIS server that is removed afterwards. Web installs copy files, fill tokens in a
 * web.config template and create IIS virtual directories; database installs run numbered SQL
 * scripts after substituting placeholders. The instance fields set by Init and CreateVariables are
 * read by every later step, so Init must finish before Config runs.
 */
using System;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using System.Collections;

using CMRC;

namespace TT
{
	internal class Configuration
	{
		/// <summary>
		/// Format slots are {0} server, {1} login, {2} password and {3} database, filled in Init
		/// from DB_SERVER, DB_OWNER_LOGIN, DB_OWNER_PWD and DB_NAME.
		/// </summary>
		static readonly string _sqlAuthConnectionString = "Data Source={0};User Id={1};Password={2};Initial Catalog={3};";
		static readonly string _sspiConnectionString	= "server={0};Trusted_Connection=true;database={1};";
		static readonly string encryptedSqlConnection   = @"registry:HKLM\{0}\ASPNET_SETREG, sqlConnectionString";
		/// <summary>
		/// Folder beside the executable that holds the web.config templates UpdateWebConfig copies.
		/// </summary>
		static readonly string _miscFolderName			= "Misc";

		/// <summary>
		/// Setting names used as keys in the settings collection; its default comparer ignores
		/// case, so ini files and arguments may spell them in any case.
		/// </summary>
		static readonly string INSTALL_OPTION			= "INSTALL_OPTION";
		static readonly string IIS_SERVER				= "IIS_SERVER";
		static readonly string TARGETDIR				= "TARGET_DIR";
		static readonly string DB_CONNECTION			= "DB_CONNECTION";
		static readonly string DB_NAME					= "DB_NAME";
		static readonly string DB_SERVER				= "DB_SERVER";
		static readonly string WEBSITE					= "WEB_SITE";
		static readonly string WEB_VDIR					= "WEB_VDIR";
		static readonly string MOBILE_VDIR				= "MOBILE_VDIR";
		static readonly string WEBFILESDIR				= "WEB_FILES_DIR";
		static readonly string MOBILEFILESDIR			= "MOBILE_FILES_DIR";
		static readonly string DBFILESDIR				= "DB_FILES_DIR";
		static readonly string DB_OWNER_LOGIN				= "DB_OWNER_LOGIN";
		static readonly string DB_OWNER_PWD					= "DB_OWNER_PWD";
		static readonly string SQL_ADMIN_USER				= "SQL_ADMIN_USER";
		static readonly string SQL_ADMIN_PWD					= "SQL_ADMIN_PWD";
		static readonly string LOG_FILE			= "LOG_FILE";
		static readonly string ASP_IMPERSONATE_ID		= "ASP_IMPERSONATE_ID";
		static readonly string ASP_IMPERSONATE_PWD		= "ASP_IMPERSONATE_PWD";
		static readonly string APP_CODE				= "Application_Code";
		/// <summary>
		/// Replaced by RegKey_ConnString when given; CreateVariables appends a {0} segment that
		/// InstallWebComponents fills with a new GUID.
		/// </summary>
		private string		_registrykeyLocation	= @"SOFTWARE\Microsoft\ASP.NET\StarterKits\TT_VBVS";
		/// <summary>
		/// Folder names under TARGET_DIR for the two applications, replaced by Web_Application_Name
		/// and Mobile_Application_Name when those settings exist.
		/// </summary>
		private string		_webAppName				= "TTWebVBVS";
		private string		_mobileAppName			= "TTMobileVBVS";
		/// <summary>
		/// Read by UpdateWebConfig to pick the template, so Config switches it before each
		/// InstallWebComponents call.
		/// </summary>
		private string		_webConfigTemplate			= "webcopy.config";

		private string _machineName;
		private NameValueCollection _variables;
		private string _webdir;
		private string _mobiledir;
		/// <summary>
		/// Where this machine writes the files: TARGET_DIR itself for a local install, or the path
		/// returned for the temporary share for a remote one.
		/// </summary>
		private string _copyTargetDir;
		private string _webConnectionString;
		private string _tempShareName;

		private FileInfo _programFile;
		/// <summary>
		/// Cleared by CreateVariables when IIS_SERVER names this machine.
		/// </summary>
		private bool	_isRemoteInstall			= true;


		
		[STAThread]
		private static void Main(string[] args)
		{
			// A failure in either phase ends up here: it is logged, its message printed, and the
			// exit code becomes -1 instead of 0.
			int exitCode = 0;
			Configuration configApp = null;
			try
			{
				configApp = new Configuration();

				configApp.Init(args);
				Utils.Log("Setup Initialized ...");
				configApp.Config(configApp._variables);			
			}
			catch(Exception e)
			{
				Utils.Log(e);
				Console.WriteLine(e.Message);
				exitCode = -1;
			}
			Environment.ExitCode = exitCode;
		}

		private void Init(string[] argv)
		{
			try
			{
				// The program's own location; setup.ini and the Misc folder are looked up beside
				// it.
				_programFile = new FileInfo(typeof(Configuration).Module.FullyQualifiedName);	
				// Must be set before CreateVariables, which compares IIS_SERVER against it.
				_machineName = Environment.GetEnvironmentVariable("COMPUTERNAME");
				_variables = CreateVariables(argv);
				// Assigned only once the settings exist, so anything CreateVariables logs comes
				// before this assignment.
				Utils.logPath = _variables[LOG_FILE];
				ValidateInputs(_variables);

				if (_isRemoteInstall == false)
					_copyTargetDir = _variables[TARGETDIR];
				else
				{
					// A fresh GUID makes the share name unique per run.
					_tempShareName = "TT_" + Guid.NewGuid().ToString();
					_copyTargetDir = Utils.CreateShare(_variables[IIS_SERVER], _variables[TARGETDIR], _tempShareName);
				}

				// These are paths as seen on the IIS server and become the virtual directory
				// roots, unlike _copyTargetDir, which may go through the share.
				_webdir = Path.Combine(_variables[TARGETDIR], _webAppName);	
				_mobiledir = Path.Combine(_variables[TARGETDIR], _mobileAppName);


				// For any other DB_CONNECTION, including the empty default, no connection string
				// is built and _webConnectionString stays null; ValidateWebInputs rejects anything
				// but sql for web and full, so that only happens for db or copy_only.
				switch (_variables[DB_CONNECTION].ToLower())
				{
					case "sql":
                        _webConnectionString = String.Format(_sqlAuthConnectionString,
															_variables[DB_SERVER], 
															_variables[DB_OWNER_LOGIN], 
															_variables[DB_OWNER_PWD], 
															_variables[DB_NAME]);
						break;
					case "integrated":
						_webConnectionString = String.Format(_sspiConnectionString, 
															_variables[DB_SERVER], 
															_variables[DB_NAME]);
						// The integrated string is built, but setup stops here for that option.
						throw new ApplicationException("Trusted Connection is not yet supported for this installation");						
					default:
						break;
				}
			}
			catch (Exception e)
			{
				Utils.Log(e);
				// Config never runs after a failed Init, so the share it would remove is removed here.
				if (Utils.shareCreated == true) Utils.DeleteShare(_variables[IIS_SERVER], _tempShareName);
				throw e;
			}
		}

		private void ValidateCopyOnly(NameValueCollection inputs)
		{
			try 
			{	
				// Unset keys still hold the empty default from CreateVariables, so comparing with
				// String.Empty detects them; IIS_SERVER defaults to localhost and fails only if
				// explicitly blanked.
				if (inputs[WEBFILESDIR] == String.Empty 
					|| inputs[MOBILEFILESDIR] == String.Empty
					|| inputs[TARGETDIR] == String.Empty 
					|| inputs[IIS_SERVER] == string.Empty)
            		throw new ApplicationException("Must specify WEB_FILES_DIR, MOBILE_FILES_DIR, TARGET_DIR, and IIS_SERVER for INSTALL_OPTION=COPY_ONLY/WEB/FULL");
                
				// A known page in each source folder confirms the folder holds the expected files.
				if (File.Exists(Path.Combine(inputs[WEBFILESDIR],"TimeEntry.aspx")) == false)
					throw new ApplicationException("Please make sure " + inputs[WEBFILESDIR] +
						" is the right source for Time Tracker web files");

				if (File.Exists(Path.Combine(inputs[MOBILEFILESDIR],"TimeSheet.aspx")) == false)
					throw new ApplicationException("Please make sure " + inputs[MOBILEFILESDIR] +
						" is the right source for Time Tracker mobile files");

				string targetDir = inputs[TARGETDIR];
				// Accepts only drive-letter paths: C:\Apps\TT passes, while a UNC path such as
				// \\host\share or a relative path fails.
				Regex reg = new Regex(@"^([a-zA-Z]):\\(.*)");
				Match match = reg.Match(targetDir);
				if (match != Match.Empty)					
				{
					try
					{
						// GetFullPath only checks that the path is well formed; the normalised
						// result is not stored back.
						targetDir = Path.GetFullPath(targetDir);
					}
					catch (Exception)
					{
						throw new ApplicationException(TARGETDIR + " is not a valid fully qualified path: " + targetDir);						
					}
				}
				else
					throw new ApplicationException(TARGETDIR + " input must be a fully qualified path - " + targetDir);				
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		private void ValidateWebInputs(NameValueCollection inputs)
		{
			try
			{
                // DB_OWNER_PWD and the SQL admin settings are not required here; ValidateDBInputs
                // checks those for db and full.
                if (inputs[WEBFILESDIR] == String.Empty 
					|| inputs[MOBILEFILESDIR] == String.Empty
					|| inputs[TARGETDIR] == String.Empty 
					|| inputs[IIS_SERVER] == string.Empty
					|| inputs[WEBSITE] == string.Empty
					|| inputs[WEB_VDIR] == string.Empty
					|| inputs[MOBILE_VDIR] == string.Empty
					|| inputs[DB_CONNECTION] == string.Empty
					|| inputs[DB_SERVER] == string.Empty
					|| inputs[DB_NAME] == string.Empty
					|| inputs[DB_OWNER_LOGIN] == string.Empty)
            		throw new ApplicationException("Must specify WEB_FILES_DIR, MOBILE_FILES_DIR, TARGET_DIR, IIS_SERVER, WEB_SITE, WEB_VDIR, MOBILE_VDIR, DB_CONNECTION, DB_SERVER, DB_NAME, and DB_OWNER_LOGIN for INSTALL_OPTION=WEB/FULL");

				ValidateCopyOnly(inputs);

				if (inputs[DB_CONNECTION].ToLower() != "sql")
                    throw new ApplicationException("DB_CONNECTION must be SQL");

				// Looks the site up by name under the W3SVC path of the target server; an empty
				// result means no such site was found.
				string adsSite = string.Format("IIS://{0}/W3SVC", inputs[IIS_SERVER]);
				string adsPath = Utils.FindVDirPath(adsSite, inputs[WEBSITE]);
				if (adsPath == String.Empty)
                    throw new ApplicationException(String.Format("Make sure IIS_SERVER: {0} and WEBSITE: {1} are correct", inputs[IIS_SERVER], inputs[WEBSITE]));

				if (Utils.IsNETFrameworkInstalled(inputs[IIS_SERVER])== false)
					throw new ApplicationException(String.Format("Make sure .NET Framework is installed on {0}", inputs[IIS_SERVER]));
			}
			catch (Exception e)
			{			
				throw e;
			}
		}

		private void ValidateDBInputs(NameValueCollection inputs)
		{
			try
			{
				// SQL_ADMIN_PWD is not in this list, so a blank admin password passes.
				if (inputs[DBFILESDIR] == String.Empty
					|| inputs[DB_SERVER] == string.Empty
					|| inputs[DB_NAME] == string.Empty
					|| inputs[DB_OWNER_LOGIN] == string.Empty
					|| inputs[DB_OWNER_PWD] == string.Empty
					|| inputs[SQL_ADMIN_USER] == string.Empty
					)
					throw new ApplicationException("Must specify DB_FILES_DIR, DB_SERVER, DB_NAME, DB_OWNER_LOGIN, DB_OWNER_PWD, SQL_ADMIN_USER, ENABLE_SQL_JOB for INSTALL_OPTION=DB/FULL");


				if (File.Exists(Path.Combine(inputs[DBFILESDIR],"CreateDB.sql")) == false)
					throw new ApplicationException("Please make sure " + inputs[DBFILESDIR] +
						" is the right source for Time Tracker DB scripts");

				// A query whose rows are discarded, run with the admin credentials, shows the
				// server is reachable and the login works before anything is installed.
				SQLSetup.RunSql("Select * from sysservers", inputs[DB_SERVER], inputs[SQL_ADMIN_USER], inputs[SQL_ADMIN_PWD]);
			}
			catch (Exception e)
			{			
				throw e;
			}
		}

		private void ValidateInputs(NameValueCollection inputs)
		{
			try
			{
				// Lower-casing makes the option case-insensitive; the empty default falls into the
				// error branch.
				switch(inputs[INSTALL_OPTION].ToLower())
				{
					case "web":
						ValidateWebInputs(inputs);
						break;

					case "db":
						ValidateDBInputs(inputs);
						break;

					// Web checks run first, so a web error is reported before any database
					// problem.
					case "full":
						ValidateWebInputs(inputs);
						ValidateDBInputs(inputs);
						break;

					case "copy_only":
						ValidateCopyOnly(inputs);						
						break;

					default:
						throw new ApplicationException(String.Format("Expected WEB/DB/FULL/COPY_ONLY for {0}", INSTALL_OPTION));						
				}
			}
			catch (Exception e)
			{				
				Utils.Log(e);
				throw e;
			}
		}

		private NameValueCollection CreateVariables(string[] argv)
		{
			NameValueCollection ret = new NameValueCollection();
			try
			{
				//Load default values
				ret[INSTALL_OPTION] = string.Empty;
				// Every listed key gets a default so later lookups return empty rather than null;
				// optional names such as Web_Application_Name and DBScripts_n stay null unless
				// supplied.
				ret[IIS_SERVER] = "localhost";
				ret[TARGETDIR] = string.Empty;
				ret[DB_CONNECTION] = string.Empty;
				ret[DB_NAME] = string.Empty;
				ret[DB_SERVER] = string.Empty;
				ret[WEBSITE] = string.Empty;
				ret[WEB_VDIR] = string.Empty;
				ret[MOBILE_VDIR] = string.Empty;
				ret[WEBFILESDIR] = string.Empty;
				ret[MOBILEFILESDIR] = string.Empty;
				ret[DBFILESDIR] = string.Empty;
				ret[DB_OWNER_LOGIN] = string.Empty;
				ret[DB_OWNER_PWD] = string.Empty;
				ret[SQL_ADMIN_USER] = string.Empty;
				ret[SQL_ADMIN_PWD] = string.Empty;
				ret[ASP_IMPERSONATE_ID] = string.Empty;
				ret[ASP_IMPERSONATE_PWD] = string.Empty;
				ret[APP_CODE] = string.Empty;
				
				// overwrite load values from setup.ini file
                
				Regex re = new Regex(@"^([.a-zA-Z_0-9]+)=(.*)$");
				// Each line must be name=value, with the name made only of letters, digits, dots
				// and underscores placed directly before the equals sign; section headers,
				// comments and blank lines don't match and are skipped.
				using (StreamReader reader = new StreamReader(Path.Combine(_programFile.DirectoryName, "setup.ini")))
				{
					while (reader.Peek() != -1)
					{
						string line = reader.ReadLine();
						Match match = re.Match(line);
						if (match !=  Match.Empty)
						{
							// Split on a pattern with capture groups returns the captures, so the
							// line "db_name= TT " gives empty, "db_name", " TT ", empty, and is
							// stored as DB_NAME = TT; for "A=b=c" the name stops at the first
							// equals sign and the value is "b=c".
							string[] inputValuePair = re.Split(line);
							ret[inputValuePair[1].Trim().ToUpper()] = inputValuePair[2].Trim();
						}
					}
				}

				// overide initial values if there are user inputs.
                for (int i = 0; i < argv.Length; i++)
				{
					// Arguments override setup.ini and, unlike file lines, are not trimmed; any
					// argument not in name=value form aborts setup.
					Match m = re.Match(argv[i]);
                    if (m == Match.Empty)
                    {
						throw new ApplicationException(String.Format("Expected name value pair, not {0}", argv[i]));
                    }
                    else
                    {
						string[] inputValuePair = re.Split(argv[i]);
						ret[inputValuePair[1].ToUpper()] = inputValuePair[2];
                    }
				}	

				// Naming this machine as localhost or by its name marks the install local and
				// normalises IIS_SERVER to the machine name.
				if ((ret[IIS_SERVER].ToLower() == "localhost") 
					|| (ret[IIS_SERVER].ToLower() == _machineName.ToLower())) 
				{ 
					ret[IIS_SERVER] = _machineName; 
					_isRemoteInstall = false;
				}
				_webAppName = (ret["Web_Application_Name"] != null)?ret["Web_Application_Name"]:_webAppName;
				_mobileAppName = (ret["Mobile_Application_Name"] != null)?ret["Mobile_Application_Name"]:_mobileAppName;
                    
                _registrykeyLocation = (ret["RegKey_ConnString"] != null)?ret["RegKey_ConnString"]:_registrykeyLocation;

                // For example SOFTWARE\X becomes SOFTWARE\X\{0}.
                _registrykeyLocation = Path.Combine(_registrykeyLocation, "{0}");
			}
			catch (Exception e)
			{
				Utils.Log(e);				
				throw e;
			}
			return ret;
		}


		public void Config(NameValueCollection cmdArgs)
		{
			// Files are copied through _copyTargetDir, while InstallWebComponents also receives
			// the server-side _webdir or _mobiledir for IIS.
			string mobileCopyTarget = Path.Combine(_copyTargetDir, _mobileAppName);
			string webCopyTarget = Path.Combine(_copyTargetDir, _webAppName);
			try
			{
				switch(cmdArgs[INSTALL_OPTION].ToLower())
				{
					case "web":
						// UpdateWebConfig reads _webConfigTemplate, so it must be set before each
						// call.
						this._webConfigTemplate = "webcopy.config"; 
						InstallWebComponents(cmdArgs[WEBFILESDIR], webCopyTarget, _webdir, cmdArgs[IIS_SERVER], cmdArgs[WEBSITE], cmdArgs[WEB_VDIR], "default.aspx", _webConnectionString);
						this._webConfigTemplate = "mobilecopy.config";
						InstallWebComponents(cmdArgs[MOBILEFILESDIR], mobileCopyTarget, _mobiledir, cmdArgs[IIS_SERVER], cmdArgs[WEBSITE], cmdArgs[MOBILE_VDIR], "SignIn.aspx", _webConnectionString);
						break;
					
					case "db":
						InstallDBComponents(cmdArgs[DBFILESDIR], cmdArgs[DB_SERVER], cmdArgs[DB_NAME], cmdArgs[SQL_ADMIN_USER], cmdArgs[SQL_ADMIN_PWD], cmdArgs[DB_OWNER_LOGIN], cmdArgs[DB_OWNER_PWD]);
						break;

					case "full":
						this._webConfigTemplate = "webcopy.config";
						InstallWebComponents(cmdArgs[WEBFILESDIR], webCopyTarget, _webdir, cmdArgs[IIS_SERVER], cmdArgs[WEBSITE], cmdArgs[WEB_VDIR], "default.aspx", _webConnectionString);
						this._webConfigTemplate = "mobilecopy.config";
						InstallWebComponents(cmdArgs[MOBILEFILESDIR], mobileCopyTarget, _mobiledir, cmdArgs[IIS_SERVER], cmdArgs[WEBSITE], cmdArgs[MOBILE_VDIR], "SignIn.aspx", _webConnectionString);
						// Database scripts run last, after both web applications are in place.
						InstallDBComponents(cmdArgs[DBFILESDIR], cmdArgs[DB_SERVER], cmdArgs[DB_NAME], cmdArgs[SQL_ADMIN_USER], cmdArgs[SQL_ADMIN_PWD], cmdArgs[DB_OWNER_LOGIN], cmdArgs[DB_OWNER_PWD]);
						break;

					case "copy_only":
						CopyOnly(cmdArgs[WEBFILESDIR], webCopyTarget);
						CopyOnly(cmdArgs[MOBILEFILESDIR], mobileCopyTarget);
						break;

					default:
						throw new ApplicationException("Expected WEB/DB/FULL/COPY_ONLY for INSTALL_OPTION");						
				}
				Utils.Log("Setup Completed!");
			}
			catch (Exception e)
			{
				Utils.Log(e);				
				throw e;
			}
			finally 
			{ 
				// Runs on success and failure alike, so the temporary share is removed whether or
				// not the install succeeded.
				if (Utils.shareCreated == true) Utils.DeleteShare(cmdArgs[IIS_SERVER], _tempShareName); 
			}

		}

		private void CopyOnly(string webFilesSourcePath, 
							  string copyTarget) 
		{
			string miscPath = Path.Combine(_programFile.DirectoryName, _miscFolderName);
			try
			{				
				CopyFilesAndCreateDirs(webFilesSourcePath, miscPath, copyTarget);
			}
			catch (Exception e)
			{				
				Utils.Log(e);				
				throw e;
			}
		}

		private void InstallDBComponents(string dbFilesSourcePath,
										 string dbServer,
										 string dbName, 
										 string saUser,
										 string saPwd,
										 string dbOwnerLogin,
										 string dbOwnerPwd)
		{
 
			string[] dbFiles = null;
			ArrayList scripts = new ArrayList();
			// Collects DBScripts_1 through DBScripts_9 in numeric order; missing or blank numbers
			// are skipped, so gaps are allowed, and with none set nothing runs.
			for (int i = 1; i < 10 ; i++)
			{
				string dbScript = _variables[string.Format("DBScripts_{0}", i)];
				if (dbScript != null && dbScript.Trim() != "")
					scripts.Add(dbScript);
			}
			dbFiles = (string[])scripts.ToArray(typeof(string));
			string[] dbtempFiles = new string[dbFiles.Length];

			try
			{				
				Utils.Log(string.Format("Start Installing Database: {0}.{1} ...", dbServer, dbName));
				for (int i = 0; i < dbFiles.Length; i++)
				{
					// Each script is copied to a GUID-prefixed file in the source folder and the
					// placeholders are replaced there, so the folder must be writable and the
					// originals keep their placeholders.
					dbtempFiles[i] = Guid.NewGuid().ToString() + dbFiles[i];
					string sourceFile = Path.Combine(dbFilesSourcePath, dbFiles[i]);
					string tempFile = Path.Combine(dbFilesSourcePath, dbtempFiles[i]);
					File.Copy(sourceFile, tempFile, true);
					
					UpdateFile(tempFile, "~~##CMRCStarterKitDB##~~", dbName);
					UpdateFile(tempFile, "~~##CMRCStarterKitUser##~~", dbOwnerLogin);
					UpdateFile(tempFile, "~~##CMRCUserPWD##~~", dbOwnerPwd);				
				}
				// Scripts run in numeric order, with the admin login, only after every temporary
				// copy has been prepared.
				foreach (string dbFile in dbtempFiles)
				{
					Utils.Log("Executing SQL Script: " + dbFile);
					string sqlScripts = SQLSetup.GetSql(Path.Combine(dbFilesSourcePath,dbFile));
					SQLSetup.RunSql(sqlScripts, dbServer, saUser, saPwd);
				}
			}
			catch (Exception e)
			{				
				Utils.Log(e);				
				throw e;
			}
			finally
			{
				try
				{
					// Deletion errors are swallowed so cleanup cannot replace the exception
					// already being thrown.
					foreach (string temp in dbtempFiles)
						File.Delete(Path.Combine(dbFilesSourcePath, temp));
				}
				catch{}
			}

		}

		private void UpdateFile(string filename, string oldValue, string newValue)
		{
			try
			{
				string wholeFile = null;
				using (StreamReader sr = new StreamReader(filename))
				{
					wholeFile = sr.ReadToEnd();
				}

				// Replaces every occurrence; if the token is absent the file is left untouched,
				// and otherwise FileMode.Create truncates it before the new text is written.
				if (wholeFile.IndexOf(oldValue) != -1)
				{
					wholeFile = wholeFile.Replace(oldValue, newValue);
					StreamWriter sw = new StreamWriter(File.Open(filename,FileMode.Create));
					sw.Write(wholeFile);
					sw.Flush();
					sw.Close();
				}
			}
			catch (Exception e)
			{				
				Utils.Log(e);
				throw e;
			}
		}

		private void InstallWebComponents(string webFilesSourcePath, 
										  string copyTarget,
			                              string webTargetPath,
										  string iisServer,
										  string site,
										  string vdir,
										  string defaultPage,
										  string webDBString)
		{
            
			try
			{
				Utils.Log("Start Installing Web Components ...");
				string adsSite = "IIS://{0}/W3SVC";
				string miscPath = Path.Combine(_programFile.DirectoryName, _miscFolderName);
				
				// Fills the {0} with a new GUID; once formatted, the field holds no placeholder,
				// so the mobile call keeps the value the web call produced.
				_registrykeyLocation = string.Format(this._registrykeyLocation,Guid.NewGuid().ToString());
				
				Utils.VerifyIIS(iisServer);

				//Copy web file to target path
				CopyFilesAndCreateDirs(webFilesSourcePath, miscPath, copyTarget);

				//Modify web.config file
				UpdateWebConfig(copyTarget, miscPath, webDBString, _variables[ASP_IMPERSONATE_ID], _variables[ASP_IMPERSONATE_PWD]);

				//Create Virtual Directory
				Utils.Log(string.Format("Creating Virtual Directory: {0}, on {1}", vdir, iisServer));
									
				adsSite = string.Format(adsSite, iisServer);
				// webTargetPath is the server-side folder the virtual directory points to, not the
				// share path the files were copied through.
				Utils.CreateWebSite(adsSite, site, vdir, "IIsWebVirtualDir", defaultPage, webTargetPath,5);
			}
			catch (Exception e)
			{				
				Utils.Log(e);
				throw e;
			}
		}

		private void EncryptConnectionString(string sqlCon, string registryPath, string machineName, string localExePath)
		{
			Utils.Log("Encrypting Connection String ...");
			string setregExecutable = Path.Combine(localExePath, "aspnet_setreg.exe");

			// Builds the aspnet_setreg command line: -k names the registry key and -c carries the
			// connection string, each wrapped in double quotes.
			string execute = setregExecutable + " -k:\"" + registryPath + "\" -c:\"" + sqlCon + "\"";

			try
			{
				Utils.Execute(execute, machineName, 0, false);
			}
			catch (Exception e)
			{
				Utils.Log(e);
				throw e;
			}
		}

		private void GrantASPNETConnString(string machineName, string registryPath, string localExePath)
		{
			Utils.Log(@"Executing subinacl.exe ...");
			string subinaclExecutable = Path.Combine(localExePath, "subinacl.exe");

			// Two subinacl runs grant read access on the key and its subkeys to the ASPNET and
			// NETWORK SERVICE accounts; the second runs only if the first did not throw.
			String execute = subinaclExecutable + " /noverbose /subkeyreg \"" + registryPath + "\" /grant=ASPNET=R";
            String networkServiceRights = subinaclExecutable + " /noverbose /subkeyreg \"" + registryPath + @""" /grant=""NETWORK SERVICE""=R";
			try
			{

				Utils.Execute(execute, machineName, 0, false);
				Utils.Execute(networkServiceRights, machineName, 0, false);
			}
			catch (Exception e)
			{
				Utils.Log(e);
				throw e;
			}
		}
			
		private void CopyFilesAndCreateDirs(string websourcePath, string miscPath, string targetPath)
		{
			try
			{
				Utils.Log(string.Format("Copying web files from {0} to {1}", websourcePath, targetPath));
				// Copies everything matching *.* from the source into the target.
				Utils.DeepCopy(websourcePath, targetPath, "*.*");				
			}
			catch (Exception e)
			{				
				Utils.Log(e);
				throw e;
			}
		}


		private void ConfigureAspx(string machine, string website, string vdir, string webDBString)
		{
			ManagementObject vdirSetting = Utils.LocateWebsite(machine, website, vdir);
			// The physical folder of the virtual directory comes from its WMI Path property.
			String path = (string)vdirSetting.Properties["Path"].Value;
			string webConfig = Path.Combine(path, "web.config");

			PutOptions putOp = new PutOptions();
            putOp.Type = PutType.UpdateOrCreate;//creates if not found, updates if found 			
			try
			{
				Utils.Log(string.Format("Modifying web.config for {0} on {1}", vdir, machine));
				// Sets the process-wide default WMI path, so the ManagementClass below binds to
				// the NetFrameworkV1 namespace on the target machine.
				ManagementPath.DefaultPath = new ManagementPath(string.Format("\\\\{0}\\root\\NetFrameworkV1", machine)); 

				ManagementClass mgtclass = new ManagementClass("appsettings");
				string fileUrl = "file://" + Utils.FixPath(webConfig);
				ManagementObject instance = mgtclass.CreateInstance();
				instance["Directive"] = 0;
				instance["key"] = "ConnectionString";
				instance["Selector"] = fileUrl;
				instance["value"] = webDBString;
				// The ConnectionString app setting in that web.config is written whether or not it
				// already exists.
				instance.Put(putOp);
				instance.Dispose();
			}
			catch (Exception e)
			{				
				Utils.Log(e);
				throw e;
			}
		}

		private void UpdateWebConfig(string copyTarget, string miscpath, string conString, string id, string pwd)
		{
			Utils.Log("Updating web.config...");

			string conStringToken = "~~##TTConString##~~";			
			string impersonationToken = "~~##TTImpersonation##~~";			
			// Escape turns XML-special characters into entities, so & becomes &amp; and a value
			// containing it still yields a valid attribute.
			string conStringSetting = @"add key=""ConnectionString"" value=""" + System.Security.SecurityElement.Escape(conString) + @"""";
			string aspNetCredentials = @"identity impersonate=""true"" userName=""{0}"" password=""{1}""";
			string validateReqToken = "~~##TTValidateReq##~~";
			string codeLangToken = "~~##TTCodeLang##~~";

			try
			{
				// Overwrites any Web.config copied from the source with the selected template,
				// whose tokens are then filled one by one.
				File.Copy(Path.Combine(miscpath, this._webConfigTemplate), Path.Combine(copyTarget, "Web.config"), true);

                UpdateFile(Path.Combine(copyTarget, "Web.config"), conStringToken, conStringSetting);
				
				// Without an ID, impersonation is switched off and ASP_IMPERSONATE_PWD is not
				// used.
				if (id == null || id == String.Empty)
					aspNetCredentials = @"identity impersonate=""false""";
				else
					aspNetCredentials = String.Format(aspNetCredentials, System.Security.SecurityElement.Escape(id), System.Security.SecurityElement.Escape(pwd));

				UpdateFile(Path.Combine(copyTarget, "Web.config"), impersonationToken, aspNetCredentials);

				// validateRequest feature does not work with Version 1.0
				Version version1_1 = new Version(1 , 1, 4322);
				try
				{
					// Any exception from the version check, not only a too-old version, leaves the
					// validateRequest token empty.
					Utils.VerifyNETFramework(_variables[IIS_SERVER], version1_1);
					UpdateFile(Path.Combine(copyTarget, "Web.config"), validateReqToken, "<pages validateRequest=\"true\" />");
				}
				catch 
				{
					UpdateFile(Path.Combine(copyTarget, "Web.config"), validateReqToken, "");					
				}

				// Case-sensitive: only the exact value JSharp sets the default language; any other
				// value removes the token.
				if (_variables[APP_CODE] == "JSharp")
					UpdateFile(Path.Combine(copyTarget, "Web.config"), codeLangToken, "defaultLanguage=\"VJ#\"");					
				else
					UpdateFile(Path.Combine(copyTarget, "Web.config"), codeLangToken, "");

			}
			catch (Exception e)
			{				
				Utils.Log(e);				
				throw e;			
			}
		}
	}
}
