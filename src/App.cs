/*
 * Command-line tool that moves business rule policies and vocabularies between BRL files and the
 * rule engine's database rule store, and deploys, undeploys or removes policies there. Main calls
 * ParseCommandLine first. It reads the top-level flags and checks how they combine, then runs a
 * second pass over the same arguments for each chosen operation. Those passes fill the shared
 * static fields: the file list, the policy and vocabulary name lists, the publish and deploy
 * switches and an optional log writer. Main then runs one operation branch that reads that state,
 * sends every message through LogMessage and turns any exception into exit code -1 after closing
 * the log.
 */
using System;
using System.Reflection;
using Microsoft.RuleEngine;
using Microsoft.BizTalk.RuleEngineExtensions;
using System.Collections;
using System.IO;

namespace DeployRules
{
  /// <summary>
  /// Every member is static, and the fields are filled by ParseCommandLine before any operation
  /// method reads them.
  /// </summary>
  class App
    {
    /// <summary>
    /// BRL paths from the non-option arguments. Import reads every entry, while export writes only
    /// to the first one; wildcard arguments expand into all matching paths.
    /// </summary>
    private static ArrayList files = new ArrayList();
    /// <summary>
    /// Raw /P: values for deploy, undeploy and remove, kept as typed (a name with an optional
    /// .major.minor tail) and split one at a time later by ExtractPolicyNameMajorMinor.
    /// </summary>
    private static ArrayList policies = new ArrayList();
    /// <summary>
    /// Raw /V: values for remove, split one at a time later by ExtractVocabularyNameMajorMinor.
    /// </summary>
    private static ArrayList vocabularies = new ArrayList();
    private static bool importFlag = false;
    /// <summary>
    /// Passed as the publish argument to the rule store's Add for each imported vocabulary; set by
    /// /P or /D during the import pass.
    /// </summary>
    private static bool publishVocabulary = false;
    private static bool publishPolicy = false;
    /// <summary>
    /// Makes Import deploy each policy right after adding it; only the import pass sets it, from
    /// /D.
    /// </summary>
    private static bool importDeployPolicy = false;
    private static bool exportFlag = false;
    /// <summary>
    /// Set when export gets /V without a colon and name, meaning every vocabulary in the store is
    /// exported.
    /// </summary>
    private static bool exportAllVocabularies = false;
    private static bool exportAllPolicies = false;
    private static bool undeployPolicies = false;
    private static bool deployPolicies = false;
    private static bool removeFlag = false;
    private static bool help = false;
    /// <summary>
    /// Opened by /L during parsing, so it can already be open when a later parse step throws; Main
    /// closes it in its finally block.
    /// </summary>
    private static StreamWriter logWriter = null;
    /// <summary>
    /// Set by ExtractPolicyNameMajorMinor and overwritten for each policy that deploy and undeploy
    /// process; null until then.
    /// </summary>
    private static string policyName = null;
    /// <summary>
    /// Default version used when a policy argument has no numeric tail. A number parsed for one
    /// policy stays in place for later entries that carry none.
    /// </summary>
    private static int policyMajorVer = 1;
    private static int policyMinorVer = 0;
    private static string vocabularyName = null;
    /// <summary>
    /// Default vocabulary version, kept or overwritten by ExtractVocabularyNameMajorMinor on the
    /// same rule as the policy version fields.
    /// </summary>
    private static int vocabularyMajorVer = 1;
    private static int vocabularyMinorVer = 0;

    /// <summary>
    /// Parse the command line args
    /// This should be called before calling any other functions
    /// </summary>
    /// <param name="args">command line args</param>
    private static void
    ParseCommandLine (string[] args)
        {
        // No arguments at all is treated as a help request rather than an error.
        if (args.Length == 0)
            {
            help = true;
            return;
            }
        Char firstChar;
        String lowerCaseArg;
        foreach (String arg in args)
            {
            // Single-character arguments are skipped, so a lone "/" or "-" is never read as an
            // option.
            if (arg.Length > 1)
                {
                firstChar = arg[0];
                if (firstChar == '/' || firstChar == '-')// Possible options
                    {
                    // Only the second character picks the option, so /i, /Import and -IMPORT all
                    // mean import. Any text after it is left to the operation-specific passes.
                    lowerCaseArg = arg.ToLower();
                    char secondChar = lowerCaseArg[1];
                    if (secondChar == 'i') // Import
                        {
                        importFlag = true;
                        }
                    else if (secondChar == 'e') // Export
                        {
                        exportFlag = true;
                        }
                    else if (secondChar == 'u') // undeploy
                        {
                        undeployPolicies = true;
                        }
                    else if (secondChar == 'd') // deploy
                        {
                        deployPolicies = true;
                        }
                    else if (secondChar == 'r') // Remove
                        {
                        removeFlag = true;
                        }
                    else if (secondChar == 'h' || secondChar == '?') // Help
                        {
                        help = true;
                        // Returning here skips the flag checks below, so "/i /e /?" shows help
                        // instead of throwing.
                        return;
                        }
                    else if (secondChar == 'l') // Log file name
                        {
                        // "/l" with nothing after it is ignored. Otherwise the name is taken from
                        // the original argument, so it keeps its case.
                        if (lowerCaseArg.Length > 2)
                            {
                            ParseCommandLineForLogFileName(arg);
                            }
                        }
                    }
                }
            }

        // Import reads the file list as inputs while export writes to its first entry, so the two
        // cannot be combined.
        if (importFlag && exportFlag)
            {
            throw new ArgumentException("Both import and export flags cannot be specified");
            }

        // At least one operation flag is required; for example "/p:Orders" alone leaves all five
        // false and throws, which Main reports with exit code -1.
        if (!importFlag && !exportFlag && !undeployPolicies && !deployPolicies && !removeFlag)
            {
            throw new ArgumentException("Specify at least one of the Import, Export, Deploy, Undeploy, and Remove flags");
            }

        // Each chosen operation rescans the whole argument array for its own sub-options and file
        // names.
        if (importFlag)
            {
            ParseCommandLineForImport(args);
            }

        if (exportFlag)
            {
            ParseCommandLineForExport(args);
            }

        if (undeployPolicies)
            {
            ParseCommandLineForUndeploy(args);
            }

        // During import, /D sets importDeployPolicy in ParseCommandLineForImport instead, and /P
        // there means publish rather than a policy name.
        if (deployPolicies && !importFlag) // don't parse again if it was a part of import command
            {
            ParseCommandLineForDeploy(args);
            }

        // Skipped when undeploy ran, because the undeploy pass already added every /P: name to
        // policies, and a second pass would add each one twice.
        if (removeFlag && !undeployPolicies)
            {
            ParseCommandLineForRemove(args);
            }
        }

    /// <summary>
    /// Parse the additional options in case of Import operation
    /// </summary>
    /// <param name="args">command line args</param>
    private static void
    ParseCommandLineForImport (string[] args)
        {
        Char firstChar;
        String lowerCaseArg;
        foreach (String arg in args)
            {
            if (arg.Length > 1)
                {
                firstChar = arg[0];
                if (firstChar == '/' || firstChar == '-')// Possible options
                    {
                    lowerCaseArg = arg.ToLower();
                    char secondChar = lowerCaseArg[1];
                    if (secondChar == 'p') // Publish
                        {
                        publishVocabulary = true;
                        publishPolicy = true;
                        }
                    else if (secondChar == 'd') // Deploy
                        {
                        // Deploying also turns on both publish flags, so Import publishes each
                        // policy as it adds it, before it calls Deploy on it.
                        importDeployPolicy = true;
                        publishPolicy = true;
                        publishVocabulary = true;
                        }
                    }
                else // this is an *.brl file
                    {
                    // Any argument not starting with / or -, such as a path or pattern, becomes an
                    // input file. Option arguments such as /l:log.txt never reach this call.
                    ParseCommandLineForIOFileNames(arg);
                    }
                }
            }
        }

    /// <summary>
    /// Parse the additional options provided in case of export flag
    /// </summary>
    /// <param name="args">command line args</param>
    private static void
    ParseCommandLineForExport (string[] args)
        {
        Char firstChar;
        String lowerCaseArg;
        foreach (String arg in args)
            {
            if (arg.Length > 1)
                {
                firstChar = arg[0];
                if (firstChar == '/' || firstChar == '-')// Possible options
                    {
                    lowerCaseArg = arg.ToLower();
                    char secondChar = lowerCaseArg[1];
                    if ( secondChar == 'p') // Export policy name
                        {
                            // "/P:name" sets policyName and the version fields. A bare /P, or /P
                            // followed by anything but a colon, exports all policies. The name is
                            // cut from the original argument, so it keeps its case.
                            if (lowerCaseArg.Length > 2 && lowerCaseArg[2] == ':') // polName follows :
                                {
                                // Substring(3) drops the leading "/p:", so "/P:Orders.1.2" gives
                                // "Orders.1.2".
                                string polNameWithVersion = arg.Substring(3);
                                ExtractPolicyNameMajorMinor(polNameWithVersion);
                                }
                            else // No polName export all policies
                                {
                                exportAllPolicies = true;
                                }
                        }
                    else if (secondChar == 'v') // Export vocabulary name
                        {
                        // Same rule as /P: "/V:name" selects one vocabulary by name, and any other
                        // /V form selects them all.
                        if (lowerCaseArg.Length > 2 && lowerCaseArg[2] == ':') // vocabularyName follows :
                            {
                            string vocabularyNameWithVer = arg.Substring(3);
                            ExtractVocabularyNameMajorMinor(vocabularyNameWithVer);
                            }
                        else // No vocabularyName export all vocabularies
                            {
                            exportAllVocabularies = true;
                            }
                        }
                    }
                else // this is an *.brl file
                    {
                    // In export the non-option argument names the output file, which need not
                    // exist yet.
                    ParseCommandLineForIOFileNames(arg);
                    }
                }
            }
        }

    /// <summary>
    /// Parse the list of file names for Import and Export commands
    /// </summary>
    /// <param name="arg">file name</param>
    private static void
    ParseCommandLineForIOFileNames (String arg)
        {
        // An argument with * or ? is expanded through Directory.GetFiles; any other argument is
        // kept as a single path.
        if (arg.IndexOf('*') >= 0 || arg.IndexOf('?') >= 0) // have wildcards
            {
            String filePath = Path.GetDirectoryName(arg);
            String searchPattern = null;
            // A bare pattern such as input*.xml has no directory part, so the search runs in the
            // folder that holds the executable, not in the current working directory.
            if (filePath == null || filePath.Length == 0)
                {
                filePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location); // Set the folder to where the app is
                searchPattern = arg; // Set the search pattern
                }
            else
                {
                searchPattern = Path.GetFileName(arg); // Set the search pattern
                }
            // Searches only that one folder, without subfolders, and returns full paths built from
            // filePath.
            String[] foundFiles = Directory.GetFiles(filePath, searchPattern);
            // An empty match throws, and Main reports it as an error with exit code -1.
            if (foundFiles.Length == 0)
                {
                throw new FileNotFoundException(String.Format("The {0} BRL files do not exist.", searchPattern));
                }
            files.AddRange(foundFiles);
            }
        else
            {
            // Only import requires the file to exist; for export the path names the file to be
            // written.
            if (importFlag)
                {
                if (!File.Exists(arg))
                    {
                    throw new FileNotFoundException(String.Format("The {0} BRL file does not exist.", arg));
                    }
                }
            files.Add(arg);
            }
        }

    /// <summary>
    /// Opens the log named by the text after the first three characters, so "/l:run.log" gives
    /// "run.log", and writes a header with the title and the current time. If nothing follows those
    /// three characters, no log is opened. Any /L after one that opened a log throws.
    /// </summary>
    private static void
    ParseCommandLineForLogFileName (String param)
        {
        if (logWriter == null)
            {
            String fileName = param.Substring(3);
            if (fileName != null && fileName.Length > 0)
                {
                // An existing log is appended to rather than replaced. The note goes to the
                // console only, since the writer is not open yet.
                if (File.Exists(fileName))
                    {
                    Console.WriteLine(fileName + " already exists. Appending to the log file.");
                    }
                // The true argument opens the file for appending and creates it if it is missing.
                logWriter = new StreamWriter(fileName, true);
                logWriter.WriteLine("======================================");
                logWriter.WriteLine("{0}", GetTitle());
                logWriter.WriteLine("Date time stamp: " + DateTime.Now);
                }
            }
        else
            {
            throw new ApplicationException("Log file already specified.");
            }
        }

    /// <summary>
    /// Parses the additional parameters for undeploy and remove
    /// </summary>
    /// <param name="args">command line args</param>
    static void
    ParseCommandLineForUndeploy (string[] args)
        {
        Char firstChar;
        String lowerCaseArg;
        foreach (String arg in args)
            {
            if (arg.Length > 1)
                {
                firstChar = arg[0];
                if (firstChar == '/' || firstChar == '-') // Possible options
                    {
                    lowerCaseArg = arg.ToLower();
                    char secondChar = lowerCaseArg[1];
                    if (secondChar == 'r') // remove
                        {
                        removeFlag = true;
                        }
                    else if (secondChar == 'p') // policy name
                        {
                        // A /P without a colon is ignored here, unlike in export, where it means
                        // all policies.
                        if (lowerCaseArg.Length > 2 && lowerCaseArg[2] == ':') // polName follows :
                            {
                            String fullPolicyName = arg.Substring(3);
                            policies.Add(fullPolicyName);
                            }
                        }

                    }
                }
            }
        }

    /// <summary>
    /// Parses the additional parameters for deploy
    /// </summary>
    /// <param name="args">command line args</param>
    private static void
    ParseCommandLineForDeploy (string[] args)
        {
        Char firstChar;
        String lowerCaseArg;
        foreach (String arg in args)
            {
            if (arg.Length > 1)
                {
                firstChar = arg[0];
                if (firstChar == '/' || firstChar == '-') // Possible options
                    {
                    lowerCaseArg = arg.ToLower();
                    char secondChar = lowerCaseArg[1];

                    if (secondChar == 'p') // policy name
                        {
                        // Only the /P:name form is collected. Repeat it to deploy several
                        // policies; DeployPolicy splits each entry into a name and a version
                        // later.
                        if (lowerCaseArg.Length > 2 && lowerCaseArg[2] == ':') // polName follows :
                            {
                            String fullPolicyName = arg.Substring(3);
                            policies.Add(fullPolicyName);
                            }
                        }

                    }
                }
            }
        }

    /// <summary>
    /// Parses the additional parameters for remove command
    /// </summary>
    /// <param name="args">command line args</param>
    private static void
    ParseCommandLineForRemove (string[] args)
        {
        Char firstChar;
        String lowerCaseArg;
        foreach (String arg in args)
            {
            if (arg.Length > 1)
                {
                firstChar = arg[0];
                if (firstChar == '/' || firstChar == '-') // Possible options
                    {
                    lowerCaseArg = arg.ToLower();
                    char secondChar = lowerCaseArg[1];
                    if (secondChar == 'p') // policy name
                        {
                        if (lowerCaseArg.Length > 2 && lowerCaseArg[2] == ':') // polName follows :
                            {
                            String fullPolicyName = arg.Substring(3);
                            policies.Add(fullPolicyName);
                            }
                        }
                    else if (secondChar == 'v')
                        {
                        if (lowerCaseArg.Length > 2 && lowerCaseArg[2] == ':') // vocName follows :
                            {
                            String fullVocabularyName = arg.Substring(3);
                            vocabularies.Add(fullVocabularyName);
                            }
                        }

                    }
                }
            }
            // Runs once after the scan. With no names, the run still goes on and ends with nothing
            // removed.
            if (vocabularies.Count == 0 && policies.Count == 0)
                {
                LogMessage("No vocabularies or policies specified. Make sure you use /P: or /V: prefix");
                }
        }

    /// <summary>
    /// Returns the title of the tool
    /// </summary>
    private static String
    GetTitle ()
        {
        Assembly thisAssem = Assembly.GetExecutingAssembly();
        String title = "BizTalk Server 2009 Rule Deployment Tool";
        int majorVer = thisAssem.GetName().Version.Major;
        int minorVer = thisAssem.GetName().Version.Minor;
        title = String.Format("{0} v{1}.{2}", title, majorVer, minorVer);
        return title;
        }

    /// <summary>
    /// Write the message to the console and to the log file if specified
    /// </summary>
    /// <param name="message">the message to be logged</param>
    private static void LogMessage(String message)
        {
        // A null message writes an empty line to both outputs, which Import uses as a separator.
        Console.WriteLine(message);
        // Before /L is parsed, or when it is absent, messages go to the console only.
        if (logWriter != null)
            {
            logWriter.WriteLine(message);
            }
        }

    /// <summary>
    /// Extracts the policyName, MajorVer, and MinorVer if present from the fullname
    /// </summary>
    /// <param name="polNameWithVersion">the full policyname</param>
    private static void
    ExtractPolicyNameMajorMinor (String polNameWithVersion)
        {
        // Splits on every dot and takes the last two parts as major and minor only when they are
        // numeric. For "Orders.Main.1.2", vals has 4 parts: major is 1 from vals[2], minor is 2
        // from vals[3], removeCount becomes 2 and policyName is "Orders.Main".
        String[] vals = polNameWithVersion.Split('.');
        if (vals.Length == 0)
            {
            exportAllPolicies = true;
            }
        int removeCount = 0;
        int result = 0;
        if (vals.Length >= 2)
            {
            // The policy could have multiple "." chracters, 2nd last should be major ver
            if (Int32.TryParse(vals[vals.Length - 2], out result)) // remove the version
                {
                policyMajorVer = result;
                removeCount += 1;
                }
            }

        // A minor number is read only when there are at least three parts. So "Orders.1" has two
        // parts, "Orders" fails to parse as a major, and the whole text "Orders.1" becomes the
        // name.
        if (vals.Length >= 3)
            {
            // 3rd last  could be the policy name and the minor version
            if (Int32.TryParse(vals[vals.Length - 1], out result))// remove the version
                {
                policyMinorVer = result;
                removeCount += 1;
                }
            }

        if (vals.Length >= 1)
            {
            // Joins the first vals.Length - removeCount parts back with dots. "Orders" has one
            // part, so it stays whole and the version fields keep their current values.
            policyName = String.Join(".", vals, 0, vals.Length - removeCount);
            }
        }

    /// <summary>
    /// Extracts the vocabularyName, majorVer, and MinorVer if present from the fullname
    /// </summary>
    /// <param name="vocabularyNameWithVer">the full vocabulary name</param>
    private static void ExtractVocabularyNameMajorMinor (String vocabularyNameWithVer)
        {
        // Splits the same way as ExtractPolicyNameMajorMinor but writes the vocabulary fields;
        // "Terms.2.0" gives name "Terms", major 2 and minor 0.
        String[] vals = vocabularyNameWithVer.Split('.');
        if ( vals.Length == 0)
            {
            exportAllVocabularies = true;
            }
        int removeCount = 0;
        int result = 0;
        if (vals.Length >= 2)
            {
            // The vocabulary could have multiple "." chracters, 2nd last should be major ver
            if (Int32.TryParse(vals[vals.Length - 2], out result)) // remove the version
                {
                vocabularyMajorVer = result;
                removeCount += 1;
                }
            }

        if (vals.Length >= 3)
            {
            // 3rd last  could be the vocabulary name and the minor version
            if (Int32.TryParse(vals[vals.Length - 1], out result))// remove the version
                {
                vocabularyMinorVer = result;
                removeCount += 1;
                }
            }
        if (vals.Length >= 1)
            {
            vocabularyName = String.Join(".", vals, 0, vals.Length - removeCount);
            }
        }


    /// <summary>
    /// The main function called when the client execute DeployRules.exe
    /// </summary>
    /// <param name="args">command line args</param>
    [STAThread]
    static int
    Main (string[] args)
        {
        // 0 means success. An exception, or a negative result from Import, Export, UndeployPolicy
        // or DeployPolicy, ends the run without the completion message.
        int exitValue = 0;
        try
            {
            Console.WriteLine();
            Console.WriteLine(GetTitle());
            Console.WriteLine();

            // Must come first: every operation reads the fields it fills, and it may open the log
            // that later messages go to.
            ParseCommandLine(args);
            if (help)
                {
                ShowHelp();
                return exitValue;
                }

            // The flags are tested in a fixed order, so only the first one set among import,
            // export, undeploy and deploy runs its operation.
            if (importFlag)
                {
                exitValue = Import();
                }
            else if (exportFlag)
                {
                exitValue = Export();
                }
            else if (undeployPolicies)
                {
                exitValue = UndeployPolicy();
                }
            else if (deployPolicies)
                {
                exitValue = DeployPolicy();
                }
            else if (removeFlag)
                {
                // Remove without /U: UndeployPolicy undeploys any listed policy that is deployed
                // and, since removeFlag is set, deletes each one from the store; RemoveVocabulary
                // then deletes the listed vocabularies.
                if (policies.Count > 0)
                    {
                    UndeployPolicy();
                    }
                if (vocabularies.Count > 0)
                    {
                    RemoveVocabulary();
                    }
                }

            // Done handing the command line
            if (exitValue == 0)
                {
                LogMessage("Processing complete" + "\r\n");
                }
            }
        // Most outside level handler. Catches all exceptions and then displays it to the user.
        catch (Exception e)
            {
            // Parse errors such as conflicting flags, a second log file or missing BRL files
            // arrive here as exceptions, so the user sees only their message text.
            LogMessage(e.Message);
            exitValue = -1;
            }
        finally
            {
            // Close log file if necessary
            if (logWriter != null)
                {
                // Closing flushes buffered log lines. It also runs after an exception or a help
                // request.
                logWriter.Close();
                }
            }

        return exitValue;
        }

    /// <summary>
    /// Import rules from a BRL file
    /// </summary>
    /// <exception cref="System.ArgumentException">If any of the operation fails for any reason</exception>
    /// <returns>0 for success, other wise some negative value</returns>
    private static int
    Import ()
        {
        // Stays 0 in this method; failures from a file store, the database store or the deployment
        // driver are thrown to Main instead.
        int exitValue = 0;
        FileRuleStore sourceRuleStore = null;
        RuleSetDeploymentDriver dd = new RuleSetDeploymentDriver();
        // The deployment driver supplies the database rule store that receives every item. The
        // cast throws if that store is not a SqlRuleStore.
        SqlRuleStore destRuleStore = (SqlRuleStore)dd.GetRuleStore();
        foreach (string brlFile in files)
            {
            LogMessage("Processing file: " + brlFile);
            LogMessage(null);
            // Each BRL file is opened as its own file store, and all its items are processed
            // before the next file.
            sourceRuleStore = new FileRuleStore(brlFile);

            // Vocabulary import
            VocabularyInfoCollection vocabularyInfos = sourceRuleStore.GetVocabularies(RuleStore.Filter.All);
            // The file's vocabularies are added to the database before any of its policies are
            // read.
            foreach (VocabularyInfo vocabularyInfo in vocabularyInfos)
                {
                Vocabulary vocabulary = sourceRuleStore.GetVocabulary(vocabularyInfo);
                LogMessage("Vocabulary name: " + vocabulary.Name);
                LogMessage("Adding vocabulary");
                if (publishVocabulary)
                    {
                    LogMessage("Publishing vocabulary");
                    }
                // The second argument publishes the vocabulary as it is added when /P or /D was
                // given; when it is false the vocabulary is added without publishing.
                destRuleStore.Add(vocabulary, publishVocabulary);
                LogMessage(null);
                }
            // Policy import
            RuleSetInfoCollection ruleSetInfos = sourceRuleStore.GetRuleSets(RuleStore.Filter.All);
            foreach (RuleSetInfo ruleSetinfo in ruleSetInfos)
                {
                RuleSet ruleSet = sourceRuleStore.GetRuleSet(ruleSetinfo);
                LogMessage("Policy name: " + ruleSet.Name);
                LogMessage("Adding policy");
                if (publishPolicy)
                    {
                    LogMessage("Publishing policy");
                    }
                destRuleStore.Add(ruleSet, publishPolicy);
                // Deploy runs right after that policy's Add, with the same driver whose store
                // received it.
                if (importDeployPolicy)
                    {
                    LogMessage("Deploying policy");
                    dd.Deploy(ruleSetinfo);
                    }
                    
                }
            sourceRuleStore = null;

            LogMessage(null);
            }
        return exitValue;
        }

    /// <summary>
    /// Export rules to  a BRL file
    /// </summary>
    /// <exception cref="System.ArgumentException">If any of the operation fails for any reason</exception>
    /// <returns>0 for success, other wise some negative value</returns>
    private static int
    Export ()
        {
        RuleSetDeploymentDriver dd = new RuleSetDeploymentDriver();
        SqlRuleStore sourceRuleStore = (SqlRuleStore)dd.GetRuleStore();
        FileRuleStore destRuleStore = null;
        string outputFileName = null;
        int exitValue = 0;
        VocabularyInfoCollection vocabularyInfos = null;
        RuleSetInfoCollection ruleSetInfos = null;

        // Only the first file argument is used as the output path.
        if (files.Count > 0)
            {
            outputFileName = files[0].ToString();
            }
        else
            {
            // Without a file argument, a unique relative name like Output_<guid>.xml is used, so
            // the file lands in the current folder.
            outputFileName = "Output_" + Guid.NewGuid().ToString() + ".xml";
            }
        // An existing output file is deleted before the file store is created on that path, so the
        // export starts from an empty file.
        if (File.Exists(outputFileName))
            {
            string log = string.Format("{0} already exists. Overwriting...\r\n", outputFileName);
            LogMessage(log);
            File.Delete(outputFileName);
            }
        destRuleStore = new FileRuleStore(outputFileName);
        if (exportAllVocabularies || vocabularyName != null)
            {
            if (exportAllVocabularies)
                {
                LogMessage("Exporting all vocabularies");
                LogMessage("=================================");
                }
            // A named vocabulary is looked up by name; with a bare /V every vocabulary in the
            // store is read.
            if (vocabularyName != null)
                {
                vocabularyInfos = sourceRuleStore.GetVocabularies(vocabularyName, RuleStore.Filter.All);
                }
            else
                {
                vocabularyInfos = sourceRuleStore.GetVocabularies(RuleStore.Filter.All);
                }
            
            foreach (VocabularyInfo vocabularyInfo in vocabularyInfos)
                {               
                LogMessage("Exporting vocabulary " + vocabularyInfo.Name + "." + vocabularyInfo.MajorRevision + "." + vocabularyInfo.MinorRevision);
                Vocabulary vocabulary = sourceRuleStore.GetVocabulary(vocabularyInfo);

                // Each vocabulary is written to the output file store as soon as it is read.
                destRuleStore.Add(vocabulary);
                }
            if (exportAllVocabularies)
                {
                LogMessage("=================================" + "\r\n");
                }
            }

        if (exportAllPolicies || policyName != null)
            {
            if (exportAllPolicies)
                {
                LogMessage("Exporting all polices");
                LogMessage("=================================");
                }
            if (policyName != null)
                {
                // A named policy is looked up by name; with a bare /P every policy in the store is
                // read.
                ruleSetInfos = sourceRuleStore.GetRuleSets(policyName, RuleStore.Filter.All);
                }
            else
                {
                ruleSetInfos = sourceRuleStore.GetRuleSets(RuleStore.Filter.All);
                }

            foreach (RuleSetInfo ruleSetinfo in ruleSetInfos)
                {
                LogMessage("Exporting policy " + ruleSetinfo.Name + "." + ruleSetinfo.MajorRevision + "." + ruleSetinfo.MinorRevision);
                RuleSet ruleSet = sourceRuleStore.GetRuleSet(ruleSetinfo);

                destRuleStore.Add(ruleSet);
                }
            if (exportAllPolicies)
                {
                LogMessage("=================================" + "\r\n");
                }
            }

        if ((exportAllVocabularies || exportAllPolicies || policyName != null || vocabularyName != null))
            {
            // Success needs each queried collection to be non-empty, and a section that was never
            // queried stays null and counts as found. For example, "/e /p:Orders" with no policy
            // named Orders leaves ruleSetInfos empty, logs "Could not find the policy Orders" and
            // returns -1.
            if ((ruleSetInfos == null || ruleSetInfos.Count > 0) && (vocabularyInfos == null || vocabularyInfos.Count > 0))
                {
                LogMessage("Output file name: " + outputFileName + "\r\n");
                }
            else
                {
                if (policyName != null)
                    {
                    LogMessage("Could not find the policy " + policyName);
                    exitValue = -1;
                    }
                if (vocabularyName != null)
                    {
                    LogMessage("Could not find the vocabulary " + vocabularyName);
                    exitValue = -1;
                    }
                }

            }
        else
            {
            // Without /P or /V, nothing is queried and the run ends with -1.
            LogMessage("Use /P or/and /V flags");
            exitValue = -1;
            }
        return exitValue;
        }

    /// <summary>
    /// Deploy the policy on the current server
    /// </summary>
    /// <exception cref="System.ArgumentException">If any of the operation fails for any reason</exception>
    /// <returns>0 for success, other wise some negative value</returns>
    private static int
    DeployPolicy ()
        {
        int exitValue = 0;
        RuleSetDeploymentDriver dd = new RuleSetDeploymentDriver();
        RuleSetInfo ruleSetInfo;
        foreach (string policy in policies)
            {
            // Each entry is split into policyName and the version fields. "Orders.1.2" deploys
            // Orders 1.2, while "Orders" uses 1.0 unless an earlier entry set other numbers.
            ExtractPolicyNameMajorMinor(policy);
            ruleSetInfo = new RuleSetInfo(policyName, policyMajorVer, policyMinorVer);
            LogMessage("Deploying the policy " + policyName + "." + policyMajorVer  + "." + policyMinorVer);
            // Driver failures are not caught, so the loop stops at the first policy that cannot be
            // deployed and Main reports it.
            dd.Deploy(ruleSetInfo);
            }
        return exitValue;
        }

    /// <summary>
    /// Undeploy the policy on the current server
    /// </summary>
    /// <exception cref="System.ArgumentException">If any of the operation fails for any reason</exception>
    /// <returns>0 for success, other wise some negative value</returns>
    private static int
    UndeployPolicy ()
        {
        int exitValue = 0;       
        RuleSetDeploymentDriver dd = new RuleSetDeploymentDriver();
        RuleSetInfo ruleSetInfo;
        foreach (string policy in policies)
            {
            // Splits the entry the same way as DeployPolicy, so "Orders.1.2" targets Orders 1.2.
            ExtractPolicyNameMajorMinor(policy);
            ruleSetInfo = new RuleSetInfo(policyName, policyMajorVer, policyMinorVer);
            // A policy that is not deployed is only reported, not treated as an error, so the
            // remove path can pass policies that were never deployed.
            if (dd.IsRuleSetDeployed(ruleSetInfo))
                {
                LogMessage("Undeploying the policy " + policyName + "." + policyMajorVer + "." + policyMinorVer);
                dd.Undeploy(ruleSetInfo);
                }
            else
                {
                LogMessage("Policy: " + policyName + " is not in deployed state");
                }
            // Removal from the store follows the undeploy step and happens whether or not the
            // policy was deployed.
            if (removeFlag)
                {
                LogMessage("Removing the policy " + policyName + "." + policyMajorVer + "." + policyMinorVer);
                RuleStore ruleStore = dd.GetRuleStore();
                ruleStore.Remove(ruleSetInfo);
                }
            }
        return exitValue;
        }

    /// <summary>
    /// Remove the vocabulary on the current server
    /// </summary>
    /// <exception cref="System.ArgumentException">If any of the operation fails for any reason</exception>
    /// <returns>0 for success, other wise some negative value</returns>
    private static int
    RemoveVocabulary ()
        {
        int exitValue = 0;
        RuleSetDeploymentDriver dd = new RuleSetDeploymentDriver();
        RuleStore ruleStore = dd.GetRuleStore();
        VocabularyInfo vocabularyInfo;
        foreach (string vocabulary in vocabularies)
            {
            // Splits each entry into name and version; "Terms.1.0" removes Terms 1.0. Store
            // failures are not caught and go to Main.
            ExtractVocabularyNameMajorMinor(vocabulary);
            vocabularyInfo = new VocabularyInfo(vocabularyName, vocabularyMajorVer, vocabularyMinorVer);
            LogMessage("Removing the vocabulary " + vocabularyName + "." + vocabularyMajorVer + "." + vocabularyMinorVer);
            ruleStore.Remove(vocabularyInfo);
            }
        return exitValue;
        }

    /// <summary>
    /// Shows the help
    /// </summary>
    private static void
    ShowHelp ()
        {
        // Writes the usage text to the console only, not to the log, and runs only when help was
        // requested or no arguments were given.
        Console.WriteLine("DESCRIPTION");
        Console.WriteLine("========================================");
        Console.WriteLine(@"Imports policies and vocabularies from BRL files into the rule engine database");
        Console.WriteLine(@"Exports vocabularies and policies from rule engine database to BRL files" + "\r\n");

        Console.WriteLine();
        Console.WriteLine("SYNTAX");
        Console.WriteLine("========================================");
        Console.WriteLine(@"Syntax for importing rules from BRL files:" + "\r\n");
        Console.WriteLine(@"deployrules.exe /I file(s) [/P] [/D] [/R] [L:log file name]");
        Console.WriteLine("\t/I - Import");
        Console.WriteLine("\t/P - Publish the imported policy");
        Console.WriteLine("\t/D - Deploy the imported policy" + "\r\n");
        Console.WriteLine("----------------------------------------");

        Console.WriteLine(@"Syntax for exporting rules to BRL files:" + "\r\n");
        Console.WriteLine(@"deployrules.exe /E [/P[:policy name]] or/and [/V[:vocabulary name]] [L:log file name] ouputfilename");
        Console.WriteLine("\t/E - Export");

        Console.WriteLine("----------------------------------------");
        Console.WriteLine("Syntax for deploying policies:");
        Console.WriteLine(@"deployrules.exe /D /P:policyname [/P:onemorepolicy][L:log file name]");
        Console.WriteLine("\t/D - Deploy");
        Console.WriteLine("----------------------------------------");
        Console.WriteLine("Syntax for undeploying policies:");
        Console.WriteLine(@"deployrules.exe /U /P:policyname [/R] [/P:onemorepolicy] [L:log file name]");
        Console.WriteLine("\t/U - Undeploy");
        Console.WriteLine("\t/R - Remove");
        Console.WriteLine("----------------------------------------");
        Console.WriteLine(@"Syntax for removing policies and vocabularies :");
        Console.WriteLine("\tdeployrules.exe /R /p:policyname [/p:onemorepolicy] [/v:Vocabulary Name] [L:log file name]");
        Console.WriteLine("\t/R - Remove");
        Console.WriteLine("----------------------------------------");
        Console.WriteLine(@"To display this message:");
        Console.WriteLine("\tdeployrules.exe /?");
        Console.WriteLine("\tdeployrules.exe /h");
        Console.WriteLine();
        Console.WriteLine("========================================" + "\r\n");
        Console.WriteLine("EXAMPLES");
        Console.WriteLine("========================================");
        Console.WriteLine(@"deployrules.exe /i input.xml");
        Console.WriteLine(@"deployrules.exe /i input*.xml");
        Console.WriteLine(@"deployrules.exe /i input?.xml");
        Console.WriteLine(@"deployrules.exe /i input.xml input2.xml");
        Console.WriteLine(@"deployrules.exe /i input.xml /p");
        Console.WriteLine(@"deployrules.exe /i input.xml /d");
        Console.WriteLine(@"deployrules.exe /i input.xml /d /l:MyLog.txt");
        Console.WriteLine(@"deployrules.exe /e /p output.xml");
        Console.WriteLine(@"deployrules.exe /e /p:MyPolicy output.xml");
        Console.WriteLine(@"deployrules.exe /e /v output.xml");
        Console.WriteLine(@"deployrules.exe /e /v:MyVocabulary output.xml");
        Console.WriteLine(@"deployrules.exe /e /p /v output.xml");
        Console.WriteLine(@"deployrules.exe /e /p:MyPolicy /v:MyVocabulary output.xml");
        Console.WriteLine(@"deployrules.exe /e /p:MyPolicy /v:MyVocabulary /l:MyLog.txt output.xml");
        Console.WriteLine(@"deployrules.exe /d p:/MyPolicy");
        Console.WriteLine(@"deployrules.exe /d p:/MyPolicy /p:MySecondPolicy");
        Console.WriteLine(@"deployrules.exe /u /p:MyPolicy");
        Console.WriteLine(@"deployrules.exe /u /p:MyPolicy /p:MySecondPolicy");
        Console.WriteLine(@"deployrules.exe /u /p:MyPolicy /r");
        Console.WriteLine(@"deployrules.exe /u /p:MyPolicy /r /l:MyLog.txt");
        Console.WriteLine(@"deployrules.exe /r /p:MyPolicy");
        Console.WriteLine(@"deployrules.exe /r /p:MyPolicy /v:MyVocabulary");
        Console.WriteLine(@"deployrules.exe /r /v:MyVocabulary");
        }
    }
}
