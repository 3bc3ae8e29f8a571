/*
 * Loads the program's window class in-process by reflection, calls InitTools, shows it, and drives
 * its private controls by name. A UI-thread timer answers each open message box every 100 ms with
 * Yes and records its text, so tests can see what the user would have been asked. Pump runs the
 * message loop until a condition clears or 90 seconds pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The real window, built as Main builds it: new BriviLio(), InitTools(); its scan and its toolbox.
public class ToolboxTests
{
    const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    // Every message box is answered with Yes; its text is kept in messages.
    static Form Window(List<string> messages)
    {
        // The window is built with stubs as the current directory, matching the working directory
        // the process tests use.
        Directory.SetCurrentDirectory(ProgramTests.Stubs);
        var form = (Form)Activator.CreateInstance(Assembly.LoadFrom(ProgramTests.Exe).GetType("BriviLio"));
        form.GetType().GetMethod("InitTools").Invoke(form, null);
        // A Windows Forms timer ticks on the UI thread, so it still fires inside the modal loop of
        // a message box and can close it.
        var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (s, e) =>
        {
            // ToArray takes a snapshot, because closing a box changes Application.OpenForms while
            // it is being enumerated.
            foreach(Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
            {
                messages.Add((string)box.GetType().GetField("msgbox_text", Members).GetValue(box));
                // Setting DialogResult on a modal form closes it, and the caller receives Yes.
                box.DialogResult = DialogResult.Yes;
            }
        };
        form.Disposed += (s, e) => answer.Dispose();
        answer.Start();
        form.Show();
        return form;
    }

    static object Field(Form form, string name) { return form.GetType().GetField(name, Members).GetValue(form); }

    static void StartTool(Form form, int tool)
    {
        ((ListBox)Field(form, "toolList")).SelectedIndex = tool;
        // StartTool runs whichever tool is selected in toolList, so the index must be set first.
        form.GetType().GetMethod("StartTool", Members).Invoke(form, null);
    }

    static void Pump(Func<bool> busy)
    {
        // DoEvents every 20 ms lets background work post its results back to the form.
        for(var end = DateTime.Now.AddSeconds(90); busy() && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
    }

    [Fact]
    public void WindowScanKeepsOnlyTheLatestSuccessfulReport()
    {
        using(var form = Window(new List<string>()))
        {
            var scan = (Button)Field(form, "scan");
            var save = (Button)Field(form, "save");
            scan.PerformClick();
            // The scan button stays disabled while a scan runs, so waiting until it is enabled
            // again waits for completion.
            Pump(() => !scan.Enabled);
            Assert.StartsWith("{", ((TextBox)Field(form, "output")).Text);
            Assert.True(save.Enabled);
            // Moving to the failing shell's folder makes the second scan fail; the earlier report
            // must then be dropped and saving disabled.
            Directory.SetCurrentDirectory(ProgramTests.FailingShell());
            scan.PerformClick();
            Pump(() => !scan.Enabled);
            Assert.Equal("Scan failed. Access is denied.\n", ((TextBox)Field(form, "output")).Text);
            Assert.Null(Field(form, "report"));
            Assert.False(save.Enabled);
        }
    }

    [Fact]
    public void ConfirmedToolRunsToItsExitCodeAndLog()
    {
        var messages = new List<string>();
        using(var form = Window(messages))
        {
            var result = (TextBox)Field(form, "toolResult");
            StartTool(form, 4);
            // Waits until the result box no longer shows Running, meaning the tool has finished.
            Pump(() => result.Text.StartsWith("Running"));
            // Single also proves that exactly one confirmation box was shown.
            Assert.Contains("Do you authorize this action?", messages.Single());
            Assert.StartsWith("Process exit code: 0\r\nTool: Restart Print Spooler", result.Text);
            Assert.Contains("Spooler Running", result.Text);
            string log = (string)Field(form, "lastLog");
            Assert.StartsWith(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenvoRio", "RepairLogs"), log);
            Assert.Contains("Command exit code: 0", File.ReadAllText(log));
        }
    }

    [Fact]
    public void SystemFileRepairNeedsAScanAndAHealthyDisk()
    {
        var messages = new List<string>();
        using(var form = Window(messages))
        {
            // The first call has no report and should be refused; the second has a report whose
            // disk health is critical.
            StartTool(form, 1);
            form.GetType().GetField("report", Members).SetValue(form, "{\"checks\":[{\"id\":\"disk-health\",\"status\":\"critical\"}]}");
            StartTool(form, 1);
            Assert.Equal(2, messages.Count);
            Assert.StartsWith("Collect a diagnostic scan before system-file repair.", messages[0]);
            Assert.StartsWith("System-file repair blocked", messages[1]);
            // Neither refused attempt may write anything to the result box.
            Assert.Equal("", ((TextBox)Field(form, "toolResult")).Text);
        }
    }
}
