/*
 * Exports an Office 365 tenant's voicemail data to a local folder tree as JSON, CSV, WAV and EML
 * files, driven entirely by command-line options. Main parses and checks the options, then either
 * runs a one-time prerequisite check, runs a one-time impersonation grant, or does the export. The
 * export uses three shared connections held in static fields: an MSOnline PowerShell runspace for
 * users and groups, a remote Exchange PowerShell runspace for UM mailboxes, contacts and answering
 * rules, and an EWS service that is re-pointed at each user through impersonation. The user list
 * in _mailboxes is built first and then drives the greetings, answering-rule and message loops, so
 * it must be filled before any of them run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using CsvHelper;
using Fclp;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Win32;
using Newtonsoft.Json;
using O365VoicemailExport.Lib;
using O365VoicemailExport.Model;

namespace O365VoicemailExport
{
    /// <summary>
    /// Holds every option and connection as static state, so the methods below share them without
    /// parameters and rely on Main calling them in order.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Shared logger; its error and warning counts are reported at the end of a run, and its
        /// DebugMode flag is set from the command line and widens several PowerShell queries.
        /// </summary>
        public static ILogging Log = new LoggingNlog();

        /// <summary>
        /// Single parser instance: ParseCommandLine registers the options on it and
        /// DisplayCommandLineOptions reuses the same registrations to print help.
        /// </summary>
        internal static readonly FluentCommandLineParser CliParser = new FluentCommandLineParser();

        /// <summary>
        /// Upper bound on users fetched from the directory; zero or less means no limit, which
        /// becomes "-All" or "unlimited" in the PowerShell queries.
        /// </summary>
        internal static int MaxReturns = 0;
        /// <summary>
        /// Runspace for the MSOnline cmdlets (users and groups); it is torn down and recreated more
        /// than once, so callers always read the field rather than keep a copy.
        /// </summary>
        private static PowerShell _powerShellAdInstance;
        /// <summary>
        /// Runspace that imports the remote Exchange session, used for UM mailbox, contact and call
        /// answering rule cmdlets.
        /// </summary>
        private static PowerShell _powerShellExchangeInstance;
        /// <summary>
        /// Export root; after Main normalises it, it always ends in exactly one backslash, so every
        /// path below is built by plain concatenation.
        /// </summary>
        internal static string RootExportDirectory;
        internal static bool IncludeContacts;
        internal static bool IncludeDistributionLists;
        internal static bool IncludeVoiceMessages;
        internal static bool IncludeAllMessages;
        internal static int MaxMessageDaysOld;
        internal static bool IncludeGreetings;
        internal static bool IncludeCallAnswerRules;
        internal static string LoginName;
        internal static string LoginPassword;
        internal static bool RunImpersonationScripts;
        internal static bool OnlyUmUsers;
        internal static string CsvFilePath;

        /// <summary>
        /// EWS connection shared by all per-user exports; its ImpersonatedUserId is overwritten for
        /// each user, so calls act on whichever mailbox was set last.
        /// </summary>
        private static ExchangeService _service;
        /// <summary>
        /// Users to export, set once in Main and then iterated by the greetings, call answering
        /// rule and message loops.
        /// </summary>
        private static List<MailboxUser> _mailboxes;
        private static List<ContactUser> _contacts;
        private static List<DistributionList> _distributionLists;

        /// <summary>
        /// Runs in one of three modes: first-run prerequisite check, impersonation setup, or the
        /// export itself; the first two return before any EWS connection is made.
        /// </summary>
        private static void Main(string[] args)
        {
            DumpApplicationInfoToLog();
            UpdateConsoleTitle();

            // On invalid options the help or error has already been printed; the pause keeps the
            // console open so the user can read it.
            if (!CheckCommandLineOptions(args))
            {
                Console.WriteLine();
                Console.WriteLine("Press any key to exit");
                Console.ReadKey();
                return;
            }
            // Forces a single trailing separator, e.g. "d:\mailexport\\" becomes "d:\mailexport\"
            // and "d:\mailexport" becomes "d:\mailexport\", so later concatenations like
            // RootExportDirectory + "users" form valid paths.
            RootExportDirectory = RootExportDirectory.TrimEnd(new[] {'\\'}) + "\\";

            LogCliOptions();

            Console.WriteLine();
            Console.WriteLine("Press 'h' to view the help file.");
            Console.WriteLine("Press any other key to continue...");
            Console.WriteLine();
            // Any key other than h or H falls through and continues; the help file is looked up in
            // a help subfolder beside the executable.
            var h = Console.ReadKey();
            if (h.KeyChar.Equals('h') | h.KeyChar.Equals('H'))
            {
                try
                {
                    System.Diagnostics.Process.Start(Directory.GetParent(Assembly.GetExecutingAssembly().Location) + "\\help\\o365ExportHelp.htm");
                }
                catch
                {
                    Console.WriteLine("Help file not found - make sure your install is complete.");
                }
                // Waits again after opening help so the export does not start while the user is
                // reading it.
                Console.ReadKey();
            }

            // Both runspaces are created up front because the first-run check and the
            // impersonation setup use the MSOnline runspace before any export starts.
            _powerShellAdInstance = PowerShell.Create(RunspaceMode.NewRunspace);
            _powerShellExchangeInstance = PowerShell.Create(RunspaceMode.NewRunspace);

            //if first time run, check install and powershell rights
            if (IsFirstTimeRun())
            {
                Log.Info("*** First time run, checking for library installs ***");

                // Short-circuit order matters: if the WinRM registry update fails, the PowerShell
                // checks are not run and the marker file is not written.
                if (!SetWinRmClientForBasic() || !CheckForNeededInstalls())
                {
                    Log.Info("One or more errors were encountered during library install checks - the first time run check will continue to execute until they all pass.  See the help file for more details for what you need to install.");

                    Console.WriteLine();
                    Console.WriteLine("Press 'h' to view the help file.");
                    Console.WriteLine();
                    var k = Console.ReadKey();
                    if (k.KeyChar.Equals('h') | k.KeyChar.Equals('H'))
                    {
                        try
                        {
                            System.Diagnostics.Process.Start(Directory.GetParent(Assembly.GetExecutingAssembly().Location) + "\\help\\o365ExportHelp.htm");
                        }
                        catch
                        {
                            Console.WriteLine("Help file not found, make sure your install is complete.");
                        }
                    }
                }
                else
                {
                    Log.Info("One time library install check complete, future runs will not require this");
                }
                Console.WriteLine("Hit 'y' to view the log file now, any other key to exit");
                var k1 = Console.ReadKey();
                if (k1.KeyChar.Equals('y') | k1.KeyChar.Equals('Y'))
                {
                    System.Diagnostics.Process.Start(Log.GetCurrentLogFile());
                }
                return;
            }

            // Impersonation setup is an exclusive mode: it grants rights and exits, so the user
            // must relaunch without -i to export.
            if (RunImpersonationScripts)
            {
                Log.Info("*** Impersonation setup selected ****");
                SetupImpersonationRights();
                Log.Info($"Complete. {Log.ErrorCount} errors and {Log.WarningCount} warnings encountered.");
                Log.Info("Impersonation setup complete, you no longer need to run with this option.");

                Console.WriteLine("Hit 'y' to view the log file now, any other key to exit");
                var k = Console.ReadKey();
                if (k.KeyChar.Equals('y') | k.KeyChar.Equals('Y'))
                {
                    System.Diagnostics.Process.Start(Log.GetCurrentLogFile());
                }
                return;
            }

            //connect to Exchange via EWS
            Log.Info("Attaching to Exchange via EWS");
            // Connects with basic credentials taken straight from the -n and -p options against
            // the fixed Office 365 EWS endpoint.
            _service = new ExchangeService(ExchangeVersion.Exchange2016) {Credentials = new WebCredentials(LoginName, LoginPassword), Url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx")};

            //enable http tracing
            if (Log.DebugMode)
            {
                _service.TraceListener = new Lib.EwsTraceListener();
                _service.TraceFlags = TraceFlags.EwsRequest | TraceFlags.EwsResponse;
                _service.TraceEnabled = true;
            }

            // Any exception that escapes a step aborts the remaining steps, but the finally block
            // still tears down both PowerShell sessions.
            try
            {
                // Both PowerShell connections must be up before lists or users are fetched, since
                // those queries run in these runspaces.
                AttachToAzureViaPowerShell();
                AttachToExchangeViaPowerShell();

                // Distribution lists are gathered before users and do not depend on _mailboxes.
                if (IncludeDistributionLists)
                {
                    _distributionLists = GetDistributionLists();
                    DumpDistributionLists();
                    ExportDistributionListsToCsv();
                }

                // Chooses the user source: a CSV file of addresses if -f was given, otherwise the
                // whole directory; in both cases -o narrows to UM-enabled mailboxes.
                if (!string.IsNullOrEmpty(CsvFilePath))
                {
                    var csvUsers = GetListOfSmtpAddressesFromCsvFile(CsvFilePath);
                    if (OnlyUmUsers)
                        _mailboxes = GetListOfUmUsersFromCsv(csvUsers);
                    else
                        _mailboxes = GetListOfAllUsersFromCsv(csvUsers);
                }
                else if (OnlyUmUsers)
                    _mailboxes = GetListOfUmUsers();
                else
                    _mailboxes = GetListOfUsers();

                // Writes the per-user JSON and the Users.csv summary before the per-user loops,
                // which add greetings, rules and messages into the same user folders.
                DumpUsers();
                ExportUsersToCsv();

                if (IncludeCallAnswerRules)
                    GetCallAnsweringRules();

                if (IncludeGreetings)
                    GetGreetings();

                // Both message flags lead to the same routine, which searches each user's
                // voicemail folder.
                if (IncludeVoiceMessages || IncludeAllMessages)
                    GetVoiceMessages();

                // Contacts come from the Exchange runspace, so the MSOnline runspace is closed
                // first now that users and lists have been gathered.
                if (IncludeContacts)
                {
                    DisconnectFromAzurePowerShell();
                    _contacts = GetListOfContacts();
                    DumpContacts();
                    ExportContactsToCsv();
                }

                Log.Info($"Complete. {Log.ErrorCount} errors and {Log.WarningCount} warnings encountered.");
                Console.WriteLine("Hit 'y' to view the log file now, any other key to exit");
                var k1 = Console.ReadKey();
                if (k1.KeyChar.Equals('y') | k1.KeyChar.Equals('Y'))
                {
                    System.Diagnostics.Process.Start(Log.GetCurrentLogFile());
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with its full text; the summary prompt is skipped in
                // this case.
                Log.Error("(error): " + ex);
            }
            finally
            {
                // Runs on success and on failure; the Azure disconnect checks the runspace state
                // so the earlier close before contacts is not repeated.
                DisconnectFromAzurePowerShell();
                DisconnectFromExchangePowerShell();
            }
        }

        /// <summary>
        /// Validates in order: parse, absolute path, message age range, export folder creation,
        /// then the optional CSV; the first failure stops with false.
        /// </summary>
        private static bool CheckCommandLineOptions(string[] args)
        {
            if (!ParseCommandLine(args))
            {
                DisplayCommandLineOptions();
                return false;
            }

            // Requires a drive-qualified path, e.g. "d:\mailexport" passes while a relative path
            // or a UNC share without a drive letter fails.
            if (!RootExportDirectory.Contains(":\\"))
            {
                Log.Error("Invalid path. Target path must be a fully qualified path including drive name.");
                return false;
            }

            // Accepts 1 to 999 inclusive; the default of 60 set in ParseCommandLine passes.
            if ((MaxMessageDaysOld < 1) || (MaxMessageDaysOld > 999))
            {
                Log.Error("Invalid max message days old.  Values between 1 and 999 are valid");
                return false;
            }

            // Creates the export root if needed; a creation failure, such as an invalid path or
            // missing rights, is reported and ends the run.
            if (!Directory.Exists(RootExportDirectory))
            {
                try
                {
                    Directory.CreateDirectory(RootExportDirectory);
                }
                catch (Exception ex)
                {
                    Log.Error("Invalid directory path passed:" + RootExportDirectory + ", error=" + ex.Message);
                    return false;
                }
            }

            // The CSV is only checked when -f was given; its default is an empty string.
            if (!string.IsNullOrEmpty(CsvFilePath))
            {
                if (!File.Exists(CsvFilePath))
                {
                    Log.Error("Invalid path to CSV provided:" + CsvFilePath);
                    return false;
                }
                if (!IsCsvFileValid(CsvFilePath))
                {
                    Log.Error("CSV File provided is not a valid format");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the first row of the file contains a column named smtpaddress,
        /// compared ignoring case.
        /// </summary>
        private static bool IsCsvFileValid(string csvFilePath)
        {
            if (!File.Exists(csvFilePath))
                return false;

            using (TextReader tr = File.OpenText(csvFilePath))
            using (var parser = new CsvParser(tr))
            {
                // Trimming makes a header such as " SmtpAddress " still match the expected column
                // name.
                parser.Configuration.TrimOptions = CsvHelper.Configuration.TrimOptions.Trim;
                var row = parser.Read();
                if (row != null)
                {
                    foreach (var col in row)
                    {
                        if (col.Equals("smtpaddress", StringComparison.InvariantCultureIgnoreCase)) return true;
                    }
                }
                Log.Error("(error) csv file does not contain a column named 'smtpaddress'");
                return false;
            }
        }

        /// <summary>
        /// Echoes the effective options to the log so a run can be reproduced from its log; the
        /// password is not included.
        /// </summary>
        private static void LogCliOptions()
        {
            Log.Info("Selected command options:");
            Log.Info($"               Debug mode={Log.DebugMode}");
            Log.Info($"            Target folder={RootExportDirectory}");
            Log.Info($"            Login account={LoginName}");
            Log.Info($"         Include contacts={IncludeContacts}");
            Log.Info($"            Include lists={IncludeDistributionLists}");
            Log.Info($"        Include greetings={IncludeGreetings}");
            Log.Info($"Include Call Answer Rules={IncludeCallAnswerRules}");
            Log.Info($"      Setup impersonation={RunImpersonationScripts}");
            Log.Info($"    Only include UM users={OnlyUmUsers}");
            if (!string.IsNullOrEmpty(CsvFilePath))
                Log.Info("      Pull users from CSV=" + CsvFilePath);
            // Message scope is reported with the all-messages flag taking precedence over the
            // voicemail flag, matching Main where either one starts the same export.
            if (IncludeAllMessages)
                Log.Info($"         Include messages=all messages {MaxMessageDaysOld} days old or newer");
            else if (IncludeVoiceMessages)
                Log.Info($"         Include messages=voice mail {MaxMessageDaysOld} days old or newer");
            else
                Log.Info("         Include messages=none");
            
            // A MaxUsers value of zero or less is treated as fetch all.
            if(MaxReturns > 0)
                Log.Info($"       Max Users Returned={MaxReturns}");
            else
                Log.Info("          Fetch All Users");

            if (RunImpersonationScripts)
            {
                Console.WriteLine();
                Console.WriteLine("*** Impersonation setup selected, this will be all that runs ***");
                Console.WriteLine();
            }

            // Warns on the console that this run will only check prerequisites, matching the
            // branch Main takes.
            if (IsFirstTimeRun())
            {
                Console.WriteLine();
                Console.WriteLine("*** This is the first time this program is running, library installs will be checked first ***");
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Builds the help text by registering a help option whose callback captures the generated
        /// text, then triggering it directly with the already-registered options.
        /// </summary>
        private static void DisplayCommandLineOptions()
        {
            Console.WriteLine("Command line options...");
            var helpText = "";
            CliParser.SetupHelp("?").Callback(s => helpText = s);
                CliParser.HelpOption.ShowHelp(CliParser.Options);

                Console.WriteLine(helpText);

                Console.WriteLine("Example:");
                Console.WriteLine(
                    "O365VoicemailExport.exe -b d:\\mailexport -n adminguy@domain.onmicrosoft.com -p mypw -d 90");
        }

        /// <summary>
        /// Registers every option with its short and long name, default and callback; the callbacks
        /// write straight into the static fields, so values are only valid after Parse returns.
        /// </summary>
        private static bool ParseCommandLine(string[] pParams)
        {
            CliParser.Setup<bool>('u', "DebugMode")
                .Callback(val => Log.DebugMode = val)
                .SetDefault(false)
                .WithDescription("Enable debugging output in logging output. Default false.");

            CliParser.Setup<bool>('i', "ImpersonationSetup")
                .Callback(val => RunImpersonationScripts = val)
                .SetDefault(false)
                .WithDescription("Run scripts to grant admin user impersonation rights in Exchange - only needs to be run once. Defaults to false.");

            // The backup target, login name and password are required, so a missing one makes
            // Parse report errors and the help is shown.
            CliParser.Setup<string>('b', "BackupTarget").Callback(val => RootExportDirectory = val).Required()
                .WithDescription("Backup folder for items to be stored in, full path");
            CliParser.Setup<string>('n', "LoginName").Callback(val => LoginName = val).Required()
                .WithDescription("User name to log into o365 as (usually a full email address)");
            CliParser.Setup<string>('p', "Password").Callback(val => LoginPassword = val).Required()
                .WithDescription("Password to use logging into o365");
            CliParser.Setup<bool>('c', "IncludeContacts").Callback(val => IncludeContacts = val).SetDefault(true)
                .WithDescription("Include contacts in backup.  Defaults to true");
            CliParser.Setup<bool>('l', "IncludeLists").Callback(val => IncludeDistributionLists = val).SetDefault(true)
                .WithDescription("Include distribution and o365 lists in backup.  Defaults to true");
            CliParser.Setup<bool>('v', "IncludeVoiceMail").Callback(val => IncludeVoiceMessages = val).SetDefault(true)
                .WithDescription("Include voicemail in backup. Defaults to true");
            CliParser.Setup<bool>('g', "IncludeGreetings").Callback(val => IncludeGreetings = val).SetDefault(true)
                .WithDescription("Include greetings for users in backup.  Defaults to true.");
            CliParser.Setup<int>('d', "MaxMessageDaysOld").Callback(val => MaxMessageDaysOld = val).SetDefault(60)
                .WithDescription("Max message age to include from 1 to 999 days. Defaults to 60");
            CliParser.Setup<int>('m', "MaxUsers").Callback(val => MaxReturns = val).SetDefault(0)
                .WithDescription("Max users fetched from directory. Defaults to all users");
            CliParser.Setup<bool>('a', "IncludeCallAnswerRules").Callback(val => IncludeCallAnswerRules = val).SetDefault(false)
                .WithDescription("Include call answer rules.  Defaults to false");
            CliParser.Setup<bool>('o', "OnlyUmUsers").Callback(val => OnlyUmUsers = val).SetDefault(false)
                .WithDescription("Include only users configured for Unified Messaging.  Defaults to false");
            // Defaults to an empty string, which Main and CheckCommandLineOptions treat as no CSV
            // file.
            CliParser.Setup<string>('f', "UsersFromCsvFile").Callback(val => CsvFilePath = val).SetDefault("")
                .WithDescription("Select users from csv file of smtp addresses specified by path provided.");
            
            // Parse runs the callbacks for supplied options and applies the defaults for the rest.
            var result = CliParser.Parse(pParams);

            if (result.HasErrors)
            {
                Console.WriteLine("Invalid command line: " + result.ErrorText);
                return false;
            }
            return true;
        }

        #region Setup and Prerequisite functions
        /// <summary>
        /// Ensures the WinRM client allows basic authentication, which the Exchange remote
        /// PowerShell session below uses. Only an existing value that parses to 0 is changed to 1;
        /// a missing key or value is left alone and still counts as success.
        /// </summary>
        private static bool SetWinRmClientForBasic()
        {
            Log.Info("Checking for WinRM client allowbasic setting in the registry", false);
            try
            {
                // Opening the key for writing under the local machine hive can throw without
                // administrator rights; that case lands in the catch and makes the first-run check
                // fail.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\WinRM\Client", true))
                {
                    if (key != null)
                    {
                        var currentValue = key.GetValue("AllowBasic");
                        int allowBasic;
                        if (currentValue != null && int.TryParse(currentValue.ToString(), out allowBasic))
                        {
                            if (allowBasic == 0)
                                key.SetValue("AllowBasic", 1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(@"(error) unable to update registry - the AllowBasic flag in WinRM Client settings is disabled, you will need to manually set this to '1' in the registry at 'HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\WinRM\Client' for the key value of 'AllowBasic' ");

                Log.Info("Error returned:" + ex, false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the script execution policy and verifies the MSOnline module imports; the first-run
        /// marker is written only when both steps report no errors.
        /// </summary>
        private static bool CheckForNeededInstalls()
        {
            var numOfErrors = 0;

            Log.Info("Setting execution policty to allow scripts");
            var powershellCmdString = @"Set-ExecutionPolicy RemoteSigned";
            Log.Info("    running powershell: " + powershellCmdString, false);
            _powerShellAdInstance.AddScript(powershellCmdString);
            Log.Info("    running powershell: " + powershellCmdString, false);
            LogPsOutput(_powerShellAdInstance.Invoke());
            // Errors accumulate in the stream across invocations, so the stream is cleared after
            // logging to keep one step's error from being counted again in the next.
            if (_powerShellAdInstance.Streams.Error.Count > 0)
            {
                Log.Error("Errors:" + _powerShellAdInstance.Streams.Error[_powerShellAdInstance.Streams.Error.Count - 1]);
                _powerShellAdInstance.Streams.ClearStreams();
                numOfErrors++;
            }

            Log.Info("Checking we can import Azure module...");
            powershellCmdString = @"Import-Module MSOnline";
            Log.Info("    running powershell: " + powershellCmdString, false);
            _powerShellAdInstance.AddScript(powershellCmdString);
            LogPsOutput(_powerShellAdInstance.Invoke());
            // A failed import usually means the MSOnline prerequisites are absent; the log points
            // the user at the sign-in assistant download.
            if (_powerShellAdInstance.Streams.Error.Count > 0)
            {
                Log.Error("Errors:" + _powerShellAdInstance.Streams.Error[0]);
                Log.Info("You may need to install the x64 version of Microsoft Online Services Sign-In Assistant for IT Professionals RTW https://www.microsoft.com/en-us/download/details.aspx?id=41950");
                _powerShellAdInstance.Streams.ClearStreams();
                numOfErrors++;
            }

            if (numOfErrors > 0)
            {
                Log.Warn("(warning) one or more errors encountered running first time setup - check logs.");
                return false;
            }
            MarkAppAsRun();
            return true;
        }

        /// <summary>
        /// Grants the login account the ApplicationImpersonation role through a temporary Exchange
        /// session, which the EWS per-user exports need. Steps run in one runspace, so variables
        /// such as $cred and $Session set by earlier invocations are visible to later ones; a
        /// failing step is logged and the next step still runs.
        /// </summary>
        private static void SetupImpersonationRights()
        {
            Log.Info("Running impersonation setup scripts...");

            //connect to O365 via powershell
            var powershellCmdString =
                "$password = " + QuotePowerShellString(LoginPassword) + ";" +
                "$username = " + QuotePowerShellString(LoginName) + ";" +
                "$secstr = New-Object -TypeName System.Security.SecureString;" +
                "$password.ToCharArray() | ForEach-Object {$secstr.AppendChar($_)};" +
                "$cred = new-object -typename System.Management.Automation.PSCredential -argumentlist $username, $secstr";
            // The quoted password is replaced with asterisks before logging, while the real value
            // is still sent to PowerShell.
            Log.Info("    running powershell: " + powershellCmdString.Replace(QuotePowerShellString(LoginPassword), "'****'"), false);
            _powerShellAdInstance.AddScript(powershellCmdString);
            _powerShellAdInstance.Invoke();
            if (_powerShellAdInstance.HadErrors)
            {
                Log.Error("Errors:" + _powerShellAdInstance.Streams.Error[_powerShellAdInstance.Streams.Error.Count - 1]);
                _powerShellAdInstance.Streams.ClearStreams();
            }

            Log.Info("Creating new PSSession");
            // Uses the $cred built by the previous invocation, which persists in the runspace.
            powershellCmdString = "$Session = New-PSSession -ConfigurationName Microsoft.Exchange -ConnectionUri https://outlook.office365.com/powershell-liveid/ -Credential $cred  -Authentication Basic -AllowRedirection";
            Log.Info("    running powershell: " + powershellCmdString, false);
            _powerShellAdInstance.AddScript(powershellCmdString);
            LogPsOutput(_powerShellAdInstance.Invoke());
            if (_powerShellAdInstance.HadErrors)
            {
                Log.Error("Errors:" + _powerShellAdInstance.Streams.Error[_powerShellAdInstance.Streams.Error.Count - 1]);
                _powerShellAdInstance.Streams.ClearStreams();
            }

            Log.Info("Importing created session into current session");
            powershellCmdString = "Import-PSSession $Session -AllowClobber";
            _powerShellAdInstance.AddScript(powershellCmdString);
            Log.Info("    running powershell: " + powershellCmdString, false);
            LogPsOutput(_powerShellAdInstance.Invoke());
            if (_powerShellAdInstance.HadErrors)
            {
                Log.Error("Errors:" + _powerShellAdInstance.Streams.Error[_powerShellAdInstance.Streams.Error.Count - 1]);
                _powerShellAdInstance.Streams.ClearStreams();
            }
            //connected, now prep to export mail
            Log.Info("Connected...");

            Log.Info("Enabling organization customization...");
            powershellCmdString = "Enable-OrganizationCustomization";
            Log.Info("    running powershell: " + powershellCmdString, false);
            _powerShellAdInstance.AddScript(powershellCmdString);
            LogPsOutput(_powerShellAdInstance.Invoke());
            if (_powerShellAdInstance.HadErrors)
            {
                Log.Error("Errors:" + _powerShellAdInstance.Streams.Error[_powerShellAdInstance.Streams.Error.Count - 1]);
                _powerShellAdInstance.Streams.ClearStreams();
            }

            Log.Info("Setting up impersonation role for admin account in Exchange");
            // Creates a role assignment with a fixed name, so running setup a second time can
            // report an error for the existing assignment, which is only logged.
            powershellCmdString = "New-ManagementRoleAssignment –Name \"ConnectionUMServicesAcct\" –Role \"ApplicationImpersonation\" –User " + QuotePowerShellString(LoginName);
            Log.Info("    running powershell: " + powershellCmdString, false);
            _powerShellAdInstance.AddScript(powershellCmdString);
            LogPsOutput(_powerShellAdInstance.Invoke());
            if (_powerShellAdInstance.HadErrors)
            {
                Log.Error("Errors:" + _powerShellAdInstance.Streams.Error[_powerShellAdInstance.Streams.Error.Count - 1]);
                _powerShellAdInstance.Streams.ClearStreams();
            }

            //remove powershell session
            powershellCmdString = "Get-PSSession | Remove-PSSession";
            Log.Info("    running powershell: " + powershellCmdString, false);
            _powerShellAdInstance.AddScript(powershellCmdString);
            LogPsOutput(_powerShellAdInstance.Invoke());

            // Replaces the runspace with a fresh one so no imported Exchange commands or variables
            // remain; the short sleep gives the close time to finish.
            _powerShellAdInstance.Runspace.Close();
            _powerShellAdInstance.Runspace.Dispose();
            _powerShellAdInstance.Dispose();
            _powerShellAdInstance = PowerShell.Create(RunspaceMode.NewRunspace);
            System.Threading.Thread.Sleep(500);
        }
        #endregion

        #region PowerShell support functions
        /// <summary>
        /// Starts from a fresh runspace, discarding anything left by first-run or setup steps, then
        /// builds a credential, imports MSOnline and connects; each step's first error is logged
        /// and the connection proceeds regardless.
        /// </summary>
        private static void AttachToAzureViaPowerShell()
        {
            _powerShellAdInstance.Streams.ClearStreams();
            _powerShellAdInstance.Runspace.Close();
            _powerShellAdInstance.Runspace.Dispose();
            _powerShellAdInstance.Dispose();
            _powerShellAdInstance = PowerShell.Create(RunspaceMode.NewRunspace);

            //connect to O365 via powershell

            var powershellCmdString =
                "$password = " + QuotePowerShellString(LoginPassword) + ";" +
                "$username = " + QuotePowerShellString(LoginName) + ";" +
                "$secstr = New-Object -TypeName System.Security.SecureString;" +
                "$password.ToCharArray() | ForEach-Object {$secstr.AppendChar($_)};" +
                "$cred = new-object -typename System.Management.Automation.PSCredential -argumentlist $username, $secstr";
            Log.Info("    running powershell: " + powershellCmdString.Replace(QuotePowerShellString(LoginPassword), "'****'"), false);
            _powerShellAdInstance.AddScript(powershellCmdString);
            _powerShellAdInstance.Invoke();
            if (_powerShellAdInstance.Streams.Error.Count > 0)
            {
                Log.Error("Errors:" + _powerShellAdInstance.Streams.Error[0]);
                _powerShellAdInstance.Streams.ClearStreams();
            }


            Log.Info("Importing Azure module...");
            powershellCmdString = "Import-Module MSOnline";
            Log.Info("    running powershell: " + powershellCmdString, false);
            _powerShellAdInstance.AddScript(powershellCmdString);
            LogPsOutput(_powerShellAdInstance.Invoke());
            if (_powerShellAdInstance.Streams.Error.Count > 0)
            {
                Log.Error("Errors:" + _powerShellAdInstance.Streams.Error[0]);
                _powerShellAdInstance.Streams.ClearStreams();
            }

            Log.Info("Connecting to Azure...", false);
            // Connect-MsolService authenticates the runspace, and the later Get-MsolUser and
            // Get-MsolGroup calls depend on this connection.
            powershellCmdString = "Connect-MsolService -Credential $cred";
            Log.Info("    running powershell: " + powershellCmdString, false);
            _powerShellAdInstance.AddScript(powershellCmdString);
            LogPsOutput(_powerShellAdInstance.Invoke());
            if (_powerShellAdInstance.Streams.Error.Count > 0)
            {
                Log.Error("Errors:" + _powerShellAdInstance.Streams.Error[0]);
                _powerShellAdInstance.Streams.ClearStreams();
            }

            //connected, now prep to export mail
            Log.Info("Connected...");
        }

        /// <summary>
        /// Opens a remote Exchange PowerShell session and imports its cmdlets into this runspace,
        /// so later calls like get-ummailbox and Get-Contact run as local commands; $Session is
        /// kept for the disconnect.
        /// </summary>
        private static void AttachToExchangeViaPowerShell()
        {
            Log.Info("Setting up PowerShell connection to Exchange o365...");
            _powerShellExchangeInstance.Streams.ClearStreams();

            var powershellCmdString =
                "$password = " + QuotePowerShellString(LoginPassword) + ";" +
                "$username = " + QuotePowerShellString(LoginName) + ";" +
                "$secstr = New-Object -TypeName System.Security.SecureString;" +
                "$password.ToCharArray() | ForEach-Object {$secstr.AppendChar($_)};" +
                "$cred = new-object -typename System.Management.Automation.PSCredential -argumentlist $username, $secstr";
            Log.Info("    running powershell: " + powershellCmdString.Replace(QuotePowerShellString(LoginPassword), "'****'"), false);
            _powerShellExchangeInstance.AddScript(powershellCmdString);
            _powerShellExchangeInstance.Invoke();
            if (_powerShellExchangeInstance.Streams.Error.Count > 0)
            {
                Log.Error("Errors:" + _powerShellExchangeInstance.Streams.Error[0]);
                _powerShellExchangeInstance.Streams.ClearStreams();
            }

            powershellCmdString = "$Session = New-PSSession -ConfigurationName Microsoft.Exchange -ConnectionUri https://outlook.office365.com/powershell-liveid/ -Credential $cred  -Authentication Basic -AllowRedirection";
            Log.Info("    running powershell: " + powershellCmdString, false);
            _powerShellExchangeInstance.AddScript(powershellCmdString);
            LogPsOutput(_powerShellExchangeInstance.Invoke());
            if (_powerShellExchangeInstance.Streams.Error.Count > 0)
            {
                Log.Error("Errors:" + _powerShellExchangeInstance.Streams.Error[0]);
                _powerShellExchangeInstance.Streams.ClearStreams();
            }

            Log.Info("Importing created session into current session");
            // AllowClobber lets the imported Exchange commands replace any same-named commands
            // already in the runspace.
            powershellCmdString = "Import-PSSession $Session -AllowClobber";
            Log.Info("    running powershell: " + powershellCmdString, false);
            _powerShellExchangeInstance.AddScript(powershellCmdString);
            LogPsOutput(_powerShellExchangeInstance.Invoke());
            if (_powerShellExchangeInstance.Streams.Error.Count > 0)
            {
                Log.Error("Errors:" + _powerShellExchangeInstance.Streams.Error[0]);
                _powerShellExchangeInstance.Streams.ClearStreams();
            }

            //connected, now prep to export mail
            Log.Info("Connected...");
        }

        /// <summary>
        /// Removes the remote session, then closes and disposes the runspace; the forced collection
        /// releases finalisable PowerShell resources before the process exits.
        /// </summary>
        private static void DisconnectFromExchangePowerShell()
        {
            if (_powerShellExchangeInstance == null)
                return;

            Log.Info("Removing PSSession from PowerShell Exchange session...");
            _powerShellExchangeInstance.AddScript("Remove-PSSession $Session");
            _powerShellExchangeInstance.Invoke();
            _powerShellExchangeInstance.Runspace.Close();
            _powerShellExchangeInstance.Runspace.Dispose();
            _powerShellExchangeInstance.Dispose();
            GC.Collect();
            GC.WaitForPendingFinalizers();

        }

        /// <summary>
        /// The closed-state check lets Main call this both before the contact export and again in
        /// its finally block without repeating the teardown.
        /// </summary>
        private static void DisconnectFromAzurePowerShell()
        {
            if (_powerShellAdInstance == null)
                return;
            if (_powerShellAdInstance.Runspace.RunspaceStateInfo.State == RunspaceState.Closed)
                return;

            Log.Info("Removing PSSession from PowerShell AD session...");
            _powerShellAdInstance.AddScript("Remove-PSSession $Session");
            _powerShellAdInstance.Invoke();
            _powerShellAdInstance.Runspace.Close();
            _powerShellAdInstance.Runspace.Dispose();
            _powerShellAdInstance.Dispose();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        #endregion

        #region Distribution Lists
        /// <summary>
        /// Reads every group from MSOnline, maps each onto the DistributionList model and, for
        /// groups with an email address, expands the membership through EWS. Groups without an
        /// address are kept with an empty member list.
        /// </summary>
        private static List<DistributionList> GetDistributionLists()
        {
            var distributionListArray = new List<DistributionList>();
            Log.Info("Finding distribution lists...");
            var psCmdString = @"Get-MsolGroup -All | Select-Object EmailAddress, Description, DisplayName, IsSystem";
            // Debug mode returns every group property so the logged output shows the full objects;
            // the model keeps only the properties it maps.
            if (Log.DebugMode)
                psCmdString = @"Get-MsolGroup -All";

            _powerShellAdInstance.AddScript(psCmdString);
            Log.Info("    running powershell: " + psCmdString, false);
            var psCmdOutputList = _powerShellAdInstance.Invoke();
            LogPsOutput(psCmdOutputList);

            if (_powerShellAdInstance.Streams.Error.Count > 0)
            {
                Log.Error("Errors:" + _powerShellAdInstance.Streams.Error[0]);
                _powerShellAdInstance.Streams.ClearStreams();
            }

            if (psCmdOutputList != null)
            {
                Log.Info($"{psCmdOutputList.Count} distribution lists found in organization");
                foreach (var psObj in psCmdOutputList)
                {
                    if (psObj != null)
                    {
                        // Flattens the PowerShell object's properties into a name/value dictionary
                        // and round-trips it through JSON, so PowerShell property names map onto
                        // model properties by name.
                        var jsonString = JsonConvert.SerializeObject(psObj.Properties.ToDictionary(k => k.Name, v => v.Value));

                        var tempList = JsonConvert.DeserializeObject<DistributionList>(jsonString);

                        tempList.Members = new List<DistributionListMember>();
                        
                        if (!string.IsNullOrEmpty(tempList.EmailAddress))
                        {
                            // ExpandGroup returns the group's direct members; each is copied with
                            // its address, name and mailbox type as text.
                            var dl = _service.ExpandGroup(tempList.EmailAddress);
                            foreach (var em in dl.Members)
                            {
                                var dlMember = new DistributionListMember { Address = em.Address, DisplayName = em.Name, MailboxType = em.MailboxType.ToString() };
                                tempList.Members.Add(dlMember);
                            }
                        }

                        distributionListArray.Add(tempList);
                    }
                }
            }

            return distributionListArray;
        }

        /// <summary>
        /// Writes one indented JSON file per list named after its address in a distributionlists
        /// folder; a list with the same address as an earlier one replaces its file.
        /// </summary>
        private static void DumpDistributionLists()
        {
            if (!Directory.Exists(RootExportDirectory + "distributionlists"))
                Directory.CreateDirectory(RootExportDirectory + "distributionlists");

            foreach (var d in _distributionLists)
            {
                File.WriteAllText(RootExportDirectory + "distributionlists\\" + d.EmailAddress + ".json", JsonConvert.SerializeObject(d, Newtonsoft.Json.Formatting.Indented));
            }
        }

        /// <summary>
        /// Recreates DistributionLists.csv from scratch; if the old file cannot be deleted, the
        /// export is skipped rather than appended to.
        /// </summary>
        private static void ExportDistributionListsToCsv()
        {
            var fp = RootExportDirectory + "DistributionLists.csv";
            if (File.Exists(fp))
            {
                try
                {
                    File.Delete(fp);
                }
                catch (Exception e)
                {
                    Log.Error("(error) trying to delete existing distribution list CSV file:" + e.Message);
                    return;
                }
            }

            using (TextWriter writer = new StreamWriter(fp))
            using (var csvWriter = new CsvWriter(writer))
            {
                // The header row is written from the model type and terminated with NextRecord
                // before the records follow.
                csvWriter.WriteHeader<DistributionList>();
                csvWriter.NextRecord();
                csvWriter.WriteRecords(_distributionLists);
            }
        }
        #endregion

        #region Notification Greetings
        /// <summary>
        /// Finds the UM greeting configuration items among the associated (hidden) items of the
        /// impersonated user's mailbox root and saves each as a WAV file named after the alias and
        /// greeting type.
        /// </summary>
        private static void GetGreetingsForUser(MailboxUser pUser)
        {
            Log.Info("Exporting greetings for " + pUser.SignInName, false);
            var folderIds = new List<FolderId> { WellKnownFolderName.Root };

            // Binds through the service, so the root returned is the impersonated user's, which
            // GetGreetings sets before calling here.
            var rootFolder = _service.BindToFolders(folderIds, PropertySet.FirstClassProperties).First().Folder;
            if (rootFolder == null)
            {
                Log.Warn("(warning) Could not bind to root folder for " + pUser.Alias + " - skipping greeting check");
                return;
            }
            rootFolder.Load();

            // Associated traversal searches the folder's hidden configuration items rather than
            // normal mail; at most 100 are returned.
            var folderView = new ItemView(100) { PropertySet = new PropertySet(BasePropertySet.FirstClassProperties), Traversal = ItemTraversal.Associated };
            var searchFilter = new SearchFilter.ContainsSubstring(ItemSchema.ItemClass, "IPM.Configuration.Um.CustomGreetings", ContainmentMode.Substring, ComparisonMode.IgnoreCase);
            var greetingsObjFound = _service.FindItems(rootFolder.Id, searchFilter, folderView);
            if (greetingsObjFound.Any())
            {
                Log.Info($"Greetings found for {pUser.Alias}: {greetingsObjFound.Count()}");
            }
            else
            {
                Log.Info("no greetings found for this user.", false);
                return; 
            }

            // The greeting audio is read from this binary extended property, which must be
            // requested explicitly because first-class properties do not include it.
            var greetingsExtendedPropDef = new ExtendedPropertyDefinition(0x7C09, MapiPropertyType.Binary);
            var greetingspropertySet = new PropertySet(BasePropertySet.FirstClassProperties) {greetingsExtendedPropDef};

            _service.LoadPropertiesForItems(greetingsObjFound, greetingspropertySet);
            var voiceFileName = "";

            foreach (var itemObj in greetingsObjFound.Items)
            {
                // External maps to _Standard.wav and Oof to _Extended.wav; any other class keeps
                // its last dotted segment, e.g. a class ending ".Foo" gives Alias_Foo_Unknown.wav.
                if (itemObj.ItemClass.Equals("IPM.Configuration.Um.CustomGreetings.External", StringComparison.InvariantCultureIgnoreCase))
                {
                    voiceFileName = pUser.Alias + "_Standard.wav";
                }
                else if (itemObj.ItemClass.Equals("IPM.Configuration.Um.CustomGreetings.Oof", StringComparison.InvariantCultureIgnoreCase))
                {
                    voiceFileName = pUser.Alias + "_Extended.wav";
                }
                else
                {
                    Log.Warn("(warning) the greeting ItemClass does not match out of office or external patterns, exporting as unknown: " + itemObj.ItemClass);
                    voiceFileName = pUser.Alias + "_" + itemObj.ItemClass.Split('.').Last() + "_Unknown.wav";
                }

                if (!Directory.Exists(RootExportDirectory + "users"))
                    Directory.CreateDirectory(RootExportDirectory + "users");

                if (!Directory.Exists(RootExportDirectory + "users\\" + pUser.Alias))
                    Directory.CreateDirectory(RootExportDirectory + "users\\" + pUser.Alias);

                Log.Info("    Writing greeting to:" + RootExportDirectory + "users\\" + pUser.Alias + "\\" + voiceFileName, false);
                // Writes the value of the first extended property loaded on the item, which is the
                // binary property requested above.
                File.WriteAllBytes(RootExportDirectory + "users\\" + pUser.Alias + "\\" + voiceFileName, (byte[])itemObj.ExtendedProperties.First().Value);
            }

        }

        /// <summary>
        /// Visits every user with impersonation set to their address; a failure for one user is
        /// logged and the loop moves on to the next.
        /// </summary>
        private static void GetGreetings()
        {
            Log.Info("Exporting recorded greetings for users...");
            var recordNumber = 0;

            foreach (var u in _mailboxes)
            {
                recordNumber++;
                try
                {
                    //impersonate the user
                    _service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, u.SignInName);

                    // Shows progress in the console title, e.g. the third of ten users gives "
                    // [Export Greetings 3 of 10]".
                    UpdateConsoleTitle("Export Greetings", recordNumber, _mailboxes.Count);
                    
                    GetGreetingsForUser(u);
                }
                catch (Exception e)
                {
                    Log.Error("(error) exporting greeting for " + u.Alias + " :" + e.Message);
                }
            }

            // Resets the title to the plain version once the loop ends.
            UpdateConsoleTitle();
        }
        #endregion

        #region Voice Messages
        /// <summary>
        /// For each user, points a search folder named VoiceMailSearchFolder at the voicemail
        /// folder with a date window, then saves its matching messages as EML files under the
        /// user's messages folder.
        /// </summary>
        private static void GetVoiceMessages()
        {
            var recordNumber = 0;

            foreach (var u in _mailboxes)
            {
                Log.Info("Getting messages for " + u.SignInName, false);
                recordNumber++;
                try
                {
                    var searchFolderDisplayName = "VoiceMailSearchFolder";

                    //impersonate the user
                    _service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, u.SignInName);

                    //find or create a search folder for messages sent/received in the period specified from command line
                    var isNewFolder = false;
                    var folderSearchFilter = new SearchFilter.IsEqualTo(FolderSchema.DisplayName, searchFolderDisplayName);
                    // An existing search folder from an earlier run is reused and updated; only
                    // when none is found is a new one created.
                    var emailSearchFolder = GetFolder(_service, folderSearchFilter, WellKnownFolderName.SearchFolders) as SearchFolder;

                    //create search filter to limit by date
                    var searchFilters = new SearchFilter.SearchFilterCollection(LogicalOperator.And);
                    // The window runs from MaxMessageDaysOld days before now to now, e.g. with the
                    // default 60 only items created in the last 60 days match.
                    var oldestMessageDate = DateTime.Now.AddDays(-MaxMessageDaysOld);
                    var newestMessageDate = DateTime.Now;
                    var isGreaterThan = new SearchFilter.IsGreaterThanOrEqualTo(ItemSchema.DateTimeCreated, oldestMessageDate);
                    var isLessThan = new SearchFilter.IsLessThanOrEqualTo(ItemSchema.DateTimeCreated, newestMessageDate);
                    searchFilters.Add(isGreaterThan);
                    searchFilters.Add(isLessThan);

                    if (emailSearchFolder == null)
                    {
                        emailSearchFolder = new SearchFolder(_service);
                        isNewFolder = true;
                    }

                    //set the scope of the search and what folders to search
                    emailSearchFolder.SearchParameters.RootFolderIds.Add(WellKnownFolderName.VoiceMail);
                    // Shallow traversal limits the search to items directly in the voicemail
                    // folder, not its subfolders.
                    emailSearchFolder.SearchParameters.Traversal = SearchFolderTraversal.Shallow;
                    emailSearchFolder.SearchParameters.SearchFilter = searchFilters;
                    // An existing folder only needs its new parameters pushed with Update; a new
                    // folder needs a name and a Save under the search folders root.
                    if (!isNewFolder) emailSearchFolder.Update();
                    else
                    {
                        emailSearchFolder.DisplayName = searchFolderDisplayName;
                        emailSearchFolder.Save(WellKnownFolderName.SearchFolders);
                    }

                    //load and show results
                    emailSearchFolder.Load();

                    Log.Info($"Exporting for: {u.Alias}, message count={emailSearchFolder.TotalCount}");

                    if (!Directory.Exists(RootExportDirectory + "users\\" + u.Alias + "\\messages"))
                        Directory.CreateDirectory(RootExportDirectory + "users\\" + u.Alias + "\\messages");

                    UpdateConsoleTitle("Export Messages", recordNumber, _mailboxes.Count);

                    ExportEmailMessages(emailSearchFolder, RootExportDirectory + "users\\" + u.Alias + "\\messages");
                }
                catch (Exception e)
                {
                    Log.Error("(error) getting voice messages for " + u.Alias + ":" + e.Message);
                }
            }
            UpdateConsoleTitle();
        }

        /// <summary>
        /// Looks under one well-known folder for folders matching the filter and returns the first,
        /// or null when none match or no service was given.
        /// </summary>
        private static Folder GetFolder(ExchangeService service, SearchFilter filter, WellKnownFolderName folder)
        {
            if (service == null)
                return null;

            var propSet = new PropertySet(BasePropertySet.IdOnly);
            // Only ids are needed to decide whether the folder exists, and up to five results are
            // fetched.
            var folderView = new FolderView(5) { PropertySet = propSet };
            var results = service.FindFolders(folder, filter, folderView);
            return results.FirstOrDefault();
        }

        /// <summary>
        /// Pages through the search folder 5000 items at a time and saves each email's MIME content
        /// as an .eml file; existing files are skipped, so a rerun only adds new messages.
        /// </summary>
        private static void ExportEmailMessages(SearchFolder searchFolder, string filePath)
        {
            if (searchFolder == null)
                return;

            // Characters removed from file names; other characters, including spaces and @, are
            // kept.
            var invalidChars = new string[] { @"\", "/", ",", ":", "*", "?", "\"", "<", ">", "|" };
            var emailPropertySet = new PropertySet(BasePropertySet.FirstClassProperties, new PropertyDefinitionBase[] { ItemSchema.MimeContent });
            const int pageSize = 5000;
            var pageView = new ItemView(pageSize);
            FindItemsResults<Item> findResults;

            do
            {
                findResults = searchFolder.FindItems(pageView);

                foreach (var item in findResults.Items)
                {
                    // History, appointment, log and record item classes are skipped before the
                    // type check.
                    if (item.ItemClass.Equals("IPM.DefaultFolderHistoryItem") || item.ItemClass.Equals("IPM.Appointment") || item.ItemClass.EndsWith(".Log") || item.ItemClass.EndsWith("Record"))
                        continue;

                    if (item is EmailMessage)  //there may be some "IPM.Appointment.Log" types found on user mailboxes where this program iterates - not valid items to export
                    {
                        try
                        {
                            var emailMessage = item as EmailMessage;

                            emailMessage.Load(emailPropertySet);
                            var emlContent = emailMessage.MimeContent.Content;

                            var emailFileName = emailMessage.Subject + "_" + emailMessage.InternetMessageId;
                            foreach (var c in invalidChars)
                                emailFileName = emailFileName.Replace(c, "");
                            emailFileName = Path.Combine(filePath, emailFileName + ".eml");

                            if (File.Exists(emailFileName))
                            {
                                Log.Info("    voice message already backed up, skipping: " + emailFileName);
                                continue;
                            }
                            
                            // The raw MIME bytes are written as-is, so the file opens as a
                            // complete message including attachments.
                            File.WriteAllBytes(emailFileName, emlContent);

                            Log.Info("    Export the email:" + emailFileName);
                        }
                        catch (Exception e)
                        {
                            Log.Error("Error exporting message:" + e.Message);
                        }
                    }
                }

                // Advances the offset by a full page, e.g. 0, 5000, 10000, until the server
                // reports no more items.
                pageView.Offset += pageSize;

            } while (findResults.MoreAvailable);
        }
        #endregion

        #region Contacts
        /// <summary>
        /// Fetches all mail contacts from the Exchange runspace and maps each onto the ContactUser
        /// model using the same property dictionary to JSON round trip as the other queries.
        /// </summary>
        private static List<ContactUser> GetListOfContacts()
        {
            Log.Info("Getting contacts...");

            var listContactUsers = new List<ContactUser>();

            _powerShellExchangeInstance.Streams.ClearStreams();
            var psCmdString = @"Get-Contact -resultsize unlimited | Select-Object City, Company, CountryOrRegion, Department, DisplayName, Fax, FirstName, HomePhone, LastName, Manager, MobileNumber, Office, Phone, PostalCode, RecipientType, StateOrProvince, StreetAddress, Title, WebPage, WindowsEmailAddress";
            if (Log.DebugMode)
                psCmdString = @"Get-Contact -resultsize unlimited";
            
            Log.Info("    running powershell: " + psCmdString, false);
            _powerShellExchangeInstance.AddScript(psCmdString);
            var psCmdOutputList = _powerShellExchangeInstance.Invoke();
            LogPsOutput(psCmdOutputList);

            if (_powerShellExchangeInstance.Streams.Error.Count > 0)
            {
                Log.Error("Errors: " + _powerShellExchangeInstance.Streams.Error[0], false);
                _powerShellExchangeInstance.Streams.Error.Clear();
            }

            if (psCmdOutputList != null)
            {
                Log.Info($"{psCmdOutputList.Count} contacts found in organization");
                foreach (var psObj in psCmdOutputList)
                {
                    if (psObj != null)
                    {
                        var jsonString = JsonConvert.SerializeObject(psObj.Properties.ToDictionary(k => k.Name, v => v.Value));

                        var tempPerson = JsonConvert.DeserializeObject<ContactUser>(jsonString);
                        listContactUsers.Add(tempPerson);
                    }
                }
            }

            return listContactUsers;
        }

        /// <summary>
        /// Writes one indented JSON file per contact, named by its Windows email address, under a
        /// contacts folder.
        /// </summary>
        private static void DumpContacts()
        {
            if(!Directory.Exists(RootExportDirectory + "contacts"))
                Directory.CreateDirectory(RootExportDirectory + "contacts");

            foreach (var c in _contacts)
            {
                File.WriteAllText(RootExportDirectory + "contacts\\" + c.WindowsEmailAddress + ".json", JsonConvert.SerializeObject(c, Newtonsoft.Json.Formatting.Indented));
            }
        }
        /// <summary>
        /// Recreates Contacts.csv; a failure to delete an old copy skips the CSV export.
        /// </summary>
        private static void ExportContactsToCsv()
        {
            var fp = RootExportDirectory + "Contacts.csv";
            if (File.Exists(fp))
            {
                try
                {
                    File.Delete(fp);
                }
                catch (Exception e)
                {
                    Log.Error("(error) trying to delete existing contact CSV file:" + e.Message);
                    return;
                }
            }

            using (TextWriter writer = new StreamWriter(fp))
            using (var csvWriter = new CsvWriter(writer))
            {
                csvWriter.WriteHeader<ContactUser>();
                csvWriter.NextRecord();
                csvWriter.WriteRecords(_contacts);
            }
        }
        #endregion

        #region UserBrowsing
        /// <summary>
        /// Looks up each CSV address in MSOnline; addresses with no matching user are logged and
        /// left out, so the result can be shorter than the input.
        /// </summary>
        private static List<MailboxUser> GetListOfAllUsersFromCsv(List<string> oList)
        {
            var listMailboxUsers = new List<MailboxUser>();

            Log.Info("Getting list of all users from CSV file...");
            Log.Info($"    {oList.Count} addresses found in CSV file", false);

            _powerShellAdInstance.Streams.ClearStreams();

            foreach (var p in oList)
            {
                var user = FetchMailboxUserByPrimarySmtpAddress(p);
                if (user == null)
                {
                    Log.Error("(error) could not find msol user from UmUser fetch of primary smtp address:" + p);
                    continue;
                }

                listMailboxUsers.Add(user);
            }

            return listMailboxUsers;
        }

        /// <summary>
        /// Looks up each CSV address as a UM mailbox, then fetches the directory user for it and
        /// copies the UM operator and phone numbers onto that user; addresses that fail either step
        /// are left out.
        /// </summary>
        private static List<MailboxUser> GetListOfUmUsersFromCsv(List<string> oList)
        {
            var listMailboxUsers = new List<MailboxUser>();

            Log.Info("Getting list of UM users from CSV file...");
            Log.Info($"    {oList.Count} addresses found in CSV file", false);

            _powerShellExchangeInstance.Streams.ClearStreams();

            foreach (var p in oList)
            {
                // The address is single-quoted through QuotePowerShellString so it is passed as
                // one literal argument.
                var umUsersPsCommand = @"get-ummailbox -Identity " + QuotePowerShellString(p) + " | Select-Object DisplayName, PhoneNumber,  operatornumber, PrimarySmtpAddress";

                Log.Info("    " + p);

                Log.Info("    running powershell: " + umUsersPsCommand, false);
                _powerShellExchangeInstance.AddScript(umUsersPsCommand);
                var psCmdOutputList = _powerShellExchangeInstance.Invoke();
                _powerShellExchangeInstance.Streams.Error.Clear();
                LogPsOutput(psCmdOutputList);

                if (_powerShellAdInstance.Streams.Error.Count > 0)
                {
                    Log.Error("Errors: " + _powerShellAdInstance.Streams.Error[0], false);
                    _powerShellAdInstance.Streams.Error.Clear();
                }

                if (psCmdOutputList != null)
                {
                    foreach (var psObj in psCmdOutputList)
                    {
                        if (psObj != null)
                        {
                            var jsonString = JsonConvert.SerializeObject(psObj.Properties.ToDictionary(k => k.Name, v => v.Value));
                            UmUser tempUser;
                            MailboxUser tempPerson;

                            try
                            {
                                tempUser = JsonConvert.DeserializeObject<UmUser>(jsonString);
                            }
                            catch (Exception ex)
                            {
                                Log.Error("(error) Failed parsing PowerShell UM user data out:" + ex.Message);
                                Log.Error("Raw UM user data=" + jsonString, false);
                                continue;
                            }

                            if (tempUser != null)
                            {
                                //got a list of users with UM mail boxes, now need to fetch the msol user object for additional info

                                tempPerson = FetchMailboxUserByPrimarySmtpAddress(tempUser.PrimarySmtpAddress);

                                if (tempPerson == null)
                                {
                                    Log.Error("(error) could not find msol user from UmUser fetch of primary smtp address:" + tempUser.PrimarySmtpAddress);
                                    continue;
                                }

                                // The operator number is always copied, while a phone number from
                                // UM only replaces the directory phone number when it is not
                                // empty.
                                tempPerson.OperatorNumber = tempUser.OperatorNumber;
                                if (!string.IsNullOrEmpty(tempUser.PhoneNumber))
                                    tempPerson.PhoneNumber = tempUser.PhoneNumber;

                                listMailboxUsers.Add(tempPerson);
                            }
                        }

                    }

                }


            }

            return listMailboxUsers;
        }

        /// <summary>
        /// Lists UM-enabled mailboxes across the organisation, up to MaxReturns or unlimited, and
        /// enriches each with its directory user record the same way as the CSV variant.
        /// </summary>
        private static List<MailboxUser> GetListOfUmUsers()
        {
            var listMailboxUsers = new List<MailboxUser>();

            //fetch list of users
            Log.Info("Getting list of UM users in organization...");
            _powerShellExchangeInstance.Streams.ClearStreams();
            // Zero means no limit, e.g. MaxReturns 25 produces "-resultsize 25" and 0 produces
            // "-resultsize unlimited".
            var maxReturns = "unlimited";
            if (MaxReturns > 0)
                maxReturns = MaxReturns.ToString();

            var umUsersPsCommand = @"get-ummailbox -resultsize " + maxReturns + " | Select-Object DisplayName, PhoneNumber,  operatornumber, PrimarySmtpAddress";

            Log.Info("    running powershell: " + umUsersPsCommand, false);
            _powerShellExchangeInstance.AddScript(umUsersPsCommand);
            var psCmdOutputList = _powerShellExchangeInstance.Invoke();
            LogPsOutput(psCmdOutputList);

            if (_powerShellExchangeInstance.Streams.Error.Count > 0)
            {
                Log.Error("Errors: " + _powerShellExchangeInstance.Streams.Error[0]);
                _powerShellExchangeInstance.Streams.Error.Clear();
            }

            if (psCmdOutputList != null)
            {
                Log.Info($"{psCmdOutputList.Count} mailboxes found in organization");
                foreach (var psObj in psCmdOutputList)
                {
                    if (psObj != null)
                    {
                        var jsonString = JsonConvert.SerializeObject(psObj.Properties.ToDictionary(k => k.Name, v => v.Value));
                        UmUser tempUser;
                        MailboxUser tempPerson;

                        try
                        {
                            tempUser = JsonConvert.DeserializeObject<UmUser>(jsonString);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("(error) Failed parsing PowerShell UM user data out:" + ex.Message);
                            Log.Error("Raw UM user data=" + jsonString, false);
                            continue;
                        }

                        if (tempUser != null)
                        {
                            //got a list of users with UM mail boxes, now need to fetch the msol user object for additional info

                            tempPerson = FetchMailboxUserByPrimarySmtpAddress(tempUser.PrimarySmtpAddress);

                            if (tempPerson == null)
                            {
                                Log.Error("(error) could not find msol user from UmUser fetch of primary smtp address:" + tempUser.PrimarySmtpAddress);
                                continue;
                            }

                            tempPerson.OperatorNumber = tempUser.OperatorNumber;
                            if (!string.IsNullOrEmpty(tempUser.PhoneNumber))
                                tempPerson.PhoneNumber = tempUser.PhoneNumber;

                            listMailboxUsers.Add(tempPerson);
                        }
                    }

                }

                Log.Info($"{listMailboxUsers.Count} active users found");
            }

            return listMailboxUsers;
        }

        /// <summary>
        /// Returns the first user object that parses, or null when the query returns nothing or
        /// every result fails to parse; errors are logged, not thrown.
        /// </summary>
        private static MailboxUser FetchMailboxUserByPrimarySmtpAddress(string primarySmtpAddress)
        {
            _powerShellAdInstance.Streams.ClearStreams();
            // The SMTP address is passed as the user principal name, so it only finds users whose
            // principal name equals that address.
            var psCmdString = @"Get-MsolUser -userprincipalname " + QuotePowerShellString(primarySmtpAddress) + " | Select-Object City, Country, Department, DisplayName, Fax, FirstName, LastName, MobilePhone, Office, PhoneNumber, PostalCode, PreferredLanguage, State, SignInName, StreetAddress, Title, UsageLocation, UserPrincipalName, IsLicensed";
            Log.Info("    running powershell: " + psCmdString, false);
            _powerShellAdInstance.AddScript(psCmdString);
            var psCmdOutputList = _powerShellAdInstance.Invoke();
            LogPsOutput(psCmdOutputList);

            if (_powerShellAdInstance.Streams.Error.Count > 0)
            {
                Log.Error("Errors: " + _powerShellAdInstance.Streams.Error[0], false);
                _powerShellAdInstance.Streams.Error.Clear();
            }

            if (psCmdOutputList != null)
            {
                foreach (var psObj in psCmdOutputList)
                {
                    if (psObj != null)
                    {
                        var jsonString = JsonConvert.SerializeObject(psObj.Properties.ToDictionary(k => k.Name, v => v.Value));

                        MailboxUser tempPerson;

                        try
                        {
                            tempPerson = JsonConvert.DeserializeObject<MailboxUser>(jsonString);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("(error) Failed parsing PowerShell user data out:" + ex.Message);
                            Log.Error("Raw user data=" + jsonString, false);
                            continue;
                        }

                        return tempPerson;
                    }

                }

            }

            return null;
        }

        private static List<MailboxUser> GetListOfUsersFromCsv()
        {
            return new List<MailboxUser>();
        }

        /// <summary>
        /// Lists enabled, licensed directory users and keeps only those that also have a usage
        /// location; the rest are logged as inactive and skipped.
        /// </summary>
        private static List<MailboxUser> GetListOfUsers()
        {
            var listMailboxUsers = new List<MailboxUser>();

            //fetch list of users
            Log.Info("Getting list of mailboxes in organization...");
            _powerShellAdInstance.Streams.ClearStreams();
            // With MaxReturns 0 this uses "-All"; with 25 it becomes "-MaxResults 25".
            var maxReturns = "-All";
            if (MaxReturns > 0)
                maxReturns = "-MaxResults " + MaxReturns;

            var psCmdString = "Get-MsolUser " + maxReturns + " -EnabledFilter EnabledOnly | Where-Object { $_.isLicensed -eq \"TRUE\" } | Select-Object City, Country, Department, DisplayName, Fax, FirstName, LastName, MobilePhone, Office, PhoneNumber, PostalCode, PreferredLanguage, State, SignInName, StreetAddress, Title, UsageLocation, UserPrincipalName, IsLicensed";
            // Debug mode replaces the filtered query with every user and all properties, but the
            // usage location and license check below still applies.
            if (Log.DebugMode)
                psCmdString = @"Get-MsolUser -All";

            Log.Info("    running powershell: " + psCmdString, false);
            _powerShellAdInstance.AddScript(psCmdString);
            var psCmdOutputList = _powerShellAdInstance.Invoke();
            LogPsOutput(psCmdOutputList);

            if (_powerShellAdInstance.Streams.Error.Count > 0)
            {
                Log.Error("Errors: " + _powerShellAdInstance.Streams.Error[0], false);
                _powerShellAdInstance.Streams.Error.Clear();
            }

            if (psCmdOutputList != null)
            {
                Log.Info($"{psCmdOutputList.Count} mailboxes found in organization");
                foreach (var psObj in psCmdOutputList)
                {
                    if (psObj != null)
                    {
                        var jsonString = JsonConvert.SerializeObject(psObj.Properties.ToDictionary(k => k.Name, v => v.Value));

                        MailboxUser tempPerson;

                        try
                        {
                            tempPerson = JsonConvert.DeserializeObject<MailboxUser>(jsonString);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("(error) Failed parsing PowerShell user data out:" + ex.Message);
                            Log.Error("Raw user data=" + jsonString, false);
                            continue;
                        }

                        if (tempPerson != null)
                        {
                            // Both conditions must hold, e.g. a licensed user with no usage
                            // location is skipped.
                            if (!String.IsNullOrEmpty(tempPerson.UsageLocation) & tempPerson.IsLicensed)
                                listMailboxUsers.Add(tempPerson);
                            else
                                Log.Info("User " + tempPerson.Alias + " is not setup with a usage location or is not licensed - not considered active, skipping", false);
                        }
                    }

                }

                Log.Info($"{listMailboxUsers.Count} active users found");
            }

            return listMailboxUsers;
        }

        /// <summary>
        /// Creates users\&lt;alias&gt; for each user and writes the user's JSON there; later steps
        /// add greetings, rules and messages into the same folder.
        /// </summary>
        private static void DumpUsers()
        {
            if(!Directory.Exists(RootExportDirectory + "users"))
                Directory.CreateDirectory(RootExportDirectory + "users");

            foreach (var u in _mailboxes)
            {
                if (!Directory.Exists(RootExportDirectory + "users\\" + u.Alias))
                    Directory.CreateDirectory(RootExportDirectory + "users\\" + u.Alias);

                File.WriteAllText(RootExportDirectory + "users\\" + u.Alias + "\\" + u.Alias + ".json", JsonConvert.SerializeObject(u, Newtonsoft.Json.Formatting.Indented));
            }
        }

        /// <summary>
        /// Recreates Users.csv from _mailboxes; if the old file cannot be deleted the CSV is
        /// skipped.
        /// </summary>
        private static void ExportUsersToCsv()
        {
            var fp = RootExportDirectory + "Users.csv";
            if (File.Exists(fp))
            {
                try
                {
                    File.Delete(fp);
                }
                catch (Exception ex)
                {
                    Log.Error("(error) trying to delete existing user CSV file:" + ex.Message);
                    return;
                }
            }

            using (TextWriter writer = new StreamWriter(fp))
            using (var csvWriter = new CsvWriter(writer))
            {
                csvWriter.WriteHeader<MailboxUser>();
                csvWriter.NextRecord();
                csvWriter.WriteRecords(_mailboxes);
            }
        }
        #endregion

        #region Helper Functions
        /// <summary>
        /// Wraps a value as a PowerShell single-quoted literal, doubling embedded single quotes,
        /// e.g. O'Brien becomes 'O''Brien'; null becomes an empty literal.
        /// </summary>
        private static string QuotePowerShellString(string value)
        {
            if (value == null)
                return "''";

            return "'" + System.Management.Automation.Language.CodeGeneration.EscapeSingleQuotedStringContent(value) + "'";
        }

        /// <summary>
        /// Returns the values of the smtpaddress column from every data row, found by the header's
        /// position. Rows too short to reach that column are skipped.
        /// </summary>
        private static List<string> GetListOfSmtpAddressesFromCsvFile(string csvFilePath)
        {
            var addressList = new List<string>();
            //validate the csv file again
            if (!File.Exists(csvFilePath)) return addressList;

            // Tracks the column index while scanning the header, e.g. a header "name,smtpaddress"
            // leaves position at 1 and each later row contributes row[1].
            var position = 0;
            using (TextReader tr = File.OpenText(csvFilePath))
            using (var parser = new CsvParser(tr))
            {
                parser.Configuration.TrimOptions = CsvHelper.Configuration.TrimOptions.Trim;
                var row = parser.Read();
                foreach (var col in row)
                {
                    if (col.Equals("smtpaddress", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Once the header matches, the rest of the file is read here and the
                        // method returns at end of file, so later header columns are never
                        // examined.
                        while (true)
                        {
                            row = parser.Read();
                            if (row == null)
                                return addressList;

                            if (row.Length >= position+1)
                                addressList.Add(row[position]);
                        }
                        
                    }
                    position += 1;
                }
            }
            return addressList;
        }

        /// <summary>
        /// Reads a user's UM call answering rules from the Exchange runspace and maps each onto the
        /// model; an empty list means none were returned.
        /// </summary>
        private static List<UmCallAnsweringRule> GetUsersCallAnsweringRule(MailboxUser oUser)
        {
            var callAnsweringRules = new List<UmCallAnsweringRule>();

            Log.Info("Getting Call Answering Rules for " + oUser.Alias);

            _powerShellExchangeInstance.Streams.ClearStreams();
            // The user's sign-in name identifies the mailbox, quoted as a single literal.
            var psCmdString = @"Get-UMCallAnsweringRule -Mailbox " + QuotePowerShellString(oUser.SignInName);

            Log.Info("    running powershell: " + psCmdString, false);
            _powerShellExchangeInstance.AddScript(psCmdString);
            _powerShellExchangeInstance.Streams.Error.Clear();
            var psCmdOutputList = _powerShellExchangeInstance.Invoke();
            LogPsOutput(psCmdOutputList);

            if (psCmdOutputList == null || psCmdOutputList.Count == 0)
            {
                Log.Info("    User has no UM call answering rules defined", false);
                return callAnsweringRules;
            }

            foreach (var psObj in psCmdOutputList)
            {
                if (psObj != null)
                {
                    var jsonString = "";

                    try
                    {
                        // A serialization failure is logged and leaves the JSON text empty, and
                        // the parse below then decides whether anything is added.
                        jsonString = JsonConvert.SerializeObject(psObj.Properties.ToDictionary(k => k.Name, v => v.Value));
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Failed serializing name value pair returned for call answering rules:" + ex);
                    }

                    UmCallAnsweringRule tempUmCallAnsweringRule;

                    try
                    {
                        tempUmCallAnsweringRule = JsonConvert.DeserializeObject<UmCallAnsweringRule>(jsonString);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("(error) Failed parsing PowerShell user call ansering rule data out:" + ex.Message);
                        Log.Error("Raw data=" + jsonString, false);
                        continue;
                    }

                    if (tempUmCallAnsweringRule != null)
                        callAnsweringRules.Add(tempUmCallAnsweringRule);
                }
            }

            return callAnsweringRules;
        }

        /// <summary>
        /// Exports each user's answering rules to &lt;alias&gt;_CallAnswerRules.json in their
        /// folder, writing a file only when at least one rule exists; per-user failures are logged
        /// and skipped.
        /// </summary>
        private static void GetCallAnsweringRules()
        {
            Log.Info("Exporting call answering rules for users...");
            var recordNumber = 0;

            foreach (var u in _mailboxes)
            {
                recordNumber++;
                try
                {
                    UpdateConsoleTitle("Export Call Answering Rules", recordNumber, _mailboxes.Count);

                    var carList = GetUsersCallAnsweringRule(u);

                    if (carList.Count > 0)
                    {
                        if (!Directory.Exists(RootExportDirectory + "users\\" + u.Alias))
                            Directory.CreateDirectory(RootExportDirectory + "users\\" + u.Alias);

                        File.WriteAllText(RootExportDirectory + "users\\" + u.Alias + "\\" + u.Alias + "_CallAnswerRules.json", JsonConvert.SerializeObject(carList, Newtonsoft.Json.Formatting.Indented));
                    }
                }
                catch (Exception e)
                {
                    Log.Error("(error) exporting call answer rules for " + u.Alias + " :" + e.Message);
                }
            }

            UpdateConsoleTitle();
        }

        /// <summary>
        /// First run is detected by the absence of a marker file beside the executable; deleting
        /// that file makes the next launch run the prerequisite checks again.
        /// </summary>
        private static bool IsFirstTimeRun()
        {
            if (File.Exists(Directory.GetParent(Assembly.GetExecutingAssembly().Location) + "\\FirstRunFile.txt"))
                return false;
            return true;
        }

        /// <summary>
        /// Writes the marker file once; if writing fails, the error is logged and the next launch
        /// is treated as a first run again.
        /// </summary>
        private static void MarkAppAsRun()
        {
            var fpath = Directory.GetParent(Assembly.GetExecutingAssembly().Location) + "\\FirstRunFile.txt";

            if (File.Exists(fpath)) return;

            try
            {
                File.WriteAllText(fpath, "First Run File check");
            }
            catch (Exception ex)
            {
                Log.Error(@"(error) trying to create first run file:" + ex);
            }
        }
        #endregion

        #region Console Logging / Title
        /// <summary>
        /// Appends a progress suffix only when a total is given, e.g. ("Export Messages", 4, 20)
        /// gives " [Export Messages 4 of 20]" after the version.
        /// </summary>
        internal static void UpdateConsoleTitle(string pTaskTitle = "", int pItem = 0, int pTotal = 0)
        {
            var processingAmount = "";

            if (pTotal > 0)
            {
                processingAmount = $" [{pTaskTitle} {pItem} of {pTotal}]";
            }

            // The version shown comes from the executing assembly's metadata.
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            Console.Title = $"O365 Voicemail Export Utility:{v}" + processingAmount;
        }

        /// <summary>
        /// Writes a banner with the assembly version and a hint to search the log for the error and
        /// warning tags used by the messages in this program.
        /// </summary>
        internal static void DumpApplicationInfoToLog()
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            Console.Title = @"Notification Relay Service: " + v;
            Log.Info(@"*****************************************", false, false);
            Log.Info(@"Message Notification Relay Service=" + v, false, false);
            Log.Info(@"*****************************************", false, false);
            Log.Info(@"", false);
            Log.Info(@"Search for '(error)' or '(warning)' to look for problems", false, false);
            Log.Info(@"", false);
        }

        /// <summary>
        /// Logs each returned object as indented JSON of its properties, falling back to its
        /// ToString text when the properties cannot be serialized.
        /// </summary>
        private static void LogPsOutput(Collection<PSObject> psOutput)
        {
            if (psOutput != null && psOutput.Count > 0)
            {
                Log.Info("PowerShell output:", false);
                foreach (var o in psOutput)
                {
                    if (o != null)
                    {
                        try
                        {
                            var output = JsonConvert.SerializeObject(o.Properties.ToDictionary(k => k.Name, v => v.Value), Newtonsoft.Json.Formatting.Indented);
                            Log.Info(output, false);
                        }
                        catch
                        {
                            Log.Info(o.ToString(), false);
                        }
                    }
                }
            }
        }   
        #endregion

        private static bool RedirectionUrlValidationCallback(String redirectionUrl)
        {
            // The default for the validation callback is to reject the URL.
            var result = false;

            var redirectionUri = new Uri(redirectionUrl);

            // Validate the contents of the redirection URL. In this simple validation
            // callback, the redirection URL is considered valid if it is using HTTPS
            // to encrypt the authentication credentials. 
            if (redirectionUri.Scheme == "https")
            {
                result = true;
            }
            return result;
        }
    }
}
