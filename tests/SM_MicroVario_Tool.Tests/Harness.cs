using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SM_MicroVario_Tool;
using SM_MicroVario_Tool.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives Form1 as a user does: finds controls by name, clicks them, runs the message loop while
/// waiting, and answers the dialogs that the program opens.
/// </summary>
static class Ui
{
    public static string Root = FindRoot();
    static readonly System.Collections.Generic.List<Timer> answering = new System.Collections.Generic.List<Timer>();

    static string FindRoot()
    {
        string dir = Path.GetDirectoryName(typeof(Ui).Assembly.Location);
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    /// <summary>A new main window with the given program settings (nothing saved to disk).</summary>
    public static Form1 Start(string language = "", string onlineUpdate = "nein", string firmwareUpdate = "nein", string port = "")
    {
        Settings s = Settings.Default;
        s.Language = language;
        s.SearchForOnlineUpdate = onlineUpdate;
        s.SearchForFirmwareUpdate = firmwareUpdate;
        s.Port = port;
        s.PathToIni = "";
        s.PathToSetup = "";
        return Open();
    }

    /// <summary>A new main window with the program settings as they are.</summary>
    public static Form1 Open()
    {
        foreach (Timer timer in answering) timer.Dispose();                 // dialogs of earlier tests
        answering.Clear();
        System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
        var form = new Form1();
        form.Show();
        Pump(0.2);
        return form;
    }

    public static T Find<T>(Form form, string name) where T : Control
    {
        return (T)form.Controls.Find(name, true).Single();
    }

    /// <summary>Shows the button's tab page, as a user must, and clicks the button.</summary>
    public static void Click(Form form, string name)
    {
        var button = Find<Button>(form, name);
        for (Control c = button; c != null; c = c.Parent)
        {
            if (c is TabPage) ((TabControl)c.Parent).SelectedTab = (TabPage)c;
        }
        button.PerformClick();
    }

    /// <summary>A click on a control that is no button (a check box, a label).</summary>
    public static void ClickOn(Control control)
    {
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
    }

    /// <summary>A key pressed on the window, through the form's own key processing; true when used.</summary>
    public static bool Key(Form form, Keys key)
    {
        Message message = Message.Create(form.Handle, 0x100, (IntPtr)key, IntPtr.Zero);   // WM_KEYDOWN
        return form.PreProcessMessage(ref message);
    }

    public static string Memo(Form form)
    {
        return Find<TextBox>(form, "Memo1").Text;
    }

    public static object Field(Form form, string name)
    {
        return typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    public static object Call(Form form, string name, params object[] args)
    {
        return typeof(Form1).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
    }

    public static void Pump(double seconds)
    {
        WaitFor(() => false, seconds);
    }

    /// <summary>Runs the message loop until the condition holds; false after the time-out.</summary>
    public static bool WaitFor(Func<bool> condition, double seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end) return false;
            Application.DoEvents();
            System.Threading.Thread.Sleep(5);
        }
        return true;
    }

    /// <summary>
    /// Answers the next dialog the program opens: a file dialog gets the file name and OK, a
    /// message box the given button. Returns a counter of the dialogs answered.
    /// </summary>
    public static Func<int> AnswerDialogs(string fileName, DialogResult button)
    {
        int answered = 0;
        var timer = new Timer { Interval = 50 };
        answering.Add(timer);
        timer.Tick += (s, e) =>
        {
            foreach (Form dialog in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (dialog is Form1 || !dialog.Visible) continue;
                var owner = dialog.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance);
                if (owner != null && owner.GetValue(dialog) is FileDialog)
                {
                    var fd = owner.GetValue(dialog);
                    Get<ComboBox>(fd, "fileNameComboBox").Text = fileName;
                    Get<Button>(fd, "openSaveButton").PerformClick();
                }
                else
                {
                    // Mono's message box buttons have no DialogResult: they are found by their text
                    var b = AllControls(dialog).OfType<Button>().FirstOrDefault(x => x.DialogResult == button || x.Text == button.ToString());
                    if (b == null) continue;
                    b.PerformClick();
                }
                answered++;
            }
        };
        timer.Start();
        return () => answered;
    }

    static T Get<T>(object o, string field)
    {
        return (T)typeof(FileDialog).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    static System.Collections.Generic.IEnumerable<Control> AllControls(Control c)
    {
        foreach (Control child in c.Controls)
        {
            yield return child;
            foreach (Control x in AllControls(child)) yield return x;
        }
    }
}

/// <summary>The stand-in sensor (stubs/sensor/sensor.py) on a pseudo-terminal.</summary>
sealed class Sensor : IDisposable
{
    readonly Process process;
    public readonly string Port;

    public Sensor(string arguments = "")
    {
        var info = new ProcessStartInfo("python3", Path.Combine(Ui.Root, "stubs", "sensor", "sensor.py") + " " + arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        process = Process.Start(info);
        process.ErrorDataReceived += (s, e) => { };
        process.BeginErrorReadLine();
        string line = process.StandardOutput.ReadLine();
        Assert.StartsWith("PORT ", line);
        Port = line.Substring(5).Trim();
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            Process.Start("kill", process.Id.ToString()).WaitForExit();   // SIGTERM: the sensor removes its link
            if (!process.WaitForExit(3000)) process.Kill();
        }
    }
}
