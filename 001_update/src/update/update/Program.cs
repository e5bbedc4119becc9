/*
 * Reads an update list from a text file beside the executable, named like the executable but
 * ending in .txt, and carries out copy, delete and INI edits for each listed application.
 * initialize must run before doUpdate: GetData parses "Info" and "File" lines into string arrays,
 * initialize wraps them in UpdateInfo and UpdateFile objects in the static UpdateInfos list,
 * SearchApp checks the registry under HKLM to decide which applications need updating, and
 * SetupInfo turns relative destination paths into full ones. doUpdate then runs Install, which
 * acts only on entries that SearchApp marked. Progress is appended to a .log file beside the
 * executable, and failures are shown in message boxes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace update
{
    /// <summary>
    /// Holds the parsed update list in static state shared by initialize, doUpdate and the Form1
    /// started from Main.
    /// </summary>
    static class Program
    {
        #region InitParam
        // アップデート対象アプリ情報一覧
        public static List<UpdateInfo> UpdateInfos = new List<UpdateInfo>();
        #endregion

        #region Function API
        [DllImport("KERNEL32.DLL")]
        private static extern uint GetPrivateProfileString(
            string lpApplicationName,
            string lpEntryName,
            string lpDefault,
            StringBuilder lpReturnedString,
            uint nSize,
            string lpFileName);

        /// <summary>
        /// Used by doIniChg for the plain "I" action, writing a single key in a section.
        /// </summary>
        [DllImport("KERNEL32.DLL")]
        private static extern uint WritePrivateProfileString(
            string lpApplicationName,
            string lpEntryName,
            string lpEntryString,
            string lpFileName);

        [DllImport("KERNEL32.DLL")]
        private static extern uint GetPrivateProfileSection(
            string lpApplicationName,
            IntPtr lpReturnedString,
            uint nSize,
            string lpFileName);

        /// <summary>
        /// Replaces a whole section with null-separated key=value entries; doIniChg builds that
        /// string for the "V" action.
        /// </summary>
        [DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode)]
        private static extern uint WritePrivateProfileSection(
            string lpApplicationName,
            string lpEntryString,
            string lpFileName);
        #endregion

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }

        // 初期化
        public static void initialize()
        {
            List<UpdateFile> files = new List<UpdateFile>();
            UpdateFile file;
            UpdateInfo info;
            // Room for at most 100 File lines and 10 Info lines; GetData fills them from index 0
            // without gaps, and any extra line throws inside GetData's try block, which ends the
            // reading.
            var fileList = new string[100][];
            var infoList = new string[10][];

            fileList.Initialize();
            infoList.Initialize();

            // アップデートファイルから情報取得
            GetData(fileList, infoList);

            // ファイル情報を構造体に格納
            foreach (string[] appInfo in infoList)
            {
                // The first null slot marks the end of the entries that were read, because GetData
                // fills slots in order.
                if (appInfo == null) break;

                // Every Info entry gets UpdateFile objects built from all File lines, so with two
                // Info lines each application receives its own separate copies of the full file
                // list.
                foreach (string[] data in fileList)
                {
                    if (data == null) break;

                    file = new UpdateFile(data);
                    files.Add(file);
                }

                // Copying out and clearing the list gives each UpdateInfo its own array and leaves
                // files empty for the next application.
                UpdateFile[] fList = new UpdateFile[files.Count];
                files.CopyTo(fList);
                files.Clear();

                info = new UpdateInfo(appInfo, fList);
                UpdateInfos.Add(info);
            }

            // SearchApp must run first, because SetupInfo builds paths from the folder locations
            // that SearchApp fills in.
            SearchApp(UpdateInfos);
            SetupInfo(UpdateInfos);
        }

        #region Method
        // アップデートファイルから情報取得
        public static void GetData(string[][] appFiles, string[][] appInfos)
        {
            try
            {
                var cmdLine = Environment.GetCommandLineArgs();
                var target = cmdLine[0].Substring(0, cmdLine[0].LastIndexOf(".")); // update.exe
                char[] cs = { ',' };
                int fcnt = 0;
                int icnt = 0;
                string info;
                string strBuff;

                target += ".txt";

                if (!System.IO.File.Exists(target))
                {
                    DispInfo("ｱｯﾌﾟﾃﾞｰﾄ情報ﾌｧｲﾙ(" + target + ")が見つかりません。");
                    return;
                }

                using (System.IO.StreamReader sr = new System.IO.StreamReader(target))
                {
                    while ((strBuff = sr.ReadLine()) != null)
                    {
                        if (strBuff.StartsWith("File"))
                        {
                            // Drops the "File" prefix and everything up to the first comma, then
                            // splits the rest on commas and trims each field, e.g. "File, C, P, F,
                            // C, src.dll, x.dll" yields ["C","P","F","C","src.dll","x.dll"].
                            info = strBuff.Substring(strBuff.IndexOf("File") + "File".Length);
                            info = info.Substring(info.IndexOf(",") + ",".Length);
                            appFiles[fcnt] = info.Split(cs);
                            for (int i = 0; i < appFiles[fcnt].Length; i++)
                            {
                                appFiles[fcnt][i] = appFiles[fcnt][i].Trim();
                            }
                            fcnt += 1;
                        }
                        else if (strBuff.StartsWith("Info"))
                        {
                            // Same parsing as for File lines; an "Info" line yields the fields
                            // that UpdateInfo expects: name, version, suffix, registry folder.
                            info = strBuff.Substring(strBuff.IndexOf("Info") + "Info".Length);
                            info = info.Substring(info.IndexOf(",") + ",".Length);
                            appInfos[icnt] = info.Split(cs);
                            for (int i = 0; i < appInfos[icnt].Length; i++)
                            {
                                appInfos[icnt][i] = appInfos[icnt][i].Trim();
                            }
                            icnt += 1;
                        }
                    }

                    sr.Close();
                }
            }
            catch (Exception ex)
            {
                // The exception is discarded, so any entries stored before it was thrown are still
                // used by initialize.
                ex.ToString();
            }
        }

        public static void doUpdate()
        {
            // Acts only on entries that SearchApp flagged, so initialize has to have run
            // beforehand.
            Install(UpdateInfos);
        }

        private static void SearchApp(List<UpdateInfo> infos)
        {
            RegistryKey reg;
            RegistryKey reg2;
            string[] list;
            double version;
            string path;

            foreach (var info in infos)
            {
                // Each application is looked up under HKLM\SOFTWARE\<appRegFolder>\<appName>,
                // whose subkeys are expected to be version numbers.
                path = @"SOFTWARE\" + info.appRegFolder + "\\" + info.appName;
                reg = Registry.LocalMachine.OpenSubKey(path);

                if (reg == null)
                {
                    LogInfo("ｱｯﾌﾟﾃﾞｰﾄ対象のｼｽﾃﾑ(" + info.appName + ")が見つかりません。");
                    continue;
                }

                list = reg.GetSubKeyNames();

                foreach (string name in list)
                {
                    try
                    {
                        // double.Parse follows the current culture; a subkey name that cannot be
                        // parsed counts as version 0, so it qualifies whenever the target version
                        // is above 0.
                        version = double.Parse(name);
                    }
                    catch
                    {
                        version = 0;
                    }

                    // The first installed version below the target marks the application for
                    // update and ends the search; e.g. with target 2.1 and subkeys "2.1" and
                    // "1.5", "2.1" is only logged and "1.5" is selected.
                    if (version < info.appVersion)
                    {
                        reg2 = Registry.LocalMachine.OpenSubKey(path + "\\" + name);
                        // The program folder comes from the value under the matching version
                        // subkey, while the shared and per-user folders come from the current
                        // machine and user.
                        info.appLocation = reg2.GetValue("GalnotroLocation").ToString();
                        info.appAllLocation = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        info.appUserLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                        info.doUpdate = true;
                        break;
                    }

                    // Logged once for each subkey that is not older than the target, including an
                    // equal version.
                    LogInfo("既に新しいﾊﾞｰｼﾞｮﾝのｼｽﾃﾑ(" + info.appName + ")がｲﾝｽﾄｰﾙされています。");
                }
            }
        }

        private static void SetupInfo(List<UpdateInfo> infos)
        {
            foreach (var info in infos)
            {
                foreach (var f in info.appFiles)
                {
                    // Prefixes the destination with the folder picked by the row's P/A/U code; an
                    // Other destination stays as written in the update file.
                    switch (f.fileTo)
                    {
                        case (int)UpdateFile.folderKind.Program:
                            f.toFilePath = info.appLocation + "\\" + f.toFilePath;
                            break;
                        case (int)UpdateFile.folderKind.All:
                            f.toFilePath = info.appAllLocation + "\\" + f.toFilePath;
                            break;
                        case (int)UpdateFile.folderKind.User:
                            f.toFilePath = info.appUserLocation + "\\" + f.toFilePath;
                            break;
                        default:
                            break;
                    }

                    // The <SUFFIX> placeholder is filled per application, so identical File rows
                    // can point to different paths for each Info entry.
                    f.toFilePath = f.toFilePath.Replace("<SUFFIX>", info.appSuffix);
                }
            }
        }

        private static void Install(List<UpdateInfo> infos)
        {
            foreach (var info in infos)
            {
                if (!info.doUpdate)
                {
                    continue;
                }

                LogInfo("--------------------------------------------------------------------------------");
                LogInfo(info.appName + " のｱｯﾌﾟﾃﾞｰﾄを行ないます。");
                LogInfo("--------------------------------------------------------------------------------");

                foreach (var f in info.appFiles)
                {
                    // IntPtr.Size reflects the bitness of this process, so 32-bit rows run only in
                    // a 32-bit process, 64-bit rows only in a 64-bit process, and common rows
                    // always run.
                    if (f.OSPlatform == (int)UpdateFile.platformKind.Win32 && System.IntPtr.Size != 4)
                    {
                        continue;
                    }

                    if (f.OSPlatform == (int)UpdateFile.platformKind.X64 && System.IntPtr.Size != 8)
                    {
                        continue;
                    }

                    switch (f.doCopyOrDel)
                    {
                        case (int)UpdateFile.doKind.Copy:
                            doCopy(f.fromFilePath, f.toFilePath, f.isOverwrite);
                            break;
                        case (int)UpdateFile.doKind.Delete:
                            // Deleting a file that is already gone is logged as a deletion too, so
                            // the log reads the same either way.
                            if (System.IO.File.Exists(f.toFilePath))
                            {
                                try
                                {
                                    System.IO.File.Delete(f.toFilePath);
                                    LogInfo("ﾌｧｲﾙを削除しました。\t" + f.toFilePath);
                                }
                                catch (Exception ex)
                                {
                                    DispInfo("ﾌｧｲﾙの削除に失敗しました。\n" + f.toFilePath + "\n" + ex.Message);
                                }
                            }
                            else
                            {
                                LogInfo("ﾌｧｲﾙを削除しました.\t" + f.toFilePath);
                            }

                            break;
                        case (int)UpdateFile.doKind.IniChg:
                        case (int)UpdateFile.doKind.IniVerChg:
                            doIniChg(f);
                            break;
                        default:
                            break;
                    }
                }

                LogInfo("--------------------------------------------------------------------------------");
                LogInfo(info.appName + " のｱｯﾌﾟﾃﾞｰﾄが終了しました。");
                LogInfo("--------------------------------------------------------------------------------");
            }
        }

        private static void doCopy(string fromPath, string toPath, bool isOverwrite)
        {
            try
            {
                if (!System.IO.File.Exists(fromPath))
                {
                    DispInfo("ｺﾋﾟｰ元のﾌｧｲﾙが存在しません。\n" + fromPath);
                    return;
                }

                // GetLastWriteTime does not throw for a missing file; it returns a time in the
                // year 1601, so a missing destination always counts as older and gets copied.
                var toDate = System.IO.File.GetLastWriteTime(toPath);
                var fromDate = System.IO.File.GetLastWriteTime(fromPath);

                // Copies when the destination is older than the source or when the row forces
                // overwrite; otherwise the newer destination is kept.
                if (toDate.CompareTo(fromDate) < 0 || isOverwrite)
                {
                    System.IO.File.Copy(fromPath, toPath, true);
                    LogInfo("ﾌｧｲﾙをｺﾋﾟｰしました。\t" + toPath);
                }
                else
                {
                    LogInfo("最新のﾌｧｲﾙが存在します。\t" + toPath);
                }
            }
            catch (Exception ex)
            {
                DispInfo("ﾌｧｲﾙのｺﾋﾟｰに失敗しました。\n" + toPath + "\n" + ex.Message);
            }
        }

        private static void doIniChg(UpdateFile file)
        {
            List<string> items = new List<string>();

            try
            {
                // for GalnotroViewer
                if (file.doCopyOrDel == (int)UpdateFile.doKind.IniVerChg)
                {
                    // For the "V" action the target section is rewritten as a whole, so every
                    // existing entry is read first and written back.
                    GetPrivateProfileStringByValueString(file, items);

                    var setValue = "";

                    foreach (var line in items)
                    {
                        var isTarget = false;
                        // An entry is changed only when it contains both "_Ver." and "_S/N:" and
                        // also the row's search value; all other entries are kept as they are.
                        if (line.Contains("_Ver.") && line.Contains("_S/N:"))
                        {
                            isTarget = line.Contains(file.searchValue);
                        }

                        // 違うﾊﾞｰｼﾞｮﾝはそのまま
                        if (isTarget == false)
                        {
                            // Entries are joined with null characters, the separator that
                            // WritePrivateProfileSection expects.
                            setValue = setValue.Length == 0 ? setValue : setValue + "\0";
                            setValue += line;
                            continue;
                        }

                        // Keeps the text up to and including "_Ver." and from "_S/N:" on, and puts
                        // the new value between them, e.g. "K=App_Ver.1.0_S/N:99" with value "2.0"
                        // becomes "K=App_Ver.2.0_S/N:99".
                        var beginning = line.Substring(0, line.IndexOf("_Ver.") + "_Ver.".Length);
                        var end = line.Substring(line.IndexOf("_S/N:"));

                        // setValueにINIのﾊﾞｰｼﾞｮﾝをmultiple_string形式で格納しておいて一括で書き換え
                        setValue = setValue.Length == 0 ? setValue : setValue + "\0";
                        setValue += beginning + file.value + end;
                    }

                    // With the string terminator added by marshaling, this trailing null ends the
                    // entry list with two nulls.
                    setValue += "\0";
                    WritePrivateProfileSection(file.appName, setValue, file.toFilePath);
                }
                else
                {
                    // The "I" action changes only the given key and leaves the rest of the section
                    // alone.
                    WritePrivateProfileString(file.appName, file.keyName, file.value, file.toFilePath);
                }

                LogInfo("INIﾌｧｲﾙを変更しました。\t" + file.toFilePath +
                    "\t[" + file.appName + "]" +
                    "\t[" + file.keyName + "]" +
                    "\t[" + file.value + "]");
            }
            catch (Exception ex)
            {
                DispInfo("INIﾌｧｲﾙの変更に失敗しました。\n" + file.toFilePath + "\n" + ex.Message);
            }
        }

        /// <summary>
        /// Collects the raw lines containing "=" from the section named by file.appName, reading
        /// the file as Shift_JIS; the list is cleared first, and the method returns true in every
        /// case.
        /// </summary>
        private static bool GetPrivateProfileStringByValueString(UpdateFile file, List<string> keys)
        {
            var oneLineFlg = false;
            Encoding enc = Encoding.GetEncoding("Shift_JIS");
            keys.Clear();
            using (System.IO.StreamReader sr = new System.IO.StreamReader(file.toFilePath, enc))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // A later line that contains "[" and does not start with ";" is taken as the
                    // next section header and stops the scan.
                    if (oneLineFlg == true && !line.StartsWith(";") && line.Contains("["))
                    {
                        oneLineFlg = false;
                        break;
                    }

                    // Matching is by substring, so any line containing "[appName]" starts
                    // collecting, even a line that is not a bare header.
                    if (line.Contains("[" + file.appName + "]"))
                    {
                        oneLineFlg = true;
                    }
                    else if (oneLineFlg == true && line.Contains("="))
                    {
                        keys.Add(line);
                    }
                }
            }

            return true;
        }

        public static void LogInfo(string msg)
        {
            // The log path is the executable path with its last ".exe" (any case) replaced by
            // ".log"; the file is opened, appended and closed again on every call.
            string appPath = Application.ExecutablePath.Substring(0, Application.ExecutablePath.LastIndexOf(".exe", StringComparison.CurrentCultureIgnoreCase)) + ".log";

            using (System.IO.StreamWriter w = System.IO.File.AppendText(appPath))
            {
                w.WriteLine(DateTime.Now.ToString() + "\t" + msg);
                w.Close();
            }
        }

        public static void DispInfo(string msg)
        {
            // Shows a modal box, so the update waits until the user dismisses each error.
            MessageBox.Show(msg, "adpack-PROシリーズ アップデートプログラム");
        }
        #endregion
    }

    /// <summary>
    /// One row of the update list: what to do, where the destination lies, which process bitness it
    /// applies to, and, for INI actions, the section, key and value.
    /// </summary>
    internal class UpdateFile
    {
        #region initParam
        // アクション
        public int doCopyOrDel;
        /// <summary>
        /// Stored in doCopyOrDel as an int; Install compares against these values cast to int.
        /// </summary>
        public enum doKind
        {
            Copy,
            Delete,
            IniChg,
            IniVerChg,
            Other
        }
        // ﾌﾟﾗｯﾄﾌｫｰﾑ
        public int OSPlatform;
        /// <summary>
        /// Install runs Com rows in any process; Win32 and X64 rows run only in a process of
        /// matching bitness.
        /// </summary>
        public enum platformKind
        {
            Com,
            Win32,
            X64
        }

        // ｺﾋﾟｰ先框
        public int fileTo;
        /// <summary>
        /// Selects which folder SetupInfo puts in front of toFilePath.
        /// </summary>
        public enum folderKind
        {
            Program,
            All,
            User,
            Other
        }

        // 上書き有無
        public bool isOverwrite;
        // 元ファイルフルパス
        public string fromFilePath;
        // 先ファイルフルパス
        public string toFilePath;
        // INIセクション名
        public string appName;
        // INIキー名
        public string keyName;
        // 値
        public string value;
        // 検索値
        public string searchValue;
        #endregion

        /// <summary>
        /// Expects at least six fields; INI actions need nine and "V" needs ten, and a shorter row
        /// throws IndexOutOfRangeException, which initialize does not catch.
        /// </summary>
        public UpdateFile(string[] file)
        {
            // 0:作業 1:ｺﾋﾟｰ先框 2:上書き有無 3:ﾌﾟﾗｯﾄﾌｫｰﾑ 4:元ﾌｧｲﾙ框 5:先ﾌｧｲﾙ框
            // 6:INIｾｸｼｮﾝ名 7:INIｷｰ名 8:値 [9:検索値]

            // 各ﾌｧｲﾙ毎に利用可能な構成か判定するために定義
            if (file[0].Equals("C", StringComparison.CurrentCultureIgnoreCase))
            {
                doCopyOrDel = (int)doKind.Copy;
            }
            else if (file[0].Equals("D", StringComparison.CurrentCultureIgnoreCase))
            {
                doCopyOrDel = (int)doKind.Delete;
            }
            else if (file[0].Equals("I", StringComparison.CurrentCultureIgnoreCase))
            {
                doCopyOrDel = (int)doKind.IniChg;
            }
            else if (file[0].Equals("V", StringComparison.CurrentCultureIgnoreCase))
            {
                doCopyOrDel = (int)doKind.IniVerChg;
            }
            else
            {
                doCopyOrDel = (int)doKind.Other;
            }

            // 各ﾌｧｲﾙ毎にｺﾋﾟｰ先識別(P:ﾌﾟﾛｸﾞﾗﾑ A:全ﾕｰｻﾞｰ U:ﾕｰｻﾞｰ)
            if (file[1].Equals("P", StringComparison.CurrentCultureIgnoreCase))
            {
                fileTo = (int)folderKind.Program;
            }
            else if (file[1].Equals("A", StringComparison.CurrentCultureIgnoreCase))
            {
                fileTo = (int)folderKind.All;
            }
            else if (file[1].Equals("U", StringComparison.CurrentCultureIgnoreCase))
            {
                fileTo = (int)folderKind.User;
            }
            else
            {
                fileTo = (int)folderKind.Other;
            }

            // ﾌｧｲﾙを上書きするかしないか
            if (file[2].Equals("F", StringComparison.CurrentCultureIgnoreCase))
            {
                isOverwrite = true;
            }
            else if (file[2].Equals("T", StringComparison.CurrentCultureIgnoreCase))
            {
                isOverwrite = false;
            }
            else
            {
                isOverwrite = false;
            }

            // 各ﾌｧｲﾙ毎にﾌﾟﾗｯﾄﾌｫｰﾑ識別(3:32bit 6:64bit C:共通)
            if (file[3].Equals("C", StringComparison.CurrentCultureIgnoreCase))
            {
                OSPlatform = (int)platformKind.Com;
            }
            else if (file[3].Equals("3", StringComparison.CurrentCultureIgnoreCase))
            {
                OSPlatform = (int)platformKind.Win32;
            }
            else if (file[3].Equals("6", StringComparison.CurrentCultureIgnoreCase))
            {
                OSPlatform = (int)platformKind.X64;
            }

            fromFilePath = file[4];
            toFilePath = file[5];

            // Non-INI rows get empty INI fields so that logging and comparisons never see null.
            if (doCopyOrDel == (int)doKind.IniChg ||
                doCopyOrDel == (int)doKind.IniVerChg)
            {
                appName = file[6];
                keyName = file[7];
                value = file[8];
                if (doCopyOrDel == (int)doKind.IniVerChg)
                {
                    searchValue = file[9];
                }
                else
                {
                    searchValue = "";
                }
            }
            else
            {
                appName = "";
                keyName = "";
                value = "";
                searchValue = "";
            }
        }
    }

    /// <summary>
    /// One application from an Info line; SearchApp fills in the locations and doUpdate, which
    /// start empty and false.
    /// </summary>
    internal class UpdateInfo
    {
        // アップデートを行うかどうか
        public bool doUpdate;

        // アプリ名
        public string appName;
        // バージョン
        public double appVersion;
        // アタッチメント接尾語
        public string appSuffix;

        // フォルダ情報 (adpack-PRO)
        public string appLocation;
        // フォルダ情報 (全ユーザー)
        public string appAllLocation;
        // フォルダ情報 (ユーザー)
        public string appUserLocation;
        // ファイル情報
        public UpdateFile[] appFiles;

        // レジストリ格納フォルダ(ex SOFTWARE\adpack-PRO\XXXX)
        public string appRegFolder;

        /// <summary>
        /// Expects at least four fields: name, version, suffix and registry folder.
        /// </summary>
        public UpdateInfo(string[] info, UpdateFile[] files)
        {
            doUpdate = false;

            appName = info[0];
            try
            {
                // A version that fails to parse becomes 0, and since no installed version is below
                // 0, such an application is never updated.
                appVersion = double.Parse(info[1]);
            }
            catch
            {
                appVersion = 0;
            }
            
            appSuffix = info[2];
            appRegFolder = info[3];
            appLocation = "";
            appAllLocation = "";
            appUserLocation = "";
            appFiles = files;
        }
    }
}
