// Stand-in for RhinoCommon's document, tables, objects, views and view capture (Rhino,
// a CAD program, is not rebuilt here): only the members DorveRia calls. A document is
// Rhino's standard views and a Default layer, or one read from a small JSON scene file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public class RhinoDoc
    {
        private static uint _lastSerialNumber;

        private RhinoDoc()
        {
            RuntimeSerialNumber = ++_lastSerialNumber;
        }

        public static RhinoDoc ActiveDoc { get; set; }

        public uint RuntimeSerialNumber { get; }
        public ViewTable Views { get; } = new ViewTable();
        public LayerTable Layers { get; } = new LayerTable();
        public ObjectTable Objects { get; } = new ObjectTable();
        public MaterialTable Materials { get; } = new MaterialTable();

        /// <summary>
        /// Opens a scene file, or (path null) a new document with the standard views.
        /// Scene: { materials: [{name}], layers: [{name, material?, visible?}],
        /// objects: [{type, layer?, materialSource?, material?, faces?, solid?, hidden?, locked?}],
        /// views: [{name, displayMode?, width?, height?, active?}] }.
        /// </summary>
        public static RhinoDoc Open(string scenePath)
        {
            var scene = scenePath == null ? new JObject() : JObject.Parse(File.ReadAllText(scenePath));
            var doc = new RhinoDoc();
            foreach (var m in scene["materials"] ?? new JArray())
                doc.Materials.Items.Add(new Material { Name = (string)m["name"] });
            foreach (var l in scene["layers"] ?? new JArray { new JObject { ["name"] = "Default" } })
            {
                var fullPath = (string)l["name"];
                doc.Layers.Items.Add(new Layer
                {
                    Doc = doc,
                    FullPath = fullPath,
                    Name = fullPath.Split(new[] { "::" }, StringSplitOptions.None).Last(),
                    IsVisible = (bool?)l["visible"] ?? true,
                    RenderMaterialIndex = doc.Materials.IndexOf((string)l["material"]),
                });
            }
            foreach (var o in scene["objects"] ?? new JArray())
            {
                var type = (ObjectType)Enum.Parse(typeof(ObjectType), (string)o["type"], true);
                doc.Objects.Items.Add(new RhinoObject
                {
                    Doc = doc,
                    ObjectType = type,
                    Geometry = type == ObjectType.Brep
                        ? new Geometry.Brep((int?)o["faces"] ?? 1, (bool?)o["solid"] ?? false)
                        : new Geometry.GeometryBase(),
                    IsHidden = (bool?)o["hidden"] ?? false,
                    IsLocked = (bool?)o["locked"] ?? false,
                    Attributes = new ObjectAttributes
                    {
                        LayerIndex = Math.Max(0, doc.Layers.Items.FindIndex(l => l.FullPath == ((string)o["layer"] ?? l.FullPath))),
                        MaterialSource = (ObjectMaterialSource)Enum.Parse(typeof(ObjectMaterialSource),
                            "MaterialFrom" + ((string)o["materialSource"] ?? "Layer"), true),
                        MaterialIndex = doc.Materials.IndexOf((string)o["material"]),
                    },
                });
            }
            var views = scene["views"] ?? new JArray(
                new[] { "Top", "Front", "Right", "Perspective" }.Select(n => new JObject { ["name"] = n }));
            foreach (var v in views)
            {
                var name = (string)v["name"];
                var view = new RhinoView(name, (string)v["displayMode"] ?? (name == "Perspective" ? "Shaded" : "Wireframe"),
                    (int?)v["width"] ?? 800, (int?)v["height"] ?? 600);
                doc.Views.Items.Add(view);
                if ((bool?)v["active"] ?? name == "Perspective") doc.Views.ActiveView = view;
            }
            doc.Views.ActiveView = doc.Views.ActiveView ?? doc.Views.Items.FirstOrDefault();
            return doc;
        }
    }
}

namespace Rhino.DocObjects
{
    /// <summary>
    /// Members run from 0 to 8 in order, not RhinoCommon's bit flags (Curve is 4 there and Brep
    /// 16), and Point and others are missing, so combining types with | or using the real numeric
    /// values does not work.
    /// </summary>
    public enum ObjectType
    {
        Curve,
        Surface,
        Brep,
        Extrusion,
        Mesh,
        SubD,
        InstanceReference,
        Light,
        Grip,
    }

    /// <summary>
    /// RhinoCommon's ObjectMaterialSource also has MaterialFromParent; it is missing here, so a
    /// scene naming materialSource Parent fails in Open's Enum.Parse.
    /// </summary>
    public enum ObjectMaterialSource
    {
        MaterialFromLayer,
        MaterialFromObject,
    }

    public class Material
    {
        public string Name { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class Layer
    {
        internal RhinoDoc Doc;

        public string Name { get; set; }
        public string FullPath { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsVisible { get; set; } = true;
        public int RenderMaterialIndex { get; set; } = -1;

        public Render.RenderMaterial RenderMaterial => Render.RenderMaterial.From(Doc.Materials[RenderMaterialIndex]);
    }

    public class ObjectAttributes
    {
        public int LayerIndex { get; set; }
        public ObjectMaterialSource MaterialSource { get; set; }
        public int MaterialIndex { get; set; } = -1;
    }

    public class RhinoObject
    {
        internal RhinoDoc Doc;
        internal bool IsHidden;
        internal bool IsLocked;

        public ObjectType ObjectType { get; set; }
        public Geometry.GeometryBase Geometry { get; set; }
        public ObjectAttributes Attributes { get; set; }

        /// <summary>The material the object renders with: its own, or its layer's.</summary>
        public Render.RenderMaterial RenderMaterial =>
            Attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject
                ? Render.RenderMaterial.From(Doc.Materials[Attributes.MaterialIndex])
                : Doc.Layers[Attributes.LayerIndex]?.RenderMaterial;
    }

    public class ObjectEnumeratorSettings
    {
        public bool HiddenObjects { get; set; }
        public bool LockedObjects { get; set; } = true;
        public bool NormalObjects { get; set; } = true;
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public bool VisibleFilter { get; set; }

        internal bool Accepts(RhinoObject o, RhinoDoc doc)
        {
            if (o.ObjectType == ObjectType.Light && !IncludeLights) return false;
            if (o.ObjectType == ObjectType.Grip && !IncludeGrips) return false;
            if (o.IsHidden ? !HiddenObjects : o.IsLocked ? !LockedObjects : !NormalObjects) return false;
            return !VisibleFilter || (!o.IsHidden && doc.Layers[o.Attributes.LayerIndex]?.IsVisible != false);
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class LayerTable : IEnumerable<Layer>
    {
        internal readonly List<Layer> Items = new List<Layer>();

        public Layer this[int index] => index >= 0 && index < Items.Count ? Items[index] : null;

        public IEnumerator<Layer> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MaterialTable
    {
        internal readonly List<Material> Items = new List<Material>();

        public Material this[int index] => index >= 0 && index < Items.Count ? Items[index] : null;

        internal int IndexOf(string name) => name == null ? -1 : Items.FindIndex(m => m.Name == name);
    }

    public class ObjectTable
    {
        internal readonly List<RhinoObject> Items = new List<RhinoObject>();

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
        {
            return Items.Where(o => settings.Accepts(o, o.Doc)).ToList();
        }
    }

    public class ViewTable
    {
        internal readonly List<RhinoView> Items = new List<RhinoView>();

        public RhinoView ActiveView { get; set; }

        /// <summary>
        /// includePageViews is ignored because this stub holds no page views, so only
        /// includeStandardViews decides between all views and none.
        /// </summary>
        public RhinoView[] GetViewList(bool includeStandardViews, bool includePageViews)
        {
            return includeStandardViews ? Items.ToArray() : new RhinoView[0];
        }
    }
}

namespace Rhino.Display
{
    public class DisplayModeDescription
    {
        public string EnglishName { get; set; }
    }

    public class RhinoViewport
    {
        public string Name { get; set; }
        public DisplayModeDescription DisplayMode { get; set; }
    }

    public class RhinoView
    {
        public RhinoView(string name, string displayMode, int width, int height)
        {
            ActiveViewport = new RhinoViewport { Name = name, DisplayMode = new DisplayModeDescription { EnglishName = displayMode } };
            ClientRectangle = new Rectangle(0, 0, width, height);
        }

        public RhinoViewport ActiveViewport { get; }
        public Rectangle ClientRectangle { get; }
    }

    /// <summary>No renderer here: a capture is a plain bitmap of the asked size.</summary>
    public class ViewCapture
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public bool ScaleScreenItems { get; set; }
        public bool DrawAxes { get; set; }
        public bool DrawGrid { get; set; }
        public bool DrawGridAxes { get; set; }
        public bool TransparentBackground { get; set; }

        /// <summary>
        /// The view argument and the ScaleScreenItems and Draw settings are ignored: unlike
        /// RhinoCommon, nothing of the view is drawn, and the result is only a fill of Width by
        /// Height.
        /// </summary>
        public Bitmap CaptureToBitmap(RhinoView view)
        {
            var bitmap = new Bitmap(Width, Height);
            using (var g = Graphics.FromImage(bitmap))
                g.Clear(TransparentBackground ? Color.Transparent : Color.FromArgb(0xA0, 0xA0, 0xA0));
            return bitmap;
        }
    }
}

namespace Rhino.Geometry
{
    /// <summary>
    /// A plain class here, while RhinoCommon's GeometryBase is abstract and is not created
    /// directly.
    /// </summary>
    public class GeometryBase
    {
    }

    public class Brep : GeometryBase
    {
        public Brep(int faceCount, bool isSolid)
        {
            Faces = Enumerable.Range(0, faceCount).ToList();
            IsSolid = isSolid;
        }

        /// <summary>Face indices: only their count is asked for.</summary>
        public List<int> Faces { get; }
        public bool IsSolid { get; }
    }
}

namespace Rhino.Render
{
    public class RenderMaterial
    {
        /// <summary>
        /// Name has no public setter here, unlike RhinoCommon's render content, whose name can be
        /// set.
        /// </summary>
        public string Name { get; private set; }

        internal static RenderMaterial From(DocObjects.Material material)
        {
            return material == null ? null : new RenderMaterial { Name = material.Name };
        }
    }
}
