/*
 * Adds HTTP handlers to the test API server for loading media into slots, listing capture devices,
 * setting up voxel stages, and building stages, layers and strips. Each handler reads its input
 * from a JSON body or the query string and checks indices against counts it reads from the view
 * model. The work itself runs on the UI thread through InvokeOnUi, and the reply goes out through
 * WriteJson or WriteBytes. Exceptions thrown inside a UI delegate are caught into a local and
 * reported after the call returns, usually as a 500. The voxel endpoints build on each other: a
 * stage is made first, then a CSV is imported into it, then a volume slot is set, before a live
 * shot has anything to render.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ELM.Model.Diagnostics;
using ELM.Model.Export;
using ELM.Model.Media;
using ELM.Model.Voxel;
using ELM.ViewModel;
using ELM.ViewModel.Stage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ELM.Model.TestApi
{
    public partial class TestApiServer
    {
        /// <summary>
        /// Loads a media file into a slot, then polls the slot until playback moves past its first
        /// position or ten seconds pass. The reply is the last snapshot taken from the slot.
        /// </summary>
        private void HandleLoadMedia(HttpListenerContext ctx)
        {
            string json;
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
            {
                json = reader.ReadToEnd();
            }
            // A missing slotId becomes -1, so it fails the range check below rather than the JSON
            // parse.
            int slotId;
            string path;
            try
            {
                JObject body = JObject.Parse(json);
                slotId = body["slotId"]?.Value<int>() ?? -1;
                path = (string)body["path"];
            }
            catch (Exception ex)
            {
                WriteJson(ctx, 400, new { error = "invalid json", detail = ex.Message });
                return;
            }
            if (string.IsNullOrEmpty(path))
            {
                WriteJson(ctx, 400, new { error = "path missing" });
                return;
            }
            // The file is checked on the calling thread, before any UI work, so a bad path never
            // touches the slot.
            if (!File.Exists(path))
            {
                Log.Error("TestApi load_media: file not found: '" + path + "'");
                WriteJson(ctx, 400, new { error = "file not found", path });
                return;
            }
            MediaManager manager = m_viewModel.Console?.MediaManager;
            if (manager == null)
            {
                WriteJson(ctx, 500, new { error = "media manager not available" });
                return;
            }
            if (slotId < 0 || slotId >= manager.NbSlots)
            {
                WriteJson(ctx, 400, new { error = "slotId out of range", slotId, nbSlots = manager.NbSlots });
                return;
            }
            Log.Info($"TestApi load_media: slot {slotId} <- {System.IO.Path.GetFileName(path)} ...");
            // The load runs inside the UI delegate, so its exception is kept here and checked
            // after InvokeOnUi returns. That check relies on the delegate having finished by the
            // time InvokeOnUi returns.
            Exception loadError = null;
            InvokeOnUi(() =>
            {
                try
                {
                    manager.getSlot(slotId).setSourceFromPath(path, "");
                }
                catch (Exception e)
                {
                    loadError = e;
                }
            });
            if (loadError != null)
            {
                Log.Error($"TestApi load_media FAILED slot {slotId}", loadError);
                WriteJson(ctx, 500, new { error = "load failed", message = loadError.Message, slotId, path });
                return;
            }
            // Polls every 100 ms against a fixed deadline, which gives about 100 rounds at most.
            // Each round reads a fresh snapshot of the slot on the UI thread.
            DateTime deadline = DateTime.UtcNow + TimeSpan.FromSeconds(10);
            object finalState = null;
            bool sawMedia = false;
            while (DateTime.UtcNow < deadline)
            {
                finalState = InvokeOnUi(() => new
                {
                    decoderLoaded = manager.getSlot(slotId).Source != null,
                    sourceFrame = manager.getSlot(slotId).Source?.PositionMs ?? -1,
                    hasMedia = manager.getSlot(slotId).Source != null,
                    previewPath = manager.getSlot(slotId).Source?.FilePath ?? ""
                });
                if (finalState != null)
                {
                    sawMedia = true;
                    // The snapshot is an anonymous object, so sourceFrame is read back through
                    // reflection. It is -1 while the slot has no source.
                    var frame = finalState.GetType().GetProperty("sourceFrame").GetValue(finalState);
                    // Polling stops at the first positive PositionMs. Otherwise the last snapshot
                    // from the deadline round is the one kept.
                    if ((int)frame > 0) break;
                }
                Thread.Sleep(100);
            }
            if (!sawMedia || finalState == null)
            {
                Log.Error($"TestApi load_media: slot {slotId} timed out waiting for first frame ({System.IO.Path.GetFileName(path)})");
                WriteJson(ctx, 200, new { ok = false, hasMedia = false, width = 0, height = 0, previewUpdated = false });
                return;
            }
            Log.Info($"TestApi load_media FINAL state slot {slotId}: " + JsonConvert.SerializeObject(finalState));
            WriteJson(ctx, 200, finalState);
        }
        /// <summary>
        /// Lists DirectShow capture devices by their friendly names. Only the name is reported, and
        /// a null name becomes an empty string.
        /// </summary>
        private void HandleCaptureDevices(HttpListenerContext ctx)
        {
            var devices = new List<object>();
            Exception error = null;
            // Enumeration runs on the UI thread. A failure partway through leaves error set, and
            // the devices gathered so far are then dropped in favour of a 500 reply.
            InvokeOnUi(() =>
            {
                try
                {
                    foreach (var d in ELM.Model.Media.Vlc.DshowDeviceEnumerator.Enumerate())
                    {
                        devices.Add(new
                        {
                            model = d.FriendlyName ?? "",
                        });
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            if (error != null)
            {
                Log.Error("TestApi capture_devices FAILED", error);
                WriteJson(ctx, 500, new { error = "capture devices failed", message = error.Message });
                return;
            }
            Log.Info($"TestApi capture_devices -> {devices.Count} device(s)");
            WriteJson(ctx, 200, new { ok = true, count = devices.Count, devices });
        }
        /// <summary>
        /// Loads a built-in shader by name into a slot, through the same setSourceFromPath call
        /// that file media uses.
        /// </summary>
        private void HandleLoadBuiltInShader(HttpListenerContext ctx)
        {
            string json;
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
            {
                json = reader.ReadToEnd();
            }
            int slotId;
            string name;
            try
            {
                JObject body = JObject.Parse(json);
                slotId = body["slotId"]?.Value<int>() ?? -1;
                name = (string)body["name"];
            }
            catch (Exception ex)
            {
                WriteJson(ctx, 400, new { error = "invalid json", detail = ex.Message });
                return;
            }
            if (string.IsNullOrEmpty(name))
            {
                WriteJson(ctx, 400, new { error = "name missing" });
                return;
            }
            MediaManager manager = m_viewModel.Console?.MediaManager;
            if (manager == null)
            {
                WriteJson(ctx, 500, new { error = "media manager not available" });
                return;
            }
            if (slotId < 0 || slotId >= manager.NbSlots)
            {
                WriteJson(ctx, 400, new { error = "slotId out of range", slotId, nbSlots = manager.NbSlots });
                return;
            }
            // Both the result and the error are filled inside the UI delegate and read once it
            // returns.
            object result = null;
            Exception loadError = null;
            InvokeOnUi(() =>
            {
                try
                {
                    MediaSlot slot = manager.getSlot(slotId);
                    // The source string comes from GLSLMediaSource.create(name), not from a file
                    // on disk.
                    slot.setSourceFromPath(ELM.Model.Media.GLSL.GLSLMediaSource.create(name), "");
                    // The slot status is read right after loading. A shader that fails to compile
                    // still answers 200, with its title and details in shaderError, and only an
                    // exception leads to a 500.
                    var err = slot.Status.Error;
                    result = new
                    {
                        ok = true,
                        slotId,
                        name,
                        isShader = slot.Source?.Type == MediaSourceType.glsl,
                        shaderError = err == null ? null : new
                        {
                            message = err.Title,
                            description = err.Details
                        }
                    };
                }
                catch (Exception e)
                {
                    loadError = e;
                }
            });
            if (loadError != null)
            {
                Log.Error("TestApi load_builtin_shader FAILED name='" + name + "'", loadError);
                WriteJson(ctx, 500, new { error = "load failed", message = loadError.Message, name });
                return;
            }
            Log.Info($"TestApi load_builtin_shader slot {slotId} name={name} -> {JsonConvert.SerializeObject(result)}");
            WriteJson(ctx, 200, result);
        }
        /// <summary>
        /// Creates a voxel stage and reports its name, a computed index and the number of live
        /// voxel stages.
        /// </summary>
        private void HandleVoxelCreate(HttpListenerContext ctx)
        {
            object payload = InvokeOnUi<object>(() =>
            {
                VoxelStage stage = m_viewModel.createVoxelStage();
                if (stage == null)
                {
                    return new { ok = false, error = "create voxel stage failed" };
                }
                // The index counts ordinary stages and live voxel stages as one list and takes its
                // last position. For example, 2 stages and 1 live voxel stage give index 2.
                int liveIndex = (m_viewModel.StagesViewModel?.Stages?.Count ?? 0)
                    + (m_viewModel.VoxelLiveStages?.Count ?? 0) - 1;
                int liveCount = m_viewModel.VoxelLiveStages?.Count ?? 0;
                return new { ok = true, name = stage.Name, index = liveIndex, count = liveCount };
            });
            WriteJson(ctx, 200, payload);
        }
        /// <summary>
        /// Imports a CSV of voxel LEDs as a new voxel stage named after the file, with z as the
        /// slice axis.
        /// </summary>
        private void HandleVoxelImportCsv(HttpListenerContext ctx)
        {
            JObject body = ReadJsonBody(ctx);
            string path = (string)body["path"];
            // A blank path and a path that does not exist both answer 404.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                WriteJson(ctx, 404, new { error = "csv not found", path });
                return;
            }
            object payload = InvokeOnUi<object>(() =>
            {
                // The file is read and parsed inside the UI delegate, so a large CSV holds the UI
                // thread for the whole import.
                VoxelCsvResult result = VoxelCsvImport.parse(File.ReadLines(path));
                // The slice count comes from effectiveSliceCount over the parsed LEDs on the z
                // axis. The same axis is passed to the import so the two agree.
                VoxelStage stage = m_viewModel.importVoxelStageFromCsv(result, Path.GetFileNameWithoutExtension(path), EVoxelAxis.z,
                    VoxelCsvImport.effectiveSliceCount(result.Leds, EVoxelAxis.z, null), false);
                if (stage == null)
                {
                    return new { ok = false, error = "no voxel stage" };
                }
                return new
                {
                    ok = true,
                    name = stage.Name,
                    file = path,
                    nbVoxels = result.Leds.Count,
                };
            });
            WriteJson(ctx, 200, payload);
        }
        /// <summary>
        /// Binds a media slot as the volume source of a voxel stage.
        /// </summary>
        private void HandleVoxelSetVolume(HttpListenerContext ctx)
        {
            JObject body = ReadJsonBody(ctx);
            // voxelIndex does not choose the stage. It is echoed back only, shifted by one, so 0
            // is reported as voxel 1.
            int voxelIndex = body["voxelIndex"]?.Value<int>() ?? 0;
            int slotId = body["slotId"]?.Value<int>() ?? -1;
            object payload = InvokeOnUi<object>(() =>
            {
                // The stage is always the last entry in VoxelStages, through the from-end index
                // ^1.
                VoxelStage stage = m_viewModel.VoxelStages.Count > 0 ? m_viewModel.VoxelStages[^1].Model : null;
                if (stage == null)
                {
                    return new { ok = false, error = "no voxel stage; call MAKE FIRST" };
                }
                MediaManager manager = m_viewModel.Console?.MediaManager;
                if (manager == null)
                {
                    return new { ok = false, error = "media manager not available" };
                }
                if (slotId < 0 || slotId >= manager.NbSlots)
                {
                    return new { ok = false, error = "slotId out of range", slotId, nbSlots = manager.NbSlots };
                }
                stage.setVolumeMedia(manager.getSlot(slotId));
                return new
                {
                    ok = true,
                    voxel = voxelIndex + 1,
                    slotId,
                };
            });
            // The reply is 200 even when the delegate returns ok = false. Callers have to read the
            // ok field.
            WriteJson(ctx, 200, payload);
        }
        /// <summary>
        /// Renders a voxel monitor window to PNG for one voxel stage.
        /// </summary>
        private void HandleVoxelLiveShot(HttpListenerContext ctx)
        {
            int voxelIndex = 0;
            // A missing or non-numeric voxelIndex leaves 0, because TryParse writes 0 on failure.
            int.TryParse(ctx.Request.QueryString["voxelIndex"], out voxelIndex);
            byte[] png = InvokeOnUi<byte[]>(() =>
            {
                if (m_viewModel.VoxelStages.Count == 0)
                {
                    return null;
                }
                // The index is clamped into range instead of being rejected. With 3 stages, 5
                // becomes 2 and -1 becomes 0.
                var vm = m_viewModel.VoxelStages[Math.Clamp(voxelIndex, 0, m_viewModel.VoxelStages.Count - 1)];
                // The window is placed far off screen, is never activated and stays out of the
                // taskbar. Its fixed 760x580 size gives the capture a known size.
                var win = new ELM.View.Stage.VoxelMonitorWindow(vm, m_viewModel.Console)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual, Left = -10000, Top = -10000,
                    ShowActivated = false, ShowInTaskbar = false, Width = 760, Height = 580
                };
                try
                {
                    // The window is shown and laid out before rendering, so its visual tree is
                    // measured and arranged when RenderToPng draws it.
                    win.Show();
                    win.UpdateLayout();
                    return RenderToPng(win);
                }
                finally
                {
                    // The window is closed in finally, so a render that throws still does not
                    // leave it open.
                    win.Close();
                }
            });
            if (png == null)
            {
                WriteJson(ctx, 500, new { error = "no voxel stage/data; call MAKE + IMPORT + SET_VOLUME first" });
                return;
            }
            WriteBytes(ctx, 200, "image/png", png);
        }
        /// <summary>
        /// Returns the raster plan of one voxel stage, chosen by the same clamped index as the live
        /// shot.
        /// </summary>
        private void HandleVoxelRasterPlan(HttpListenerContext ctx)
        {
            int voxelIndex = 0;
            int.TryParse(ctx.Request.QueryString["voxelIndex"], out voxelIndex);
            // Supersampling is turned off only by the exact value "0". A missing parameter or any
            // other value leaves it allowed.
            bool allowSupersample = ctx.Request.QueryString["supersample"] != "0";
            object payload = InvokeOnUi<object>(() =>
            {
                if (m_viewModel.VoxelStages.Count == 0)
                {
                    return new { error = "no voxel stage" };
                }
                return m_viewModel.VoxelStages[Math.Clamp(voxelIndex, 0, m_viewModel.VoxelStages.Count - 1)].Model.rasterPlan(allowSupersample);
            });
            WriteJson(ctx, 200, payload);
        }
        private void HandleVoxelDemoShot(HttpListenerContext ctx)
        {
            byte[] shot = voxelProbe(ctx);
            // voxelProbe answers the PNG, or a JSON error.
            bool isPng = shot.Length > 0 && shot[0] == 0x89;
            WriteBytes(ctx, isPng ? 200 : 500, isPng ? "image/png" : "application/json", shot);
        }
        /// <summary>
        /// Maps an axis name to EVoxelAxis, ignoring case and surrounding spaces. "x" or
        /// "leftright" gives x, "y" or "frontback" gives y, and anything else, null included, gives
        /// z.
        /// </summary>
        private static EVoxelAxis ParseVoxelAxis(string s)
        {
            string t = (s ?? "").Trim().ToLowerInvariant();
            if (t == "x" || t == "leftright")
            {
                return EVoxelAxis.x;
            }
            if (t == "y" || t == "frontback")
            {
                return EVoxelAxis.y;
            }
            return EVoxelAxis.z;
        }
        /// <summary>
        /// Compares two paths without regard to case. Null or empty input is never equal, not even
        /// to another empty path.
        /// </summary>
        private static bool PathsEqual(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }
            try
            {
                // GetFullPath resolves relative parts against the current directory, so
                // "a\\..\\b.txt" and "B.TXT" compare equal.
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // If either path cannot be resolved, the raw strings are compared instead, still
                // without regard to case.
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }
        /// <summary>
        /// Assigns a media slot to zone 1 or 2 of a stage.
        /// </summary>
        private void HandleSelectMediaZone(HttpListenerContext ctx)
        {
            string json;
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
            {
                json = reader.ReadToEnd();
            }
            int stageIndex, zone, slotId;
            try
            {
                var body = Newtonsoft.Json.Linq.JObject.Parse(json);
                // The explicit int casts throw on a missing or non-numeric field, so all three
                // fields are required and such requests get the invalid-json 400.
                stageIndex = (int)body["stageIndex"];
                zone = (int)body["zone"];
                slotId = (int)body["slotId"];
            }
            catch (Exception ex)
            {
                WriteJson(ctx, 400, new { error = "invalid json", detail = ex.Message });
                return;
            }
            try
            {
                // The counts are read in separate UI calls before the assignment, so they can
                // change before the later call uses them.
                int nStages = InvokeOnUi(() => m_viewModel.StagesViewModel?.Stages?.Count ?? 0);
                if (stageIndex < 0 || stageIndex >= nStages)
                {
                    WriteJson(ctx, 400, new { error = "stageIndex out of range", stageIndex, nStages });
                    return;
                }
                if (zone < 1 || zone > 2)
                {
                    WriteJson(ctx, 400, new { error = "zone must be 1 or 2", zone, min = 1, max = 2 });
                    return;
                }
                int nSlots = InvokeOnUi(() => m_viewModel.Console?.MediaManager?.NbSlots ?? 0);
                if (slotId < 0 || slotId >= nSlots)
                {
                    WriteJson(ctx, 400, new { error = "slotId out of range", slotId, nbSlots = nSlots });
                    return;
                }
                bool ok = InvokeOnUi(() =>
                {
                    Stage s = m_viewModel.StagesViewModel.Stages[stageIndex].Model;
                    MediaZone z = zone == 1 ? s.MediaZone1 : s.MediaZone2;
                    z.Media = m_viewModel.Console.MediaManager.getSlot(slotId);
                    // assigned reports whether the slot held a source at that moment. ok is true
                    // whenever the assignment itself did not throw.
                    return z.Media?.Source != null;
                });
                WriteJson(ctx, 200, new { ok = true, assigned = ok });
            }
            catch (Exception e)
            {
                WriteJson(ctx, 500, new { error = e.GetType().Name, message = e.Message });
            }
        }
        /// <summary>
        /// Sets a stage's color filter from r, g and b values in the request.
        /// </summary>
        private void HandleSetStageColorFilter(HttpListenerContext ctx)
        {
            Newtonsoft.Json.Linq.JObject body = ReadJsonBody(ctx);
            int stageIndex = body["stageIndex"]?.Value<int>() ?? -1;
            // Each channel is clamped to 0..255 before the cast to byte, so it cannot wrap around.
            // For example, 300 becomes 255 and -5 becomes 0, and a missing channel defaults to
            // 255.
            byte r = (byte)Math.Max(0, Math.Min(255, body["r"]?.Value<int>() ?? 255));
            byte g = (byte)Math.Max(0, Math.Min(255, body["g"]?.Value<int>() ?? 255));
            byte b = (byte)Math.Max(0, Math.Min(255, body["b"]?.Value<int>() ?? 255));
            bool ok = InvokeOnUi(() =>
            {
                Stage m = StageModelAt(stageIndex);
                if (m == null)
                {
                    return false;
                }
                m.ColorFilter = Color.FromRgb(r, g, b);
                return true;
            });
            if (!ok)
            {
                WriteJson(ctx, 400, new { error = "stageIndex out of range", stageIndex });
                return;
            }
            // The reply echoes the clamped channel values, not the raw input.
            WriteJson(ctx, 200, new { ok = true, stageIndex, r, g, b });
        }
        /// <summary>
        /// Returns the model of the stage at index, or null when there is no stage list or the
        /// index is out of range. Callers turn that null into their 400 replies.
        /// </summary>
        private Stage StageModelAt(int index)
        {
            var stages = m_viewModel.StagesViewModel?.Stages;
            if (stages == null || index < 0 || index >= stages.Count)
            {
                return null;
            }
            return stages[index].Model;
        }
        /// <summary>
        /// Reads the whole request body as a JSON object, using the request's encoding or UTF-8
        /// when none is given. Malformed JSON throws out of this method to its caller.
        /// </summary>
        private static JObject ReadJsonBody(HttpListenerContext ctx)
        {
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }
        /// <summary>
        /// Adds an effect layer to a stage and returns the new layer's Id.
        /// </summary>
        private void HandleLayersAdd(HttpListenerContext ctx)
        {
            JObject body = ReadJsonBody(ctx);
            int stageIndex = body["stageIndex"]?.Value<int>() ?? -1;
            object payload = InvokeOnUi<object>(() =>
            {
                EffectLayer layer = StageModelAt(stageIndex)?.addLayer();
                return layer == null ? null : new { layer = layer.Id };
            });
            // A null payload covers both a missing stage and a null result from addLayer. Both are
            // reported as out of range.
            if (payload == null)
            {
                WriteJson(ctx, 400, new { error = "stageIndex out of range", stageIndex });
                return;
            }
            WriteJson(ctx, 200, payload);
        }
        /// <summary>
        /// Changes the blend mode, opacity and region of one extra layer on a stage. Fields that
        /// are absent leave their setting unchanged.
        /// </summary>
        private void HandleLayersSet(HttpListenerContext ctx)
        {
            JObject body = ReadJsonBody(ctx);
            int stageIndex = body["stageIndex"]?.Value<int>() ?? -1;
            int layerIndex = body["layerIndex"]?.Value<int>() ?? -1;
            int slotId = body["slotId"]?.Value<int>() ?? -1;
            string blend = (string)body["blend"];
            // An explicit JSON null for opacity is treated the same as a missing field, so opacity
            // stays as it is.
            double? opacity = body["opacity"]?.Type == JTokenType.Null ? null : body["opacity"]?.Value<double>();
            string region = (string)body["region"];
            string error = InvokeOnUi<string>(() =>
            {
                Stage sm = StageModelAt(stageIndex);
                if (sm == null)
                {
                    return "stageIndex out of range";
                }
                // The layer is found by its position in ExtraLayers, and its media Id must also
                // equal slotId. A layer with no media never matches.
                EffectLayer layer = layerIndex >= 0 && layerIndex < sm.ExtraLayers.Count ? sm.ExtraLayers[layerIndex] : null;
                if (layer == null || layer.Media?.Id != slotId)
                {
                    return $"layer (stage={stageIndex}, index={layerIndex}, slot={slotId}) not found";
                }
                if (!string.IsNullOrWhiteSpace(blend))
                {
                    // Only "add", in any case, selects add blending. Any other non-blank value
                    // selects overwrite.
                    layer.BlendMode = blend.Trim().ToLowerInvariant() == "add" ? StageMerger.EMergeMode.add : StageMerger.EMergeMode.overwrite;
                }
                if (opacity.HasValue)
                {
                    // Opacity is clamped to 0..1, so 1.5 becomes 1.
                    layer.Opacity = Math.Max(0, Math.Min(1, opacity.Value));
                }
                if (!string.IsNullOrWhiteSpace(region))
                {
                    SetLayerRegion(layer, region);
                }
                return null;
            });
            if (error != null)
            {
                WriteJson(ctx, 400, new { error });
                return;
            }
            WriteJson(ctx, 200, new { ok = true });
        }
        /// <summary>
        /// Sets a layer's region as fractions of the stage. left, right, top and bottom each cover
        /// one half, and any other name restores the full area.
        /// </summary>
        private static void SetLayerRegion(EffectLayer layer, string region)
        {
            string r = (region ?? "").Trim().ToLowerInvariant();
            if (r == "left")
            {
                layer.RegionX = 0.0;
                layer.RegionY = 0.0;
                layer.RegionW = 0.5;
                layer.RegionH = 1.0;
                return;
            }
            if (r == "right")
            {
                // right starts halfway across and spans the other half, so X = 0.5 and W = 0.5
                // give a region covering 0.5 to 1.0.
                layer.RegionX = 0.5;
                layer.RegionY = 0.0;
                layer.RegionW = 0.5;
                layer.RegionH = 1.0;
                return;
            }
            if (r == "top")
            {
                layer.RegionX = 0.0;
                layer.RegionY = 0.0;
                layer.RegionW = 1.0;
                layer.RegionH = 0.5;
                return;
            }
            if (r == "bottom")
            {
                layer.RegionX = 0.0;
                layer.RegionY = 0.5;
                layer.RegionW = 1.0;
                layer.RegionH = 0.5;
                return;
            }
            layer.RegionX = 0.0;
            layer.RegionY = 0.0;
            layer.RegionW = 1.0;
            layer.RegionH = 1.0;
        }
        /// <summary>
        /// Adds a new stage of the requested size. Width and height default to 1280x720, and a
        /// missing or empty name becomes "TestStage".
        /// </summary>
        private void HandleStageNew(HttpListenerContext ctx)
        {
            JObject body = ReadJsonBody(ctx);
            int w = body["width"]?.Value<int>() ?? 1280;
            int h = body["height"]?.Value<int>() ?? 720;
            string name = (string)body["name"];
            object payload = InvokeOnUi<object>(() =>
            {
                if (m_viewModel.StagesViewModel == null)
                {
                    return null;
                }
                m_viewModel.StagesViewModel.addStage(new Stage(w, h) { Name = string.IsNullOrEmpty(name) ? "TestStage" : name });
                // The reported index is the last position in Stages after the add.
                return new { index = m_viewModel.StagesViewModel.Stages.Count - 1 };
            });
            if (payload == null)
            {
                WriteJson(ctx, 400, new { error = "addOutputStage failed" });
                return;
            }
            WriteJson(ctx, 200, payload);
        }
        /// <summary>
        /// Adds LED strips to a stage by filling in the new-strip dialog's view model and passing
        /// it to addFixtures. The defaults are 1 strip of 170 LEDs.
        /// </summary>
        private void HandleStageAddStrips(HttpListenerContext ctx)
        {
            JObject body = ReadJsonBody(ctx);
            int stageIndex = body["stageIndex"]?.Value<int>() ?? -1;
            int nbStrips = body["nbStrips"]?.Value<int>() ?? 1;
            int nbLeds = body["nbLeds"]?.Value<int>() ?? 170;
            int? startUniverse = body["startUniverse"]?.Value<int>();
            string shape = (string)body["shape"];
            string ledType = (string)body["ledType"];
            string protocol = (string)body["protocol"];
            object payload = InvokeOnUi<object>(() =>
            {
                // The strips go in through the new-strip dialog's view model, as voxelLive_strip_new adds them.
                var svms = m_viewModel.StagesViewModel?.Stages;
                if (svms == null || stageIndex < 0 || stageIndex >= svms.Count)
                {
                    return null;
                }
                var d = new ELM.View.Stage.NewStripDialog.ViewModel { MainView = svms[stageIndex].MainView };
                // init runs before the request values are set, so those values are applied on top
                // of whatever init sets.
                d.init();
                d.NbStrips = nbStrips;
                d.NbLeds = nbLeds;
                // The enum names are parsed without regard to case. A missing or unknown name
                // leaves the dialog's own value in place.
                if (Enum.TryParse<ELM.Command.Stage.AddFixturesCommand.EShape>(shape, true, out var sh))
                {
                    d.StripType = sh;
                }
                if (Enum.TryParse<StripFixture.ELEDType>(ledType, true, out var lt))
                {
                    d.LEDType = lt;
                }
                if (Enum.TryParse<StripFixture.EDMXUniverseType>(protocol, true, out var pr))
                {
                    d.DMXUniverseType = pr;
                }
                if (startUniverse != null)
                {
                    d.DMXStartUniverse = startUniverse.Value;
                }
                // The fixtures are materialised with ToList so they can be counted. Adding none is
                // reported as a 400.
                var added = svms[stageIndex].addFixtures(d).ToList();
                return added.Count == 0 ? null : new { strips = added.Count };
            });
            if (payload == null)
            {
                WriteJson(ctx, 400, new { error = "addTCPDevice failed", stageIndex });
                return;
            }
            WriteJson(ctx, 200, payload);
        }
    }
}
