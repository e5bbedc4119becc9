/*
 * Drives update.Program through its static entry points on real files. Each test registers
 * installed apps under its own HKLM key, writes an update list beside the running executable, runs
 * initialize and then doUpdate, and checks a temporary install folder and the log. UpdateInfos is
 * static, so the constructor clears it. Dispose removes the list, log, key and folder. Writing
 * under HKLM needs administrator rights.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using update;
using Xunit;

// Runs update.exe's jobs as Form1 does: Program.initialize(), then Program.doUpdate().
public class UpdateTests : IDisposable
{
    private static readonly Encoding ShiftJis = Encoding.GetEncoding("Shift_JIS");
    private static readonly string Exe = Environment.GetCommandLineArgs()[0];
    /// <summary>
    /// This is the running executable's path with its extension swapped for .txt, so testhost.exe
    /// gives testhost.txt. It cuts at the last dot anywhere in the path.
    /// </summary>
    private readonly string updateTxt = Exe.Substring(0, Exe.LastIndexOf(".")) + ".txt";
    private readonly string updateLog = Path.ChangeExtension(Application.ExecutablePath, ".log");
    private readonly string regFolder = "UpdateTests" + Guid.NewGuid().ToString("N");
    private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public UpdateTests()
    {
        Directory.CreateDirectory(dir);
        Program.UpdateInfos.Clear();
    }

    public void Dispose()
    {
        File.Delete(updateTxt);
        File.Delete(updateLog);
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\" + regFolder, false);
        Directory.Delete(dir, true);
    }

    private void Register(string appName, string version)
    {
        // Creates the key SOFTWARE\<regFolder>\<app>\<version>. Its GalnotroLocation value names
        // the folder whose files the tests expect to be changed.
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\" + regFolder + "\\" + appName + "\\" + version).SetValue("GalnotroLocation", dir);
    }

    // Writes update.txt for App 2.0 (suffix S1) installed at 1.0, with these File lines; returns the log.
    private string Update(params string[] fileLines)
    {
        Register("App", "1.0");
        // The Info line gives the app, target version 2.0, suffix S1 and the registry folder, and
        // each File line follows it.
        File.WriteAllLines(updateTxt, new[] { "Info, App, 2.0, S1, " + regFolder }.Concat(fileLines.Select(line => "File, " + line)));
        Program.initialize();
        Program.doUpdate();
        return File.ReadAllText(updateLog);
    }

    private string WriteFile(string name, string text, int daysAgo)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, text, ShiftJis);
        // Ages the file so its time can be compared: a source written 2 days ago is older than
        // targets written 1 day ago.
        File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysAgo));
        return path;
    }

    [Fact]
    public void StartFindsTargetsAndUpdatesOnlyOlderOnes()
    {
        Register("Newer", "2.0");
        Register("Older", "1.5");
        File.WriteAllLines(updateTxt, new[] { "Missing", "Newer", "Older" }.Select(name => "Info, " + name + ", 2.0, S1, " + regFolder));

        Program.initialize();
        Program.doUpdate();

        // Missing has no registry entry. Newer at 2.0 equals the target 2.0 and still counts as
        // not due. Only Older, at 1.5, is updated.
        Assert.Equal(new[] { "Missing:False", "Newer:False", "Older:True" }, Program.UpdateInfos.Select(info => info.appName + ":" + info.doUpdate));
        string log = File.ReadAllText(updateLog);
        Assert.Contains("ｱｯﾌﾟﾃﾞｰﾄ対象のｼｽﾃﾑ(Missing)が見つかりません。", log);
        Assert.Contains("既に新しいﾊﾞｰｼﾞｮﾝのｼｽﾃﾑ(Newer)がｲﾝｽﾄｰﾙされています。", log);
        Assert.Contains("Older のｱｯﾌﾟﾃﾞｰﾄが終了しました。", log);
        Assert.DoesNotContain("Newer のｱｯﾌﾟﾃﾞｰﾄ", log);
    }

    [Fact]
    public void CopyFollowsFolderSuffixOverwriteAndPlatform()
    {
        string source = WriteFile("source.txt", "new", 2);
        WriteFile("forced.txt", "old", 1);
        WriteFile("kept.txt", "old", 1);
        // The file lives in the user's roaming AppData and is named after the unique temp folder.
        // The U row writes here instead of the install folder.
        string userFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Path.GetFileName(dir) + ".txt");

        try
        {
            // After the operation come P for the install folder or U for AppData, a T or F flag, a
            // fourth field, the source and the target. <SUFFIX> becomes S1, and the F rows
            // overwrite even a newer target. The T row keeps the newer kept.txt and logs it, and
            // the row marked 3 copies nothing.
            string log = Update(
                "C, P, F, C, " + source + ", copy_<SUFFIX>.txt",
                "C, P, F, C, " + source + ", forced.txt",
                "C, P, T, C, " + source + ", kept.txt",
                "C, P, F, 3, " + source + ", x86.txt",
                "C, U, F, 6, " + source + ", " + Path.GetFileName(userFile));

            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "copy_S1.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "forced.txt")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "kept.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "x86.txt")));
            Assert.Equal("new", File.ReadAllText(userFile));
            Assert.Contains("最新のﾌｧｲﾙが存在します。", log);
        }
        finally
        {
            File.Delete(userFile);
        }
    }

    [Fact]
    public void DeleteRemovesFile()
    {
        WriteFile("old.dll", "old", 1);

        // A delete row gives its unused source as '-'.
        string log = Update("D, P, F, C, -, old.dll");

        Assert.False(File.Exists(Path.Combine(dir, "old.dll")));
        Assert.Contains("ﾌｧｲﾙを削除しました。", log);
    }

    [Fact]
    public void IniKeyIsSetInItsSection()
    {
        string ini = WriteFile("app.ini", "[Other]\r\nkey=1\r\n[Sec]\r\nkey=1\r\nnext=2\r\n", 1);

        string log = Update("I, P, F, C, -, app.ini, Sec, key, 新しい値", "I, P, F, C, -, app.ini, Sec, added, 3");

        // Only key in [Sec] changes, and [Other]'s key stays 1. The missing key lands after
        // next=2, the last line of both [Sec] and the file. The text stays Shift_JIS.
        Assert.Equal("[Other]\r\nkey=1\r\n[Sec]\r\nkey=新しい値\r\nnext=2\r\nadded=3\r\n", File.ReadAllText(ini, ShiftJis));
        Assert.Contains("INIﾌｧｲﾙを変更しました。", log);
    }

    [Fact]
    public void IniVersionChangesOnlyEntriesWithSearchValue()
    {
        string ini = WriteFile("viewer.ini", "[GalnotroViewer]\r\n1=Viewer_Ver.1.0_S/N:AAA\r\n2=Viewer_Ver.1.0_S/N:BBB\r\n3=設定\r\n[Next]\r\nx=1\r\n", 1);

        // After the section come '-', the new version 2.0 and the search value AAA. Only entry 1,
        // which holds AAA, goes from Ver.1.0 to Ver.2.0, and [Next] is untouched.
        Update("V, P, F, C, -, viewer.ini, GalnotroViewer, -, 2.0, AAA");

        Assert.Equal("[GalnotroViewer]\r\n1=Viewer_Ver.2.0_S/N:AAA\r\n2=Viewer_Ver.1.0_S/N:BBB\r\n3=設定\r\n[Next]\r\nx=1\r\n", File.ReadAllText(ini, ShiftJis));
    }
}
