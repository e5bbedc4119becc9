using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.Windows;
using GarveZo;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

// Runs the plug-in's commands on the stand-in's ribbon, loaded from the sample layout stubs/AutoCAD/ribbon.txt.
public class GarveZoTests
{
    // The plug-in reads its user data folder from USERS5 once, and keeps it.
    private static readonly string UserDataDir = Path.Combine(Path.GetTempPath(), "GarveZoTests");
    /// <summary>
    /// This is the same static instance the plug-in reaches, so its changes show up here.
    /// </summary>
    private readonly RibbonControl ribbon = RibbonServices.RibbonPaletteSet.RibbonControl;

    public GarveZoTests()
    {
        Directory.CreateDirectory(UserDataDir);
        ribbon.LayoutFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ribbon.txt");
        // xUnit builds a new instance for each test, so this reload undoes tabs removed or hidden
        // by an earlier test.
        ribbon.Load();
    }

    // The shown panels of ID_Tab_adprod, without their prefix.
    private string Panels()
    {
        // For example, ID_Panel_adprod_pscolm becomes pscolm. The tab must exist, because FindTab
        // gives null otherwise.
        return string.Join(" ", ribbon.FindTab("ID_Tab_adprod").Panels.Where(p => p.IsVisibleInTab).Select(p => p.Id.Substring("ID_Panel_adprod_".Length)));
    }

    // Each tab, with a '-' before a hidden one.
    private string Tabs()
    {
        return string.Join(" ", ribbon.Tabs.Select(t => (t.IsVisible ? "" : "-") + t.Id));
    }

    private void ReLoadWithSystems(params string[] systems)
    {
        string systemDat = Path.Combine(UserDataDir, "system.dat");
        // Deleting first means a call with no systems leaves no system.dat at all. File.Delete
        // does not throw when the file is missing.
        File.Delete(systemDat);
        if (systems.Length > 0) File.WriteAllLines(systemDat, systems);
        Application.SetSystemVariable("USERS5", UserDataDir);
        GalnotroRibbonManager.ReLoadGalnotroRibbonTab();
    }

    [Fact]
    public void SwitchPanelFollowsModeMacro()
    {
        Application.SetSystemVariable("MODEMACRO", "OFF");
        GalnotroRibbonManager.SwitchGalnotroRibbonPanel();
        // Both OFF and an empty MODEMACRO give the ps panels. Of the three values, only "Galnotro
        // ON" gives colm wall door.
        Assert.Equal("pscolm pswall psdoor", Panels());

        Application.SetSystemVariable("MODEMACRO", "");
        GalnotroRibbonManager.SwitchGalnotroRibbonPanel();
        Assert.Equal("pscolm pswall psdoor", Panels());

        Application.SetSystemVariable("MODEMACRO", "Galnotro ON");
        GalnotroRibbonManager.SwitchGalnotroRibbonPanel();
        Assert.Equal("colm wall door", Panels());
    }

    [Fact]
    public void ShowOnAndOffIgnoreModeMacro()
    {
        Application.SetSystemVariable("MODEMACRO", "ON");
        // The ps panels show while MODEMACRO is ON, and ShowOn gives the other three, so neither
        // command follows the variable.
        GalnotroRibbonManager.ShowOffRibbonPanels();
        Assert.Equal("pscolm pswall psdoor", Panels());

        GalnotroRibbonManager.ShowOnRibbonPanels();
        Assert.Equal("colm wall door", Panels());
    }

    [Fact]
    public void ReLoadKeepsListedGalnotroTabs()
    {
        ReLoadWithSystems();
        // The galnotro tabs are removed from the list, not just hidden, since Tabs() would still
        // list hidden ones with a '-'.
        Assert.Equal("ID_Tab_adprod", Tabs());

        // Reloading brings the removed tabs back. The reload then shows the two listed ones, and
        // ID_Tab_galnotro_x is removed.
        ribbon.Load();
        ReLoadWithSystems("GALNOTRO_K", "GalnotroViewer");
        Assert.Equal("ID_Tab_adprod ID_Tab_galnotro_k ID_Tab_galnotroviewer", Tabs());
    }

    // A data folder ending in _K is report mode K, which drops ID_Tab_adprod; run in the host, as the folder is read once.
    [Fact]
    public void ReLoadInReportModeKRemovesTargetTab()
    {
        string dir = UserDataDir + "_K";
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, "system.dat"), new[] { "GALNOTRO_K" });
        // mono runs acad.exe from the test output folder, with ribbon.txt and GarveZo.dll as its
        // arguments, resolved from that folder.
        var start = new ProcessStartInfo("mono", "acad.exe ribbon.txt GarveZo.dll")
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using (Process host = Process.Start(start))
        {
            host.StandardInput.WriteLine("SETVAR USERS5 " + dir);
            host.StandardInput.WriteLine("ReLoadGalnotroRibbonTab");
            // Closing standard input makes the host's ReadLine return null, so it runs Terminate
            // and exits, and ReadToEnd can finish.
            host.StandardInput.Close();
            // The ribbon is printed after each line: the four tabs of the layout, then what ReLoad leaves.
            string[] lines = host.StandardOutput.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Nothing follows the colon, so the remaining tab shows no panel.
            Assert.Equal(new[] { "ID_Tab_galnotro_k (shown):" }, lines.Skip(4));
        }
    }

    [Fact]
    public void WorkspaceChangeReloadsRibbonUntilTerminate()
    {
        ReLoadWithSystems("GALNOTRO_K");
        Application.SetSystemVariable("MODEMACRO", "OFF");
        var manager = new GalnotroRibbonManager();

        manager.Initialize();
        // Hiding ID_Tab_adprod before the workspace change shows that the reload triggered by the
        // change, not this test's own edit, decides the tabs.
        ribbon.FindTab("ID_Tab_adprod").IsVisible = false;
        Application.SetSystemVariable("WSCURRENT", "Drafting & Annotation");
        // This is captured while Initialize's handling is active: adprod is shown again, only
        // galnotro_k is kept, and the ps panels show because MODEMACRO is OFF.
        string initialized = Tabs() + " " + Panels();
        manager.Terminate();
        Application.SetSystemVariable("WSCURRENT", "Drafting & Annotation");

        Assert.Equal("ID_Tab_adprod ID_Tab_galnotro_k pscolm pswall psdoor", initialized);
        // After Terminate, the same change gives the plain layout: adprod shown, three galnotro
        // tabs hidden, and colm wall door shown. So nothing reapplies the plug-in's choices any
        // more.
        Assert.Equal("ID_Tab_adprod -ID_Tab_galnotro_k -ID_Tab_galnotroviewer -ID_Tab_galnotro_x colm wall door", Tabs() + " " + Panels());
    }

    [Fact]
    public void ShowTabResetsWorkspaceOnlyWhenTabMissing()
    {
        Application.SetSystemVariable("USERS5", "GALNOTRO_K GALNOTROVIEWER");
        ribbon.FindTab("ID_Tab_adprod").IsVisible = false;

        GalnotroRibbonManager.ShowGalnotroRibbonTab();
        // With every tab present nothing changes, not even the hidden ID_Tab_adprod.
        Assert.Equal("-ID_Tab_adprod -ID_Tab_galnotro_k -ID_Tab_galnotroviewer -ID_Tab_galnotro_x", Tabs());

        ribbon.Tabs.Remove(ribbon.FindTab("ID_Tab_galnotroviewer"));
        GalnotroRibbonManager.ShowGalnotroRibbonTab();
        // With ID_Tab_galnotroviewer gone, the result matches what a WSCURRENT set reloads: the
        // removed tab is back and ID_Tab_adprod is shown.
        Assert.Equal("ID_Tab_adprod -ID_Tab_galnotro_k -ID_Tab_galnotroviewer -ID_Tab_galnotro_x", Tabs());
    }

    [Fact]
    public void ZoomAndMaximizeReachActiveDocument()
    {
        var output = new StringWriter();
        TextWriter console = Console.Out;
        // The output is captured because the stub's Document and Window report only by printing.
        Console.SetOut(output);
        try
        {
            GalnotroRibbonManager.ZoomGalnotroRibbon();
            GalnotroRibbonManager.ActiveWindowMax();
            GalnotroRibbonManager.ActiveWindowMax();
        }
        finally
        {
            Console.SetOut(console);
        }

        // Two ActiveWindowMax calls give one Window line. The stub prints on every set, so the
        // second call sets nothing once the window is maximized. The sent command ends in a space.
        Assert.Equal("Command: ZOOM A \nWindow: Maximized\n", output.ToString().Replace("\r\n", "\n"));
    }
}
