// Stands in for AutoCAD's .NET API: only the members that the GarveZo plug-in calls,
// and what the stand-in host (Host.cs) needs to run it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.Ribbon;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    public class Exception : System.Exception
    {
        public Exception(string message) : base(message)
        {
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public static class Application
    {
        /// <summary>
        /// Only these seven variables exist, all holding strings, and any other name throws here;
        /// AutoCAD has many more, some of them numeric.
        /// </summary>
        private static readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "WSCURRENT", "Drafting & Annotation" },
            { "USERS1", "" }, { "USERS2", "" }, { "USERS3", "" }, { "USERS4", "" }, { "USERS5", "" },
            { "MODEMACRO", "" },
        };

        public static event SystemVariableChangedEventHandler SystemVariableChanged;

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static object GetSystemVariable(string name)
        {
            if (!variables.TryGetValue(name, out object value))
            {
                throw new Runtime.Exception("Unknown system variable: " + name);
            }
            return value;
        }

        public static void SetSystemVariable(string name, object value)
        {
            GetSystemVariable(name);
            if (name.Equals("WSCURRENT", StringComparison.OrdinalIgnoreCase))
            {
                RibbonServices.RibbonPaletteSet.RibbonControl.Load();
            }
            variables[name] = value;
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }
    }

    public class DocumentCollection
    {
        /// <summary>
        /// One document that always exists; in AutoCAD MdiActiveDocument is null when no drawing is
        /// open.
        /// </summary>
        public Document MdiActiveDocument { get; } = new Document();
    }

    public class Document
    {
        public Windows.Window Window { get; } = new Windows.Window();

        /// <summary>
        /// Only prints the command and ignores the other three arguments; AutoCAD queues the string
        /// to run in the document.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            Console.WriteLine("Command: " + command);
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    public class Window
    {
        private FormWindowState windowState = FormWindowState.Normal;

        public FormWindowState WindowState
        {
            get { return windowState; }
            set
            {
                windowState = value;
                Console.WriteLine("Window: " + value);
            }
        }
    }
}

namespace Autodesk.AutoCAD.Ribbon
{
    public static class RibbonServices
    {
        public static RibbonPaletteSet RibbonPaletteSet { get; } = new RibbonPaletteSet();
    }

    public class RibbonPaletteSet
    {
        public Autodesk.Windows.RibbonControl RibbonControl { get; } = new Autodesk.Windows.RibbonControl();
    }
}

namespace Autodesk.Windows
{
    public class RibbonControl
    {
        // The workspace's ribbon layout: a tab a line, its id and then its panels' ids; a leading '-' hides one.
        public string LayoutFile;

        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();

        public RibbonTab FindTab(string id)
        {
            return Tabs.Find(tab => tab.Id == id);
        }

        public void Load()
        {
            Tabs.Clear();
            foreach (string line in File.ReadAllLines(LayoutFile))
            {
                string[] ids = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (ids.Length == 0) continue;

                var tab = new RibbonTab { Id = ids[0].TrimStart('-'), IsVisible = !ids[0].StartsWith("-") };
                for (int i = 1; i < ids.Length; i++)
                {
                    tab.Panels.Add(new RibbonPanel { Id = ids[i].TrimStart('-'), IsVisibleInTab = !ids[i].StartsWith("-") });
                }
                Tabs.Add(tab);
            }
        }
    }

    public class RibbonTab
    {
        public string Id;
        public bool IsVisible;
        public List<RibbonPanel> Panels = new List<RibbonPanel>();

        public RibbonPanel FindPanel(string id)
        {
            return Panels.Find(panel => panel.Id == id);
        }
    }

    public class RibbonPanel
    {
        public string Id;
        public bool IsVisibleInTab;
    }
}
