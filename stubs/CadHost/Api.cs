// Stand-in for the CAD host's add-in API: not the CAD program. It holds only what the add-in
// calls, with a real layer tree and no undo history.
using System;
using System.Collections.Generic;
using RootPro.RootProCAD.Command;

namespace RootPro.RootProCAD
{
    public abstract class ApplicationEntryPoint
    {
        public Document ActiveDocument { get; internal set; }
        public string AddInFullPath { get; internal set; }
        public CommandManager CommandManager { get; internal set; }

        protected internal virtual void FinishInitialization() { }
        protected internal virtual void OnShutdown() { }
        protected abstract string PrimaryCookie { get; }
    }

    public sealed class Document
    {
        public LayerTable LayerTable { get; } = new LayerTable();
        public UndoManager UndoManager { get; } = new UndoManager();
    }

    public sealed class LayerTable
    {
        public Layer RootLayer { get; } = new Layer("", true);
    }

    public sealed class UndoManager
    {
        /// <summary>
        /// Empty in this stub, so no undo history is kept, unlike RootPro CAD, where the edits made
        /// between BeginUndoUnit and EndUndoUnit are recorded as one undo unit.
        /// </summary>
        public void BeginUndoUnit() { }
        public void EndUndoUnit() { }
    }

    public sealed class Layer
    {
        private Layer parent;

        internal Layer(string name, bool isGroup)
        {
            Name = name;
            IsGroup = isGroup;
        }

        public string Name { get; }
        public bool IsGroup { get; }
        public LayerCollection ChildLayers { get; } = new LayerCollection();

        // Takes the layer out of its current parent and inserts it into parent's ChildLayers at index.
        public void MoveLayer(Layer parent, int index)
        {
            this.parent?.ChildLayers.Items.Remove(this);
            this.parent = parent;
            parent.ChildLayers.Items.Insert(index, this);
        }
    }

    public sealed class LayerCollection
    {
        internal readonly List<Layer> Items = new List<Layer>();

        public int Count => Items.Count;
        public Layer this[int index] => Items[index];
        public void RemoveAt(int index) => Items.RemoveAt(index);
        public List<Layer>.Enumerator GetEnumerator() => Items.GetEnumerator();
    }
}

namespace RootPro.RootProCAD.Command
{
    public sealed class CommandManager
    {
        internal readonly List<Tuple<string, string, Action>> MacroCommands = new List<Tuple<string, string, Action>>();

        public void AddMacroCommand(string name, string displayName, Action command)
        {
            MacroCommands.Add(Tuple.Create(name, displayName, command));
        }

        public void RemoveMacroCommand(Action command)
        {
            MacroCommands.RemoveAll(c => c.Item3 == command);
        }
    }
}
