/*
 * Builds a plain-text description of the document's visible layers and the materials of its
 * visible geometry, sent with a captured view. It makes three independent passes, each in its own
 * try block so one failure leaves the other sections intact. The first collects visible layer
 * names, and the second groups visible objects by effective material name, with MaterialGroup
 * counting geometry kinds and layers. The third lists layer-to-material bindings. The results
 * become up to four text sections capped by the two limits; the view supplies only the closing
 * viewport line, and everything else is document-wide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;

namespace DorveRia.Services
{
    public static class ViewDataExtractorService
    {
        private const int MaxMaterialsReported = 40;
        private const int MaxLayersReported = 30;

        public static string ExtractViewContext(RhinoDoc doc, RhinoView view)
        {
            // A null document gives an empty string; a null view still yields the document
            // sections.
            if (doc == null) return string.Empty;

            var sb = new StringBuilder();

            // Case-insensitive set keyed by full path, so same-named sublayers under different
            // parents stay distinct.
            var layerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var layer in doc.Layers)
                {
                    if (layer == null || layer.IsDeleted || !layer.IsVisible) continue;
                    if (string.IsNullOrWhiteSpace(layer.Name)) continue;
                    // Layers whose name begins with "Default" in any case are left out of this
                    // list only; the binding pass below still includes them.
                    if (layer.Name.StartsWith("Default", StringComparison.OrdinalIgnoreCase)) continue;
                    layerNames.Add(layer.FullPath ?? layer.Name);
                }
            }
            catch { }

            var materialGroups = new Dictionary<string, MaterialGroup>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Only visible objects are enumerated; hidden ones are excluded, locked ones
                // included, and lights and grips skipped.
                var enumSettings = new ObjectEnumeratorSettings
                {
                    HiddenObjects = false,
                    LockedObjects = true,
                    NormalObjects = true,
                    IncludeLights = false,
                    IncludeGrips = false,
                    VisibleFilter = true
                };

                foreach (var rhObj in doc.Objects.GetObjectList(enumSettings))
                {
                    if (rhObj == null) continue;

                    var geomLabel = GetGeometryLabel(rhObj);
                    // Kinds without a label, such as curves or points, are skipped entirely.
                    if (geomLabel == null) continue;

                    var matName = ResolveEffectiveMaterialName(doc, rhObj);
                    // Objects with no resolvable material share one placeholder key, which is
                    // reported separately after the ranked list.
                    if (string.IsNullOrWhiteSpace(matName)) matName = "(no material / Use Layer Off)";

                    if (!materialGroups.TryGetValue(matName, out var group))
                    {
                        group = new MaterialGroup();
                        materialGroups[matName] = group;
                    }
                    // Missing attributes give index −1, which MaterialGroup counts without
                    // recording a layer.
                    group.Add(geomLabel, rhObj.Attributes?.LayerIndex ?? -1, doc);
                }
            }
            catch { }

            var layerBindings = new List<string>();
            try
            {
                foreach (var layer in doc.Layers)
                {
                    if (layer == null || layer.IsDeleted || !layer.IsVisible) continue;

                    // Tries the layer's render material name first, then its entry in the document
                    // material table; layers with neither produce no binding.
                    string matDesc = null;
                    try
                    {
                        var rm = layer.RenderMaterial;
                        if (rm != null && !string.IsNullOrWhiteSpace(rm.Name))
                            matDesc = rm.Name;
                    }
                    catch { }
                    if (matDesc == null && layer.RenderMaterialIndex >= 0)
                    {
                        try
                        {
                            var m = doc.Materials[layer.RenderMaterialIndex];
                            if (m != null && !m.IsDeleted && !string.IsNullOrWhiteSpace(m.Name))
                                matDesc = m.Name;
                        }
                        catch { }
                    }

                    if (!string.IsNullOrWhiteSpace(matDesc))
                        layerBindings.Add((layer.FullPath ?? layer.Name) + " = " + matDesc);
                }
            }
            catch { }

            if (layerNames.Any())
            {
                // Names are sorted alphabetically before the cap, so with more than 30 layers the
                // later names in the alphabet are dropped.
                sb.AppendLine("Visible layers: " + string.Join(", ", layerNames.OrderBy(n => n).Take(MaxLayersReported)));
            }

            if (materialGroups.Any())
            {
                sb.AppendLine("Material assignments (surface/polysurface/mesh → material):");

                // Groups are ranked by object count, most used first. The placeholder group is
                // filtered out here so it never takes one of the 40 slots and is printed last
                // instead.
                var sorted = materialGroups
                    .Where(k => !k.Key.StartsWith("(no material"))
                    .OrderByDescending(k => k.Value.TotalCount)
                    .Take(MaxMaterialsReported);

                foreach (var mat in sorted)
                {
                    sb.AppendLine($"  - {mat.Key}: {mat.Value.Summary()}");
                }

                if (materialGroups.TryGetValue("(no material / Use Layer Off)", out var noMat) && noMat.TotalCount > 0)
                {
                    sb.AppendLine($"  - (no material assigned): {noMat.Summary()}");
                }
            }

            if (layerBindings.Count > 0)
            {
                sb.AppendLine("Layer → material bindings:");
                // Bindings stay in layer-table order and are cut after 40.
                foreach (var b in layerBindings.Take(MaxMaterialsReported))
                    sb.AppendLine("  - " + b);
            }

            if (view?.ActiveViewport != null)
            {
                try
                {
                    sb.AppendLine("Viewport: " + view.ActiveViewport.Name + " (" + view.ActiveViewport.DisplayMode?.EnglishName + ")");
                }
                catch { }
            }

            // Trim drops the final newline; if nothing was collected the result is an empty
            // string.
            return sb.ToString().Trim();
        }

        private static string GetGeometryLabel(RhinoObject rhObj)
        {
            // Listed object types get fixed labels, breps are refined by LabelForBrep, and any
            // other type returns null.
            switch (rhObj.ObjectType)
            {
                case ObjectType.Brep:
                    return LabelForBrep(rhObj);
                case ObjectType.Surface:
                    return "surface";
                case ObjectType.Extrusion:
                    return "extrusion";
                case ObjectType.Mesh:
                    return "mesh";
                case ObjectType.SubD:
                    return "SubD";
                case ObjectType.InstanceReference:
                    return "block instance";
                default:
                    return null;
            }
        }

        /// <summary>
        /// A single-face brep is labelled "surface"; a multi-face one is "closed polysurface" when
        /// solid, else "polysurface". A non-brep geometry or an exception gives "brep".
        /// </summary>
        private static string LabelForBrep(RhinoObject rhObj)
        {
            try
            {
                var g = rhObj.Geometry as Rhino.Geometry.Brep;
                if (g == null) return "brep";

                if (g.Faces.Count > 1)
                    return g.IsSolid ? "closed polysurface" : "polysurface";
                return "surface";
            }
            catch
            {
                return "brep";
            }
        }

        /// <summary>
        /// Order: with object source, the object's own material index; then, for object or layer
        /// source, the layer's render material name and then its material index; finally, for any
        /// source, the object's own RenderMaterial. E.g. an object taking its material from a layer
        /// whose render material is "Oak" resolves to "Oak". Any exception yields null.
        /// </summary>
        private static string ResolveEffectiveMaterialName(RhinoDoc doc, RhinoObject rhObj)
        {
            try
            {
                var attrs = rhObj.Attributes;
                if (attrs == null) return null;

                if (attrs.MaterialSource == ObjectMaterialSource.MaterialFromObject)
                {
                    var matName = NameFromMaterialIndex(doc, attrs.MaterialIndex);
                    if (!string.IsNullOrWhiteSpace(matName)) return matName;
                }

                if (attrs.MaterialSource == ObjectMaterialSource.MaterialFromObject ||
                    attrs.MaterialSource == ObjectMaterialSource.MaterialFromLayer)
                {
                    var layer = doc.Layers[attrs.LayerIndex];
                    if (layer != null && !layer.IsDeleted)
                    {
                        try
                        {
                            var rm = layer.RenderMaterial;
                            if (rm != null && !string.IsNullOrWhiteSpace(rm.Name))
                                return rm.Name;
                        }
                        catch { }

                        var matName = NameFromMaterialIndex(doc, layer.RenderMaterialIndex);
                        if (!string.IsNullOrWhiteSpace(matName)) return matName;
                    }
                }

                try
                {
                    var rm = rhObj.RenderMaterial;
                    if (rm != null && !string.IsNullOrWhiteSpace(rm.Name)) return rm.Name;
                }
                catch { }
            }
            catch { }

            return null;
        }

        private static string NameFromMaterialIndex(RhinoDoc doc, int idx)
        {
            // A negative index means no material; deleted or unnamed materials also give null.
            if (idx < 0) return null;
            try
            {
                var m = doc.Materials[idx];
                if (m == null || m.IsDeleted) return null;
                return string.IsNullOrWhiteSpace(m.Name) ? null : m.Name;
            }
            catch { return null; }
        }

        /// <summary>
        /// Accumulates, for one material, object counts per geometry label and the distinct names
        /// of the layers those objects sit on.
        /// </summary>
        private class MaterialGroup
        {
            private readonly Dictionary<string, int> _byType = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            private readonly HashSet<string> _layers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public int TotalCount { get; private set; }

            public void Add(string geomLabel, int layerIndex, RhinoDoc doc)
            {
                TotalCount++;
                if (_byType.ContainsKey(geomLabel)) _byType[geomLabel]++;
                else _byType[geomLabel] = 1;

                if (layerIndex >= 0 && doc != null)
                {
                    try
                    {
                        // Stores the short layer name rather than the full path, so sublayers with
                        // the same name merge.
                        var layer = doc.Layers[layerIndex];
                        if (layer != null && !string.IsNullOrWhiteSpace(layer.Name))
                            _layers.Add(layer.Name);
                    }
                    catch { }
                }
            }

            public string Summary()
            {
                // E.g. 3 meshes and 1 surface on layers Wall and Floor give "3× mesh, 1× surface
                // [layers: Floor, Wall]"; at most five layer names are shown, chosen
                // alphabetically.
                var parts = _byType.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Value}× {kv.Key}");
                var s = string.Join(", ", parts);
                if (_layers.Count > 0)
                    s += "  [layers: " + string.Join(", ", _layers.OrderBy(l => l).Take(5)) + "]";
                return s;
            }
        }
    }
}
