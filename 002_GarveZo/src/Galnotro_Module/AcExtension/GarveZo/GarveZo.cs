/*
 * Keeps the AutoCAD ribbon's product tabs and panels in step with user settings. On load it
 * subscribes to system variable changes, and whenever WSCURRENT changes it removes tabs with the
 * galnotro prefix that are not listed in the system.dat file under the stored user data folder,
 * shows the tabs it keeps, and then shows one of two panel sets on the target tab according to the
 * on/off text in MODEMACRO. The same steps can be run by hand through the registered commands, and
 * only the reload command fills the shared folder path from USERS5. All state lives in static
 * fields shared by the commands and the event handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.Windows;
using Autodesk.AutoCAD.Ribbon;
using Exception = System.Exception;

namespace GarveZo
{
    public class GalnotroRibbonManager: IExtensionApplication
    {
        /// <summary>
        /// Stays empty until the ReLoadGalnotroRibbonTab command reads USERS5 into it. Until then,
        /// a workspace change reloads no tabs, because ReLoadGalnotroRibbonTabs returns early on an
        /// empty path.
        /// </summary>
        private static string userDataDir = "";
        private static string tabPrefix = "ID_Tab_";
        /// <summary>
        /// Only tabs whose id starts with this text can be removed by a reload. The target tab
        /// "ID_Tab_adprod" does not match it, so it is never removed for being missing from
        /// system.dat.
        /// </summary>
        private static string hideTabPrefix = "ID_Tab_galnotro";
        private static string targetTab = "ID_Tab_adprod";

        /// <summary>
        /// The on and off arrays are paired panel sets on the target tab, and each switch shows one
        /// set and hides the other by swapping which array is passed.
        /// </summary>
        private static string[] onPanels = { "ID_Panel_adprod_colm", "ID_Panel_adprod_wall", "ID_Panel_adprod_door" };
        private static string[] offPanels = { "ID_Panel_adprod_pscolm", "ID_Panel_adprod_pswall", "ID_Panel_adprod_psdoor" };

        public void Initialize()
        {
            try
            {
                // Unsubscribing in Terminate with a new delegate works because delegates built
                // from the same instance and method compare equal.
                Autodesk.AutoCAD.ApplicationServices.Application.SystemVariableChanged
                    += new Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventHandler(callback_SystemVariableChanged);
            }
            catch
            {
            }
        }

        public void Terminate()
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Application.SystemVariableChanged
                    -= new Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventHandler(callback_SystemVariableChanged);
            }
            catch
            {
            }
        }

        private void callback_SystemVariableChanged(object sender, Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventArgs e)
        {
            try
            {
                // Every other system variable change is ignored.
                if (!e.Name.Equals("WSCURRENT", StringComparison.CurrentCultureIgnoreCase))
                {
                    return;
                }

                // Tabs are reloaded before the panels are switched, so panel visibility is set on
                // the tab list as it stands after the reload.
                ReLoadGalnotroRibbonTabs();
                SwitchGalnotroRibbonPanel();
            }
            catch
            {
            }
        }

        #region Command methods

        [CommandMethod("SwitchGalnotroRibbonPanel")]
        public static void SwitchGalnotroRibbonPanel()
        {
            // GetObjMode reads MODEMACRO; when it matches neither the on value nor the off value,
            // neither branch runs and the ribbon is left unchanged.
            int i = GetObjMode();
            if (i < 0) return;

            if (i == (int)ObjMode.GALNOTRO)
            {
                SwitchRibbonPanels(targetTab, onPanels, offPanels);
            }
            else if (i == (int)ObjMode.AUTOCAD)
            {
                SwitchRibbonPanels(targetTab, offPanels, onPanels);
            }
        }

        [CommandMethod("ShowOnRibbon")]
        public static void ShowOnRibbonPanels()
        {
            SwitchRibbonPanels(targetTab, onPanels, offPanels);
        }

        [CommandMethod("ShowOffRibbon")]
        public static void ShowOffRibbonPanels()
        {
            SwitchRibbonPanels(targetTab, offPanels, onPanels);
        }

        [CommandMethod("ShowGalnotroRibbonTab")]
        public static void ShowGalnotroRibbonTab()
        {
            ShowGalnotroRibbonTabs();
        }

        [CommandMethod("ReLoadGalnotroRibbonTab")]
        public static void ReLoadGalnotroRibbonTab()
        {
            if (userDataDir.Equals(""))
            {
                // USERS5 is read only once, and later calls reuse the cached path even if the
                // variable has changed since.
                userDataDir = ((string)Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("USERS5")).Trim();
            }
            ReLoadGalnotroRibbonTabs();
        }

        [CommandMethod("ZoomGalnotroRibbon")]
        public static void ZoomGalnotroRibbon()
        {
            ZoomAll();
        }

        [CommandMethod("ActiveWindowMax")]
        public static void ActiveWindowMax()
        {
            if (Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Window.WindowState != System.Windows.Forms.FormWindowState.Maximized)
            {
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Window.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            }
        }

        #endregion

        #region Helper methods

        public static void SwitchRibbonPanels(string targetTab, string[] showPanels, string[] hidePanels)
        {
            try
            {
                RibbonControl ribbonControl = RibbonServices.RibbonPaletteSet.RibbonControl;
                RibbonTab targetribbonTab = ribbonControl.FindTab(targetTab);

                if (targetribbonTab != null)
                {
                    RibbonPanel p;

                    // Panels are hidden first and then shown. A panel is only touched when it
                    // exists on the tab and its visibility differs from the wanted state.
                    foreach (string id in hidePanels)
                    {
                        p = targetribbonTab.FindPanel(id);
                        if ((p != null) && (p.IsVisibleInTab)) p.IsVisibleInTab = false;
                    }

                    foreach (string id in showPanels)
                    {
                        p = targetribbonTab.FindPanel(id);
                        if ((p != null) && (!p.IsVisibleInTab)) p.IsVisibleInTab = true;
                    }
                }
    
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                ex.ToString();
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        public static void ZoomAll()
        {
            try
            {
                // The trailing space acts as Enter to finish the ZOOM All input. The string is
                // queued and runs after the current command returns.
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.SendStringToExecute("ZOOM A ", false, false, false);
            }
            catch
            {
            }
        }

        public static void ShowGalnotroRibbonTabs()
        {
            try
            {
                // No ribbon palette has been created yet, so there are no tabs to check.
                if (RibbonServices.RibbonPaletteSet == null) return;

                string id;
                RibbonControl ribbonControl = RibbonServices.RibbonPaletteSet.RibbonControl;
                string usersValue = ((string)Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("USERS5")).Trim();
                if (usersValue.Equals("")) return;
        
                // Here USERS5 is read as a space-separated list of system names, whereas the
                // reload command reads the same variable as a folder path. For example, "Pipe
                // Duct" is checked as the tabs "ID_Tab_pipe" and "ID_Tab_duct".
                string[] systems = usersValue.Split(' ');
                RibbonTab ribbonTab;

                foreach (string system in systems)
                {
                    id = tabPrefix + system.ToLower();
                    ribbonTab = ribbonControl.FindTab(id);
                    if (ribbonTab == null)
                    {
                        // WSCURRENT is written back with the value it already holds. The break
                        // ensures this happens at most once per call, at the first missing tab.
                        Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable
                        ("WSCURRENT", (string)Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("WSCURRENT"));
                        break;
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                ex.ToString();
            }
            catch (Exception ex)
            {
               ex.ToString();
            }
        }

        public static void ReLoadGalnotroRibbonTabs()
        {
            try
            {
                // The suffix after the last underscore decides whether the target tab is dropped.
                // For example, "C:\\data_K" gives "K". If the path has no underscore, LastIndexOf
                // returns -1, so the whole string is used, and an empty path gives "".
                string systemReport = userDataDir.Substring(userDataDir.LastIndexOf("_") + 1);

                if (userDataDir.Equals("")) return;
                if (RibbonServices.RibbonPaletteSet == null) return;

                List<RibbonTab> keepTabs = new List<RibbonTab>();
                List<RibbonTab> removeTabs = new List<RibbonTab>();
                List<string> systems = new List<string>();

                // If system.dat cannot be read, GetSystem swallows the error and leaves the list
                // empty, so every galnotro-prefixed tab is removed.
                GetSystem(systems);

                RibbonControl ribbonControl = RibbonServices.RibbonPaletteSet.RibbonControl;

                foreach (RibbonTab ribbonTab in ribbonControl.Tabs)
                {
                    if (ribbonTab.Id.Equals(targetTab)) keepTabs.Add(ribbonTab);
                    if (!ribbonTab.Id.StartsWith(hideTabPrefix)) continue;

                    bool found = false;
                    foreach (string system in systems)
                    {
                        string tabId = tabPrefix + system.ToLower();

                        // Each line of system.dat is lowercased and prefixed before an ignore-case
                        // comparison. For example, the line "GalnotroPipe" keeps the tab
                        // "ID_Tab_galnotropipe".
                        if (ribbonTab.Id.Equals(tabId, StringComparison.CurrentCultureIgnoreCase))
                        {
                            keepTabs.Add(ribbonTab);
                            found = true;
                            break;
                        }
                    }
                    if (!found) removeTabs.Add(ribbonTab);
                }

                // Removals happen in separate loops after the scan, so the Tabs collection is not
                // changed while it is being enumerated.
                foreach (RibbonTab ribbonTab in keepTabs)
                {
                    // When the suffix is "K", the target tab is removed instead of being made
                    // visible.
                    if (systemReport.Equals("K") && ribbonTab.Id.Equals(targetTab))
                    {
                        ribbonControl.Tabs.Remove(ribbonTab);
                    }
                    else
                    {
                        ribbonTab.IsVisible = true;
                    }
                }

                foreach (RibbonTab ribbonTab in removeTabs)
                {
                    ribbonControl.Tabs.Remove(ribbonTab);
                }

                systems.Clear();
                keepTabs.Clear();
                removeTabs.Clear();

            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                ex.ToString();
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        #region RibbonCommandUtils

        private static void GetSystem(List<string> Systems)
        {
            try
            {
                string filePath = userDataDir;
                // A backslash is appended only when it is missing, so "C:\\data" and "C:\\data\\"
                // both resolve to "C:\\data\\system.dat".
                if (!filePath.EndsWith("\\", StringComparison.OrdinalIgnoreCase))
                {
                    filePath = filePath + "\\";
                }

                filePath = filePath + "system.dat";
                using (StreamReader reader = new StreamReader(filePath))
                {
                    string i;
                    while ((i = reader.ReadLine()) != null)
                    {
                        // Lines are added untrimmed, including blank lines. Trailing spaces in a
                        // line therefore stop it from matching any tab id.
                        Systems.Add(i);
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                ex.ToString();
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        #endregion

        #region CommonUtils
        /// <summary>
        /// Get current objmode, ON = 1, OFF = 0
        /// </summary>
        private static int GetObjMode()
        {
            int i = -1;

            try
            {
                string modeMacro = (string)Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("MODEMACRO");

                // The check is a case-insensitive substring search, and "ON" is tested first. For
                // example, "OBJ OFF" contains no "ON" and yields the off mode, while any text
                // containing both "ON" and "OFF" yields the on mode.
                if (modeMacro.IndexOf("ON", StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    i = (int)ObjMode.GALNOTRO;
                }
                else if (modeMacro.IndexOf("OFF", StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    i = (int)ObjMode.AUTOCAD;
                }
                else
                {
                    i = (int)ObjMode.ERROR;
                }
            }
            catch
            {
                // A failed read, such as MODEMACRO not being a string, is reported as the error
                // mode instead of throwing.
                i = (int)ObjMode.ERROR;
            }

            return i;
        }

        #endregion

        #endregion
    }
}
