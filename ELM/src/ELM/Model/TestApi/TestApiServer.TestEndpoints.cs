using ELM.Model.Binding;
using ELM.Model.Media;
using ELM.Model.Media.GLSL;
using ELM.Model.Voxel;
using ELM.View;
using ELM.View.Stage;
using ELM.ViewModel.Devices;
using ELM.ViewModel.Live;
using ELM.ViewModel.Stage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Media;

namespace ELM.Model.TestApi
{
    /// <summary>
    /// Opt-in local test endpoints that drive the running application from outside.
    /// </summary>
    public partial class TestApiServer
    {
        #region ---------------- voxel / strip 3D TEST endpoints ----------------
        // These bring up a real VoxelStage on the live Console (MediaManager / DMX / viz all real) and read
        // its rendered state back over HTTP.

        // Builds a voxel stage and its monitor window, renders the window and tears everything down again.
        // ?shader=<name> picks the GLSL fed to the stage, ?test=<pattern> shows a test pattern instead,
        // ?axis= and ?flip= assign the flow axis before and after the window is built.
        private byte[] voxelProbe(HttpListenerContext ctx)
        {
            VoxelStage created = null;
            VoxelMonitorWindow win = null;
            string error = null;
            string testPattern = ctx.Request.QueryString["test"];
            bool useTest = testPattern != null;
            string shaderName = ctx.Request.QueryString["shader"] ?? "none";
            string flipTo = ctx.Request.QueryString["flip"];
            bool keep = string.Equals(ctx.Request.QueryString["keep"], "1", StringComparison.OrdinalIgnoreCase);

            Invoke(() =>
            {
                try
                {
                    var mediaManager = m_viewModel.Console?.MediaManager;
                    if (mediaManager == null)
                    {
                        error = "No Console/MediaManager (app started with --noconsole?)";
                        return;
                    }

                    created = m_viewModel.createVoxelStage();
                    string axisText = ctx.Request.QueryString["axis"];
                    if (!string.IsNullOrWhiteSpace(axisText))
                    {
                        // Rebuilds the topology, the volume size, the D3DImage and the media source for the new axis.
                        created.Axis = ParseVoxelAxis(axisText);
                        created.repatch(created.Patching, created.Wiring.Serpentine, created.Wiring.NewUniversePerStrip);
                    }

                    if (!useTest)
                    {
                        string path = GLSLMediaSource.pathForSettings(shaderName, null, null);
                        if (path == null)
                        {
                            error = "Voxel GLSL not found: " + shaderName;
                            return;
                        }
                        // ?mode=extrude switches the stage to the one extruded slice depth its settings offer (2 mm).
                        if (string.Equals(ctx.Request.QueryString["mode"], "extrude", StringComparison.OrdinalIgnoreCase))
                        {
                            created.ExtrudeMode = 2;
                        }

                        string streamText = ctx.Request.QueryString["stream"];
                        MediaSlot mo = int.TryParse(streamText, out int streamId) ? mediaManager.getSlot(streamId)
                                                                                   : mediaManager.getNextEmptySlot(0);
                        mo.setSourceFromPath(path, shaderName, null, MediaSlot.ESourceChangeReason.updated, null);
                        created.setVolumeMedia(mo);
                    }

                    var vm = new VoxelStageViewModel(created, null);
                    win = new VoxelMonitorWindow(vm, m_viewModel.Console);
                    win.WindowStartupLocation = WindowStartupLocation.Manual;
                    win.Left = -10000;
                    win.Top = -10000;
                    win.ShowActivated = false;
                    win.ShowInTaskbar = false;
                    win.Width = 760;
                    win.Height = 580;
                    // Show (not merely UpdateLayout) so the window's visual tree is realised off-screen.
                    win.Show();
                    if (!string.Equals(ctx.Request.QueryString["wiring"], "1", StringComparison.OrdinalIgnoreCase))
                    {
                        win.SetWiringVisible(false);
                    }
                    if (useTest)
                    {
                        win.SetTestPattern(testPattern);
                    }

                    win.UpdateLayout();
                }
                catch (Exception ex)
                {
                    error = ex.GetType().Name + ": " + ex.Message;
                }
            });

            if (error != null)
            {
                return bytes("{\"error\":" + JsonStr(error) + "}");
            }

            if (!string.IsNullOrWhiteSpace(flipTo))
            {
                Invoke(() => { created.Axis = ParseVoxelAxis(flipTo); });
            }

            byte[] png = Invoke(() =>
            {
                try
                {
                    return RenderToPng(win);
                }
                finally
                {
                    if (!keep)
                    {
                        try { win?.Close(); } catch { }
                        try { if (created != null) { m_viewModel.deleteVoxelStage(created); } } catch { }
                    }
                }
            });

            return png ?? bytes("{\"error\":\"render failed\"}");
        }

        #region ---------------- voxel / strip 3D live EDIT endpoints ----------------
        /// <summary>POST /test/voxel/layer/color?stage=N&amp;r=&amp;g=&amp;b= → sets voxelStage.ColorFilter.</summary>
        private byte[] voxelLive_color(HttpListenerContext ctx)
        {
            int si = intQ(ctx, "stage", 0);
            byte cr = (byte)intQ(ctx, "r", 255);
            byte cg = (byte)intQ(ctx, "g", 255);
            byte cb = (byte)intQ(ctx, "b", 255);
            bool ok = false;
            Invoke(() => { var s = StageModelAt(si); if (s != null) { s.ColorFilter = Color.FromRgb(cr, cg, cb); ok = true; } });
            return ok ? Json(new { ok = true }) : bytes("{\"error\":\"no such stage\"}");
        }

        /// <summary>POST /test/voxel/layer/add?stage=N → voxelStage.addLayer().</summary>
        private byte[] voxelLive_layer_add(HttpListenerContext ctx)
        {
            int si = intQ(ctx, "stage", 0);
            object r = null;
            Invoke(() => { var s = StageModelAt(si); if (s == null) { return; } var lay = s.addLayer(); r = new { ok = true, active = lay.Id, layers = s.ExtraLayers.Count }; });
            return r != null ? Json(r) : bytes("{\"error\":\"no such stage\"}");
        }

        /// <summary>POST /test/voxel/layer/setMedia?stage=N&amp;layer=M&amp;slot=S&amp;blend=B&amp;opacity=O&amp;region=X,Y,W,H.</summary>
        private byte[] voxelLive_layer_set(HttpListenerContext ctx)
        {
            int si = intQ(ctx, "stage", 0);
            int li = intQ(ctx, "layer", 1);
            int slotId = intQ(ctx, "slot", -1);
            string blend = ctx.Request.QueryString["blend"];
            double? opacity = ctx.Request.QueryString["opacity"] != null ? dblQ(ctx, "opacity") : (double?)null;
            string region = ctx.Request.QueryString["region"];
            string err = Invoke(() =>
            {
                var s = StageModelAt(si);
                if (s == null)
                {
                    return "no such stage";
                }
                var layers = s.ExtraLayers;
                if (li < 0 || li >= layers.Count)
                {
                    return $"layer {li} out of range ({layers.Count} layers)";
                }
                EffectLayer lay = layers[li];
                if (slotId >= 0)
                {
                    lay.Media = m_viewModel.Console.MediaManager.getSlot(slotId);
                }
                if (!string.IsNullOrEmpty(blend) && Enum.TryParse<StageMerger.EMergeMode>(blend, true, out StageMerger.EMergeMode m))
                {
                    lay.BlendMode = m;
                }
                if (opacity.HasValue)
                {
                    lay.Opacity = opacity.Value;
                }
                if (!string.IsNullOrEmpty(region))
                {
                    SetLayerRegion(lay, region);
                }
                return null;
            });
            return err == null ? Json(new { ok = true }) : bytes($"{{\"error\":\"{err}\"}}");
        }

        /// <summary>POST /test/voxel/strip/new?stage=N&amp;nbStrips=A&amp;nbLeds=B&amp;shape=Line|Vertical|Horizontal|U|Curved&amp;ledType=JBG|RGB|…&amp;protocol=ArtNet|ACN&amp;su=N → adds a field of strips.</summary>
        private byte[] voxelLive_strip_new(HttpListenerContext ctx)
        {
            int si = intQ(ctx, "stage", 0);
            int nbStrips = intQ(ctx, "nbStrips", 10);
            int nbLeds = intQ(ctx, "nbLeds", 30);
            string shape = ctx.Request.QueryString["shape"];
            string ledType = ctx.Request.QueryString["ledType"];
            string protocol = ctx.Request.QueryString["protocol"];
            int? su = ctx.Request.QueryString["su"] != null ? intQ(ctx, "su") : null;
            object result = null;
            Invoke(() =>
            {
                var stagesVM = m_viewModel.StagesViewModel;
                var svms = stagesVM?.Stages;
                if (svms == null || si < 0 || si >= svms.Count)
                {
                    return;
                }
                StageViewModel svm = svms[si];
                var d = new NewStripDialog.ViewModel
                {
                    MainView = svm.MainView // drives the 2D/3D source criteria exactly like the dialog
                };
                d.init();
                d.NbStrips = nbStrips;
                d.NbLeds = nbLeds;
                if (!string.IsNullOrEmpty(shape) && Enum.TryParse<ELM.Command.Stage.AddFixturesCommand.EShape>(shape, true, out var sh))
                {
                    d.StripType = sh;
                }
                if (!string.IsNullOrEmpty(ledType) && Enum.TryParse<StripFixture.ELEDType>(ledType, true, out var lt))
                {
                    d.LEDType = lt;
                }
                StripFixture.EDMXUniverseType pr = StripFixture.EDMXUniverseType.ArtNet;
                if (!string.IsNullOrEmpty(protocol) && Enum.TryParse<StripFixture.EDMXUniverseType>(protocol, true, out var pv))
                {
                    pr = pv;
                }
                d.DMXUniverseType = pr;
                if (su != null)
                {
                    d.DMXStartUniverse = su.Value;
                }
                var added = svm.addFixtures(d).ToList();
                int universes = added.SelectMany(f =>
                                    Enumerable.Range(f.DMXStartUniverse, Math.Max(1, f.DMXLastUniverse - f.DMXStartUniverse + 1)))
                                   .Distinct().Count();
                result = new { ok = added.Count > 0, strips = added.Count, universes };
            });
            return result != null ? Json(result) : bytes("{\"error\":\"no such stage\"}");
        }

        /// <summary>POST /test/voxel/strip/clear?stage=N → drops every strip (FixturesViewModel.deleteFixtures).</summary>
        private byte[] voxelLive_strip_clear(HttpListenerContext ctx)
        {
            int si = intQ(ctx, "stage", 0);
            object r = Invoke(() => ClearStrips(si));
            return r != null ? Json(r) : bytes("{\"error\":\"no such stage\"}");
        }

        /// <summary>Drops every strip of the stage; null when there is no such stage.</summary>
        private object ClearStrips(int si)
        {
            var svms = m_viewModel.StagesViewModel?.Stages;
            if (svms == null || si < 0 || si >= svms.Count)
            {
                return null;
            }
            StageViewModel svm = svms[si];
            var all = svm.Model.Fixtures.ToList();
            svm.deleteFixtures(all); // same command the strips panel's [X] executes
            return new { ok = all.Count > 0, removed = all.Count };
        }

        /// <summary>
        /// Sets one remote-controllable parameter on a media: findTarget(name).SetRaw(value).
        /// Query: slot, name, value. Example: slot=42 &amp;name=source.r2.speed &amp;value=1.5.
        /// </summary>
        private byte[] voxelLive_ripe(HttpListenerContext ctx)
        {
            int slotId = intQ(ctx, "slot", 0);
            string name = ctx.Request.QueryString["name"] ?? "";
            double v = dblQ(ctx, "value", 0);
            string err = null;
            Invoke(() =>
            {
                MediaManager mm = m_viewModel.Console?.MediaManager;
                if (mm == null)
                {
                    err = "no MediaManager";
                    return;
                }
                if (slotId < 0 || slotId >= mm.NbSlots)
                {
                    err = "bad slot";
                    return;
                }
                MediaSlot mslot = mm.getSlot(slotId);
                var rc = mslot.Source?.RemotelyControllable;
                if (rc == null)
                {
                    err = "no remote-controllable surface";
                    return;
                }
                IBindableTarget t = rc.findTarget(name);
                if (t == null)
                {
                    err = $"no target named '{name}' in slot {slotId}";
                    return;
                }
                t.SetRaw(v);
            });
            return err == null ? Json(new { ok = true }) : bytes($"{{\"error\":\"{err}\"}}");
        }
        #endregion

        /// <summary>Puts a media slot on Media 1 (zone=1) or Media 2 of a stage. Query: stage, slot, zone.</summary>
        private byte[] stage_zone(HttpListenerContext ctx)
        {
            int stageIndex = intQ(ctx, "stage", 0);
            int slotId = intQ(ctx, "slot", 0);
            int zone = intQ(ctx, "zone", 1);
            int stageCount = Invoke(() => m_viewModel.StagesViewModel?.Stages?.Count ?? 0);
            if (stageIndex < 0 || stageIndex >= stageCount)
            {
                return bytes("{\"error\":\"no such stage\"}");
            }
            int nbSlots = Invoke(() => m_viewModel.Console?.MediaManager?.NbSlots ?? 0);
            if (slotId < 0 || slotId >= nbSlots)
            {
                return bytes("{\"error\":\"bad slot\"}");
            }
            bool hasSource = Invoke(() =>
            {
                Stage s = m_viewModel.StagesViewModel.Stages[stageIndex].Model;
                MediaSlot slot = m_viewModel.Console.MediaManager.getSlot(slotId);
                MediaZone z = zone == 1 ? s.MediaZone1 : s.MediaZone2;
                z.Media = slot;
                return z.Media?.Source != null;
            });
            return Json(new { ok = true, hasSource });
        }

        /// <summary>Sets the grouping of the device inventory. Query: mode (a DeviceGrouping name).</summary>
        private byte[] devices_grouping(HttpListenerContext ctx)
        {
            string mode = ctx.Request.QueryString["mode"];
            object r = Invoke(() => SetDevicesGrouping(mode));
            return Json(r);
        }

        /// <summary>Sets the inventory's grouping; the reply with the grouping in force, or why not.</summary>
        private object SetDevicesGrouping(string mode)
        {
            DeviceInventoryViewModel inventory = m_viewModel.SentryWorkspace?.Inventory;
            if (inventory == null)
            {
                return new { ok = false, error = "no device inventory" };
            }
            if (!Enum.TryParse<DeviceGrouping>(mode, true, out DeviceGrouping grouping))
            {
                return new { ok = false, error = "unknown grouping: " + mode };
            }
            inventory.Grouping = grouping;
            return new
                    {
                        ok = true,
                        grouping = grouping.ToString(),
                        gateways = inventory.GatewayNodes?.Count ?? -1
                    };
        }

        /// <summary>Lists the stage's extra layers (media, blend, opacity, enabled, region) and its Media 1 slot.</summary>
        private byte[] stage_layers(HttpListenerContext ctx)
        {
            int si = intQ(ctx, "stage", 0);
            object r = Invoke(() => StageLayersOf(si));
            return r != null ? Json(r) : bytes("{\"error\":\"no such stage\"}");
        }

        /// <summary>The stage's extra layers and its Media 1 slot; null when there is no such stage.</summary>
        private object StageLayersOf(int si)
        {
            Stage s = StageModelAt(si);
            if (s == null)
            {
                return null;
            }
            var layers = s.ExtraLayers.Select((l, i) => new
                                              {
                                                  index = i,
                                                  media = l.Zone.MediaId,
                                                  blend = l.BlendMode.ToString(),
                                                  opacity = l.Opacity,
                                                  enabled = l.IsEnabled,
                                                  region = new { x = l.RegionX, y = l.RegionY, w = l.RegionW, h = l.RegionH }
                                              })
                                      .ToList();
            return new
                    {
                        ok = true,
                        media1 = s.MediaZone1?.MediaId ?? -1,
                        layers
                    };
        }

        /// <summary>Renders the stage's LEDs to PNG.</summary>
        private byte[] stage_leds(HttpListenerContext ctx)
        {
            int si = intQ(ctx, "stage", 0);
            return Invoke(() => RenderStageLeds(StageModelAt(si)));
        }

        /// <summary>
        /// Flattens the stage's active media and its extra layers into one composite source on the next empty slot.
        /// </summary>
        private byte[] stage_flatten(HttpListenerContext ctx)
        {
            int si = intQ(ctx, "stage", 0);
            object r = Invoke(() => FlattenStage(si));
            return r != null ? Json(r) : bytes("{\"error\":\"no such stage\"}");
        }

        /// <summary>Flattens the stage into a composite on the next empty slot; null when there is no such stage.</summary>
        private object FlattenStage(int si)
        {
            Stage s = StageModelAt(si);
            if (s == null)
            {
                return null;
            }
            var layers = new List<(int slot, StageMerger.EMergeMode blend, double opacity, double x, double y, double w, double h)>();
            int baseId = (s.MostActiveZone ?? s.MediaZone1)?.Media?.Id ?? -1;
            foreach (EffectLayer l in s.ExtraLayers)
            {
                if (l.Media != null)
                {
                    layers.Add((l.Media.Id, l.BlendMode, l.Opacity, l.RegionX, l.RegionY, l.RegionW, l.RegionH));
                }
            }
            if (baseId < 0 && layers.Count == 0)
            {
                return new { ok = false, why = "nothing to flatten" };
            }
            MediaSlot target = m_viewModel.Console.MediaManager.getNextEmptySlot(0);
            if (target == null)
            {
                return new { ok = false, why = "no empty slot" };
            }
            target.setSourceFromPath(CompositeMediaSource.pathForLayers(baseId, layers, ""), "Composite", null,
                                     MediaSlot.ESourceChangeReason.updated, null);
            return new
                    {
                        ok = true,
                        slot = target.Id,
                        sources = layers.Count + (baseId >= 0 ? 1 : 0)
                    };
        }

        /// <summary>POST /test/live/active?stage=N&amp;layer=I (-1 = Media 1 base) selects the preview layer.</summary>
        private byte[] live_active(HttpListenerContext ctx)
        {
            int si = intQ(ctx, "stage", 0);
            int li = intQ(ctx, "layer", -1);
            string err = Invoke(() => SelectLiveLayer(si, li));
            return err == null ? Json(new { ok = true }) : bytes($"{{\"error\":\"{err}\"}}");
        }

        /// <summary>Selects the live preview layer (-1 = the Media 1 base); the error text or null.</summary>
        private string SelectLiveLayer(int si, int li)
        {
            LiveViewModel vm = LiveViewModelAt(si);
            if (vm == null)
            {
                return "no stage vm";
            }
            vm.selectThisViewModelForMedia();
            if (li < 0)
            {
                var baseVm = vm.Layers.FirstOrDefault(l => l.IsBase);
                vm.ActiveLayer = baseVm;
                return null;
            }
            if (li >= vm.Layers.Count) { return $"layer {li} out of range ({vm.Layers.Count} layers)"; }
            vm.ActiveLayer = vm.Layers[li];
            return null;
        }

        /// <summary>POST /test/live/selectMedia?stage=N&amp;slot=S (sets Media 1, repaints, cues Source monitors if armed).</summary>
        private byte[] live_selectMedia(HttpListenerContext ctx)
        {
            int si = intQ(ctx, "stage", 0);
            int slotId = intQ(ctx, "slot", -1);
            string err = Invoke(() => SelectLiveMedia(si, slotId));
            return err == null ? Json(new { ok = true }) : bytes($"{{\"error\":\"{err}\"}}");
        }

        /// <summary>Puts the slot on the stage's Media 1; the error text or null.</summary>
        private string SelectLiveMedia(int si, int slotId)
        {
            LiveViewModel vm = LiveViewModelAt(si);
            if (vm == null)
            {
                return "no stage vm";
            }
            vm.selectMedia1(m_viewModel.Console.MediaManager.getSlot(slotId));
            return null;
        }

        private byte[] live_state(HttpListenerContext ctx)
        {
            int si = intQ(ctx, "stage", 0);
            object r = Invoke(() => LiveSelectionOf(si));
            return r != null ? Json(r) : bytes("{\"error\":\"no stage vm\"}");
        }

        /// <summary>The live selection of the stage; null when it has no live view model.</summary>
        private object LiveSelectionOf(int si)
        {
            LiveViewModel vm = LiveViewModelAt(si);
            if (vm == null)
            {
                return null;
            }
            int actIdx = vm.ActiveLayer == null ? -2 : vm.Layers.IndexOf(vm.ActiveLayer);
            var baseBtns = vm.MediaBank1.Where(b => b.IsSelected).Select(b => b.Model.Id).ToList();
            return new
            {
                ok = true,
                activeIndex = actIdx,
                activeIsBase = vm.ActiveLayer?.IsBase == true,
                activeSlot = vm.ActiveLayer == null ? -1
                             : vm.ActiveLayer.IsBase ? vm.Stage.Model.MediaZone1.Media?.Id ?? -1
                             : vm.ActiveLayer.Model?.Media?.Id ?? -1,
                media1BankSelected = baseBtns.Count,
                media1BankSlots = baseBtns
            };
        }

        /// <summary>Hides every stage but the one at ?stage=N, so that only its strip field is drawn.</summary>
        private byte[] monitor_stage(HttpListenerContext ctx)
        {
            int keep = intQ(ctx, "stage", 0);
            string err = Invoke(() => SoloStage(keep));
            return err == null ? bytes("{\"ok\":true}") : bytes($"{{\"error\":\"{err}\"}}");
        }

        /// <summary>Hides every stage but the one kept; the error text or null.</summary>
        private string SoloStage(int keep)
        {
            var svms = m_viewModel.StagesViewModel?.Stages;
            if (svms == null || svms.Count == 0)
            {
                return "no stages";
            }
            for (int i = 0; i < svms.Count; i++)
            {
                svms[i].IsHidden = i != keep;
            }
            return null;
        }

        /// <summary>Sets the live preview mode of a stage. Query: stage, mode (layer|output, anything else = media).</summary>
        private byte[] live_previewMode(HttpListenerContext ctx)
        {
            int si = intQ(ctx, "stage", 0);
            string mode = ctx.Request.QueryString["mode"];
            string err = Invoke(() => SetPreviewMode(si, mode));
            return err == null ? Json(new { ok = true }) : bytes($"{{\"error\":\"{err}\"}}");
        }

        /// <summary>Sets the live preview mode (layer, output, anything else media); the error text or null.</summary>
        private string SetPreviewMode(int si, string mode)
        {
            LiveViewModel vm = LiveViewModelAt(si);
            if (vm == null)
            {
                return "no stage vm";
            }
            switch (mode)
            {
                case "layer": vm.setPreviewMode(LiveViewModel.EPreviewMode.Layer); break;
                case "output": vm.setPreviewMode(LiveViewModel.EPreviewMode.Output); break;
                default: vm.setPreviewMode(LiveViewModel.EPreviewMode.Media); break;
            }
            return null;
        }

        /// <summary>
        /// PNG of the active layer module's own output bitmap (the grid currently displayed in Layer mode),
        /// after 5 preview ticks. Null if there is no such stage.
        /// </summary>
        private byte[] live_layerBitmap(HttpListenerContext ctx)
        {
            int si = intQ(ctx, "stage", 0);
            return Invoke(() => LayerBitmapPng(si));
        }

        /// <summary>The active layer's bitmap as PNG after 5 preview ticks; null when the stage has no live view model.</summary>
        private byte[] LayerBitmapPng(int si)
        {
            LiveViewModel vm = LiveViewModelAt(si);
            if (vm == null)
            {
                return null;
            }
            vm.setPreviewMode(LiveViewModel.EPreviewMode.Layer);
            for (int k = 0; k < 5; k++)
            {
                vm.tickLayerPreview();
            }
            return EncodePng(vm.ActiveLayerBitmap);
        }

        /// <summary>PNG of the stage's unified final output wire (Output mode), after 6 preview ticks.</summary>
        private byte[] live_outputBitmap(HttpListenerContext ctx)
        {
            int si = intQ(ctx, "stage", 0);
            return Invoke(() => OutputBitmapPng(si));
        }

        /// <summary>The stage's final output as PNG after 6 preview ticks; null when the stage has no live view model.</summary>
        private byte[] OutputBitmapPng(int si)
        {
            LiveViewModel vm = LiveViewModelAt(si);
            if (vm == null)
            {
                return null;
            }
            vm.setPreviewMode(LiveViewModel.EPreviewMode.Output);
            for (int k = 0; k < 6; k++)
            {
                vm.tickOutputPreview();
            }
            return EncodePng(vm.OutputWireBitmap);
        }

        /// <summary>/test/element → JSON rect (window coordinates) + visibility of the element so named.</summary>
        private byte[] element_json(HttpListenerContext ctx)
        {
            string name = ctx.Request.QueryString["name"];
            var hit = Invoke<object>(() => ElementBounds(name));
            return hit != null ? Json(hit) : bytes("{\"ok\":false}");
        }

        /// <summary>The element's rect in window coordinates and its visibility; null when not found.</summary>
        private static object ElementBounds(string name)
        {
            Window w = Application.Current.MainWindow;
            if (w == null)
            {
                return null;
            }
            FrameworkElement f = FindByAutomationId(w, name) as FrameworkElement;
            if (f == null)
            {
                return null;
            }
            // Clip/transform put the element into a shifted space: an absolute-position "click here" is
            // derived from THIS, not from DesiredSize. Falls back to the local rect if it cannot transform
            // (detached subtree).
            Visual content = w.Content as Visual ?? w;
            Rect rect;
            try { rect = f.TransformToAncestor(content).TransformBounds(new Rect(0, 0, f.ActualWidth, f.ActualHeight)); }
            catch { rect = new Rect(0, 0, f.ActualWidth, f.ActualHeight); }
            return new
                    {
                        ok = true,
                        x = rect.X,
                        y = rect.Y,
                        w = rect.Width,
                        h = rect.Height,
                        visible = f.IsVisible
                    };
        }

        /// <summary>PNG of the element with x:Name=q (e.g. AutoWindow) rendered off-screen, popups included.</summary>
        private byte[] window_png(HttpListenerContext ctx)
        {
            string name = ctx.Request.QueryString["name"];
            return Invoke(() =>
            {
                Visual target = FindByAutomationId(Application.Current.MainWindow, name);
                return target == null ? null : RenderToPng(target);
            });
        }

        /// <summary>Opens (or creates) the stage's own monitor window and renders its merged full-frame. ?stage=N [&amp;close=1]</summary>
        private byte[] stage_monitor(HttpListenerContext ctx)
        {
            int si = intQ(ctx, "stage", 0);
            bool close = string.Equals(ctx.Request.QueryString["close"], "1", StringComparison.OrdinalIgnoreCase);
            return Invoke(() => StageMonitorPng(si, close));
        }

        /// <summary>The stage's monitor window (opened if need be) as PNG, closed after when asked; null when there is none.</summary>
        private byte[] StageMonitorPng(int si, bool close)
        {
            var svms = m_viewModel.StagesViewModel?.Stages;
            if (svms == null || si < 0 || si >= svms.Count)
            {
                return null;
            }
            StageViewModel vm = svms[si];
            if (vm.MonitorWindow == null)
            {
                vm.openMonitor();
            }
            StageMonitorWindow w = vm.MonitorWindow;
            if (w == null)
            {
                return null;
            }
            w.UpdateLayout();
            byte[] png = RenderToPng(w.Content as Visual ?? w);
            if (close)
            {
                w.Close();
            }
            return png;
        }

        /// <summary>
        /// Live tab-switch: stays in the connected app (simulates a user clicking a tab).
        /// mode=settings (default) → Settings page.
        /// </summary>
        private byte[] set_mode(HttpListenerContext ctx)
        {
            var applied = Invoke(() => SwitchMode(ctx.Request.QueryString["mode"] ?? "settings"));
            return bytes(applied ? "{\"ok\":true}" : "{\"ok\":false,\"error\":\"mode: stage|stage3d|voxel|media|perform|live|sentry|devices|settings\"}");
        }

        /// <summary>Switches the main window's mode; false for a mode it does not have.</summary>
        private bool SwitchMode(string m)
        {
            bool ok = true;
            switch (m)
            {
                case "stage": m_viewModel.IsInStageMode = true; break;
                case "stage3d": m_viewModel.IsInStage3DMode = true; break;
                case "voxel": m_viewModel.IsInVoxelMode = true; break;
                case "media": m_viewModel.IsInMediaMode = true; break;
                case "perform": m_viewModel.IsInPerformMode = true; break;
                case "live": m_viewModel.IsInLiveMode = true; break;
                case "sentry": m_viewModel.IsInSentryMode = true; break;
                case "devices": m_viewModel.IsInDeviceManagerMode = true; break;
                case "settings": m_viewModel.IsInSettingsMode = true; break;
                default: ok = false; break;
            }

            return ok;
        }

        /// <summary>
        /// Re-localizes the running instance: sets the Localizer locale live, so the UI switches
        /// language immediately without a restart. Query: to.
        /// </summary>
        private byte[] set_locale(HttpListenerContext ctx)
        {
            Localizer localizer = Localizer.Instance;
            string locale = ctx.Request.QueryString["to"];
            string applied = Invoke(() =>
            {
                localizer.Locale = locale;
                return localizer.Locale;
            });
            return Json(new
            {
                ok = true, locale = applied
            });
        }
        #endregion // voxel / strip 3D TEST endpoints

        #region ---------------- TESTABILITY: /test/* endpoints ----------------
        // Every mutation pokes the same view-model commands the UI uses, so what the test asserts on is
        // a real code path, never a test-only fork of the logic.

        /// <summary>
        /// GET /test/stage/new?w=&amp;h=&amp;name= → appends a Stage of the given size to the StagesViewModel.
        /// </summary>
        private byte[] stage_new(HttpListenerContext ctx)
        {
            int w = intQ(ctx, "w", 45);
            int h = intQ(ctx, "h", 11);
            string name = ctx.Request.QueryString["name"] ?? "";
            var r = Invoke(() =>
            {
                var svm = m_viewModel.StagesViewModel;
                if (svm == null)
                {
                    return null;
                }
                var stage = new Stage(w, h)
                {
                    Name = string.IsNullOrEmpty(name) ? "TestStage" : name
                };
                svm.addStage(stage);
                return (object) new
                        {
                            ok = true,
                            index = svm.Stages.Count - 1,
                            total = svm.Stages.Count
                        };
            });
            return r != null ? Json(r) : bytes("{\"error\":\"no stagesVM\"}");
        }

        /// <summary>
        /// Builds the stage's composite source (flattenLayersToComposite) and runs one evaluateMediaNeeded.
        /// </summary>
        private byte[] stage_composite(HttpListenerContext ctx)
        {
            int si = intQ(ctx, "stage", 0);
            var r = Invoke(() => CompositeStage(si));
            return r != null ? Json(r) : bytes("{\"error\":\"no such stage\"}");
        }

        /// <summary>Builds the stage's composite source and evaluates it once; null when there is no such stage.</summary>
        private object CompositeStage(int si)
        {
            Stage s = StageModelAt(si);
            if (s == null)
            {
                return null;
            }
            MediaManager mm = m_viewModel.Console.MediaManager;
            MediaSlot built;
            lock (m_viewModel.Console.EvaluateLock)
            {
                built = s.flattenLayersToComposite(mm, null);
            }

            if (built == null)
            {
                return new
                        {
                            ok = false, why = "nothing to compose"
                        };
            }

            s.evaluateMediaNeeded(0L, 1.0);
            return new
                    {
                        ok = true, slot = built.Id, compositing = s.HasExtraLayers
                    };
        }
        #endregion

        /// <summary>An int query value, or the fallback when it is missing or no number.</summary>
        private static int intQ(HttpListenerContext ctx, string name, int fallback = 0)
        {
            return int.TryParse(ctx.Request.QueryString[name], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value) ? value : fallback;
        }

        /// <summary>A double query value, or the fallback when it is missing or no number.</summary>
        private static double dblQ(HttpListenerContext ctx, string name, double fallback = 0)
        {
            return double.TryParse(ctx.Request.QueryString[name], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) ? value : fallback;
        }

        /// <summary>The UTF-8 body of a JSON text these endpoints answer with.</summary>
        private static byte[] bytes(string json)
        {
            return System.Text.Encoding.UTF8.GetBytes(json);
        }

        private static byte[] Json(object payload)
        {
            return bytes(Newtonsoft.Json.JsonConvert.SerializeObject(payload));
        }

        /// <summary>The text as a quoted JSON string.</summary>
        private static string JsonStr(string text)
        {
            return Newtonsoft.Json.JsonConvert.ToString(text);
        }

        private void Invoke(Action action)
        {
            InvokeOnUi(action);
        }

        private T Invoke<T>(Func<T> read)
        {
            return InvokeOnUi(read);
        }
    }
}
