/*
 * Tests the DeployRules command-line program end to end by starting it through dotnet in a child
 * process for each command, then checking its exit code, its printed output and the files it
 * writes. A test writes BRL files with WriteBrl, runs commands with Run, which points the rule
 * store at store.xml in the test's folder, and reads the results. Dispose deletes the folder
 * afterwards. The store file lasts across runs within one test, so each command sees what earlier
 * ones imported, published or deployed, and the order of commands matters.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DeployRules.Tests
{
  /// <summary>
  /// Runs the built DeployRules program as a new process for each command, since App keeps its
  /// parsed options in static fields. Each test works in a folder of its own that also holds the
  /// rule store file.
  /// </summary>
  public class AppTests : IDisposable
    {
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own uniquely named
    /// temporary folder and so its own empty store.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("deployrules").FullName;

    /// <summary>
    /// Removes the test's folder.
    /// </summary>
    public void
    Dispose ()
        {
        // The delete is recursive, so the store, the BRL inputs, exports and logs all go with the
        // folder.
        Directory.Delete(folder, true);
        }

    /// <summary>
    /// Runs DeployRules in the test's folder and returns its exit code and what it printed.
    /// </summary>
    private (int Code, string Output)
    Run (params string[] args)
        {
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
        // The test expects DeployRules.dll to sit in its own output folder, which
        // AppContext.BaseDirectory names.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DeployRules.dll"));
        foreach (string arg in args)
            {
            start.ArgumentList.Add(arg);
            }
        // The deployment driver reads this variable, so every run in one test shares store.xml in
        // the test folder and never touches RuleStore.xml elsewhere.
        start.Environment["RULE_STORE_PATH"] = Path.Combine(folder, "store.xml");
        using Process process = Process.Start(start);
        // Output is read to the end before waiting, because waiting first could block for good
        // once the redirected pipe's buffer fills.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
        }

    /// <summary>
    /// Writes a BRL file into the test's folder holding one vocabulary and one policy, both 1.0.
    /// </summary>
    private void
    WriteBrl (string file, string vocabulary, string policy)
        {
        // The store matches elements by local name and reads versions from the version child, so
        // this shape is what it expects. The inner child elements let an export be checked for
        // content copied as read.
        File.WriteAllText(Path.Combine(folder, file),
            "<brl xmlns='http://schemas.microsoft.com/businessruleslanguage/2002'>" +
            $"<vocabulary name='{vocabulary}'><version major='1' minor='0'/><vocabularydefinition name='Amount'/></vocabulary>" +
            $"<ruleset name='{policy}'><version major='1' minor='0'/><rule name='Approve'/></ruleset></brl>");
        }

    [Fact]
    public void
    HelpIsShownWithNoArgumentsAndWithQuestionMark ()
        {
        // The first set of arguments is empty and the second is /?, and both must print the help
        // with exit code 0.
        foreach (string[] args in new[] { new string[0], new[] { "/?" } })
            {
            (int code, string output) = Run(args);
            Assert.Equal(0, code);
            Assert.Contains("Syntax for importing rules from BRL files", output);
            }
        }

    [Fact]
    public void
    ImportAddsEveryFileAndPublishesOnlyWithP ()
        {
        WriteBrl("a.xml", "VocA", "PolA");
        WriteBrl("b.xml", "VocB", "PolB");
        (int code, string output) = Run("/i", "a.xml", "b.xml");
        Assert.Equal(0, code);
        Assert.DoesNotContain("Publishing", output);
        Assert.EndsWith("Processing complete", output.TrimEnd());
        // A bare /p and /v with no names exports every policy and vocabulary in the store.
        Assert.Equal(0, Run("/e", "/p", "/v", "out.xml").Code);
        string exported = File.ReadAllText(Path.Combine(folder, "out.xml"));
        foreach (string name in new[] { "VocA", "PolA", "VocB", "PolB" })
            {
            Assert.Contains($"name=\"{name}\"", exported);
            }
        // Without /p the import leaves PolA unpublished, and the rule store refuses to deploy an
        // unpublished policy, so deploy must fail with 255.
        Assert.Equal(255, Run("/d", "/p:PolA").Code);

        // The store refuses a name and version it already holds, so it is deleted before importing
        // the same files again, this time with /p.
        File.Delete(Path.Combine(folder, "store.xml"));
        output = Run("/i", "a.xml", "b.xml", "/p").Output;
        Assert.Contains("Publishing vocabulary", output);
        Assert.Contains("Publishing policy", output);
        Assert.Equal(0, Run("/d", "/p:PolA", "/p:PolB").Code);
        }

    [Fact]
    public void
    ImportWithDDeploysThePolicy ()
        {
        WriteBrl("rules.xml", "Voc", "Pol");
        Assert.Contains("Deploying policy", Run("/i", "rules.xml", "/d").Output);
        Assert.Contains("Undeploying the policy Pol.1.0", Run("/u", "/p:Pol").Output);
        }

    [Fact]
    public void
    ExportWritesTheNamedItemsOrAllOfThem ()
        {
        WriteBrl("a.xml", "VocA", "PolA");
        WriteBrl("b.xml", "VocB", "PolB");
        Run("/i", "a.xml", "b.xml");
        Assert.Equal(0, Run("/e", "/p:PolA", "/v:VocB", "named.xml").Code);
        string named = File.ReadAllText(Path.Combine(folder, "named.xml"));
        Assert.Contains("name=\"PolA\"", named);
        Assert.Contains("name=\"VocB\"", named);
        Assert.DoesNotContain("VocA", named);
        Assert.DoesNotContain("PolB", named);

        Assert.Equal(0, Run("/e", "/p", "/v", "all.xml").Code);
        string all = File.ReadAllText(Path.Combine(folder, "all.xml"));
        Assert.Contains("name=\"PolB\"", all);
        Assert.Contains("name=\"VocA\"", all);
        Assert.Contains("<rule name=\"Approve\" />", all);
        }

    [Fact]
    public void
    DeployDeploysEveryNamedPolicy ()
        {
        WriteBrl("a.xml", "VocA", "PolA");
        WriteBrl("b.xml", "VocB", "PolB");
        Run("/i", "a.xml", "b.xml", "/p");
        Assert.Equal(0, Run("/d", "/p:PolA.1.0", "/p:PolB.1.0").Code);
        string output = Run("/u", "/p:PolA", "/p:PolB").Output;
        Assert.Contains("Undeploying the policy PolA.1.0", output);
        Assert.Contains("Undeploying the policy PolB.1.0", output);
        }

    [Fact]
    public void
    UndeployUndeploysAndWithRRemoves ()
        {
        WriteBrl("rules.xml", "Voc", "Pol");
        // The import is given /d, so Pol is deployed here and the /u that follows has a deployed
        // policy to undeploy.
        Run("/i", "rules.xml", "/d");
        Assert.Contains("Undeploying the policy Pol.1.0", Run("/u", "/p:Pol").Output);
        (int code, string output) = Run("/u", "/p:Pol", "/r");
        Assert.Equal(0, code);
        Assert.Contains("Policy: Pol is not in deployed state", output);
        Assert.Contains("Removing the policy Pol.1.0", output);
        // After the removal, an export that names Pol must report that it cannot find it.
        Assert.Contains("Could not find the policy Pol", Run("/e", "/p:Pol", "out.xml").Output);
        }

    [Fact]
    public void
    RemoveRemovesPoliciesAndVocabularies ()
        {
        WriteBrl("rules.xml", "Voc", "Pol");
        Run("/i", "rules.xml");
        Assert.Equal(0, Run("/r", "/p:Pol", "/v:Voc").Code);
        string output = Run("/e", "/p:Pol", "/v:Voc", "out.xml").Output;
        Assert.Contains("Could not find the policy Pol", output);
        Assert.Contains("Could not find the vocabulary Voc", output);
        }

    [Fact]
    public void
    LogFileGetsTheTitleAndTheMessages ()
        {
        WriteBrl("rules.xml", "Voc", "Pol");
        Run("/i", "rules.xml", "/l:Run.log");
        string log = File.ReadAllText(Path.Combine(folder, "Run.log"));
        Assert.Contains("Rule Deployment Tool v1.0", log);
        Assert.Contains("Policy name: Pol", log);
        Assert.Contains("Processing complete", log);
        }

    /// <summary>
    /// Each case lists the expected message and then the arguments. In every case the program must
    /// exit with 255 and leave out the closing message.
    /// </summary>
    [Theory]
    [InlineData("Both import and export flags cannot be specified", "/i", "/e", "rules.xml")]
    [InlineData("Specify at least one of the Import", "/p", "rules.xml")]
    [InlineData("The missing.xml BRL file does not exist.", "/i", "missing.xml")]
    [InlineData("The none*.xml BRL files do not exist.", "/i", "./none*.xml")]
    [InlineData("Log file already specified.", "/i", "rules.xml", "/l:a.log", "/l:b.log")]
    [InlineData("Could not find the policy NoSuchPolicy", "/e", "/p:NoSuchPolicy", "out.xml")]
    [InlineData("Use /P or/and /V flags", "/e", "out.xml")]
    public void
    BadCommandsFailWithAMessage (string message, params string[] args)
        {
        // rules.xml exists in every case, so only missing.xml and the none*.xml pattern name files
        // that are not there.
        WriteBrl("rules.xml", "Voc", "Pol");
        (int code, string output) = Run(args);
        Assert.Equal(255, code);
        Assert.Contains(message, output);
        Assert.DoesNotContain("Processing complete", output);
        }

    [Fact]
    public void
    PolicyNamesAreSplitFromTheirVersion ()
        {
        // No store or BRL file is written here, so only the printed name and version are checked
        // and not the exit code. For example, /p:A.B.7 is expected to print A.B.1.7, and /p:Pol.2
        // to print Pol.2.1.0.
        Assert.Contains("Deploying the policy A.B.1.7", Run("/d", "/p:A.B.7").Output);
        Assert.Contains("Deploying the policy Pol.2.1.0", Run("/d", "/p:Pol.2").Output);
        }
    }
}
