/*
 * HTTP handlers for the test API's UI-facing endpoints. Each handler reads its inputs from the
 * query string or the JSON body into a small request-state object, then runs that object's Run
 * method through InvokeOnUi. The result is written back with WriteJson, or with WriteBytes for PNG
 * images. Run's return value sets the status code: a null result or a non-null error text becomes
 * a 400 or 404 reply that echoes the inputs. Most request-state objects hold the server so that
 * Run can reach m_viewModel and the server's stage helpers. The positional reply records name each
 * field that a reply carries.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Text; using System.Net; using ELM.Model.Devices; using ELM.ViewModel; using ELM.ViewModel.Live; using ELM.ViewModel.Stage; using static ELM.Model.Constants; using Newtonsoft.Json.Linq; using System.Windows; using System.Windows.Media; using System.Windows.Controls; using System.Windows.Media.Imaging; using System.Diagnostics; using System.ComponentModel;
namespace ELM.Model.TestApi
{
    public partial class TestApiServer
    {
        /// <summary>
        /// Takes the stage index from the JSON body. If the field is absent, the index is -1. When
        /// the UI-thread call returns null, the reply is a 400 that echoes the index as it was
        /// sent.
        /// </summary>
        void HandleStageDeleteFixtures(HttpListenerContext context)
        {
            var state=new ClearStripsRequest{server=this};
            var json=ReadJsonBody(context);
            int key=126452;
            key+=53774;
            // An absent field makes the indexer yield null, so the null-conditional Value call is
            // skipped and the ?? fallback of -1 applies.
            state.stageIndex=json[global::awe.jlw(key)]?.Value<int>()??-1;
            // InvokeOnUi runs ClearStrips inside Run and returns whatever it produced, so a null
            // here means there was no such stage.
            var result=InvokeOnUi(state.Run);
            if(result==null)
            {
                WriteJson(context,400,new StageBodyErrorReply<string,int>(global::awe.jlw(180245),state.stageIndex));
                return;
            }
            WriteJson(context,200,result);
        }
        /// <summary>
        /// Three body fields feed the request. A missing slotId gives -1, a missing value gives 0,
        /// and name is required. The empty-name check runs before the UI call, so a request without
        /// a name never touches the media manager. For example, {slotId:2,name:"speed"} with no
        /// value sets that parameter to 0.
        /// </summary>
        void HandleMediaSetNumberParam(HttpListenerContext context)
        {
            var state=new SetNumberParamRequest{server=this};
            var json=ReadJsonBody(context);
            int key=132723;
            key+=47719;
            state.slotId=json[global::awe.jlw(key)]?.Value<int>()??-1;
            key=120300;
            key+=60099;
            // Casting the token to string gives null when the field is missing. The IsNullOrEmpty
            // check below then rejects the request.
            state.name=(string)json[global::awe.jlw(key)];
            key=126225;
            key+=54132;
            state.value=json[global::awe.jlw(key)]?.Value<double>()??0;
            if(string.IsNullOrEmpty(state.name))
            {
                WriteJson(context,400,new ErrorReply<string>(global::awe.jlw(184166)));
                return;
            }
            // Run returns null on success and the message text on failure. Any non-null text
            // becomes a 400 reply that carries it.
            var error=InvokeOnUi(state.Run);
            if(error!=null)
            {
                WriteJson(context,400,new ErrorReply<string>(error));
                return;
            }
            // The reply echoes the name and value that were sent, not a value read back from the
            // target.
            WriteJson(context,200,new NumberParamReply<bool,string,double>(true,state.name,state.value));
        }
        /// <summary>
        /// The body is optional here. A missing or unreadable body still sets the default grouping
        /// mode, and the reply is always 200 with whatever SetDevicesGrouping returned.
        /// </summary>
        void HandleDevicesGroupBy(HttpListenerContext context)
        {
            var state=new DevicesGroupingRequest{server=this};
            JObject json=null;
            // Any exception from reading the body is swallowed so that json stays null. The
            // null-conditional index on the next line then falls through to the default mode.
            try{json=ReadJsonBody(context);}catch{}
            state.mode=(string)json?[global::awe.jlw(183239)]??global::awe.jlw(183207);
            var result=InvokeOnUi(state.Run);
            WriteJson(context,200,result);
        }
        void HandleDevicesGateways(HttpListenerContext context)
        {
            // Runs on the UI thread against a snapshot of the registry. With no console or
            // registry, it answers ok=false with an error text but still a 200 status.
            var result=InvokeOnUi<object>(()=>
            {
                var registry=m_viewModel.Console?.DeviceRegistry;
                if(registry==null)
                    return new OkErrorReply<bool,string>(false,global::awe.jlw(499771));
                List<Gateway> gateways;
                List<Device> devices;
                registry.SnapshotForSerialization(out gateways,out devices);
                var items=gateways.Select(gateway=>new GatewayItem<string,string,string,string,bool,bool?,string,string>(gateway.Key,gateway.Ip,gateway.DisplayLabel,gateway.Presence.ToString(),gateway.IsOnline,gateway.RespondsToPing,gateway.PresenceText,(gateway.LastSeenUtc==default(DateTime))?null:gateway.LastSeenUtc.ToString(global::awe.jlw(503141)))).OrderBy(item=>item.ip,StringComparer.Ordinal).ToList();
                // The count is the number of gateway items built. Devices from the snapshot take
                // no part in the reply.
                return new GatewaysReply<bool,int,List<GatewayItem<string,string,string,string,bool,bool?,string,string>>>(true,items.Count,items);
            });
            WriteJson(context,200,result);
        }
        /// <summary>
        /// Requests an immediate discovery pass. When the console has no RDM poll service, the
        /// status is 503 and the body is ok=false, with nothing triggered.
        /// </summary>
        void HandleRdmPollNow(HttpListenerContext context)
        {
            var ok=InvokeOnUi(()=>
            {
                var service=m_viewModel.Console?.RdmPollService;
                if(service==null)
                    return false;
                service.ForceDiscoverNow();
                return true;
            });
            // ok is true only after ForceDiscoverNow has been called on the UI thread.
            WriteJson(context,ok?200:503,new OkReply<bool>(ok));
        }
        /// <summary>
        /// The stage index comes from the query string. int.TryParse writes 0 to its out argument
        /// when parsing fails, so a missing or non-numeric value queries stage 0 rather than being
        /// rejected.
        /// </summary>
        void HandleLayersList(HttpListenerContext context)
        {
            var state=new StageLayersRequest{server=this};
            int key=225052;
            key-=42622;
            int.TryParse(context.Request.QueryString[global::awe.jlw(key)],out state.stageIndex);
            // A null result means StageLayersOf found no such stage and is answered with 400.
            var result=InvokeOnUi(state.Run);
            if(result==null)
            {
                WriteJson(context,400,new StageQueryErrorReply<string,int>(global::awe.jlw(178016),state.stageIndex));
                return;
            }
            WriteJson(context,200,result);
        }
        /// <summary>
        /// Renders the stage's LED points to a PNG. The index is parsed the same way as in
        /// HandleLayersList, so a bad value means stage 0. A null image, from no stage or no
        /// drawable points, gives 404.
        /// </summary>
        void HandleLayersRender(HttpListenerContext context)
        {
            var state=new StageLedsPngRequest{server=this};
            int key=129240;
            key+=48744;
            int.TryParse(context.Request.QueryString[global::awe.jlw(key)],out state.stageIndex);
            var png=InvokeOnUi(state.Run);
            if(png==null)
            {
                WriteJson(context,404,new StageQueryErrorReply<string,int>(global::awe.jlw(177992),state.stageIndex));
                return;
            }
            WriteBytes(context,200,global::awe.jlw(177971),png);
        }
        /// <summary>
        /// A missing stage index in the body becomes -1, and a null from CompositeStage becomes a
        /// 400 that echoes the index.
        /// </summary>
        void HandleLayersSave(HttpListenerContext context)
        {
            var state=new CompositeStageRequest{server=this};
            var json=ReadJsonBody(context);
            int key=125433;
            key+=52681;
            state.stageIndex=json[global::awe.jlw(key)]?.Value<int>()??-1;
            var result=InvokeOnUi(state.Run);
            if(result==null)
            {
                WriteJson(context,400,new StageBodyErrorReply<string,int>(global::awe.jlw(178084),state.stageIndex));
                return;
            }
            WriteJson(context,200,result);
        }
        /// <summary>
        /// Same body and error shape as HandleLayersSave, but the work is FlattenStage.
        /// </summary>
        void HandleLayersFlatten(HttpListenerContext context)
        {
            var state=new FlattenStageRequest{server=this};
            var json=ReadJsonBody(context);
            int key=128915;
            key+=48785;
            state.stageIndex=json[global::awe.jlw(key)]?.Value<int>()??-1;
            var result=InvokeOnUi(state.Run);
            if(result==null)
            {
                WriteJson(context,400,new StageBodyErrorReply<string,int>(global::awe.jlw(177810),state.stageIndex));
                return;
            }
            WriteJson(context,200,result);
        }
        /// <summary>
        /// Maps one flat index onto two lists: ordinary stages first, then the voxel live stages.
        /// With 3 stages and 2 voxel stages, indexes 0..2 give stages, 3 gives voxel 0, 4 gives
        /// voxel 1, and 5 or any negative index gives null.
        /// </summary>
        ELM.ViewModel.Live.LiveViewModel LiveViewModelAt(int index)
        {
            var stages=m_viewModel.StagesViewModel?.Stages;
            // When the ordinary stage list is null, the result is null even if voxel stages exist.
            if(stages==null||index<0)
                return null;
            if(index<stages.Count)
                return stages[index].LiveViewModel;
            // Subtracts the ordinary stage count so that the voxel list is indexed from zero.
            int voxelIndex=index-stages.Count;
            var voxelStages=m_viewModel.VoxelLiveStages;
            if(voxelStages!=null&&voxelIndex<voxelStages.Count)
                return voxelStages[voxelIndex].LiveViewModel;
            return null;
        }
        /// <summary>
        /// Both indexes come from the body with -1 as the fallback. A request without layerIndex
        /// therefore selects the Media 1 base.
        /// </summary>
        void HandleLiveSelectLayer(HttpListenerContext context)
        {
            var state=new SelectLiveLayerRequest{server=this};
            var json=ReadJsonBody(context);
            int key=126835;
            key+=50578;
            state.stageIndex=json[global::awe.jlw(key)]?.Value<int>()??-1;
            key=133359;
            key+=44078;
            state.layerIndex=json[global::awe.jlw(key)]?.Value<int>()??-1;
            var error=InvokeOnUi(state.Run);
            if(error!=null)
            {
                WriteJson(context,400,new ErrorReply<string>(error));
                return;
            }
            WriteJson(context,200,new OkReply<bool>(true));
        }
        /// <summary>
        /// Missing stageIndex or slotId fields become -1 and are passed to SelectLiveMedia as they
        /// are. Any text it returns is answered with 400.
        /// </summary>
        void HandleLiveSelectMedia(HttpListenerContext context)
        {
            var state=new SelectLiveMediaRequest{server=this};
            var req=ReadJsonBody(context);
            int n=119852;
            n+=56450;
            state.stageIndex=req[global::awe.jlw(n)]?.Value<int>()??-1;
            n=124376;
            n+=51885;
            state.slotId=req[global::awe.jlw(n)]?.Value<int>()??-1;
            var err=InvokeOnUi(state.Run);
            if(err!=null)
            {
                WriteJson(context,400,new ErrorReply<string>(err));
                return;
            }
            WriteJson(context,200,new OkReply<bool>(true));
        }
        /// <summary>
        /// The stage index comes from the query string, where a failed parse means stage 0. A null
        /// from LiveSelectionOf gives 400.
        /// </summary>
        void HandleLiveSelection(HttpListenerContext context)
        {
            var state=new LiveSelectionRequest{server=this};
            int key=128186;
            key+=52018;
            int.TryParse(context.Request.QueryString[global::awe.jlw(key)],out state.stageIndex);
            var result=InvokeOnUi(state.Run);
            if(result==null)
            {
                WriteJson(context,400,new StageQueryErrorReply<string,int>(global::awe.jlw(180137),state.stageIndex));
                return;
            }
            WriteJson(context,200,result);
        }
        /// <summary>
        /// A missing keep field defaults to 0, so the request without it keeps the first stage. The
        /// reply echoes the index that was kept.
        /// </summary>
        void HandleStagesSolo(HttpListenerContext context)
        {
            var state=new SoloStageRequest{server=this};
            var req=ReadJsonBody(context);
            int n=136599;
            n+=43524;
            state.keep=req[global::awe.jlw(n)]?.Value<int>()??0;
            var err=InvokeOnUi(state.Run);
            if(err!=null)
            {
                WriteJson(context,400,new ErrorReply<string>(err));
                return;
            }
            WriteJson(context,200,new SoloReply<bool,int>(true,state.keep));
        }
        /// <summary>
        /// The mode is trimmed and lower-cased before use, so " Output " and "output" reach
        /// SetPreviewMode as the same value. An absent field uses the fixed default text instead.
        /// The reply echoes the normalized mode.
        /// </summary>
        void HandleLivePreviewMode(HttpListenerContext context)
        {
            var state=new PreviewModeRequest{server=this};
            var req=ReadJsonBody(context);
            int n=121631;
            n+=58174;
            state.stageIndex=req[global::awe.jlw(n)]?.Value<int>()??-1;
            n=135711;
            n+=44027;
            state.mode=((string)req[global::awe.jlw(n)]??global::awe.jlw(178480)).Trim().ToLowerInvariant();
            var err=InvokeOnUi(state.Run);
            if(err!=null)
            {
                WriteJson(context,400,new ErrorReply<string>(err));
                return;
            }
            WriteJson(context,200,new PreviewModeReply<bool,string>(true,state.mode));
        }
        /// <summary>
        /// Same query parsing as the other stage lookups. A null PNG from LayerBitmapPng gives a
        /// 404 JSON reply instead of an image.
        /// </summary>
        void HandleLiveLayerBitmap(HttpListenerContext context)
        {
            var state=new LayerBitmapRequest{server=this};
            int key=128404;
            key+=50055;
            int.TryParse(context.Request.QueryString[global::awe.jlw(key)],out state.stageIndex);
            var png=InvokeOnUi(state.Run);
            if(png==null)
            {
                WriteJson(context,404,new StageQueryErrorReply<string,int>(global::awe.jlw(255728),state.stageIndex));
                return;
            }
            WriteBytes(context,200,global::awe.jlw(255679),png);
        }
        /// <summary>
        /// Mirrors HandleLiveLayerBitmap for the final output image, with a 404 when
        /// OutputBitmapPng yields null.
        /// </summary>
        void HandleLiveOutputBitmap(HttpListenerContext context)
        {
            var state=new OutputBitmapRequest{server=this};
            int key=196225;
            key+=59013;
            int.TryParse(context.Request.QueryString[global::awe.jlw(key)],out state.stageIndex);
            var png=InvokeOnUi(state.Run);
            if(png==null)
            {
                WriteJson(context,404,new StageQueryErrorReply<string,int>(global::awe.jlw(255469),state.stageIndex));
                return;
            }
            WriteBytes(context,200,global::awe.jlw(255444),png);
        }
        /// <summary>
        /// Wraps the bitmap in one PNG frame and returns the encoded bytes. A null bitmap gives
        /// null, and the stream is disposed after its contents are copied out.
        /// </summary>
        static byte[] EncodePng(System.Windows.Media.Imaging.BitmapSource bmp)
        {
            if(bmp==null)
                return null;
            var enc=new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using(var ms=new System.IO.MemoryStream())
            {
                enc.Save(ms);
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Draws every mapped strip's points as coloured squares on a 600-pixel-wide PNG, scaled
        /// from the points' bounding box. It returns null for a null stage or when no point can be
        /// drawn.
        /// </summary>
        static byte[] RenderStageLeds(Stage stage)
        {
            if(stage==null)
                return null;
            // The strips are copied into a new list, and both passes below walk this copy.
            var strips=new List<MappedString>(stage.MappedStrips);
            double minX=double.MaxValue,minY=double.MaxValue,maxX=double.MinValue,maxY=double.MinValue;
            foreach(var ms in strips)
            {
                foreach(var p in ms.Points)
                {
                    // Points whose X is 65535 are skipped here and again when drawing, so they
                    // never widen the box or get painted.
                    if(p.X==65535)
                        continue;
                    if(p.X<minX)
                        minX=p.X;
                    if(p.X>maxX)
                        maxX=p.X;
                    if(p.Y<minY)
                        minY=p.Y;
                    if(p.Y>maxY)
                        maxY=p.Y;
                }
            }
            // The bounds start inverted, so if no point was seen minX is still above maxX. There
            // is nothing to draw, and the caller answers 404.
            if(minX>maxX)
                return null;
            // The +1 counts both end cells. Points spanning X 10..39 give rw=30, and with w=600
            // and no taller span, each unit becomes 20 pixels.
            double rw=Math.Max(1.0,maxX-minX+1),rh=Math.Max(1.0,maxY-minY+1);
            int w=600;
            // The pitch comes from the larger span so both axes fit. With rw=30 and rh=60, the
            // pitch is 10, the height is 600, and the points fill only the left 300 pixels.
            double pitch=w/Math.Max(rw,rh);
            // The height follows the Y span at the same pitch. X 10..39 with Y 0..14 gives rh=15,
            // a pitch of 20, and h=300.
            int h=Math.Max(1,(int)(rh*pitch));
            // Each square is 90% of the pitch, leaving a gap between neighbours. A pitch of 20
            // gives 18-pixel cells. The floor of 2 keeps very dense stages visible.
            int cell=Math.Max(2,(int)(pitch*0.9));
            using(var bmp=new System.Drawing.Bitmap(w,h))
            using(var g=System.Drawing.Graphics.FromImage(bmp))
            {
                // Fills a dark background first so that unlit gaps between cells show.
                g.Clear(System.Drawing.Color.FromArgb(20,20,24));
                foreach(var ms in strips)
                {
                    // The loop stops at the shorter of Pixels and Points, so a strip whose arrays
                    // differ in length draws only the paired entries.
                    for(int i=0;i<ms.Pixels.Length&&i<ms.Points.Length;i++)
                    {
                        var p=ms.Points[i];
                        if(p.X==65535)
                            continue;
                        var col=ms.Pixels[i];
                        // Positions are offsets from the box corner times the pitch. In the 10..39
                        // example, X 39 maps to 580, and its 18-pixel cell ends at 598, inside the
                        // 600 width.
                        int sx=(int)((p.X-minX)*pitch),sy=(int)((p.Y-minY)*pitch);
                        // A brush is created and disposed for each point, with its colour taken
                        // from the matching pixel's R, G and B.
                        using(var br=new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(col.R,col.G,col.B)))
                            g.FillRectangle(br,sx,sy,cell,cell);
                    }
                }
                // The PNG is written while the bitmap is still alive, inside its using block.
                using(var ms=new System.IO.MemoryStream())
                {
                    bmp.Save(ms,System.Drawing.Imaging.ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }
        /// <summary>
        /// The automation id is not checked here, so a missing query value reaches ElementBounds as
        /// null. Any null result becomes a 404 that echoes the id.
        /// </summary>
        void HandleElementBounds(HttpListenerContext context)
        {
            var state=new ElementBoundsRequest{automationId=context.Request.QueryString[global::awe.jlw(257195)]};
            var result=InvokeOnUi(state.Run);
            if(result==null)
            {
                WriteJson(context,404,new AutomationIdErrorReply<string,string>(global::awe.jlw(234797),state.automationId));
                return;
            }
            WriteJson(context,200,result);
        }
        /// <summary>
        /// An empty or missing automation id is rejected with 400 before any UI work. A control
        /// that cannot be found, or cannot be rendered, gives 404.
        /// </summary>
        void HandleScreenshotControl(HttpListenerContext context)
        {
            var state=new ControlShotRequest{automationId=context.Request.QueryString[global::awe.jlw(234773)]};
            if(string.IsNullOrEmpty(state.automationId))
            {
                WriteJson(context,400,new ErrorReply<string>(global::awe.jlw(234965)));
                return;
            }
            var png=InvokeOnUi(state.Run);
            if(png==null)
            {
                WriteJson(context,404,new AutomationIdErrorReply<string,string>(global::awe.jlw(234936),state.automationId));
                return;
            }
            WriteBytes(context,200,global::awe.jlw(294841),png);
        }
        /// <summary>
        /// The stage index is parsed like the other query lookups. The close flag is set only when
        /// that query value equals one fixed text exactly, so any other spelling leaves the monitor
        /// open.
        /// </summary>
        void HandleScreenshotStageMonitor(HttpListenerContext context)
        {
            var state=new StageMonitorShotRequest{server=this};
            int key=235325;
            key+=58824;
            int.TryParse(context.Request.QueryString[global::awe.jlw(key)],out state.stageIndex);
            key=250272;
            key+=43875;
            state.close=context.Request.QueryString[global::awe.jlw(key)]==global::awe.jlw(294369);
            var png=InvokeOnUi(state.Run);
            if(png==null)
            {
                WriteJson(context,404,new StageQueryErrorReply<string,int>(global::awe.jlw(294055),state.stageIndex));
                return;
            }
            WriteBytes(context,200,global::awe.jlw(294027),png);
        }
        /// <summary>
        /// Renders the main window's content when that content is a Visual, and the whole window
        /// otherwise. No main window, or a null render, gives 503.
        /// </summary>
        void HandleScreenshotWindow(HttpListenerContext context)
        {
            var png=InvokeOnUi(()=>
            {
                var window=Application.Current.MainWindow;
                if(window==null)
                    return null;
                var target=window.Content as System.Windows.Media.Visual??window;
                return RenderToPng(target);
            });
            if(png==null)
            {
                WriteJson(context,503,new ErrorReply<string>(global::awe.jlw(293684)));
                return;
            }
            WriteBytes(context,200,global::awe.jlw(293640),png);
        }
        /// <summary>
        /// Unlike the other stage queries, a missing, non-numeric or negative index is rejected
        /// with 400. Parsing uses the invariant culture.
        /// </summary>
        void HandleScreenshotStage(HttpListenerContext context)
        {
            var idxStr=context.Request.QueryString[global::awe.jlw(282728)];
            var file=context.Request.QueryString[global::awe.jlw(282698)];
            if(!int.TryParse(idxStr,NumberStyles.Integer,CultureInfo.InvariantCulture,out int stageIndex)||stageIndex<0)
            {
                WriteJson(context,400,new ErrorReply<string>(global::awe.jlw(311399)));
                return;
            }
            // The stage count is read in its own UI-thread call so that an out-of-range index can
            // be answered with 400 and the count, before any rendering.
            var count=InvokeOnUi(()=>m_viewModel.StagesViewModel?.Stages?.Count??0);
            if(stageIndex>=count)
            {
                WriteJson(context,400,new StageRangeErrorReply<string,int,int>(global::awe.jlw(303601),stageIndex,count));
                return;
            }
            // The image is of the first element found under the main window by either type name,
            // trying the first name before the second. The stage index and file only pass the
            // checks above and are echoed in the 404 reply.
            var png=InvokeOnUi(()=>
            {
                var window=Application.Current.MainWindow;
                if(window==null)
                    return null;
                int key=455808;
                key+=47312;
                var sv=FindByTypeName(window,global::awe.jlw(503108))??FindByTypeName(window,global::awe.jlw(key));
                if(sv==null)
                    return null;
                return RenderToPng(sv);
            });
            if(png==null)
            {
                WriteJson(context,404,new StageShotErrorReply<string,int,string>(global::awe.jlw(303522),stageIndex,file));
                return;
            }
            WriteBytes(context,200,global::awe.jlw(303210),png);
        }
        /// <summary>
        /// Reads the raw body itself so that a parse failure can be answered with 400 and the
        /// exception message. A missing mode becomes an empty string, which Run then rejects.
        /// </summary>
        void HandleSetMode(HttpListenerContext context)
        {
            var state=new SwitchModeRequest{server=this};
            string body;
            using(var s=new StreamReader(context.Request.InputStream,context.Request.ContentEncoding??Encoding.UTF8))
                body=s.ReadToEnd();
            try
            {
                var json=JObject.Parse(body);
                int key=249854;
                key+=53336;
                // Trimming and lower-casing let " Live " match "live".
                state.mode=((string)json[global::awe.jlw(key)]??"").Trim().ToLowerInvariant();
            }
            catch(Exception ex)
            {
                WriteJson(context,400,new ErrorMessageReply<string,string>(global::awe.jlw(303358),ex.Message));
                return;
            }
            // When SwitchMode returns false, the 400 reply lists the nine mode names this endpoint
            // offers.
            bool ok=InvokeOnUi(state.Run);
            if(!ok)
            {
                WriteJson(context,400,new ModeErrorReply<string,string,string[]>(global::awe.jlw(360293),state.mode,new[]{global::awe.jlw(360261),global::awe.jlw(360279),global::awe.jlw(360212),global::awe.jlw(360036),global::awe.jlw(360015),global::awe.jlw(359946),global::awe.jlw(358935),global::awe.jlw(359138),global::awe.jlw(359124)}));
                return;
            }
            WriteJson(context,200,new ModeReply<string>(state.mode));
        }
        /// <summary>
        /// The locale is trimmed but its case is kept. Array.IndexOf then needs an exact,
        /// case-sensitive match against Localizer.Locales. That check runs on the listener thread,
        /// and only the assignment in Run goes through InvokeOnUi.
        /// </summary>
        void HandleSetLocale(HttpListenerContext context)
        {
            var state=new SetLocaleRequest();
            string body;
            using(var s=new StreamReader(context.Request.InputStream,context.Request.ContentEncoding??Encoding.UTF8))
                body=s.ReadToEnd();
            try
            {
                var json=JObject.Parse(body);
                state.locale=((string)json[global::awe.jlw(358737)]??"").Trim();
            }
            catch(Exception ex)
            {
                WriteJson(context,400,new ErrorMessageReply<string,string>(global::awe.jlw(344915),ex.Message));
                return;
            }
            state.localizer=View.Localizer.Instance;
            var locales=state.localizer.Locales;
            if(Array.IndexOf(locales,state.locale)<0)
            {
                WriteJson(context,400,new LocaleErrorReply<string,string,string[]>(global::awe.jlw(344879),state.locale,locales));
                return;
            }
            var roots=InvokeOnUi(state.Run);
            // The reply carries the locale that Run read back after setting it, together with the
            // full list of locales.
            WriteJson(context,200,new LocaleReply<string,string[]>(roots,locales));
        }
        /// <summary>
        /// Validates in order: the automation id is required, the tab index must be a non-negative
        /// invariant-culture integer, and the nested index is optional. A nested value that is
        /// present but invalid or negative gives 400.
        /// </summary>
        void HandleSelectTab(HttpListenerContext context)
        {
            var state=new SelectTabRequest{server=this};
            int key=323375;
            key+=59091;
            state.automationId=context.Request.QueryString[global::awe.jlw(key)];
            if(string.IsNullOrEmpty(state.automationId))
            {
                WriteJson(context,400,new ErrorReply<string>(global::awe.jlw(382706)));
                return;
            }
            if(!int.TryParse(context.Request.QueryString[global::awe.jlw(381726)],NumberStyles.Integer,CultureInfo.InvariantCulture,out state.index)||state.index<0)
            {
                WriteJson(context,400,new ErrorReply<string>(global::awe.jlw(381924)));
                return;
            }
            string nestedStr=context.Request.QueryString[global::awe.jlw(381898)];
            // An absent or empty nested value means no nested selection. nestedIndex stays -1, and
            // the replies report nested as null.
            state.hasNested=!string.IsNullOrEmpty(nestedStr);
            state.nestedIndex=-1;
            if(state.hasNested)
            {
                if(!int.TryParse(nestedStr,NumberStyles.Integer,CultureInfo.InvariantCulture,out state.nestedIndex)||state.nestedIndex<0)
                {
                    WriteJson(context,400,new ErrorReply<string>(global::awe.jlw(381835)));
                    return;
                }
            }
            var err=InvokeOnUi(state.Run);
            if(err!=null)
            {
                WriteJson(context,400,new TabErrorReply<string,string,int,int?>(err,state.automationId,state.index,state.hasNested?new int?(state.nestedIndex):default(int?)));
                return;
            }
            WriteJson(context,200,new TabReply<string,int,int?>(state.automationId,state.index,state.hasNested?new int?(state.nestedIndex):default(int?)));
        }
        /// <summary>
        /// Finds the TabControl inside the outer control's tab at index. It returns null when that
        /// tab's container has not been generated, or when the search finds nothing other than the
        /// outer control itself.
        /// </summary>
        static TabControl FindNestedTabControl(TabControl outer,int index)
        {
            // ContainerFromIndex can return no TabItem until layout has run. This is why
            // SelectTabRequest.Run calls UpdateLayout before this lookup.
            var item=outer.ItemContainerGenerator.ContainerFromIndex(index) as TabItem;
            if(item==null)
                return null;
            var inner=FindByTypeName(item,global::awe.jlw(383832)) as TabControl;
            if(inner!=null&&!ReferenceEquals(inner,outer))
                return inner;
            return null;
        }
        /// <summary>
        /// Unlike the other body readers, the index is required. The explicit int cast throws on a
        /// missing or non-integer field, and the catch turns that into a 400 carrying the exception
        /// message.
        /// </summary>
        void HandleSelectStage(HttpListenerContext context)
        {
            var state=new SelectStageRequest{server=this};
            string body;
            using(var s=new StreamReader(context.Request.InputStream,context.Request.ContentEncoding??Encoding.UTF8))
                body=s.ReadToEnd();
            try
            {
                var json=JObject.Parse(body);
                int key=314431;
                key+=56886;
                state.index=(int)json[global::awe.jlw(key)];
            }
            catch(Exception ex)
            {
                WriteJson(context,400,new ErrorMessageReply<string,string>(global::awe.jlw(371265),ex.Message));
                return;
            }
            var err=InvokeOnUi(state.Run);
            if(err!=null)
            {
                WriteJson(context,400,new StageSelectErrorReply<string,int>(err,state.index));
                return;
            }
            // The reply echoes the index, which SelectStageRequest has already range-checked.
            WriteJson(context,200,new StageSelectReply<int>(state.index));
        }
        /// <summary>
        /// Runs on the listener thread without InvokeOnUi. The keys are sorted case-insensitively,
        /// while entries keep the factory's own order.
        /// </summary>
        void HandleListWindows(HttpListenerContext context)
        {
            var keys=new List<string>(TestWindowFactory.Keys);
            keys.Sort(StringComparer.OrdinalIgnoreCase);
            var entries=TestWindowFactory.Entries.Select(entry=>new WindowEntry<string,string,bool,bool>(entry.Name,entry.Tier,entry.GoldenEligible,entry.TolerateErrors)).ToList();
            WriteJson(context,200,new WindowsReply<List<string>,List<WindowEntry<string,string,bool,bool>>>(keys,entries));
        }
        // The reply bodies the handlers above answer with, named by what each carries.
        private sealed record OkReply<T1>(T1 ok);
        private sealed record OkErrorReply<T1, T2>(T1 ok, T2 error);
        private sealed record ErrorMessageReply<T1, T2>(T1 error, T2 message);
        private sealed record StageBodyErrorReply<T1, T2>(T1 error, T2 stageIndex);
        private sealed record NumberParamReply<T1, T2, T3>(T1 ok, T2 name, T3 value);
        /// <summary>
        /// lastSeenUtc is a formatted string, or null for a gateway never seen, and respondsToPing
        /// is nullable. This lets the reply tell an unknown ping state apart from false.
        /// </summary>
        private sealed record GatewayItem<T1, T2, T3, T4, T5, T6, T7, T8>(T1 key, T2 ip, T3 label, T4 presence, T5 online, T6 respondsToPing, T7 presenceText, T8 lastSeenUtc);
        private sealed record GatewaysReply<T1, T2, T3>(T1 ok, T2 count, T3 gateways);
        private sealed record StageQueryErrorReply<T1, T2>(T1 error, T2 stageIndex);
        private sealed record SoloReply<T1, T2>(T1 ok, T2 keep);
        private sealed record PreviewModeReply<T1, T2>(T1 ok, T2 mode);
        private sealed record AutomationIdErrorReply<T1, T2>(T1 error, T2 automationId);
        private sealed record StageRangeErrorReply<T1, T2, T3>(T1 error, T2 stageIndex, T3 count);
        private sealed record StageShotErrorReply<T1, T2, T3>(T1 error, T2 stageIndex, T3 file);
        private sealed record ModeErrorReply<T1, T2, T3>(T1 error, T2 mode, T3 modes);
        private sealed record ModeReply<T1>(T1 mode);
        private sealed record LocaleErrorReply<T1, T2, T3>(T1 error, T2 locale, T3 locales);
        private sealed record LocaleReply<T1, T2>(T1 locale, T2 locales);
        private sealed record TabErrorReply<T1, T2, T3, T4>(T1 error, T2 automationId, T3 index, T4 nested);
        private sealed record TabReply<T1, T2, T3>(T1 automationId, T2 index, T3 nested);
        private sealed record StageSelectErrorReply<T1, T2>(T1 error, T2 index);
        private sealed record StageSelectReply<T1>(T1 index);
        private sealed record WindowEntry<T1, T2, T3, T4>(T1 name, T2 tier, T3 goldenEligible, T4 tolerateErrors);
        private sealed record WindowsReply<T1, T2>(T1 keys, T2 windows);

        // The request state the handlers above hand to the UI thread; where a /test/* endpoint
        // (TestApiServer.TestEndpoints.cs) does the same work, its method does it.

        /// <summary>Drops every strip of the stage; null when there is no such stage.</summary>
        private sealed class ClearStripsRequest
        {
            /// <summary>
            /// Set by the handler through the object initializer. Run uses it to reach m_viewModel
            /// and the server's helper methods.
            /// </summary>
            public TestApiServer server;
            public int stageIndex;

            public object Run()
            {
                return server.ClearStrips(stageIndex);
            }
        }

        /// <summary>Sets one remote-controllable parameter of a slot's media; the error text or null.</summary>
        private sealed class SetNumberParamRequest
        {
            public TestApiServer server;
            public int slotId;
            public string name;
            public double value;

            public string Run()
            {
                // The checks run in order and each stops with its own text: the media manager,
                // then the slot range, then the target name.
                var mm = server.m_viewModel.Console?.MediaManager;
                if (mm == null)
                    return "no MediaManager";
                // Valid slots are 0 to NbSlots-1. The handler's -1 for a missing slotId fails
                // here.
                if (slotId < 0 || slotId >= mm.NbSlots)
                    return "bad slot";
                // An empty slot source, a source that is not remotely controllable, or an unknown
                // name all end as null here and yield the same "no target" message.
                var target = mm.getSlot(slotId).Source?.RemotelyControllable?.findTarget(name);
                if (target == null)
                    return $"no target named '{name}' in slot {slotId}";
                // The raw value from the request is passed to SetRaw as it is.
                target.SetRaw(value);
                return null;
            }
        }

        /// <summary>Sets the grouping of the device inventory.</summary>
        private sealed class DevicesGroupingRequest
        {
            public TestApiServer server;
            public string mode;

            public object Run()
            {
                return server.SetDevicesGrouping(mode);
            }
        }

        /// <summary>The stage's extra layers and its Media 1 slot; null when there is no such stage.</summary>
        private sealed class StageLayersRequest
        {
            public TestApiServer server;
            public int stageIndex;

            public object Run()
            {
                return server.StageLayersOf(stageIndex);
            }
        }

        /// <summary>The stage's LEDs as PNG.</summary>
        private sealed class StageLedsPngRequest
        {
            public TestApiServer server;
            public int stageIndex;

            public byte[] Run()
            {
                // A null stage from StageModelAt is handled inside RenderStageLeds, which returns
                // null, and the handler turns that into 404.
                return RenderStageLeds(server.StageModelAt(stageIndex));
            }
        }

        /// <summary>Builds the stage's composite source and evaluates it once; null when there is no such stage.</summary>
        private sealed class CompositeStageRequest
        {
            public TestApiServer server;
            public int stageIndex;

            public object Run()
            {
                return server.CompositeStage(stageIndex);
            }
        }

        /// <summary>Flattens the stage's media and extra layers into one composite source on the next empty slot.</summary>
        private sealed class FlattenStageRequest
        {
            public TestApiServer server;
            public int stageIndex;

            public object Run()
            {
                return server.FlattenStage(stageIndex);
            }
        }

        /// <summary>Selects the live preview layer (-1 = the Media 1 base); the error text or null.</summary>
        private sealed class SelectLiveLayerRequest
        {
            public TestApiServer server;
            public int stageIndex;
            public int layerIndex;

            public string Run()
            {
                return server.SelectLiveLayer(stageIndex, layerIndex);
            }
        }

        /// <summary>Puts the slot on the stage's Media 1; the error text or null.</summary>
        private sealed class SelectLiveMediaRequest
        {
            public TestApiServer server;
            public int stageIndex;
            public int slotId;

            public string Run()
            {
                return server.SelectLiveMedia(stageIndex, slotId);
            }
        }

        /// <summary>The live selection of the stage; null when it has no live view model.</summary>
        private sealed class LiveSelectionRequest
        {
            public TestApiServer server;
            public int stageIndex;

            public object Run()
            {
                return server.LiveSelectionOf(stageIndex);
            }
        }

        /// <summary>Hides every stage but the one kept; the error text or null.</summary>
        private sealed class SoloStageRequest
        {
            public TestApiServer server;
            public int keep;

            public string Run()
            {
                return server.SoloStage(keep);
            }
        }

        /// <summary>Sets the live preview mode (layer, output, anything else media); the error text or null.</summary>
        private sealed class PreviewModeRequest
        {
            public TestApiServer server;
            public int stageIndex;
            public string mode;

            public string Run()
            {
                return server.SetPreviewMode(stageIndex, mode);
            }
        }

        /// <summary>The active layer's bitmap as PNG after 5 preview ticks.</summary>
        private sealed class LayerBitmapRequest
        {
            public TestApiServer server;
            public int stageIndex;

            public byte[] Run()
            {
                return server.LayerBitmapPng(stageIndex);
            }
        }

        /// <summary>The stage's final output as PNG after 6 preview ticks.</summary>
        private sealed class OutputBitmapRequest
        {
            public TestApiServer server;
            public int stageIndex;

            public byte[] Run()
            {
                return server.OutputBitmapPng(stageIndex);
            }
        }

        /// <summary>The element's rect in window coordinates and its visibility; null when not found.</summary>
        private sealed class ElementBoundsRequest
        {
            public string automationId;

            public object Run()
            {
                return ElementBounds(automationId);
            }
        }

        /// <summary>The element rendered as PNG; null when not found.</summary>
        private sealed class ControlShotRequest
        {
            public string automationId;

            public byte[] Run()
            {
                // A missing element gives null here, and the handler answers 404 instead of
                // rendering.
                Visual target = FindByAutomationId(Application.Current.MainWindow, automationId);
                return target == null ? null : RenderToPng(target);
            }
        }

        /// <summary>The stage's monitor window rendered as PNG, closed after when asked.</summary>
        private sealed class StageMonitorShotRequest
        {
            public TestApiServer server;
            public int stageIndex;
            public bool close;

            public byte[] Run()
            {
                return server.StageMonitorPng(stageIndex, close);
            }
        }

        /// <summary>Switches the main window's mode; false for a mode it does not have.</summary>
        private sealed class SwitchModeRequest
        {
            public TestApiServer server;
            public string mode;

            public bool Run()
            {
                return server.SwitchMode(mode);
            }
        }

        /// <summary>Sets the locale live; the locale then in force.</summary>
        private sealed class SetLocaleRequest
        {
            public string locale;
            public View.Localizer localizer;

            public string Run()
            {
                // The locale is read back after assignment so the reply shows what the localizer
                // actually holds.
                localizer.Locale = locale;
                return localizer.Locale;
            }
        }

        /// <summary>Selects a tab (and a tab of the TabControl inside it); the error text or null.</summary>
        private sealed class SelectTabRequest
        {
            public TestApiServer server;
            public string automationId;
            public int index;
            public bool hasNested;
            public int nestedIndex;

            public string Run()
            {
                // Not finding the id and finding a control that is not a TabControl give the same
                // message.
                if (!(FindByAutomationId(Application.Current.MainWindow, automationId) is TabControl tabs))
                    return "no TabControl " + automationId;
                // The handler already rejected negative indexes, so only the upper bound is
                // checked here.
                if (index >= tabs.Items.Count)
                    return $"tab {index} out of range ({tabs.Items.Count} tabs)";
                tabs.SelectedIndex = index;
                if (!hasNested)
                    return null;
                // Layout is forced after the selection so the chosen tab's container and content
                // exist before FindNestedTabControl searches them.
                tabs.UpdateLayout();
                TabControl inner = FindNestedTabControl(tabs, index);
                if (inner == null)
                    return "no nested TabControl in tab " + index;
                // As with the outer index, the handler has already excluded negative values.
                if (nestedIndex >= inner.Items.Count)
                    return $"nested tab {nestedIndex} out of range ({inner.Items.Count} tabs)";
                inner.SelectedIndex = nestedIndex;
                return null;
            }
        }

        /// <summary>Makes the stage the main window's current one; the error text or null.</summary>
        private sealed class SelectStageRequest
        {
            public TestApiServer server;
            public int index;

            public string Run()
            {
                var svms = server.m_viewModel.StagesViewModel?.Stages;
                // The range is checked here because the handler only requires an integer, so -1 or
                // a too-large index ends as "no such stage".
                if (svms == null || index < 0 || index >= svms.Count)
                    return "no such stage";
                // Setting the stage's MainView.CurStage to that same stage makes it the current
                // stage of the main window.
                svms[index].MainView.CurStage = svms[index];
                return null;
            }
        }
    }
}
