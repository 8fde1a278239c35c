/*
 * The program reads one command-line argument holding base64-encoded JSON after an equals sign and
 * turns it into a request. It answers by POSTing a JSON response to the URL the request names.
 * Only a GetVersion request goes further: the server's reply is read as login details, and a
 * StartApplication reply launches a remote-session client with host, user and password arguments,
 * after which a second POST reports success or an error. All methods share state through static
 * fields, so request must be set before any response is built, and responseMessage must exist
 * before SetResponseMessage fills it. Events go to a daily log file under the Documents folder,
 * and old files there are removed at startup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace LanroBex
{
	class Program
	{
		/// <summary>
		/// After PrepareLog this ends with a slash, so logFileName can be appended directly to form
		/// logFileFullName.
		/// </summary>
		static string logFilePath = "";
		static string logFileName = "";
		static string logFileFullName = "";
		private static Request request;
		private static ResponseMessage responseMessage;
		private static LogInInformation logInInformation;
		/// <summary>
		/// Copied into the Version field of every response by SetResponseMessage.
		/// </summary>
		private const string version = "2.0";

		/// <summary>
		/// testing replaces server data with fixed values and forces the test URL, while logEvents
		/// only adds log lines; either one turns on verbose logging.
		/// </summary>
		static bool testing = false;
		static bool logEvents = false;

		/// <summary>
		/// Processing runs only when Initialize succeeds, but the closing event is written either
		/// way when logging is on.
		/// </summary>
		static void Main(string[] args)
		{
            if (Initialize(args))
            {
                ProcessMessage();
            }

			if (testing || logEvents)
			    InsertEvent("Program Closed.");
		}

		#region Initialize
		/// <summary>
		/// Order matters: PrepareLog sets the path that CleanOldLogs and InsertEvent use, and
		/// PrepareEnvironmentInfo creates responseMessage before any response is set. Only args[0]
		/// is read, and extra arguments are ignored.
		/// </summary>
		static bool Initialize(string[] args)
		{
            PrepareLog();
            PrepareEnvironmentInfo();
            CleanOldLogs();

            if (testing || logEvents)
                InsertEvent("Program Started.");

			if (args.Length == 0)
			{
				InsertEvent("Exiting: missing arguments.");
				return false;
			}

			return PrepareArguments(args[0]);
		}

        /// <summary>
        /// Fills the system fields once; SetResponseMessage later overwrites only the
        /// request-specific fields, so these values travel with every response. SystemName is a
        /// fixed value, not detected.
        /// </summary>
        static void PrepareEnvironmentInfo()
        {
            responseMessage = new ResponseMessage();
            responseMessage.SystemName = "Linux";
            responseMessage.SystemVersion = RuntimeInformation.OSDescription;
            responseMessage.DotNetVersion = System.Environment.Version.ToString();
        }

		#region PrepareLog
		/// <summary>
		/// If the folder already exists, the path lacks a trailing slash and one is appended; if it
		/// is missing, the path is rebuilt with the slash and created. The file name is the current
		/// date as yyyyMMdd plus .log, so each day writes to its own file. Exceptions are rethrown
		/// and stop startup.
		/// </summary>
		private static void PrepareLog()
		{
			try
			{
				logFilePath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
				logFilePath += "/Domínio Web Plugin/JalreDex";

				if (!Directory.Exists(logFilePath))
				{
					logFilePath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
					logFilePath += "/Domínio Web Plugin/JalreDex/";
					Directory.CreateDirectory(logFilePath);
				}
				else if (!logFilePath.EndsWith("/"))
				{
					logFilePath += "/";
				}

				logFileName = String.Format("{0:yyyyMMdd}", DateTime.Now) + ".log";
				logFileFullName = logFilePath + logFileName;
			}
			catch (Exception)
			{
				throw;
			}

			return;
		}
		#endregion PrepareLog

		#region CleanOldLogs
		/// <summary>
		/// Deletes every file in the log folder, not only .log files, whose creation time is more
		/// than 30 days before now. A file created 31 days ago gives TotalDays above 30 and is
		/// removed, while one created exactly 30 days ago stays.
		/// </summary>
		private static void CleanOldLogs()
		{
			try
			{
				foreach (string strFile in Directory.GetFiles(logFilePath))
				{
					DateTime creation = File.GetCreationTime(strFile);
					TimeSpan interval = DateTime.Parse(DateTime.Now.ToString()).Subtract(DateTime.Parse(creation.ToString()));
					if (interval.TotalDays > 30)
						File.Delete(strFile);
				}
			}

			catch (Exception)
			{
				throw;
			}
		}
		#endregion CleanOldLogs

		#region InsertEvent
		/// <summary>
		/// Each line reads date|time with milliseconds|description and is appended in UTF-8. The
		/// file is opened and closed on every call, so no writer stays open. Exceptions reach the
		/// caller, even when it calls from inside its own catch block.
		/// </summary>
		private static void InsertEvent(string eventDescription)
		{
			try
			{
				string strDate = String.Format("{0:yyyy-MM-dd}", DateTime.Now);
				string strTime = String.Format("{0:HH:mm:ss.fff}", DateTime.Now);
				string dataToSave = strDate + "|" + strTime + "|" + eventDescription;

				StreamWriter OpenedFile = new StreamWriter(logFileFullName, true, System.Text.Encoding.UTF8);
				OpenedFile.WriteLine(dataToSave);
				OpenedFile.Dispose();
			}

			catch (Exception)
			{
				throw;
			}
		}
		#endregion InsertEvent

		/// <summary>
		/// Masks every occurrence of the server-supplied password with eight asterisks. The text is
		/// returned unchanged when no password is known yet, for example before the first server
		/// reply.
		/// </summary>
		private static string HidePassword(string text)
		{
			if (String.IsNullOrEmpty(text) || logInInformation == null || String.IsNullOrEmpty(logInInformation.Password))
				return text;

			return text.Replace(logInInformation.Password, "********");
		}

		#region PrepareArguments
		/// <summary>
		/// Everything after the first "=" is decoded; with no "=", IndexOf gives -1 and the whole
		/// argument is used. Invalid base64 or JSON is logged and returns false.
		/// </summary>
		private static bool PrepareArguments(string commandLine)
		{
			try
			{
				string base64String = commandLine.Substring(commandLine.IndexOf("=") + 1);
				request = JsonConvert.DeserializeObject<Request>(Encoding.UTF8.GetString(Convert.FromBase64String(base64String)));

                if (testing || logEvents)
                {
                    InsertEvent("Received parameters:");
                    foreach (PropertyInfo p in request.GetType().GetProperties())
                        InsertEvent(p.Name + ": " + p.GetValue(request).ToString());
                }
			}
			catch (Exception Ex0)
			{
                InsertEvent(Ex0.Message);
                InsertEvent(Ex0.StackTrace);
				return false;
			}

			return true;
		}
		#endregion PrepareArguments
		#endregion Initialize

		/// <summary>
		/// Newtonsoft writes and reads enums as their numbers by default, so on the wire GetVersion
		/// is 1, StartApplication 2, Exit 100 and Error -1.
		/// </summary>
		enum Action
		{
			GetVersion = 0x01,
			StartApplication = 0x02,
            Exit = 100,
            Error = -1
		}

		#region Requests/Responses
		/// <summary>
		/// Comes from the argument; ResponseURL receives every POST, and ResponseTimeout is in
		/// seconds.
		/// </summary>
		class Request
		{
			public string RequestID { get; set; }
			public Action Action { get; set; }

			public string ResponseURL { get; set; }
			public int ResponseTimeout { get; set; }
		}

		/// <summary>
		/// Comes from the server's reply; its Action decides what ProcessMessage does next.
		/// </summary>
		class LogInInformation
		{
			public Action Action { get; set; }
			public string InstanceHost { get; set; }
			public string Username { get; set; }
			public string Password { get; set; }
		}

		/// <summary>
		/// Serialized whole as the POST body; the system fields are set once at startup.
		/// </summary>
		class ResponseMessage
		{
			public string RequestID { get; set; }
			public Action Action { get; set; }
			public string Version { get; set; }
			public string ErrorMessage { get; set; }

            public string SystemName { get; set; }
            public string SystemVersion { get; set; }
            public string DotNetVersion { get; set; }
		}
		#endregion Requests/Responses

		#region ProcessMessage
		/// <summary>
		/// The first POST announces GetVersion, and its reply decides the next step; every branch
		/// then ends with one more POST reporting the outcome. Any other incoming action gets an
		/// "Invalid action." error posted back.
		/// </summary>
		static void ProcessMessage()
		{
			if (request.Action == Action.GetVersion)
			{
				SetResponseMessage(Action.GetVersion, "");

				// This is null when the first POST failed or the body did not parse into an
				// object, and the else branch below then reports the error.
				logInInformation = SendMessageToWebServer();

                if (testing)
                    logInInformation = new LogInInformation();

                if (logInInformation != null)
                {
                    if (testing)
                        logInInformation.Action = Action.StartApplication;

                    switch (logInInformation.Action)
                    {
                        case Action.StartApplication:
                            if (testing)
                            {
                                logInInformation.InstanceHost = "203.0.113.10";
                                logInInformation.Username = "test-user";
                                logInInformation.Password = "<password>";
                            }

						    // False when the client is missing or the process could not start, in
						    // which case an error message is posted instead.
						    if (StartApplications())
						    {
							    SetResponseMessage(Action.StartApplication, "");
							    SendMessageToWebServer();
						    }
						    else
						    {
							    SetResponseMessage(Action.Error, "Não foi possível iniciar a aplicação. Certifique-se que o plugin esteja instalado corretamente em sua máquina. Para maiores informações sobre como reinstalar o plugin, você deve acessar nossa central de soluções ou entrar em contato com suporte.");
							    SendMessageToWebServer();
						    }
                            break;

                        case Action.Exit:
                            SetResponseMessage(Action.Exit, "");
						    SendMessageToWebServer();
                            break;

                        default:
                            SetResponseMessage(Action.Error, "Invalid action.");
                            SendMessageToWebServer();
							break;
                    }
                }
                else
                {
                    SetResponseMessage(Action.Error, "Error getting response from server.");
                    SendMessageToWebServer();
                }
            }
			else
			{
				SetResponseMessage(Action.Error, "Invalid action.");
				SendMessageToWebServer();
			}
        }
		#endregion ProcessMessage

		#region SendMessageToWebServer
		/// <summary>
		/// Blocks the caller until the POST completes and returns the reply as parsed by the async
		/// method.
		/// </summary>
		static LogInInformation SendMessageToWebServer()
		{
			return Task.Run(() => SendMessageToWebServerAsync()).Result;
		}

        /// <summary>
        /// Copies RequestID so the server can match each response to its request; only Error
        /// actions have their message logged.
        /// </summary>
        static void SetResponseMessage(Action action, string errorMessage)
        {
            responseMessage.RequestID = request.RequestID;
            responseMessage.Action = action;
            responseMessage.Version = version;
            responseMessage.ErrorMessage = errorMessage;

            if (testing || logEvents)
            {
                if (action == Action.Error)
                    InsertEvent("errorMessage: " + errorMessage);
            }
        }

        /// <summary>
        /// A new HttpClient is created per call and disposed in finally. The body is parsed
        /// whatever the status code. Errors are logged and swallowed, and the method then returns
        /// whatever logInInformation already held, which is null on the first call.
        /// </summary>
        static async Task<LogInInformation> SendMessageToWebServerAsync()
		{
			HttpClient client = new HttpClient();
			// ResponseTimeout is read as seconds, so a value of 30 gives a 30-second limit. Without a
			// positive value the client keeps its default limit.
			if (request.ResponseTimeout > 0)
				client.Timeout = TimeSpan.FromSeconds(request.ResponseTimeout);
			string json = JsonConvert.SerializeObject(responseMessage);

            if (testing)
                request.ResponseURL = "https://httpbin.org/post";

            try
			{
				HttpContent content = new StringContent(json, Encoding.UTF8, "application/json");

				HttpResponseMessage response = await client.PostAsync(request.ResponseURL, content);

				string responseContent = response.Content.ReadAsStringAsync().Result;
				logInInformation = JsonConvert.DeserializeObject<LogInInformation>(responseContent);

                if (testing || logEvents)
                {
                    InsertEvent("JSON sent: " + json);
					InsertEvent("Server response: " + response.StatusCode.ToString());
					InsertEvent("Response content: " + HidePassword(responseContent));
                }

				// Non-OK replies are logged even when both logging flags are off.
				if (response.StatusCode != System.Net.HttpStatusCode.OK || request.ResponseURL == "https://httpbin.org/post")
					InsertEvent("Response content: " + HidePassword(responseContent));
			}
			catch (HttpRequestException Ex0)
			{
				InsertEvent("SendMessageToWebServerAsync - HttpRequestException");
				InsertEvent("Json sent: " + json);
                InsertEvent(Ex0.Message);
                InsertEvent(Ex0.StackTrace);
                InsertEvent(Ex0.InnerException?.Message);
            }
			catch (Exception Ex0)
			{
				InsertEvent("SendMessageToWebServerAsync - Generic Exception");
				InsertEvent("Json sent: " + json);
                InsertEvent(Ex0.Message);
                InsertEvent(Ex0.StackTrace);
            }
			finally
			{
                client.Dispose();
			}


			return logInInformation;
		}
		#endregion SendMessageToWebServer

		/// <summary>
		/// Each quote preceded by n backslashes becomes 2n backslashes plus an escaped quote, so
		/// a"b becomes a\"b. Trailing backslashes are doubled so they cannot escape the closing
		/// quote, so dir\ becomes dir\\.
		/// </summary>
		private static string EscapeArgument(string value)
		{
			if (String.IsNullOrEmpty(value))
				return value;

			value = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
			return Regex.Replace(value, @"(\\+)$", @"$1$1");
		}

		#region StartGraphOn
		/// <summary>
		/// Joins host, port 443, application path, sharing, reconnect, user and password switches,
		/// each value quoted and escaped and each followed by a space. A missing client throws,
		/// which is caught, logged and returned as false.
		/// </summary>
		private static bool StartGraphOn()
		{
			try
			{
                string graphOnClientName = GetGoGlobalClient();

				if (String.IsNullOrEmpty(graphOnClientName))
					throw new ArgumentException("Cliente do GraphOn não está instalado.");

				string instanceHostArgs = "-h \"" + EscapeArgument(logInInformation.InstanceHost) + "\" ";
				string instancePortArgs = "-hp 443 ";		// HARD-CODE
				string applicationArgs = "-a \"C:\\Dominio\\JalvaVia\\JalvaVia.exe\" ";
				string autoshareArgs = "-ac all ";			// HARD-CODE
				string autoreconnectArgs = "-autoreconnect 0 ";
				string usernameArgs = "-u \"" + EscapeArgument(logInInformation.Username) + "\" ";
				string passwordArgs = "-p \"" + EscapeArgument(logInInformation.Password) + "\" ";

				string commandLine = instanceHostArgs + instancePortArgs + applicationArgs + autoshareArgs + autoreconnectArgs + usernameArgs + passwordArgs;

				return StartProcess(graphOnClientName, commandLine);
			}
			catch (Exception Ex0)
			{
                InsertEvent(Ex0.Message);
                InsertEvent(Ex0.StackTrace);
				return false;
			}
		}
		#endregion StartGraphOn

		#region StartProcess
		/// <summary>
		/// Returns false when the executable path does not exist. A leading space goes before
		/// non-blank arguments. The process starts without a shell, and its Process object is
		/// disposed right after Start without waiting, so the program keeps running on its own. The
		/// logged command line has the password masked.
		/// </summary>
		private static bool StartProcess(string applicationName, string commandLine)
		{
			try
			{
				if (!File.Exists(applicationName))
					throw new ArgumentException("Aplicação \"" + applicationName + "\" não instalada.");

				if (!String.IsNullOrWhiteSpace(commandLine))
					commandLine = " " + commandLine;

				bool retorno = false;
				using (var processo = new Process())
				{
					ProcessStartInfo start = new ProcessStartInfo();
					start.UseShellExecute = false;
					start.CreateNoWindow = false;
					start.WindowStyle = ProcessWindowStyle.Maximized;
					start.FileName = applicationName;
					start.Arguments = commandLine;
					processo.StartInfo = start;
					retorno = processo.Start();
				}

                if (testing || logEvents)
                {
                    InsertEvent("StartProcess - applicationName: " + applicationName);
                    InsertEvent("StartProcess - commandLine: " + HidePassword(commandLine));
                    InsertEvent("StartProcess - result: " + retorno);
                }

				return retorno;
			}
			catch (Exception Ex0)
			{
                InsertEvent(Ex0.Message);
                InsertEvent(Ex0.StackTrace);
				return false;
			}
		}
		#endregion StartProcess

		#region StartApplications
		/// <summary>
		/// Only one application is launched, and its result passes straight through.
		/// </summary>
		private static bool StartApplications()
		{
			if (!StartGraphOn())
				return false;

			return true;
		}
		#endregion StartApplications

		#region GetGoGlobalClient
		/// <summary>
		/// A fixed path; StartProcess checks that the file exists before launching.
		/// </summary>
		private static string GetGoGlobalClient()
		{
			return "/usr/bin/appcontroller"; 
		}
		#endregion GetGoGlobalClient
	}
}
