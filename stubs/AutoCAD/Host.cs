// Stands in for the AutoCAD program: acad.exe <layout file> <plug-in.dll>...
// loads the ribbon layout and the plug-ins, then runs the commands read from standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

namespace Autodesk.AutoCAD
{
    public static class Host
    {
        public static void Main(string[] args)
        {
            RibbonControl ribbon = RibbonServices.RibbonPaletteSet.RibbonControl;
            var applications = new List<IExtensionApplication>();
            var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);

            ribbon.LayoutFile = args[0];
            ribbon.Load();
            foreach (string file in args.Skip(1))
            {
                foreach (Type type in Assembly.LoadFrom(file).GetTypes())
                {
                    if (typeof(IExtensionApplication).IsAssignableFrom(type))
                    {
                        var application = (IExtensionApplication)Activator.CreateInstance(type);
                        applications.Add(application);
                        application.Initialize();
                    }
                    foreach (MethodInfo method in type.GetMethods())
                    {
                        var attribute = method.GetCustomAttribute<CommandMethodAttribute>();
                        if (attribute != null) commands[attribute.GlobalName] = method;
                    }
                }
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, 3);
                try
                {
                    if (commands.TryGetValue(line.Trim(), out MethodInfo method))
                    {
                        // Invokes with no instance, so only static command methods work here;
                        // AutoCAD creates an instance for instance command methods.
                        method.Invoke(null, null);
                    }
                    else if (words[0].Equals("SETVAR", StringComparison.OrdinalIgnoreCase) && words.Length > 1)
                    {
                        Application.SetSystemVariable(words[1], words.Length > 2 ? words[2] : "");
                    }
                    else
                    {
                        Console.WriteLine("Unknown command: " + line);
                    }
                }
                catch (System.Exception ex)
                {
                    Console.WriteLine("Error: " + ex.GetBaseException().Message);
                }

                foreach (RibbonTab tab in ribbon.Tabs)
                {
                    Console.WriteLine(tab.Id + (tab.IsVisible ? " (shown):" : " (hidden):") +
                        string.Concat(tab.Panels.Where(panel => panel.IsVisibleInTab).Select(panel => " " + panel.Id)));
                }
            }

            foreach (IExtensionApplication application in applications)
            {
                application.Terminate();
            }
        }
    }
}
