using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

static class Launcher
{
    public static readonly Type Type = Assembly.Load("PortableLauncher").GetType("PortableLauncher", true);

    public static object Call(string name, params object[] arguments)
    {
        try { return Type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }

    public static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}

// Jobs 1 and 2 open message boxes; they stay in this one class so that no two boxes are open at once.
public class MessageBoxJobs
{
    static int Main(string argument, out string caption)
    {
        string shown = null;
        // Created on this thread, the timer ticks inside the box's modal loop and closes it.
        using (Timer timer = new Timer { Interval = 100 })
        {
            timer.Tick += (sender, e) =>
            {
                if (Application.OpenForms.Count == 0) return;
                shown = Application.OpenForms[0].Text;
                Application.OpenForms[0].Close();
            };
            timer.Start();
            int code = (int)Launcher.Call("Main", new object[] { new[] { argument } });
            caption = shown;
            return code;
        }
    }

    [Fact]
    public void HelpShowsTheHelpBoxAndExitsWithZero()
    {
        string caption;
        Assert.Equal(0, Main("--help", out caption));
        Assert.Equal("MEI löschen", caption);
    }

    [Fact]
    public void UnknownParameterShowsTheRefusalAndExitsWithTwo()
    {
        string caption;
        Assert.Equal(2, Main("--x", out caption));
        Assert.Equal("MEI löschen", caption);
    }
}
