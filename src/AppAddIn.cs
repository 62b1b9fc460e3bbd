/*
 * Flattens the layer tree of the active RootProCAD document through one macro command: plain
 * layers inside group layers are moved up to the root, and groups left with no plain layers are
 * deleted. The host calls FinishInitialization, which subscribes the Startup and Shutdown handlers
 * through InternalStartup and then raises Startup. Startup hooks assembly resolution and registers
 * the macro, and Shutdown undoes both. The macro checks two things first: there must be a
 * top-level group, and plain layer names must be unique across the tree. It then asks for
 * confirmation and flattens in repeated passes inside a single undo unit.
 */
using System;
using System.AddIn;
using System.Reflection;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using RootPro.RootProCAD;
using RootPro.RootProCAD.Command;

namespace RCAddInFlattenLayersCS
{
    // The Add-in attribute specifies a set of metadata about an Add-in.
    [AddIn("AppAddIn", Version="1.0", Publisher="", Description="")]
    public sealed class AppAddIn : RootPro.RootProCAD.ApplicationEntryPoint
    {
        // Events that the RootProCAD application can subscribe to
        public event System.EventHandler Startup;
        public event System.EventHandler Shutdown;

        [DebuggerNonUserCode, EditorBrowsable(EditorBrowsableState.Never)]
        private void OnStartup()
        {

        }

        private void AppAddIn_Startup(object sender, EventArgs e)
        {
            // Removed again in AppAddIn_Shutdown, so ResolveAssembly only answers requests while
            // the add-in is loaded.
            System.AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;

            // マクロコマンドを登録する 
            CommandManager.AddMacroCommand("RCAddInFlattenLayers", Properties.Resources.CommandName, MacroCommandFlattenLayers);
        }

        private void AppAddIn_Shutdown(object sender, EventArgs e)
        {
            // マクロコマンドの登録を外す
            CommandManager.RemoveMacroCommand(MacroCommandFlattenLayers);
            System.AppDomain.CurrentDomain.AssemblyResolve -= ResolveAssembly;
        }

        #region RootProCAD AddIn Generated Code

        /// This method is called when RootProCAD is finished loading the addin.  Add-ins should
        /// not execute code before this method is called.
        [DebuggerNonUserCode, EditorBrowsable(EditorBrowsableState.Never)]
        protected override void FinishInitialization()
        {
            base.FinishInitialization();
            this.OnStartup();

            // This must run before Startup is raised, because otherwise AppAddIn_Startup is not
            // yet subscribed and the macro command is never registered.
            this.InternalStartup();
            if ((this.Startup != null))
            {
                this.Startup(this, System.EventArgs.Empty);
            }
        }

        /// <summary>
        /// This method is called before RootProCAD shuts down the addin.  Add-in authors should
        /// provide code to do any shutdown work.
        /// </summary>
        [DebuggerNonUserCode, EditorBrowsable(EditorBrowsableState.Never)]
        protected override void OnShutdown()
        {
            if ((this.Shutdown != null))
            {
                this.Shutdown(this, System.EventArgs.Empty);
            }
            base.OnShutdown();
        }

        [DebuggerNonUserCode, EditorBrowsable(EditorBrowsableState.Never)]
        protected override string PrimaryCookie
        {
            get
            {
                return "AppAddIn";
            }
        }

        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(this.AppAddIn_Startup);
            this.Shutdown += new System.EventHandler(this.AppAddIn_Shutdown);
        }

        #endregion

        /// <summary>
        /// An already loaded assembly whose name matches the request is returned first. Otherwise,
        /// only for a resources assembly of the current UI culture, it tries the add-in folder plus
        /// culture plus name, so culture "ja-JP" and name "X.resources" gives
        /// folder\ja-JP\X.resources.dll. Load exceptions are swallowed and null is returned.
        /// </summary>
        private System.Reflection.Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            var requestedName = new AssemblyName(args.Name);
            foreach (System.Reflection.Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                if (AssemblyName.ReferenceMatchesDefinition(requestedName, assembly.GetName()))
                {
                    return assembly;
                }
            }

            // リソースアセンブリをロードする場合
            if (requestedName.Name.EndsWith(".resources") && requestedName.CultureName.Equals(Thread.CurrentThread.CurrentUICulture.Name, StringComparison.OrdinalIgnoreCase))
            {
                string folder = Path.GetDirectoryName(AddInFullPath);
                string name = Path.Combine(folder, requestedName.CultureName);
                name = Path.Combine(name, requestedName.Name + ".dll");
                if (File.Exists(name))
                {
                    try
                    {
                        return System.Reflection.Assembly.LoadFrom(name);
                    }
                    catch { }
                }
            }
            return null;
        }

        private void MacroCommandFlattenLayers()
        {
            Document doc = ActiveDocument;
            // Only the root's direct children are checked for groups; deeper groups are reached
            // later by MoveChildLayerToRoot.
            LayerCollection layers = doc.LayerTable.RootLayer.ChildLayers;

            // Check if exist Group Layer
            bool exist = false;
            foreach (Layer layer in layers)
            {
                if (layer.IsGroup)
                {
                    exist = true;
                    break;
                }
            }
            if (!exist)
            {
                MessageBox.Show(Properties.Resources.NotExistGroupWarning);
                return;
            }
            // Check Layer Name Duplication
            HashSet<string> layerNames = new HashSet<string>();
            // One set is shared by the whole recursive walk, so equal names in different groups
            // count as duplicates.
            string duplication = FindDuplicateLayerName(layerNames, layers);
            if (duplication != string.Empty)
            {
                MessageBox.Show(string.Format(Properties.Resources.NameDuplicationWarning, duplication));
                return;
            }
            // Confirm
            if (MessageBox.Show(Properties.Resources.ConfirmMessage, "", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
                return;
 
            // Process
            doc.UndoManager.BeginUndoUnit();
            bool changed = false;
            // Each pass finds the first top-level group and makes one change, then breaks and
            // rescans because the collection has changed. If the group has no plain layers at any
            // depth it is removed; otherwise one plain layer moves to the root at the group's
            // index. Example: [G{A,B}] becomes [A,G{B}], then [A,B,G{}], then [A,B], and the next
            // pass changes nothing.
            do
            {
                changed = false;
                for(int i=0;i<layers.Count;i++)
                {
                    var layer=layers[i];
                    if (layer.IsGroup)
                    {
                        if(GetPlainLayerCount(layer.ChildLayers)==0)
                        {
                            layers.RemoveAt(i);
                            changed = true;
                            break;
                        }
                        // When nothing moves, changed is false and the loop stops.
                        changed=MoveChildLayerToRoot(i, layer.ChildLayers);
                        break;
                    }
                }
            } while (changed);
            // All moves and removals form a single undo step.
            doc.UndoManager.EndUndoUnit();
        }

        /// <summary>
        /// This is a depth-first walk that adds only plain layer names; group names are never
        /// checked. It returns the first plain name already in the set, or an empty string.
        /// Example: [A, G{A}] returns "A".
        /// </summary>
        private string FindDuplicateLayerName(HashSet<string> names, LayerCollection layers)
        {
            string duplicate = string.Empty;
            foreach (Layer layer in layers)
            {
                if(layer.IsGroup)
                    duplicate=FindDuplicateLayerName(names, layer.ChildLayers);
                else if(!names.Add(layer.Name))
                    duplicate = layer.Name;
                if(duplicate!=string.Empty)
                {
                    return duplicate;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Counts plain layers at every depth and does not count the groups themselves, so a group
        /// holding only empty groups gives 0.
        /// </summary>
        private int GetPlainLayerCount(LayerCollection layers)
        {
            int i = 0;
            foreach (Layer layer in layers)
            {
                if (layer.IsGroup)
                    i += GetPlainLayerCount(layer.ChildLayers);
                else
                    i++;
            }
            return i;
        }

        /// <summary>
        /// The children are walked in order. Nested groups with no plain layers are skipped, and
        /// the first nested group that has one is searched recursively. The first plain layer found
        /// is moved. It returns true only when a layer has moved.
        /// </summary>
        private bool MoveChildLayerToRoot(int index, LayerCollection layers)
        {
            bool moved = false;
            Layer rootlayer = ActiveDocument.LayerTable.RootLayer;

            if (index >= rootlayer.ChildLayers.Count)
                return false;

            foreach (Layer layer in layers)
            {
                if(layer.IsGroup)
                {
                    if (GetPlainLayerCount(layer.ChildLayers) == 0)
                        continue;
                    moved = MoveChildLayerToRoot(index, layer.ChildLayers);
                    break;
                }
                else
                {
                    // Inserting at the group's own index puts the layer just before the group. The
                    // group shifts to index+1, so flattened layers keep their original order.
                    layer.MoveLayer(rootlayer, index);
                    return true;
                }
            }
            return moved;
        }
    }
}
