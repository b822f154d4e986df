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
        private void HandleLoadMedia(HttpListenerContext ctx)
        {
            string json;
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
            {
                json = reader.ReadToEnd();
            }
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
            Exception loadError = null;
            InvokeOnUi(() =>
            {
                try
                {
                    manager.LoadMedia(slotId, new MediaLoadSettings(path));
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
            DateTime deadline = DateTime.UtcNow + TimeSpan.FromSeconds(10);
            object finalState = null;
            bool sawMedia = false;
            while (DateTime.UtcNow < deadline)
            {
                finalState = InvokeOnUi(() => new
                {
                    decoderLoaded = manager.Source != null,
                    previewExists = manager.PreviewPlayer != null,
                    sourceFrame = manager.Source?.Frame ?? -1,
                    previewFrame = manager.PreviewPlayer?.Frame ?? -1,
                    playerFrame = manager.MediaPlayer?.Frame ?? -1,
                    hasMedia = manager.HasMedia,
                    previewPath = manager.Source?.FilePath ?? "",
                    mediaPlayerHasMedia = manager.MediaPlayer?.HasMedia == true,
                    mediaPlayerPath = manager.MediaPlayer?.Source?.FilePath ?? ""
                });
                if (finalState != null)
                {
                    sawMedia = true;
                    var frame = finalState.GetType().GetProperty("sourceFrame").GetValue(finalState);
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
        private void HandleCaptureDevices(HttpListenerContext ctx)
        {
            var devices = new List<object>();
            Exception error = null;
            InvokeOnUi(() =>
            {
                try
                {
                    var p = new VideoPanelItem();
                    p.initCapture(0);
                    p!.updateProviders_();
                    p!.updateVideoDevice();
                    if (p!.LeftTop.DataContext is DecklinkViewModel p2)
                    {
                        foreach (var d in p2.VideoDevices)
                        {
                            string name = d.Name ?? "";
                            devices.Add(new
                            {
                                model = name,
                                width = d.Width,
                                height = d.Height,
                            });
                        }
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
            object result = null;
            Exception loadError = null;
            InvokeOnUi(() =>
            {
                try
                {
                    manager.LoadBuiltInShader(slotId, name);
                    var layer = manager.GetLayer(slotId);
                    var err = manager.LastShaderLoadError;
                    result = new
                    {
                        ok = true,
                        slotId,
                        name,
                        isShader = manager.IsShader(slotId),
                        shaderError = err == null ? null : new
                        {
                            message = err.Message,
                            line = err.Line,
                            description = err.Description,
                            shaderLabel = err.ShaderLabel
                        },
                        layer = layer == null ? null : new
                        {
                            enabled = layer.Enabled,
                            blend = layer.Blend,
                            opacity = layer.Opacity,
                            zone = layer.Zone,
                            playbackSpeed = layer.PlaybackSpeed,
                            timeMode = layer.TimeMode.ToString()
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
        private void HandleVoxelCreate(HttpListenerContext ctx)
        {
            object payload = InvokeOnUi<object>(() =>
            {
                VoxelStage stage = m_viewModel.createVoxelStage();
                if (stage == null)
                {
                    return new { ok = false, error = "create voxel stage failed" };
                }
                int liveIndex = (m_viewModel.StagesViewModel?.Stages?.Count ?? 0)
                    + (m_viewModel.VoxelLiveStages?.Count ?? 0) - 1;
                int liveCount = m_viewModel.VoxelLiveStages?.Count ?? 0;
                return new { ok = true, name = stage.Name, index = liveIndex, count = liveCount };
            });
            WriteJson(ctx, 200, payload);
        }
        private void HandleVoxelImportCsv(HttpListenerContext ctx)
        {
            JObject body = ReadJsonBody(ctx);
            string path = (string)body["path"];
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                WriteJson(ctx, 404, new { error = "csv not found", path });
                return;
            }
            object payload = InvokeOnUi<object>(() =>
            {
                VoxelStage stage = m_viewModel.VoxelLiveStages != null && m_viewModel.VoxelLiveStages.Count > 0
                    ? m_viewModel.VoxelLiveStages[^1]
                    : m_viewModel.createVoxelStage();
                if (stage == null)
                {
                    return new { ok = false, error = "no voxel stage" };
                }
                bool ok = stage.importCsv(path);
                return new
                {
                    ok,
                    name = stage.Name,
                    file = stage.VoxelCsvFile ?? "",
                    nbVoxels = stage.NbVoxels,
                    maxZLayer = stage.MaxZLayer,
                    tcpMode = stage.TcpMode.ToString(),
                };
            });
            WriteJson(ctx, 200, payload);
        }
        private void HandleVoxelSetVolume(HttpListenerContext ctx)
        {
            JObject body = ReadJsonBody(ctx);
            int voxelIndex = body["voxelIndex"]?.Value<int>() ?? 0;
            int slotId = body["slotId"]?.Value<int>() ?? -1;
            object payload = InvokeOnUi<object>(() =>
            {
                VoxelStage stage = m_viewModel.VoxelLiveStages != null && m_viewModel.VoxelLiveStages.Count > 0
                    ? m_viewModel.VoxelLiveStages[^1]
                    : null;
                if (stage == null)
                {
                    return new { ok = false, error = "no voxel stage; call MAKE FIRST" };
                }
                Stage volStage = new Stage();
                VoxelVolume v = stage.assignStageVolume(voxelIndex, volStage);
                if (v == null)
                {
                    return new { ok = false, error = $"voxel index {voxelIndex} out of range" };
                }
                MediaManager manager = m_viewModel.Console?.MediaManager;
                if (manager == null)
                {
                    return new { ok = false, error = "media manager not available" };
                }
                MediaLoadSettings settings = v.loadSettings(volStage);
                if (slotId >= 0)
                {
                    if (slotId >= manager.NbSlots)
                    {
                        return new { ok = false, error = "slotId out of range", slotId, nbSlots = manager.NbSlots };
                    }
                    manager.LoadMedia(slotId, settings);
                    if (manager.GetLayer(slotId) is EffectLayer layer)
                    {
                        stage.configureLayerSettings(layer, v, volStage);
                    }
                }
                else
                {
                    if (manager.Content is Grid pv && pv.Uid == "preview" && manager.PreviewPlayer != null)
                    {
                        manager.LoadPreviewMedia(settings);
                    }
                    else
                    {
                        manager.LoadMedia(settings);
                    }
                }
                return new
                {
                    ok = true,
                    voxel = v.Index + 1,
                    slotId,
                    file = v.VolumeFile ?? "",
                    xyz_mm = new[] { v.X, v.Y, v.Z },
                    size_mm = new[] { v.SizeX, v.SizeY, v.SizeZ },
                };
            });
            WriteJson(ctx, 200, payload);
        }
        private void HandleVoxelLiveShot(HttpListenerContext ctx)
        {
            int voxelIndex = 0;
            int.TryParse(ctx.Request.QueryString["voxelIndex"], out voxelIndex);
            MainWindow win = null;
            string error = null;
            InvokeOnUi(() =>
            {
                win = m_viewModel.window as MainWindow;
                if (win == null)
                {
                    error = "no MainWindow";
                    return;
                }
                VoxelStage stage = null;
                if (m_viewModel.VoxelLiveStages != null && m_viewModel.VoxelLiveStages.Count > 0)
                {
                    int i = Math.Clamp(voxelIndex, 0, m_viewModel.VoxelLiveStages.Count - 1);
                    stage = m_viewModel.VoxelLiveStages[i];
                }
                if (stage == null || stage.voxelFile == null || stage.voxelFile.size() == 0)
                {
                    error = "no voxel stage/data; call MAKE + IMPORT + SET_VOLUME first";
                    return;
                }
                int v = Math.Max(0, Math.Min(stage.voxelFile.size() - 1, voxelIndex));
                VoxelVolume vol = stage.voxelFile.volume(v);
                Stage display = new Stage(stage.displayWidth, stage.displayHeight);
                stage.assignStageVolume(v, display);
                if (display.Player == null)
                {
                    error = "voxel display player missing";
                    return;
                }
                stage.fillVoxelDisplayPlayer(display, vol);
                for (int i = 0; i < 6; i++)
                {
                    win.onVoxelDisplayToStageRef(display);
                    Log.Info($"Preview the output...{i}");
                }
            });
            if (error != null)
            {
                WriteJson(ctx, 500, new { error });
                return;
            }
            Thread.Sleep(3000);
            byte[] png = InvokeOnUi<byte[]>(() =>
            {
                MainWindow w = m_viewModel.window as MainWindow;
                if (w == null)
                {
                    return null;
                }
                return w.captureOutputViewPng();
            });
            if (png == null)
            {
                WriteJson(ctx, 500, new { error = "capture output view failed" });
                return;
            }
            WriteBytes(ctx, 200, "image/png", png);
        }
        private void HandleVoxelRasterPlan(HttpListenerContext ctx)
        {
            int voxelIndex = 0;
            int.TryParse(ctx.Request.QueryString["voxelIndex"], out voxelIndex);
            bool allowSupersample = ctx.Request.QueryString["supersample"] != "0";
            object payload = InvokeOnUi<object>(() =>
            {
                MainWindow win = m_viewModel.window as MainWindow;
                if (win == null)
                {
                    return new { error = "no MainWindow" };
                }
                return win.rasterPlanInternal(voxelIndex, allowSupersample);
            });
            WriteJson(ctx, 200, payload);
        }
        private void HandleVoxelDemoShot(HttpListenerContext ctx)
        {
            string shaderName = ctx.Request.QueryString["shader"];
            if (string.IsNullOrWhiteSpace(shaderName))
            {
                shaderName = "crossblender_top2bottom";
            }
            string testPattern = ctx.Request.QueryString["test"];
            bool useTest = !string.IsNullOrWhiteSpace(testPattern);
            MainWindow win = null;
            string created = null;
            string error = null;
            InvokeOnUi(() =>
            {
                win = m_viewModel.window as MainWindow;
                if (win == null)
                {
                    error = "no MainWindow";
                    return;
                }
                created = useTest
                    ? win.recreateDemoVoxelStageWithTestPattern(testPattern)
                    : win.recreateDemoVoxelStage(shaderName);
            });
            if (error != null)
            {
                WriteJson(ctx, 500, new { error });
                return;
            }
            Thread.Sleep(3000);
            string flipTo = ctx.Request.QueryString["flip"];
            if (!string.IsNullOrWhiteSpace(flipTo))
            {
                InvokeOnUi(() =>
                {
                    if (win != null)
                    {
                        win.flipVoxelPreview(flipTo, true);
                    }
                });
                Thread.Sleep(2500);
            }
            bool keep = string.Equals(ctx.Request.QueryString["keep"], "1", StringComparison.OrdinalIgnoreCase);
            byte[] png = InvokeOnUi<byte[]>(() =>
            {
                MainWindow w = m_viewModel.window as MainWindow;
                if (w == null)
                {
                    return null;
                }
                return w.captureVoxelDemoPng();
            });
            if (png == null)
            {
                WriteJson(ctx, 500, new { error = "capture demo voxel failed" });
                return;
            }
            WriteBytes(ctx, 200, "image/png", png);
        }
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
        private static bool PathsEqual(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }
            try
            {
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }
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
                    MainWindow win = m_viewModel.window as MainWindow;
                    if (win == null)
                    {
                        return false;
                    }
                    if (!win.SelectStage(stageIndex))
                    {
                        return false;
                    }
                    return win.SelectMediaZone(zone);
                });
                WriteJson(ctx, 200, new { ok = true, assigned = ok });
            }
            catch (Exception e)
            {
                WriteJson(ctx, 500, new { error = e.GetType().Name, message = e.Message });
            }
        }
        private void HandleSetStageColorFilter(HttpListenerContext ctx)
        {
            Newtonsoft.Json.Linq.JObject body = ReadJsonBody(ctx);
            int stageIndex = body["stageIndex"]?.Value<int>() ?? -1;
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
                m.filterColor = new LedColor(r, g, b);
                return true;
            });
            if (!ok)
            {
                WriteJson(ctx, 400, new { error = "stageIndex out of range", stageIndex });
                return;
            }
            WriteJson(ctx, 200, new { ok = true, stageIndex, r, g, b });
        }
        private Stage StageModelAt(int index)
        {
            var stages = m_viewModel.StagesViewModel?.Stages;
            if (stages == null || index < 0 || index >= stages.Count)
            {
                return null;
            }
            return stages[index].Model;
        }
        private static JObject ReadJsonBody(HttpListenerContext ctx)
        {
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }
        private void HandleLayersAdd(HttpListenerContext ctx)
        {
            JObject body = ReadJsonBody(ctx);
            int stageIndex = body["stageIndex"]?.Value<int>() ?? -1;
            object payload = InvokeOnUi<object>(() =>
            {
                EffectLayer layer = m_viewModel.addEffectLayer(stageIndex);
                return layer == null ? null : new { layer = layer.ID };
            });
            if (payload == null)
            {
                WriteJson(ctx, 400, new { error = "stageIndex out of range", stageIndex });
                return;
            }
            WriteJson(ctx, 200, payload);
        }
        private void HandleLayersSet(HttpListenerContext ctx)
        {
            JObject body = ReadJsonBody(ctx);
            int stageIndex = body["stageIndex"]?.Value<int>() ?? -1;
            int layerIndex = body["layerIndex"]?.Value<int>() ?? -1;
            int slotId = body["slotId"]?.Value<int>() ?? -1;
            string blend = (string)body["blend"];
            double? opacity = body["opacity"]?.Type == JTokenType.Null ? null : body["opacity"]?.Value<double>();
            string region = (string)body["region"];
            string error = InvokeOnUi<string>(() =>
            {
                Stage sm = StageModelAt(stageIndex);
                if (sm == null)
                {
                    return "stageIndex out of range";
                }
                EffectLayer layer = sm.findLayerByIndex(layerIndex);
                if (layer == null || layer.SlotId != slotId)
                {
                    return $"layer (stage={stageIndex}, index={layerIndex}, slot={slotId}) not found";
                }
                if (!string.IsNullOrWhiteSpace(blend))
                {
                    layer.Blend = blend.Trim().ToLowerInvariant() == "add" ? EBlendType.add : EBlendType.mix;
                    if (layer.stage != null && layer.stage.Player != null && layer.stage.Player.Composer != null)
                    {
                        layer.stage.Player.Composer.routeIo = true;
                    }
                }
                if (opacity.HasValue)
                {
                    layer.Opacity = Math.Max(0, Math.Min(100, opacity.Value));
                    if (layer.stage != null && layer.stage.Player != null && layer.stage.Player.Composer != null)
                    {
                        layer.stage.Player.Composer.routeIo = true;
                    }
                }
                if (!string.IsNullOrWhiteSpace(region))
                {
                    SetLayerRegion(layer, region);
                    if (layer.stage != null && layer.stage.Player != null && layer.stage.Player.Composer != null)
                    {
                        layer.stage.Player.Composer.routeIo = true;
                    }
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
        private void HandleStageNew(HttpListenerContext ctx)
        {
            JObject body = ReadJsonBody(ctx);
            int w = body["width"]?.Value<int>() ?? 1280;
            int h = body["height"]?.Value<int>() ?? 720;
            string name = (string)body["name"];
            object payload = InvokeOnUi<object>(() =>
            {
                Stage s = m_viewModel.addOutputStage(new OutputStageType(EOutputStageType.CONTROLLER, w, h, name));
                return s == null ? null : new { index = m_viewModel.StagesViewModel.Stages.Count - 1 };
            });
            if (payload == null)
            {
                WriteJson(ctx, 400, new { error = "addOutputStage failed" });
                return;
            }
            WriteJson(ctx, 200, payload);
        }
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
                TCPDevice d = m_viewModel.addTCPDevice(stageIndex, nbStrips, nbLeds, startUniverse, shape, ledType, protocol);
                return d == null ? null : new { device = d.Name };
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
