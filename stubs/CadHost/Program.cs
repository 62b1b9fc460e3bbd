// Stand-in for the CAD host: not the CAD program. It does the host's part of loading and running
// an add-in: CadHost.exe <add-in dll> <layer file> [<macro command name> ...]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RootPro.RootProCAD;
using RootPro.RootProCAD.Command;

namespace CadHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Run(args, Console.Out);
        }

        public static void Run(string[] args, TextWriter output)
        {
            // One layer a line, two spaces of indent a level, a trailing '/' marks a group layer.
            var document = new Document();
            var parents = new[] { document.LayerTable.RootLayer }.ToList();
            foreach (string line in File.ReadAllLines(args[1]).Where(l => l.Trim() != ""))
            {
                string name = line.TrimStart(' ');
                int depth = (line.Length - name.Length) / 2;
                bool isGroup = name.EndsWith("/");
                var layer = new Layer(isGroup ? name.Substring(0, name.Length - 1) : name, isGroup);
                parents.RemoveRange(depth + 1, parents.Count - depth - 1);
                layer.MoveLayer(parents[depth], parents[depth].ChildLayers.Count);
                parents.Add(layer);
            }

            // Loaded from its bytes, so the runtime does not look in the add-in's folder.
            Assembly assembly = Assembly.Load(File.ReadAllBytes(args[0]));
            Type type = assembly.GetTypes().First(t => t.IsSubclassOf(typeof(ApplicationEntryPoint)));
            var addIn = (ApplicationEntryPoint)Activator.CreateInstance(type);
            addIn.ActiveDocument = document;
            addIn.AddInFullPath = Path.GetFullPath(args[0]);
            addIn.CommandManager = new CommandManager();
            addIn.FinishInitialization();
            WriteCommands(output, "Macro commands:", addIn.CommandManager);

            foreach (string name in args.Skip(2))
            {
                addIn.CommandManager.MacroCommands.First(c => c.Item1 == name).Item3();
            }
            output.WriteLine("Layers:");
            WriteLayers(output, document.LayerTable.RootLayer.ChildLayers, "");

            addIn.OnShutdown();
            WriteCommands(output, "Macro commands after shutdown:", addIn.CommandManager);
        }

        private static void WriteCommands(TextWriter output, string title, CommandManager commands)
        {
            output.WriteLine(title);
            foreach (var command in commands.MacroCommands)
            {
                output.WriteLine("  " + command.Item1 + ": " + command.Item2);
            }
        }

        private static void WriteLayers(TextWriter output, LayerCollection layers, string indent)
        {
            foreach (Layer layer in layers)
            {
                output.WriteLine(indent + layer.Name + (layer.IsGroup ? "/" : ""));
                WriteLayers(output, layer.ChildLayers, indent + "  ");
            }
        }
    }
}
