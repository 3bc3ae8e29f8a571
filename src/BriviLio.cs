/*
 * Builds a Windows Forms diagnostics window that runs an embedded PowerShell scan script, shows
 * its JSON output, and lets the user save it or turn it into a plain-text technician report.
 * InitTools rebuilds the form into three tabs: the scan controls, a list of fixed repair and
 * inspection tools, and per-brand symptom guides loaded from an embedded JSON catalog. Scans and
 * tools run on BackgroundWorker threads in separate powershell.exe processes. The shared report,
 * toolBusy and scan.Enabled state keep a scan and a tool from overlapping, and the system-file
 * repair reads the stored report before it may start. Main also offers command-line modes that run
 * self-tests, render a preview image or write a scan to a file without showing the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using System.Web.Script.Serialization;
using System.ComponentModel;
using System.Collections.Generic;

/// <summary>
/// Holds both the flat scan screen built in the constructor and the tabbed workbench that InitTools
/// adds afterwards; Main, the preview mode and TestBrandUI each call InitTools right after
/// construction.
/// </summary>
class BriviLio : Form
{
    TextBox output = new TextBox();
    Button scan = new Button();
    Button save = new Button();
    Button dns = new Button();
    Button repair = new Button();
    Label status = new Label();
    /// <summary>
    /// Raw JSON text of the last successful scan, or null before any scan and after a failed one;
    /// saving, the technician report and the system-file repair gate all read it.
    /// </summary>
    string report = null;
    /// <summary>
    /// True from the moment a tool process is launched until its worker's completion handler runs;
    /// while set it blocks rescans, new tools and closing the form.
    /// </summary>
    bool toolBusy = false;
    /// <summary>
    /// Workbench controls created in InitTools; they stay null until it runs, so StartTool and the
    /// brand-tab handlers depend on InitTools having been called.
    /// </summary>
    ListBox toolList; TextBox toolInfo; TextBox toolResult; Button runTool; Button exportLog;
    /// <summary>
    /// Path of the log from the last finished tool, set only when that file existed after the
    /// process exited, otherwise null.
    /// </summary>
    string lastLog;

    public BriviLio()
    {
        Text = "ZenvoRio | Windows Diagnostics";
        Width = 850;
        Height = 660;
        MinimumSize = new Size(680, 580);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10f);

        var title = new Label()
        {
            Text = "Diagnose with evidence. Repair with consent.",
            Font = new Font("Segoe UI", 18f, FontStyle.Bold),
            AutoSize = true,
            Left = 22,
            Top = 20
        };
        Controls.Add(title);

        var intro = new Label()
        {
            Text = "Scans this Windows computer only. A USB cable does not expose another PC's internals.\n" +
                   "The scan reads diagnostic information; reports stay local until you export them.",
            Left = 22,
            Top = 66,
            Width = 790,
            Height = 55
        };
        Controls.Add(intro);

        scan.Text = "Scan this computer";
        scan.SetBounds(22, 130, 195, 40);
        save.Text = "Save JSON report";
        save.SetBounds(232, 130, 175, 40);
        // Saving stays disabled until StartScan succeeds, because report is null until then.
        save.Enabled = false;
        dns.Text = "Flush DNS cache...";
        dns.SetBounds(422, 130, 175, 40);
        repair.Text = "Repair Windows files...";
        repair.SetBounds(612, 130, 195, 40);
        Controls.AddRange(new Control[] { scan, save, dns, repair });

        status.SetBounds(22, 181, 780, 28);
        status.Text = "Ready. Scan does not prove every hardware component is healthy.";
        Controls.Add(status);

        output.SetBounds(22, 215, 785, 340);
        output.Multiline = true;
        output.ScrollBars = ScrollBars.Both;
        output.ReadOnly = true;
        output.Font = new Font("Consolas", 9f);
        // Anchored on all four sides so the output box grows and shrinks with the window.
        output.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        Controls.Add(output);

        var safety = new Label()
        {
            Text = "Unsigned first release. Review the included source before use. Do not bypass Windows security warnings.\n" +
                   "Hardware damage needs a qualified technician. Firmware, partitions and drivers are not changed automatically.",
            Left = 22,
            Top = 565,
            Width = 790,
            Height = 55,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        Controls.Add(safety);

        scan.Click += (s, e) => StartScan();

        save.Click += (s, e) =>
        {
            using(var d = new SaveFileDialog())
            {
                d.Filter = "JSON report|*.json";
                d.FileName = "workbench-diagnostic-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json";
                if(d.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // Written as UTF-8 without a byte-order mark; report is non-null here
                        // because the button is enabled only after a successful scan.
                        File.WriteAllText(d.FileName, report, new UTF8Encoding(false));
                        status.Text = "Report saved locally. Import it at repair-portal.example/diagnostics.html.";
                    }
                    catch(Exception ex)
                    {
                        // Write failures such as denied access are shown in a message box and
                        // leave report unchanged.
                        MessageBox.Show(ex.Message, "Save failed");
                    }
                }
            }
        };

        dns.Click += (s, e) =>
        {
            if(MessageBox.Show("Flush the Windows DNS resolver cache?\n\n" +
                "This may help stale name-resolution entries. It does not repair a router, ISP outage or broken hardware. Run a new scan and test the original website afterwards.",
                "Approve DNS cache repair", MessageBoxButtons.YesNo, MessageBoxIcon.Question)==DialogResult.Yes)
                RunRepair("& ipconfig.exe /flushdns; Write-Host 'Exit code:' $LASTEXITCODE; Read-Host 'Press Enter to close'", false);
        };

        repair.Click += (s, e) =>
        {
            if(MessageBox.Show("Run Microsoft's DISM image repair followed by System File Checker?\n\n" +
                "This changes Windows system files and requires administrator approval. Save your work and confirm your backups first. It can take a long time and need internet. Do not use it as a substitute for diagnosing a failing disk.\n\n" +
                "Proceed?", "Approve Windows system repair", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation)==DialogResult.Yes)
                RunRepair("& DISM.exe /Online /Cleanup-Image /RestoreHealth; if ($LASTEXITCODE -eq 0) { & sfc.exe /scannow } else { Write-Host 'DISM failed. SFC was not started.' }; Read-Host 'Read the result above. Press Enter to close'", true);
        };
    }

    /// <summary>
    /// Expects top-level keys generatedAt, system and checks, and each check needs id, status,
    /// evidence and data; a missing key throws from the dictionary indexer. With the
    /// --technician-test input, its single check produces "[unknown] disk-health", then
    /// "Unavailable", then "Raw evidence: {}".
    /// </summary>
    static string TechnicianReport(string json)
    {
        var ser = new JavaScriptSerializer();
        var report = ser.Deserialize<Dictionary<string, object>>(json);
        var text = new StringBuilder();
        text.AppendLine("ZENVORIO | TECHNICIAN EVIDENCE REPORT");
        text.AppendLine("Collected: " + report["generatedAt"]);
        // The nested system object is serialized back to JSON so it fits on one line.
        text.AppendLine("System: " + ser.Serialize(report["system"]));
        // Underscore lines are blanks for a technician to fill in by hand after printing or
        // editing the text.
        text.AppendLine("Symptom / owner approval / backup status: ______________________");
        text.AppendLine("Evidence below is observed telemetry, not a guaranteed root cause.");
        // JavaScriptSerializer returns a JSON array as an enumerable collection and each JSON
        // object as a string-keyed dictionary, hence the IEnumerable cast and the Dictionary
        // element type.
        foreach(Dictionary<string, object> check in (System.Collections.IEnumerable)report["checks"])
        {
            text.AppendLine("\r\n[" + check["status"] + "] " + check["id"]);
            text.AppendLine(check["evidence"].ToString());
            text.AppendLine("Raw evidence: " + ser.Serialize(check["data"]));
        }
        text.AppendLine("\r\nOEM diagnostic code / model-specific test: ____________________");
        text.AppendLine("Confirmed fault and supporting test: _________________________");
        text.AppendLine("Repair performed / action log path: __________________________");
        text.AppendLine("Original symptom retest / remaining faults: __________________");
        text.AppendLine("Unavailable checks need follow-up. Review before sharing; event/device metadata can identify this system.");
        return text.ToString();
    }

    /// <summary>
    /// Reads the scan script from the manifest resource named exactly "scan.ps1" and returns its
    /// whole text.
    /// </summary>
    static string Script()
    {
        using(var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("scan.ps1"))
        using(var reader = new StreamReader(stream)) return reader.ReadToEnd();
    }

    /// <summary>
    /// Builds the full path to Windows PowerShell under the system folder, so a powershell.exe
    /// found earlier on PATH is not used.
    /// </summary>
    static string Powershell()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe");
    }

    /// <summary>
    /// Runs the scan script synchronously and returns its trimmed standard output. StartScan calls
    /// it on a worker thread, and the --scan mode calls it directly.
    /// </summary>
    static string Scan()
    {
        using(var p = new Process())
        {
            // -EncodedCommand takes Base64 of UTF-16LE text, which is why Encoding.Unicode is
            // used; the script never needs quoting on the command line. -NonInteractive makes any
            // prompt fail instead of waiting.
            p.StartInfo = new ProcessStartInfo(Powershell(),
                "-NoProfile -NonInteractive -EncodedCommand " +
                Convert.ToBase64String(Encoding.Unicode.GetBytes(Script())))
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            p.Start();
            // Both streams are drained asynchronously before waiting; waiting first and reading
            // later could stall the child once a pipe buffer fills.
            var outputTask = p.StandardOutput.ReadToEndAsync();
            var errorTask = p.StandardError.ReadToEndAsync();
            // 90000 ms is 90 seconds, matching the wait announced in StartScan's status text.
            if(!p.WaitForExit(90000))
            {
                // Kill can throw if the process exits in the meantime; that is ignored so the
                // timeout message is still raised.
                try { p.Kill(); } catch {}
                throw new Exception("The scan exceeded 90 seconds. No repair was performed.");
            }
            string output = outputTask.Result, error = errorTask.Result;
            // A zero exit code with blank output also counts as failure, so callers never receive
            // an empty report.
            if(p.ExitCode!=0 || string.IsNullOrWhiteSpace(output))
                throw new Exception("Scan failed. " + error);
            return output.Trim();
        }
    }

    /// <summary>
    /// Disables scan and save, then runs Scan on a BackgroundWorker. RunWorkerCompleted is raised
    /// on the UI thread because the worker is started from it, so controls can be changed there. A
    /// disabled scan button also acts as the "scan running" signal that StartTool and the brand
    /// tabs check.
    /// </summary>
    void StartScan()
    {
        scan.Enabled = false;
        save.Enabled = false;
        status.Text = "Reading diagnostic information. This can take up to 90 seconds...";
        var worker = new BackgroundWorker();
        worker.DoWork += (sender, args) => { args.Result = Scan(); };
        worker.RunWorkerCompleted += (sender, args) =>
        {
            scan.Enabled = true;
            // An exception from Scan arrives as args.Error; report is cleared so JSON from an
            // earlier scan can't be saved or used to pass the system-file repair gate.
            if(args.Error != null)
            {
                report = null;
                status.Text = "Scan could not complete.";
                output.Text = args.Error.Message;
                return;
            }
            // On success the raw JSON is both displayed and kept for saving, the technician report
            // and later checks.
            report = (string)args.Result;
            output.Text = report;
            save.Enabled = true;
            status.Text = "Scan complete. Save and import the report for explained findings; unknown checks need follow-up.";
        };
        worker.RunWorkerAsync();
    }

    /// <summary>
    /// Opens a visible PowerShell window running the command and returns at once, without waiting
    /// for or reading its result; the status text reports only that the process opened.
    /// </summary>
    void RunRepair(string command, bool elevated)
    {
        try
        {
            var startInfo = new ProcessStartInfo(Powershell(),
                "-NoProfile -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command)))
            { UseShellExecute = true };
            if(elevated) startInfo.Verb = "runas";
            // If the user declines the elevation prompt, Process.Start throws and the catch below
            // reports it.
            Process.Start(startInfo);
            status.Text = "Repair process opened. Read its actual result, test the symptom, then scan again.";
        }
        catch(Exception ex)
        {
            MessageBox.Show("Repair did not start: " + ex.Message);
        }
    }

    /// <summary>
    /// Windows Forms and its common dialogs require a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Checks that TechnicianReport keeps the evidence text and the fill-in lines; exit code 0
        // on success, 20 otherwise.
        if(args.Length == 1 && args[0] == "--technician-test")
        {
            string r = TechnicianReport("{\"generatedAt\":\"2026-10-11\",\"system\":{\"model\":\"Test\"},\"checks\":[{\"id\":\"disk-health\",\"status\":\"unknown\",\"evidence\":\"Unavailable\",\"data\":{}}]}");
            return r.Contains("Unavailable") && r.Contains("Confirmed fault") ? 0 : 20;
        }
        // --self-test returns 0, 1 or 2 from the tool checks, or 3 to 6 from the brand catalog
        // checks.
        if(args.Length == 1 && args[0] == "--self-test") return TestTools();
        if(args.Length == 1 && args[0] == "--brand-ui-test") return TestBrandUI();
        // --preview draws the workbench with its third tab selected into the image file named by
        // args[1]. Controls[0] is the TabControl only because InitTools moves every other control
        // into the first tab.
        if(args.Length == 2 && args[0] == "--preview")
        {
            Application.EnableVisualStyles();
            using(var form = new BriviLio())
            {
                form.InitTools(); form.Show();
                ((TabControl)form.Controls[0]).SelectedIndex = 2;
                // DoEvents lets pending layout and paint messages run before the form is drawn
                // into the bitmap.
                Application.DoEvents();
                using(var bmp = new Bitmap(form.Width, form.Height)){ form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height)); bmp.Save(args[1]); }
                form.Close();
            }
            return 0;
        }
        // --scan writes the scan JSON to args[1] without any window; errors go to standard error
        // with exit code 1.
        if(args.Length == 2 && args[0] == "--scan")
        {
            try { File.WriteAllText(args[1], Scan(), new UTF8Encoding(false)); return 0; }
            catch(Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // InitTools runs before Application.Run, so the window appears already in its tabbed form.
        var window = new BriviLio();
        window.InitTools();
        Application.Run(window);
        return 0;
    }

    /// <summary>
    /// Fixed description of one workbench action. Command is a PowerShell fragment that StartTool
    /// wraps and runs, Admin chooses elevation, and Link is opened by the guide button.
    /// </summary>
    class Tool
    {
        public string Name, Kind, Detail, Command, Link; public bool Admin;
        public Tool(string name,string kind,string detail,string command,bool admin,string link){Name=name;Kind=kind;Detail=detail;Command=command;Admin=admin;Link=link;}
        /// <summary>
        /// This text is what the tool ListBox and each brand tab's ComboBox display.
        /// </summary>
        public override string ToString(){return Name+"  ·  "+Kind;}
    }

    /// <summary>
    /// Lower-case property names match the keys in the embedded catalog JSON, which
    /// JavaScriptSerializer maps by name.
    /// </summary>
    public class BrandCatalog { public int version { get; set; } public BrandDefinition[] brands { get; set; } public ProblemDefinition[] problems { get; set; } }
    public class BrandDefinition { public string id { get; set; } public string name { get; set; } public string platform { get; set; } public string models { get; set; } public string oem { get; set; } public string url { get; set; } public string diagnostics { get; set; } public string precaution { get; set; } }
    /// <summary>
    /// tools holds zero-based indices into the Tools array, so reordering that array changes which
    /// tools each problem offers; TestBrands checks that every index is in range.
    /// </summary>
    public class ProblemDefinition { public string id { get; set; } public string title { get; set; } public string causes { get; set; } public string diagnose { get; set; } public string repair { get; set; } public string retest { get; set; } public int[] tools { get; set; } public bool hardware { get; set; } }

    // Conservative reversible/inspection actions. No blind chkdsk /f,
    // bootrec, format or registry mutation is exposed.
    static readonly Tool[] Tools = new Tool[]{
new Tool("Check Windows image","Diagnostic",
 "Runs DISM /ScanHealth. Administrator access required. This does not repair corruption. Retest: review DISM output before choosing RestoreHealth.",
 "& DISM.exe /Online /Cleanup-Image /ScanHealth; $global:toolExit=$LASTEXITCODE", true,
 "https://learn.microsoft.com/windows-hardware/manufacture/desktop/repair-a-windows-image"),
new Tool("Repair Windows system files","Repair",
 "Runs DISM RestoreHealth, then SFC only if DISM succeeds. Save work and verify backups. May need internet and take a long time. Avoid repairs on failing storage until data is protected. Retest: read output, restart manually if requested, repeat the faulty task and scan again.",
 "& DISM.exe /Online /Cleanup-Image /RestoreHealth; $global:toolExit=$LASTEXITCODE; if ($global:toolExit -eq 0) { & sfc.exe /scannow; $global:toolExit=$LASTEXITCODE } else { Write-Output 'DISM did not succeed; SFC was not started.' }",
 true, "https://learn.microsoft.com/windows-server/administration/windows-commands/sfc"),
new Tool("Flush DNS resolver cache","Repair",
 "Clears locally cached DNS entries. Does not change DNS servers, router settings or Wi-Fi passwords. Retest the original website; this does not prove the network is repaired.",
 "& ipconfig.exe /flushdns; $global:toolExit=$LASTEXITCODE", true,
 "https://learn.microsoft.com/windows-server/administration/windows-commands/ipconfig"),
new Tool("Reset Winsock catalog","Repair",
 "Changes Windows networking configuration. May affect VPN/security networking software and needs a restart. Use only on the affected local PC; do not use during remote support. No automatic restart. Retest after a user-controlled restart.",
 "& netsh.exe winsock reset; $global:toolExit=$LASTEXITCODE", true,
 "https://learn.microsoft.com/windows-server/administration/windows-commands/netsh-winsock"),
new Tool("Restart Print Spooler","Repair",
 "Temporarily interrupts printing on this PC. Restarts the existing service without deleting queued jobs. Retest with a test page. Driver and printer faults need further diagnosis.",
 "$ErrorActionPreference='Stop'; Restart-Service -Name Spooler -ErrorAction Stop; $svc=Get-Service -Name Spooler; $svc | Format-Table Name,Status; if ($svc.Status -ne 'Running') { throw 'Spooler did not reach Running state.' }; $global:toolExit=0", true,
 "https://support.microsoft.com/en-us/support/get-help/windows-troubleshooters"),
new Tool("Microsoft Defender quick scan","Diagnostic",
 "Requests a real quick malware scan if Defender is available. Can take time. A quick scan cannot rule out all malware. Retest: review Windows Security Protection history. Another antivirus or policy may prevent this tool.",
 "$ErrorActionPreference='Stop'; Start-MpScan -ScanType QuickScan -ErrorAction Stop; Get-MpComputerStatus | Select-Object QuickScanStartTime,QuickScanEndTime,AntivirusEnabled | Format-List; $global:toolExit=0", true,
 "https://learn.microsoft.com/powershell/module/defender/start-mpscan"),
new Tool("Repair an installed application","Guided settings",
 "Opens installed-app settings. Select the affected app and use Repair where offered. Reset can delete app data: back up and review its own confirmation before proceeding. No app is changed by this button.",
 "Start-Process 'ms-settings:appsfeatures'; $global:toolExit=0", false,
 "https://support.microsoft.com/en-us/support/get-help/windows-troubleshooters"),
new Tool("Windows Update","Guided settings",
 "Opens Windows Update. Check failed updates, error codes and official troubleshooting. Installing updates is a separate user action and may require a restart.",
 "Start-Process 'ms-settings:windowsupdate'; $global:toolExit=0", false,
 "https://support.microsoft.com/en-us/support/get-help/windows-troubleshooters"),
new Tool("Storage and cleanup","Guided settings",
 "Opens storage settings. Review files and backups before choosing cleanup. This tool does not delete files. For unhealthy disks, protect data and seek hardware diagnosis.",
 "Start-Process 'ms-settings:storagesense'; $global:toolExit=0", false,
 "https://support.microsoft.com/en-us/support/get-help/windows-troubleshooters"),
new Tool("Device Manager","Diagnostic console",
 "Opens Device Manager. Inspect errors and exact device models. No driver is installed or removed automatically. Use matching official vendor drivers; retest the original device function.",
 "Start-Process 'devmgmt.msc'; $global:toolExit=0", false,
 "https://learn.microsoft.com/windows-hardware/drivers/install/device-manager"),
new Tool("Startup applications","Guided settings",
 "Opens startup settings to inspect slow-startup contributors. Disable only owner-approved items after understanding their purpose. This button does not alter startup entries.",
 "Start-Process 'ms-settings:startupapps'; $global:toolExit=0", false,
 "https://support.microsoft.com/en-us/support/get-help/windows-troubleshooters"),
new Tool("Reliability history","Diagnostic console",
 "Opens Windows reliability history to inspect crashes and failed updates. Events are clues, not a proven hardware verdict. History may contain private app names; do not share without review.",
 "Start-Process 'perfmon.exe' -ArgumentList '/rel'; $global:toolExit=0", false,
 "https://support.microsoft.com/en-us/support/get-help/windows-troubleshooters"),
    };

    /// <summary>
    /// Moves the constructor's controls into a first tab and adds the repair-tool tab and the brand
    /// tabs; it also enlarges the window and hooks the closing guard.
    /// </summary>
    public void InitTools()
    {
        Width = 1000; Height = 760; MinimumSize = new Size(900, 700);
        Text = "ZenvoRio | Windows Repair Workbench";
        var tabs = new TabControl() { Dock = DockStyle.Fill };
        var first = new TabPage("1 · Scan & report");
        var second = new TabPage("2 · Repair tools & retest");
        // Always takes Controls[0], because each Remove shifts the rest down. Once all are moved,
        // the TabControl added next is the form's only control, which the preview mode and
        // TestBrandUI rely on.
        while(Controls.Count>0){var c=Controls[0];Controls.Remove(c);first.Controls.Add(c);}
        tabs.TabPages.AddRange(new TabPage[]{first,second}); Controls.Add(tabs);
        // The standalone DNS and repair buttons are hidden because the same actions are in the
        // tool list; the toolbox button takes the DNS button's position.
        dns.Visible=false;repair.Visible=false;
        var next=new Button{Text="Open repair toolbox",Left=422,Top=130,Width=240,Height=40};first.Controls.Add(next);next.Click+=(s,e)=>tabs.SelectedIndex=1;
        var technician=new Button{Text="Save technician report",Left=675,Top=130,Width=260,Height=40};first.Controls.Add(technician);
        // TechnicianReport runs inside the try, so a report that fails to parse is shown in the
        // same error box as a failed write.
        technician.Click+=(s,e)=>{if(report==null){MessageBox.Show("Scan this computer first.");return;}using(var d=new SaveFileDialog{Filter="Technician evidence report|*.txt",FileName="workbench-technician-report.txt"}){if(d.ShowDialog()==DialogResult.OK){try{File.WriteAllText(d.FileName,TechnicianReport(report),new UTF8Encoding(false));}catch(Exception ex){MessageBox.Show(ex.Message,"Report export failed");}}}};
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Padding=new Padding(18)};
        // The tool list gets a fixed 285-pixel column, and the details side takes the rest.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,285));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        second.Controls.Add(layout);
        toolList=new ListBox{HorizontalScrollbar=true,Dock=DockStyle.Fill,Font=new Font("Segoe UI",10)};
        // List order equals Tools order, so the list's SelectedIndex is the array index.
        toolList.Items.AddRange(Tools);
        layout.Controls.Add(toolList,0,0);
        var right=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=5,ColumnCount=1,Padding=new Padding(15,0,0,0)};
        // Rows from top: heading, tool description, action buttons, result text (the only row that
        // stretches), then log and rescan buttons.
        right.RowStyles.Add(new RowStyle(SizeType.Absolute,42));right.RowStyles.Add(new RowStyle(SizeType.Absolute,180));
        right.RowStyles.Add(new RowStyle(SizeType.Absolute,50));right.RowStyles.Add(new RowStyle(SizeType.Percent,100));right.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
        layout.Controls.Add(right,1,0);
        right.Controls.Add(new Label{Text="Choose a tool. Review. Confirm. Retest.",Font=new Font("Segoe UI",15,FontStyle.Bold),Dock=DockStyle.Fill},0,0);
        toolInfo=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,BackColor=Color.White};right.Controls.Add(toolInfo,0,1);
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill};runTool=new Button{Text="Review & start",Width=145,Height=35};var guide=new Button{Text="Official guide",Width=125,Height=35};buttons.Controls.AddRange(new Control[]{runTool,guide});right.Controls.Add(buttons,0,2);
        toolResult=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Both,Font=new Font("Consolas",9)};right.Controls.Add(toolResult,0,3);
        var result=new FlowLayoutPanel{Dock=DockStyle.Fill};exportLog=new Button{Text="Save action log",Enabled=false,Width=140,Height=35};var rescan=new Button{Text="Rescan this PC",Width=140,Height=35};result.Controls.AddRange(new Control[]{exportLog,rescan});right.Controls.Add(result,0,4);
        // Shows the kind, the detail and the exact command fragment that StartTool will wrap and
        // run.
        toolList.SelectedIndexChanged+=(s,e)=>{Tool t=Selected();toolInfo.Text=t.Kind+"\r\n\r\n"+t.Detail+"\r\n\r\nCommand:\r\n"+t.Command;};
        // Setting index 0 fires SelectedIndexChanged, so the description is filled at once and
        // Selected() has an item from here on.
        toolList.SelectedIndex=0;
        guide.Click+=(s,e)=>{try{Process.Start(Selected().Link);}catch(Exception ex){MessageBox.Show(ex.Message);}};
        // Rescan does nothing while a tool runs; otherwise it returns to the first tab and starts
        // a scan.
        rescan.Click+=(s,e)=>{if(toolBusy)return;tabs.SelectedIndex=0;StartScan();};
        runTool.Click+=(s,e)=>StartTool();
        // Copies the existing log file rather than rewriting it; the true argument overwrites a
        // file already at the chosen path.
        exportLog.Click+=(s,e)=>{if(lastLog==null)return;using(var d=new SaveFileDialog{Filter="Text log|*.txt",FileName="workbench-action-log.txt"}){if(d.ShowDialog()==DialogResult.OK){try{File.Copy(lastLog,d.FileName,true);}catch(Exception ex){MessageBox.Show(ex.Message);}}}};
        AddBrandTabs(tabs);
        // Closing is cancelled for as long as toolBusy is set, that is, until the tool worker's
        // completion handler has run.
        FormClosing+=(s,e)=>{if(toolBusy){e.Cancel=true;MessageBox.Show("A tool is running. Wait for its result before closing the workbench.");}};
    }
    /// <summary>
    /// Requires exactly 12 tools, each with a command, a detail text and an https link, then
    /// returns TestBrands' result, so 0 means both sets of checks passed.
    /// </summary>
    static int TestTools()
    {
        if(Tools.Length!=12)return 1;
        foreach(Tool t in Tools)
            if(String.IsNullOrWhiteSpace(t.Command)||!t.Link.StartsWith("https://")||String.IsNullOrWhiteSpace(t.Detail))return 2;
        Console.WriteLine("12 fixed tools validated. No repair executed.");
        return TestBrands();
    }
    /// <summary>
    /// Never throws: a read failure becomes a message saying completion is unverified.
    /// </summary>
    static string ReadLog(string path){try{return File.ReadAllText(path);}catch(Exception e){return "Result log could not be read: "+e.Message+". Completion is unverified.";}}
    /// <summary>
    /// The current list item cast to Tool, or null when nothing is selected.
    /// </summary>
    Tool Selected(){return (Tool)toolList.SelectedItem;}
    /// <summary>
    /// Checks that nothing else is running, applies the extra gate for system-file repair, asks for
    /// confirmation, then runs the wrapped command on a worker thread and shows the exit code and
    /// log when it finishes.
    /// </summary>
    void StartTool()
    {
        // A disabled scan button means a scan or another tool is still running.
        if(toolBusy||!scan.Enabled){MessageBox.Show("Wait for the active scan or tool to finish.");return;}
        Tool t=Selected();
        // The tool is matched by its exact Name, so this gate is tied to that string in Tools.
        if(t.Name=="Repair Windows system files")
        {
            if(report==null){MessageBox.Show("Collect a diagnostic scan before system-file repair. Review disk health and protect data first.");return;}
            var serializer=new JavaScriptSerializer();var previous=serializer.Deserialize<Dictionary<string,object>>(report);
            // Only a disk-health check whose status is "critical" blocks the repair; any other
            // status, or no disk-health check at all, lets it continue.
            foreach(Dictionary<string,object> check in (System.Collections.IEnumerable)previous["checks"])
            {
                if(check["id"].ToString()=="disk-health"&&check["status"].ToString()=="critical")
                {
                    MessageBox.Show("System-file repair blocked: the storage provider reports an unhealthy disk. Protect data and complete hardware diagnosis before write-intensive repairs.");
                    return;
                }
            }
        }
        if(MessageBox.Show(t.Name+"\n\n"+t.Detail+"\n\nThis acts on THIS Windows computer only. Do you authorize this action?","Confirm selected action",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
        // Logs are kept in a folder under the user's local application data directory.
        string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZenvoRio","RepairLogs");
        try{Directory.CreateDirectory(dir);}catch(Exception e){MessageBox.Show(e.Message);return;}
        // A timestamp plus a GUID keeps file names unique even for two runs in the same second.
        // Doubling each apostrophe escapes the path for the single-quoted PowerShell string it is
        // placed in.
        string log=Path.Combine(dir,DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")+".txt");string q=log.Replace("'","''");
        // The wrapper sets toolExit to 1 first, so a command that stops before setting it still
        // reports failure, and the catch also sets 1. *>&1 merges every output stream into the
        // UTF-8 log, and exit passes toolExit out as the process exit code. A ScanHealth run
        // returning 0, for example, ends its log with "Command exit code: 0" and gives ExitCode 0.
        string command="$global:toolExit=1; & { Write-Output 'Tool: "+t.Name+"'; Write-Output (Get-Date -Format o); try { "+t.Command+" } catch { Write-Output $_.Exception.Message; $global:toolExit=1 }; Write-Output ('Command exit code: '+$global:toolExit); Write-Output 'Retest the original symptom. Command completion is not proof of repair.' } *>&1 | Out-File -LiteralPath '"+q+"' -Encoding utf8; exit $global:toolExit";
        // Disables every control that could start a scan or another tool until the completion
        // handler runs.
        toolBusy=true;runTool.Enabled=false;toolList.Enabled=false;exportLog.Enabled=false;scan.Enabled=false;dns.Enabled=false;repair.Enabled=false;toolResult.Text="Running "+t.Name+". If Windows asks, review the administrator prompt. No automatic restart. This may take a long time.";
        var worker=new BackgroundWorker();
        worker.DoWork+=(s,e)=>{
            // UseShellExecute is required for the runas verb; the window is hidden, so output
            // reaches the user only through the log file.
            var info=new ProcessStartInfo(Powershell(),"-NoProfile -EncodedCommand "+Convert.ToBase64String(Encoding.Unicode.GetBytes(command))){UseShellExecute=true,WindowStyle=ProcessWindowStyle.Hidden};
            if(t.Admin)info.Verb="runas";
            // Blocks the worker thread, not the UI, until the tool exits; a declined elevation
            // prompt makes Process.Start throw, which arrives as e.Error.
            using(var p=Process.Start(info)){p.WaitForExit();e.Result=p.ExitCode;}
        };
        // Controls are re-enabled before the error check, so a failed start still leaves the
        // workbench usable.
        worker.RunWorkerCompleted+=(s,e)=>{toolBusy=false;runTool.Enabled=true;toolList.Enabled=true;scan.Enabled=true;dns.Enabled=true;repair.Enabled=true;
            if(e.Error!=null){toolResult.Text="Action did not complete: "+e.Error.Message;return;}
            // e.Result is the process exit code; the log text and the tool's retest advice are
            // shown beneath it.
            lastLog=File.Exists(log)?log:null;exportLog.Enabled=lastLog!=null;toolResult.Text="Process exit code: "+e.Result+"\r\n"+(lastLog!=null?ReadLog(log):"No result log was produced; completion is unverified.")+"\r\nNEXT: "+t.Detail;};
        worker.RunWorkerAsync();
    }
    /// <summary>
    /// Reads and deserializes the embedded brand-guides.json on every call, throwing when the
    /// resource is absent.
    /// </summary>
    static BrandCatalog BrandData()
    {
        using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("brand-guides.json"))
        {
            if(stream==null)throw new Exception("Brand catalog resource is missing.");
            using(var reader=new StreamReader(stream))return new JavaScriptSerializer().Deserialize<BrandCatalog>(reader.ReadToEnd());
        }
    }
    /// <summary>
    /// Returns 3 unless the catalog has version 1, 20 brands and 19 problems; 4 for a non-https
    /// brand link; 5 for a blank diagnose or repair text; 6 for a tool index outside 0 to 11;
    /// otherwise 0.
    /// </summary>
    static int TestBrands()
    {
        BrandCatalog catalog=BrandData();
        if(catalog.version!=1||catalog.brands.Length!=20||catalog.problems.Length!=19)return 3;
        foreach(BrandDefinition b in catalog.brands)
            if(!b.url.StartsWith("https://")||!b.diagnostics.StartsWith("https://"))return 4;
        foreach(ProblemDefinition p in catalog.problems)
        {
            if(String.IsNullOrWhiteSpace(p.diagnose)||String.IsNullOrWhiteSpace(p.repair))return 5;
            foreach(int i in p.tools)if(i<0||i>=Tools.Length)return 6;
        }
        return 0;
    }
    /// <summary>
    /// Selects every symptom on every brand tab and checks the resulting details text and tool
    /// controls, returning 10 to 13 at the first mismatch and 0 otherwise.
    /// </summary>
    static int TestBrandUI()
    {
        Application.EnableVisualStyles();using(var f=new BriviLio()){f.InitTools();
            var tabs=(TabControl)f.Controls[0];tabs.SelectedIndex=2;
            // The third top-level page holds the nested brand TabControl as its first control.
            var brands=(TabControl)tabs.TabPages[2].Controls[0];BrandCatalog d=BrandData();
            for(int b=0;b<d.brands.Length;b++)
            {
                brands.SelectedIndex=b;
                var layout=(TableLayoutPanel)brands.TabPages[b].Controls[0];
                ListBox symptoms=null;TextBox details=null;FlowLayoutPanel actions=null;
                // Controls are found by type; each brand layout holds exactly one ListBox, one
                // TextBox and one FlowLayoutPanel.
                foreach(Control c in layout.Controls){if(c is ListBox)symptoms=(ListBox)c;if(c is TextBox)details=(TextBox)c;if(c is FlowLayoutPanel)actions=(FlowLayoutPanel)c;}
                if(symptoms==null||details==null||actions==null)return 10;
                // Indices 2 and 3 follow the AddRange order in AddBrandTabs: the two link buttons,
                // then the combo, then the review button.
                ComboBox tools=(ComboBox)actions.Controls[2];Button use=(Button)actions.Controls[3];
                for(int p=0;p<d.problems.Length;p++)
                {
                    // Setting SelectedIndex fires the handler that rebuilds the details text and
                    // the tool combo before the checks below read them.
                    symptoms.SelectedIndex=p;ProblemDefinition prob=d.problems[p];bool windowsTool=d.brands[b].platform=="Windows"&&prob.tools.Length>0;
                    if(!details.Text.Contains("DIAGNOSIS")||!details.Text.Contains("REPAIR PATH")||!details.Text.Contains(d.brands[b].precaution))return 11;
                    // A Windows brand with at least one mapped tool must have both controls
                    // enabled; in every other case both must be disabled.
                    if(use.Enabled!=windowsTool||tools.Enabled!=windowsTool)return 12;
                    if(windowsTool&&tools.Items.Count!=prob.tools.Length)return 13;
                }
            }
        }
        return 0;
    }
    /// <summary>
    /// Adds a third top-level page holding one tab per catalog brand, each pairing a symptom list
    /// with guidance text and links to official resources.
    /// </summary>
    void AddBrandTabs(TabControl root)
    {
        BrandCatalog data=BrandData();
        // Added as the third page, index 2, which the preview mode and TestBrandUI select.
        var page=new TabPage("3 · Computer & laptop brands");var brands=new TabControl{Dock=DockStyle.Fill,Multiline=true};page.Controls.Add(brands);root.TabPages.Add(page);
        // Each foreach iteration gets its own b, so every handler below captures its own brand.
        foreach(var b in data.brands)
        {
            var tab=new TabPage(b.name);brands.TabPages.Add(tab);
            var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(15),ColumnCount=2,RowCount=3};
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,230));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,100));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,88));
            tab.Controls.Add(layout);
            // Controls[Count-1] is the label just added; spanning both columns gives it the full
            // width.
            layout.Controls.Add(new Label{Dock=DockStyle.Fill,Text=b.name+" · "+b.platform+"\n"+b.models+"\nOEM resource: "+b.oem+"\nVerify exact model. This tab is a guide, not device detection or universal repair.",Font=new Font("Segoe UI",10)},0,0);layout.SetColumnSpan(layout.Controls[layout.Controls.Count-1],2);
            // Item order mirrors data.problems, so the handler can index problems by
            // SelectedIndex. For non-Windows brands a title containing "Blue screen" is shown with
            // "System crash" instead.
            var symptoms=new ListBox{Dock=DockStyle.Fill,HorizontalScrollbar=true};foreach(var p in data.problems)symptoms.Items.Add(b.platform=="Windows"?p.title:p.title.Replace("Windows","OS").Replace("Blue screen","System crash"));layout.Controls.Add(symptoms,0,1);
            var details=new TextBox{Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,BackColor=Color.White};layout.Controls.Add(details,1,1);
            var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true};layout.Controls.Add(actions,0,2);layout.SetColumnSpan(actions,2);
            var officialButton=new Button{Text="Official diagnostics / support",Width=215,Height=34};
            var manualButton=new Button{Text="Find exact-model manual",Width=190,Height=34};
            var tools=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=255};
            var useTool=new Button{Text="Review selected Windows tool",Width=225,Height=34};
            actions.Controls.AddRange(new Control[]{officialButton,manualButton,tools,useTool});
            officialButton.Click+=(s,e)=>OpenGuide(b.diagnostics);manualButton.Click+=(s,e)=>OpenGuide(b.url);
            // Non-Windows brands take their diagnosis and repair text from PlatformDiagnosis and
            // PlatformRepair instead of the catalog's Windows wording.
            symptoms.SelectedIndexChanged+=(s,e)=>{ProblemDefinition p=data.problems[symptoms.SelectedIndex];bool win=b.platform=="Windows";
                // For other brands "Windows" becomes "the operating system" in the causes and the
                // retest text.
                details.Text="COMMON CAUSES TO INVESTIGATE\r\n"+(win?p.causes:p.causes.Replace("Windows","the operating system"))+"\r\n\r\nDIAGNOSIS\r\n"+(win?p.diagnose:PlatformDiagnosis(b,p))+"\r\n\r\nREPAIR PATH\r\n"+(win?p.repair:PlatformRepair(b,p))+"\r\n\r\nMODEL-SPECIFIC CHECKPOINT\r\n"+b.precaution+"\r\n\r\nVERIFY\r\n"+(win?p.retest:p.retest.Replace("Windows","the operating system"))+"\r\n\r\nGUIDE STATUS\r\nNo fault has been diagnosed by selecting this symptom. OEM downloads and service procedures are external resources, not integrated executors.";
                // Tools are listed only for Windows brands; elsewhere the combo and button are
                // hidden and disabled. When tools exist, the first is preselected.
                tools.Items.Clear();if(win){foreach(int i in p.tools)tools.Items.Add(Tools[i]);}tools.Enabled=tools.Items.Count>0;useTool.Enabled=tools.Enabled;tools.Visible=win;useTool.Visible=win;if(tools.Items.Count>0)tools.SelectedIndex=0;};
            // Does not run anything: it selects the matching tool in the main list and switches to
            // the repair tab, where the user must still press Review & start. It uses the same
            // busy check as StartTool.
            useTool.Click+=(s,e)=>{if(toolBusy||!scan.Enabled){MessageBox.Show("Wait for the active scan or tool to finish.");return;}Tool t=tools.SelectedItem as Tool;if(t==null)return;toolList.SelectedItem=t;root.SelectedIndex=1;};
            // Fills the details for the first symptom as soon as the tab is built.
            symptoms.SelectedIndex=0;
        }
    }
    /// <summary>
    /// Turns any failure, including a rejected link, into a message box.
    /// </summary>
    static void OpenGuide(string url){try{ProcessGuide(url);}catch(Exception e){MessageBox.Show("Guide could not open: "+e.Message);}}
    /// <summary>
    /// Only strings starting with https are passed on; Process.Start with a URL opens it in the
    /// default browser through the shell.
    /// </summary>
    static void ProcessGuide(string url){if(!url.StartsWith("https://"))throw new Exception("Invalid guide URL.");Process.Start(url);}
    /// <summary>
    /// For six hardware-level problem ids, it reuses the catalog diagnosis with "Windows" replaced
    /// and adds a hint about the brand's OEM resource. For example, id "thermal" with oem X returns
    /// the diagnosis followed by " Use X only when supported by this exact model." Otherwise one
    /// brand id gets its own fixed text, and every other brand gets the last, Linux-oriented text.
    /// </summary>
    static string PlatformDiagnosis(BrandDefinition b,ProblemDefinition p)
    {
        if(p.id=="power"||p.id=="post"||p.id=="thermal"||p.id=="battery"||p.id=="memory"||p.id=="firmware")return p.diagnose.Replace("Windows","operating-system")+" Use "+b.oem+" only when supported by this exact model.";
        if(b.id=="apple")return "Record the exact Mac model, macOS version and symptom. Use Apple Diagnostics for supported hardware tests. For running-system faults compare Activity Monitor, the affected app and the relevant macOS settings; for storage or startup faults use Apple's matching recovery guidance. Preserve files before disk/recovery operations. Reference codes and snapshots do not prove a complete root cause.";
        return "Record the exact System76 product, installed Linux distribution/version and symptom. Use the matching System76 troubleshooting guide, system logs and supported component tests. Compare a known-compatible accessory where relevant. Preserve files before recovery or disk operations. This Windows companion cannot collect Linux diagnostics.";
    }
    /// <summary>
    /// The same six problem ids return the catalog repair text unchanged, without the word
    /// substitution that PlatformDiagnosis applies; other problems get fixed per-platform text
    /// chosen the same way by brand id.
    /// </summary>
    static string PlatformRepair(BrandDefinition b,ProblemDefinition p)
    {
        if(p.id=="power"||p.id=="post"||p.id=="thermal"||p.id=="battery"||p.id=="memory"||p.id=="firmware")return p.repair;
        if(b.id=="apple")return "Follow the exact Mac/macOS support procedure for this symptom. Use the software publisher's repair/update guidance for applications. Hardware replacements, recovery and disk repair require the model-specific instructions, backups and owner consent. Windows DISM, SFC, Winsock and Print Spooler commands do not apply to macOS. No Mac repair executor is integrated here.";
        return "Follow the matching System76 service/troubleshooting guide and your installed distribution's official package, driver or recovery procedure. Review proposed changes and back up first. Windows repair commands do not apply to Linux. No Linux repair executor is integrated here.";
    }
}
