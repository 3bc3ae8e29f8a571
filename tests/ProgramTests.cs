/*
 * Runs the built program under mono as a child process and checks its command-line switches from
 * outside: exit codes of the self-checks, the size of the preview image, the per-check statuses in
 * the JSON report that a scan writes from a machine description, and the exit code, message and
 * missing report when PowerShell is denied. Run captures the exit code, stdout and stderr, and
 * every output file goes in its own fresh temporary folder. Parallel test runs are turned off,
 * since the toolbox tests change the process-wide current directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The program's switches, started as a user starts them: mono BriviLio.exe ... from stubs/.
public class ProgramTests
{
    /// <summary>
    /// The executable is expected beside the test assembly, in the same output folder.
    /// </summary>
    internal static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BriviLio.exe");
    internal static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);

    static string FindStubs(string dir)
    {
        // Climbs one parent at a time until a folder holding stubs is found; the trailing slash is
        // trimmed because GetDirectoryName of a path ending in a slash returns that same folder
        // rather than its parent.
        return Directory.Exists(Path.Combine(dir, "stubs")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/')));
    }

    static string Temp(string name)
    {
        // A new GUID folder for every call, so runs never share a file and a report left by an
        // earlier run cannot make File.Exists pass.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
    }

    static Tuple<int, string, string> Run(string workingDirectory, string machine, params string[] args)
    {
        var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workingDirectory };
        // Without a machine file the child inherits the test process's environment unchanged.
        if(machine != null) info.EnvironmentVariables["WORKBENCH_MACHINE"] = machine;
        using(var p = Process.Start(info))
        {
            // Stdout is read asynchronously while stderr is drained, so a child that fills one
            // pipe cannot block while the other is being read.
            var output = p.StandardOutput.ReadToEndAsync();
            string error = p.StandardError.ReadToEnd();
            // Waits at most 120000 ms, two minutes; a hung child fails the test instead of
            // stalling it.
            Assert.True(p.WaitForExit(120000));
            return Tuple.Create(p.ExitCode, output.Result, error);
        }
    }

    [Theory]
    [InlineData("--technician-test")]
    [InlineData("--self-test")]
    [InlineData("--brand-ui-test")]
    public void SelfCheckSwitchHolds(string check)
    {
        var run = Run(Stubs, null, check);
        Assert.True(run.Item1 == 0, check + " exited " + run.Item1 + run.Item3);
    }

    [Fact]
    public void PreviewSavesAPictureOfTheWindow()
    {
        string png = Temp("preview.png");
        Assert.Equal(0, Run(Stubs, null, "--preview", png).Item1);
        // The image is disposed inside the using block, which releases the file that
        // Image.FromFile keeps open.
        using(var picture = Image.FromFile(png)) Assert.Equal(new Size(1000, 760), picture.Size);
    }

    static Dictionary<string, string> Scan(string description)
    {
        string machine = Temp("machine.json"), report = Temp("report.json");
        File.WriteAllText(machine, description);
        var run = Run(Stubs, machine, "--scan", report);
        Assert.True(run.Item1 == 0, run.Item3);
        var statuses = new Dictionary<string, string>();
        var json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(report));
        // JavaScriptSerializer returns JSON arrays as a non-generic collection, so it is
        // enumerated through IEnumerable and each element is cast to a dictionary; entries become
        // id to "status evidence".
        foreach(Dictionary<string, object> check in (System.Collections.IEnumerable)json["checks"])
            statuses[(string)check["id"]] = check["status"] + " " + check["evidence"];
        return statuses;
    }

    [Fact]
    public void ScanGradesTheMachineDescription()
    {
        // Of the two devices only Wi-Fi has a nonzero error code, so the expected evidence reads
        // "1 device".
        var failing = Scan("{ \"PhysicalDisk\": [{ \"FriendlyName\": \"HDD\", \"HealthStatus\": \"Unhealthy\", \"OperationalStatus\": \"Predictive Failure\" }]," +
            " \"Win32_PnPEntity\": [{ \"Name\": \"Wi-Fi\", \"ConfigManagerErrorCode\": 43 }, { \"Name\": \"Disk\", \"ConfigManagerErrorCode\": 0 }] }");
        Assert.StartsWith("critical ", failing["disk-health"]);
        Assert.StartsWith("warning 1 device", failing["device-errors"]);
        // An empty description has no PhysicalDisk list, and disk health is expected to be graded
        // unknown.
        var noStorage = Scan("{}");
        Assert.StartsWith("unknown Unavailable", noStorage["disk-health"]);
    }

    // A folder whose WindowsPowerShell/v1.0/powershell.exe fails as PowerShell does when access is denied.
    internal static string FailingShell()
    {
        string shell = Temp("WindowsPowerShell/v1.0/powershell.exe");
        // Temp creates only the GUID folder, so the nested WindowsPowerShell/v1.0 folders are made
        // here.
        Directory.CreateDirectory(Path.GetDirectoryName(shell));
        File.WriteAllText(shell, "#!/bin/sh\necho 'Access is denied.' >&2\nexit 5\n");
        // Waits for chmod so the script is executable before anything tries to start it.
        Process.Start("chmod", "+x " + shell).WaitForExit();
        // Three levels up from the script is the GUID folder, which callers use as the working
        // directory.
        return Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(shell)));
    }

    [Fact]
    public void FailedScanExitsOneWithItsMessageAndWritesNothing()
    {
        string report = Temp("report.json");
        var run = Run(FailingShell(), null, "--scan", report);
        Assert.Equal(1, run.Item1);
        Assert.Contains("Scan failed. Access is denied.", run.Item3);
        // A failed scan must leave no report file behind.
        Assert.False(File.Exists(report));
    }
}
