/*
 * These tests drive viewport capture, scene-context text and ConfigManager settings inside the
 * shared host. Scenes are written as JSON files under the fixture's temporary Root and opened
 * through RhinoDoc.Open. Settings are checked both through ConfigManager getters and by reading
 * the config.json that sits in the folder the fixture set as XDG_CONFIG_HOME.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using DorveRia.Config;
using DorveRia.Services;
using Rhino;
using Xunit;
using static DorveRia.Tests.HostFixture;

namespace DorveRia.Tests
{
    /// <summary>Viewport capture, scene context and settings.</summary>
    [Collection("host")]
    public class ServiceTests
    {
        /// <summary>
        /// This path follows from the fixture pointing XDG_CONFIG_HOME at Root/config.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(HostFixture.Root, "config", "DrariFen", "config.json");

        private static RhinoDoc OpenScene(string json)
        {
            // A GUID file name keeps scenes from different tests apart inside the shared Root.
            var path = Path.Combine(HostFixture.Root, Guid.NewGuid().ToString("N") + ".json");
            // Single quotes are swapped for double quotes, so the JSON can be written inside C#
            // string literals without escaping.
            File.WriteAllText(path, json.Replace('\'', '"'));
            return RhinoDoc.Open(path);
        }

        [Fact]
        public void Capture_KeepsViewAspect_WithLongestEdgeAtPixelSize()
        {
            var doc = OpenScene("{ 'views': [ { 'name': 'Wide', 'width': 1600, 'height': 900 }, { 'name': 'Tall', 'width': 600, 'height': 900 } ] }");
            var views = doc.Views.GetViewList(true, false);

            // 1024 is the length of the longest edge. The 1600×900 view becomes 1024×576
            // (900·1024/1600 = 576). The 600×900 view becomes 683×1024, since 600·1024/900 ≈ 682.7
            // is rounded to 683.
            var wide = ViewCaptureService.CaptureView(views[0], 1024);
            var tall = ViewCaptureService.CaptureView(views[1], 1024);

            // The saved file name ends with the view's name.
            Assert.EndsWith("capture - Wide.png", wide);
            using (var image = Image.FromFile(wide)) Assert.Equal(new Size(1024, 576), image.Size);
            using (var image = Image.FromFile(tall)) Assert.Equal(new Size(683, 1024), image.Size);
        }

        [Fact]
        public void SceneContext_DescribesLayersMaterialsAndView()
        {
            var doc = OpenScene(@"{
                'materials': [ { 'name': 'Oak' }, { 'name': 'Plaster' }, { 'name': 'Glass' } ],
                'layers': [ { 'name': 'Default' }, { 'name': 'Walls', 'material': 'Plaster' }, { 'name': 'Furniture' },
                            { 'name': 'Hidden', 'visible': false, 'material': 'Glass' } ],
                'objects': [
                    { 'type': 'brep', 'layer': 'Walls', 'faces': 6, 'solid': true },
                    { 'type': 'mesh', 'layer': 'Walls' },
                    { 'type': 'brep', 'layer': 'Walls', 'materialSource': 'object', 'material': 'Oak' },
                    { 'type': 'extrusion', 'layer': 'Furniture' },
                    { 'type': 'mesh', 'layer': 'Hidden' },
                    { 'type': 'curve', 'layer': 'Walls' } ],
                'views': [ { 'name': 'Perspective', 'displayMode': 'Rendered' } ] }");

            // Expected output from this scene: the Hidden layer and its mesh are left out, and
            // Default, which holds no objects, is not listed. The curve is omitted. The brep
            // marked solid counts as a closed polysurface. The brep whose material source is the
            // object reports Oak instead of its layer's Plaster. Only the visible Walls layer
            // appears under layer bindings.
            var text = ViewDataExtractorService.ExtractViewContext(doc, doc.Views.ActiveView);

            Assert.Equal(string.Join(Environment.NewLine,
                "Visible layers: Furniture, Walls",
                "Material assignments (surface/polysurface/mesh → material):",
                "  - Plaster: 1× closed polysurface, 1× mesh  [layers: Walls]",
                "  - Oak: 1× surface  [layers: Walls]",
                "  - (no material assigned): 1× extrusion  [layers: Furniture]",
                "Layer → material bindings:",
                "  - Walls = Plaster",
                "Viewport: Perspective (Rendered)"), text);
        }

        [Fact]
        public void Settings_SaveAndClearAuth_PromptsDefaultThenSaved()
        {
            // Counts AuthChanged raises. Each of the three saves should raise at least once, and
            // ">=" allows for extra raises.
            int raised = 0;
            EventHandler count = (s, e) => raised++;
            ConfigManager.AuthChanged += count;
            try
            {
                ConfigManager.SaveJwtToken("tok");
                ConfigManager.SaveUserEmail("me@example.com");
                ConfigManager.SaveCachedCredits(12);
                Assert.True(ConfigManager.IsLoggedIn());
                Assert.Equal(("tok", "me@example.com", 12),
                    (ConfigManager.GetJwtToken(), ConfigManager.GetUserEmail(), ConfigManager.GetCachedCredits()));
                Assert.Contains("\"user_email\": \"me@example.com\"", File.ReadAllText(ConfigPath));
                Assert.True(raised >= 3);

                ConfigManager.ClearAuth();
                Assert.False(ConfigManager.IsLoggedIn());
                // After ClearAuth, credits read as 0 rather than keeping the earlier 12.
                Assert.Equal((null, null, 0),
                    (ConfigManager.GetJwtToken(), ConfigManager.GetUserEmail(), ConfigManager.GetCachedCredits()));
                Assert.True(raised >= 4);
            }
            finally
            {
                ConfigManager.AuthChanged -= count;
            }

            // Before any prompt is saved, the getters fall back to the default prompts.
            Assert.Equal(ConfigManager.DefaultPrompt, ConfigManager.GetPrompt());
            Assert.Equal(ConfigManager.DefaultReworkPrompt, ConfigManager.GetReworkPrompt());
            ConfigManager.SavePrompt("a marble lobby");
            ConfigManager.SaveReworkPrompt("warmer light");
            Assert.Equal(("a marble lobby", "warmer light"), (ConfigManager.GetPrompt(), ConfigManager.GetReworkPrompt()));
            Assert.Contains("\"rework_prompt\": \"warmer light\"", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void Settings_ExternalEdit_IsReloaded_AndRaisesAuthChanged()
        {
            // Saving first puts an email in the file. The wait that follows lets the watcher's
            // ignore window for the plug-in's own writes run out before the external edit.
            ConfigManager.SaveUserEmail("before@example.com");
            Thread.Sleep(1600); // the watcher ignores the plug-in's own writes for 1.5 s
            var raised = new ManualResetEventSlim();
            EventHandler signal = (s, e) => raised.Set();
            ConfigManager.AuthChanged += signal;
            try
            {
                // An editor that empties the file, is read in between, then writes it.
                string edited = File.ReadAllText(ConfigPath).Replace("before@", "after@");
                // Emptying the file alone must trigger a reload that raises AuthChanged and leaves
                // no saved email.
                File.WriteAllText(ConfigPath, "");
                Assert.True(raised.Wait(TimeSpan.FromSeconds(10)));
                Assert.Null(ConfigManager.GetUserEmail());
                File.WriteAllText(ConfigPath, edited);

                // The reload after the second write happens asynchronously, so the new email is
                // polled for.
                Assert.True(WaitUntil(() => ConfigManager.GetUserEmail() == "after@example.com"));
            }
            finally
            {
                ConfigManager.AuthChanged -= signal;
            }
        }
    }
}
