// A stand-in for the host game's saving and loading (Scribe): XML with deep objects, values, defs
// and references by load ID, in the passes saving, loading vars, resolving cross references and
// post-load init.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    public interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars,
        ResolvingCrossRefs,
        PostLoadInit
    }

    public enum LookMode
    {
        Value,
        Deep,
        Def
    }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XmlDocument doc;
        internal static XmlElement curNode;
        private static string path;
        private static readonly List<(IExposable obj, XmlElement node)> roots = new List<(IExposable, XmlElement)>();
        internal static readonly Dictionary<string, ILoadReferenceable> loadedReferences = new Dictionary<string, ILoadReferenceable>();

        public static void InitWriting(string filePath, string documentElementName)
        {
            path = filePath;
            doc = new XmlDocument();
            curNode = doc.CreateElement(documentElementName);
            doc.AppendChild(curNode);
            mode = LoadSaveMode.Saving;
        }

        public static void FinalizeWriting()
        {
            doc.Save(path);
            doc = null;
            curNode = null;
            mode = LoadSaveMode.Inactive;
        }

        public static void InitLoading(string filePath)
        {
            doc = new XmlDocument();
            doc.Load(filePath);
            curNode = doc.DocumentElement;
            roots.Clear();
            loadedReferences.Clear();
            mode = LoadSaveMode.LoadingVars;
        }

        /// <summary>
        /// Runs the objects loaded at the top level again through the later passes.
        /// </summary>
        public static void FinalizeLoading()
        {
            foreach (var pass in new[] { LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
            {
                mode = pass;
                foreach (var (obj, node) in roots.ToList())
                {
                    curNode = node;
                    obj.ExposeData();
                }
            }

            roots.Clear();
            doc = null;
            curNode = null;
            mode = LoadSaveMode.Inactive;
        }

        internal static XmlElement Child(string label)
        {
            return curNode?[label];
        }

        internal static XmlElement AddChild(string label)
        {
            var node = doc.CreateElement(label);
            curNode.AppendChild(node);
            return node;
        }

        internal static void ExposeIn(IExposable obj, XmlElement node)
        {
            var parent = curNode;
            curNode = node;
            if (mode == LoadSaveMode.LoadingVars && parent == doc.DocumentElement)
            {
                roots.Add((obj, node));
            }

            obj.ExposeData();
            curNode = parent;
            if (mode == LoadSaveMode.LoadingVars && obj is ILoadReferenceable referenceable)
            {
                loadedReferences[referenceable.GetUniqueLoadID()] = referenceable;
            }
        }

        internal static string ToText(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Text converts to a string, IntVec3, an enum or an IConvertible type only. Any other type
        /// makes Convert.ChangeType throw in this stub, unlike the game's parser, which handles
        /// many more types.
        /// </summary>
        internal static object FromText(Type type, string text)
        {
            if (type == typeof(string))
            {
                return text;
            }

            if (type == typeof(IntVec3))
            {
                return IntVec3.FromString(text);
            }

            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }

            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null && !value.Equals(defaultValue))
                {
                    Scribe.AddChild(label).InnerText = Scribe.ToText(value);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var node = Scribe.Child(label);
                value = node == null ? defaultValue : (T)Scribe.FromText(typeof(T), node.InnerText);
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null)
                {
                    Scribe.AddChild(label).InnerText = value.defName;
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                // A def name that is missing from the database gives null silently in this stub.
                // The game reports an error when it cannot find a saved def name.
                value = DefDatabase<T>.GetNamedSilentFail(Scribe.Child(label)?.InnerText);
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T value, string label, bool saveDestroyedThings = false) where T : ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // The saveDestroyedThings flag is ignored here, so a destroyed thing still saves
                // its load ID. The game writes no reference to a destroyed thing unless that flag
                // is set.
                if (value != null)
                {
                    Scribe.AddChild(label).InnerText = value.GetUniqueLoadID();
                }
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                var id = Scribe.Child(label)?.InnerText;
                value = id != null && Scribe.loadedReferences.TryGetValue(id, out var found) ? (T)found : default;
            }
        }
    }

    public static class Scribe_TargetInfo
    {
        /// <summary>
        /// A thing is kept by its load ID and found again with the references; a cell by its
        /// coordinates.
        /// </summary>
        public static void Look(ref LocalTargetInfo value, string label)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.AddChild(label).InnerText = value.Thing?.GetUniqueLoadID() ?? Scribe.ToText(value.Cell);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var text = Scribe.Child(label)?.InnerText;
                value = text != null && text.StartsWith("(") ? IntVec3.FromString(text) : IntVec3.Invalid;
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                var thing = value.Thing;
                Scribe_References.Look(ref thing, label);
                if (thing != null)
                {
                    value = thing;
                }
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T value, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null)
                {
                    var node = Scribe.AddChild(label);
                    node.SetAttribute("Class", value.GetType().FullName);
                    Scribe.ExposeIn((IExposable)value, node);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var node = Scribe.Child(label);
                value = node == null ? default : (T)Load(typeof(T), node, ctorArgs);
            }
            else if (value != null && Scribe.Child(label) is XmlElement node)
            {
                Scribe.ExposeIn((IExposable)value, node);
            }
        }

        internal static object Load(Type declared, XmlElement node, object[] ctorArgs)
        {
            var className = node.GetAttribute("Class");
            var type = string.IsNullOrEmpty(className) ? declared : GenTypes.GetTypeInAnyAssembly(className);
            var obj = ctorArgs.Length == 0 ? Activator.CreateInstance(type, true) : Activator.CreateInstance(type, ctorArgs);
            Scribe.ExposeIn((IExposable)obj, node);
            return obj;
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null)
                {
                    return;
                }

                var parent = Scribe.curNode;
                Scribe.curNode = Scribe.AddChild(label);
                foreach (var item in list)
                {
                    if (lookMode == LookMode.Deep)
                    {
                        var element = item;
                        Scribe_Deep.Look(ref element, "li");
                    }
                    else
                    {
                        Scribe.AddChild("li").InnerText = item is Def def ? def.defName : Scribe.ToText(item);
                    }
                }

                Scribe.curNode = parent;
                return;
            }

            var listNode = Scribe.Child(label);
            if (listNode == null)
            {
                return;
            }

            var items = listNode.ChildNodes.OfType<XmlElement>().ToList();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                list = new List<T>();
                foreach (var itemNode in items)
                {
                    switch (lookMode)
                    {
                        case LookMode.Deep:
                            list.Add((T)Scribe_Deep.Load(typeof(T), itemNode, ctorArgs));
                            break;
                        case LookMode.Def:
                            list.Add((T)typeof(DefDatabase<>).MakeGenericType(typeof(T)).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { itemNode.InnerText }));
                            break;
                        default:
                            list.Add((T)Scribe.FromText(typeof(T), itemNode.InnerText));
                            break;
                    }
                }
            }
            else if (list != null)
            {
                for (var i = 0; i < list.Count && i < items.Count; i++)
                {
                    if (lookMode == LookMode.Deep && list[i] is IExposable exposable)
                    {
                        Scribe.ExposeIn(exposable, items[i]);
                    }
                }
            }
        }
    }
}
