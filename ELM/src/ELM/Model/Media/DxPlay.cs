/*
 * Opens a movie file as a DirectShow filter graph. The video path runs source, then an RGB24
 * sample grabber, then a null renderer; an optional audio path runs through a PCM grabber and its
 * own null renderer. Frames and audio reach callers only through the grabber callbacks. A
 * ReferenceClock is installed as the graph's sync source and is reset alongside every seek. The
 * player registers with a MediaEventHandler, which feeds graph events into handleDXEvent and
 * handleDXErrorEvent. The Start, Pause, Stop and Rewind methods record failures in Status instead
 * of throwing. CaptureConnectGate, below, is a separate generation-counted state machine for
 * connection attempts with a timeout.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Threading;
using System.Threading.Tasks;

using DirectShowLib;
using IO = System.IO;

namespace ELM.Model.Media
{
    /// <summary>
    /// ロード済みムービー再生（非同期再生）
    /// </summary>
    public sealed class DxPlay : DXEventHandler, IDisposable
    {
        //
        // 再生(Graph)状態
        //
        public enum GraphState
        {
            Stopped = 0,
            Paused,
            Running,
            Exiting,
        };

        public delegate void RewindedHandler(DxPlay player);

        private string m_sFileName;
        private IFilterGraph2 m_FilterGraph = null;
        private IMediaControl m_mediaCtrl = null;
        private IMediaEvent m_mediaEvent = null;
        private IMediaPosition m_mediaPosition = null;
        private ISampleGrabber m_sampGrabber = null;
        private ISampleGrabber m_audioSampGrabber = null;

        /// <summary>
        /// This instance is replaced by setNewClock during SetupGraph, so the clock the graph uses
        /// is the one created there.
        /// </summary>
        private ReferenceClock m_clock = new ReferenceClock();
        private double m_playRate = 1.0;
        private int m_videoWidth, m_videoHeight;
        private int m_stride;
        private int m_ImageSize;
        /// <summary>
        /// Taken from IMediaSeeking in 100 ns units and divided by 10000.
        /// </summary>
        private double m_durationMs;       // 動画長(ms)

        private MediaEventHandler m_eventHandler;
        /// <summary>
        /// Volatile because Start runs on a thread-pool task while other threads read State.
        /// </summary>
        private volatile GraphState m_State = GraphState.Stopped;
        /// <summary>
        /// Set before the task is queued and cleared after Start returns, so repeated
        /// evaluatePlaying calls don't queue more tasks while one is pending.
        /// </summary>
        private volatile bool m_isStarting = false;
        private RewindedHandler m_onRewinded;
        private double m_startPositionMs;
        private double m_stopPositionMs;
        private bool m_isErrorRecoverable;
        private SubsystemStatus m_status = new SubsystemStatus();
        private WaveFormatEx m_waveFormat;

		#region IDisposable Members
		/// <summary>
		/// Releases the graph first and then clears the status.
		/// </summary>
		public void Dispose() {
			CloseInterfaces();
			m_status.clear();
		}

		#endregion

		/// <summary>
		/// If any step fails, Dispose releases the partly built graph before the exception is
		/// rethrown. m_eventHandler is assigned only after success, so that cleanup never calls
		/// removePlayer.
		/// </summary>
		public DxPlay(string FileName, MediaEventHandler eventHandler) {
			try {
				if (!IO.File.Exists(FileName))
					throw new Exception(ELM.View.Localizer.T("FileNotFound", "ファイルが見つかりません。：{0}", FileName));

				m_sFileName = FileName;
				SetupGraph(FileName);

				IntPtr	hEvent;
                // The graph's event handle is handed to eventHandler, which waits on it and calls
                // back into this player.
                int err = m_mediaEvent.GetEventHandle(out hEvent);
                validateDShowHR(err, "メディアハンドルの取得に失敗しました。");

                // メディア状況ハンドラにて監視する
				eventHandler.addPlayer(this, m_mediaEvent, hEvent);
			} catch {
				Dispose();
				throw;
			}

			m_eventHandler = eventHandler;
		}

		/// <summary>
		/// 状態の取得
		/// </summary>
		public GraphState State => m_State;
		public SubsystemStatus Status => m_status;

		/// <summary>
		/// ファイル名
		/// </summary>
		public string FileName => m_sFileName;

		/// <summary>
		/// ムービー長(ms)取得
		/// </summary>
		public double DurationMs => m_durationMs;

		/// <summary>
		/// 再生中か	 
		/// </summary>
		public bool IsPlaying => m_State == GraphState.Running;

		/// <summary>
		/// Starts playback if it isn't running, then calls evaluate on the clock.
		/// </summary>
		public void evaluatePlaying() {
			StartAsync();
			m_clock?.evaluate();
		}
        /// <summary>
        /// 非同期再生開始
        /// </summary>
        private void StartAsync()
        {
            if (IsPlaying)    // 停止中でなければ再生しない
                return;

            if (m_isStarting)
                return;
            // 開始中フラグを立てる
            m_isStarting = true;

            // 再生開始
            Task.Run(() =>
            {
                Start();    // 同期再生
                m_isStarting = false;
            });
        }

		/// <summary>
		/// 再生開始
		/// </summary>
		private void Start() {
			// The state test runs outside the lock, and lock(this) serialises the graph calls with
			// Pause, Stop and CloseInterfaces.
			if (m_State == GraphState.Stopped || m_State == GraphState.Paused) {
				lock (this) {
					try {
						// A nonzero start position is reached by seeking, which also resets the
						// clock; otherwise only the clock is reset to 0.
						if( StartPositionMs != 0)
							DsError.ThrowExceptionForHR(internalSetPosition(StartPositionMs));
						else
							m_clock.ResetTime(0);

						DsError.ThrowExceptionForHR(m_mediaCtrl.Run());
						m_State = GraphState.Running;
					} catch (Exception ex) {
						// On failure the state is left unchanged and the error goes to Status.
						m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Critical, "movie start error", ex);
					}
				}
			}
		}

		/// <summary>
		/// 再生一時停止
		/// </summary>
		public void Pause() {
			if (m_State == GraphState.Running) {
				lock (this) {
					try {
						DsError.ThrowExceptionForHR(m_mediaCtrl.Pause());
						m_State = GraphState.Paused;
					} catch (Exception ex) {
						m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Critical, "movie pause error", ex);
					}
				}
			}
		}

		/// <summary>
		/// 再生終了
		/// </summary>
		public void Stop() {
			if (m_State == GraphState.Running || m_State == GraphState.Paused) {
				lock (this) {
					try {
						DsError.ThrowExceptionForHR(m_mediaCtrl.Stop());

						// Rewind(false) pauses the graph and seeks back to StartPositionMs before
						// the state becomes Stopped.
						if (PositionMs > StartPositionMs) {
							Rewind();
						}
						m_State = GraphState.Stopped;
					} catch (Exception ex) {
						m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Critical, "movie stop error", ex);
					}
				}
			}
		}

		/// <summary>
		/// 再生位置をスタート位置に戻す。
		/// </summary>
		public void Rewind(bool play = false) {
            // This method doesn't take the lock. With play=false it pauses the graph before
            // seeking.
            if (State == GraphState.Exiting)
                return;
            try {
                if (!play) {
                    DsError.ThrowExceptionForHR(m_mediaCtrl.Pause());
                }
				double	position = 0;
				// After a Complete event the clock may have run past the end, so the overshoot is
				// kept. For example, with a duration of 10000 ms and a clock at 12.5 s, the player
				// seeks to StartPositionMs+2500; at or below the duration the offset is 0.
				if (play) {
					double pos	= m_clock.GetCurrentTimeSeconds() * 1000;
					if (pos > m_durationMs)
						position = pos % m_durationMs;
                }
                DsError.ThrowExceptionForHR(internalSetPosition(StartPositionMs + position));
                // Rewinded fires only after a successful seek.
                if (m_onRewinded != null)
                    m_onRewinded(this);
            }
            catch (Exception ex) {
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Critical, "movie rewind error", ex);
            }
        }

		#region リワインドイベント
		public event RewindedHandler Rewinded {
			add		 => m_onRewinded += value;
			remove	 => m_onRewinded -= value;
		}
		#endregion

		/// <summary>
		/// start位置
		/// </summary>
		public double StartPositionMs {
			get => m_startPositionMs;
			set {
				if (m_startPositionMs == value)
					return;
				// Before clamping, the value is compared raw. It is then passed through
				// Constants.restrainValue with bounds 0 and StopPositionMs-100 and truncated to
				// whole ms. It is only stored; the next Start or Rewind applies it.
				value = (int)Constants.restrainValue(value, 0, StopPositionMs - 100);
				m_startPositionMs = value;
			}
		}
		/// <summary>
		/// stop位置
		/// </summary>
		public double StopPositionMs {
			get => m_stopPositionMs;
			set {
				if (m_stopPositionMs == value)
					return;
				// Bounded by 0 and DurationMs and truncated. The stored value stays clamped, but
				// the graph stop time is sent in seconds, and it is duration plus 10 s when the
				// stop equals the end. For example, a 60000 ms movie set to 60000 sends 70, while
				// 30000 sends 30.
				value = (int)Constants.restrainValue(value, 0, DurationMs);
				m_stopPositionMs = value;
				if (m_stopPositionMs == DurationMs)
					value = DurationMs + 10000;
				m_mediaPosition.put_StopTime(value / 1000);
			}
		}

		/// <summary>
		/// スタート-ストップをクリア
		/// </summary>
		public void resetStartStopPositions() {
			// Start is reset first, so its clamp uses the old stop bound; the stop setter then
			// pushes the full duration to the graph.
			StartPositionMs = 0;
			StopPositionMs	= m_durationMs;
		}
		/// <summary>
		/// ムービー位置取得
		/// </summary>
		public int PositionMs {
			get {
				try {
					double time;
					// Returns 0 on a failing HRESULT or an exception; seconds are truncated to
					// whole ms.
					return (m_mediaPosition.get_CurrentPosition(out time)) == 0 ? (int)(time * 1000) : 0;
				} catch (Exception) { return 0; }
			}
			// Clamped into StartPositionMs to StopPositionMs-100, and the start check runs last,
			// so it wins when that range is empty. For example, with start 1000 and stop 5000,
			// 4950 becomes 4900 and 500 becomes 1000. The seek's HRESULT and any exception are
			// ignored.
			set {
				try {
					double newValue = value;
					if (value >= StopPositionMs - 100) {
						newValue = Math.Max(StopPositionMs - 100, 0);
					}
					if (value < StartPositionMs) {
						newValue = StartPositionMs;
					}
					internalSetPosition(newValue);
				} catch (Exception)
				{ }
			}
		}

		/// <summary>
		/// Keeps the ReferenceClock and the graph position in step, both in seconds, and returns
		/// the graph's HRESULT.
		/// </summary>
		private int internalSetPosition(double ms) {
			m_clock.ResetTime(ms / 1000.0);
			return m_mediaPosition.put_CurrentPosition(ms / 1000.0);
		}

		/// <summary>
		/// 再生倍速の取得・設定
		/// </summary>
		public double PlayRate {
			get	 => m_playRate;
			set {
				// Values below 0.01 become 0 and values above MaxPlayRate become 10. For example,
				// 0.005 becomes 0 and 12 becomes 10. The rate is passed only to the clock.
				if (value < 0.01)
					value = 0;
				else if (value > MaxPlayRate)
					value = MaxPlayRate;

				if (m_playRate != value) {
					m_clock.PlayRate = value;
					m_playRate = value;
				}
			}
		}

		/// <summary>
		/// 最高再生速度倍率を返します。
		/// </summary>
		public double MaxPlayRate {
			get {
				return 10.0;
			}
		}

		public void handleDXEvent(EventCode ec) {
			switch (ec) {
				// End of stream loops playback by rewinding with play=true; other event codes are
				// ignored.
				case EventCode.Complete:
					Rewind(true);
					break;
			}
		}

		public void handleDXErrorEvent(EventCode ec) {
			var m	= "動画ファイルにエラーが発生しました。[" + ec.ToString() + "]　\r\n";
			// The listed codes mark the error recoverable and all others do not. In both cases a
			// critical error naming the code and the file is recorded.
			m_isErrorRecoverable = true;
			switch (ec) {
				case	EventCode.ErrorAbort:
				case	EventCode.StreamErrorStopped:
				case	EventCode.StreamErrorStillPlaying:
				case	EventCode.ErrorStillPlaying:
				case	EventCode.PleaseReOpen:
				case	EventCode.ErrorAbortEx:
				case	EventCode.StreamBufferReadFailure:
					break;

				default:
					m_isErrorRecoverable = false;
					break;
			}

			Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Critical, "dxPlay " + IO.Path.GetFileName(FileName), m);
		}

		/// <summary>
		/// エラーフラグを返します。
		/// true=再生位置を先頭に戻して再度繰り返しを行なえるユーザーが対処できるエラー
		/// </summary>
		public bool IsErrorRecoverable => m_isErrorRecoverable;
		public WaveFormatEx WaveFormat => m_waveFormat;

		public int VideoWidth => m_videoWidth;
		public int VideoHeight => m_videoHeight;


		/// <summary>
		/// 静止画キャプチャ用ハンドラー登録
		/// </summary>
		/// <param name="callback"></param>
		public void SetGrabberCallback(ISampleGrabberCB callback) {
			// Mode 1 selects ISampleGrabberCB.BufferCB.
			m_sampGrabber.SetCallback(callback, 1);
		}

		/// <summary>
		/// 音声キャプチャ用ハンドラー登録
		/// </summary>
		/// <param name="callback"></param>
		public void SetAudioGrabberCallback(ISampleGrabberCB callback) {
			// m_audioSampGrabber is set only when the file has the audio pin, so this needs audio;
			// WaveFormat is non-null in that case.
			m_audioSampGrabber.SetCallback(callback, 1);
		}

		/// <summary>
		/// フィルタグラフを作成する
		/// </summary>
		/// <param name="FileName">ファイル名</param>
		private void SetupGraph(string FileName) {
			// Graphの作成
			m_FilterGraph = (IFilterGraph2)(new FilterGraph());
			if (m_FilterGraph == null)
				throw new Exception("フィルタグラフが作成できませんでした。");

			// The control, event and position interfaces are casts of the same graph COM object.
			m_mediaEvent = m_FilterGraph as IMediaEvent;

			// インターフェースの取得
			m_mediaCtrl = m_FilterGraph as IMediaControl;
			m_mediaPosition = m_FilterGraph as IMediaPosition;
			// This needs m_FilterGraph to exist, because the clock is set as its sync source.
			setNewClock();

			const string VIDEO_IN = "Video In";
			const string VIDEO_OUT = "Video Out";
			const string AUDIO_IN = "Audio Input pin (rendered)";

			// ビデオグラバーの設定
			m_sampGrabber = new SampleGrabber() as ISampleGrabber;
			IBaseFilter baseGrabVideo = m_sampGrabber as IBaseFilter;
			// The grabber's media type is set before it is added and connected, so the connection
			// is negotiated to RGB24.
			ConfigureSampleGrabber(m_sampGrabber);
			validateDShowHR(m_FilterGraph.AddFilter(baseGrabVideo, "Grabber"), "フィルタの追加に失敗しました。");

			// ソースフィルタの追加
			IBaseFilter sourceFilter;
			validateDShowHR(m_FilterGraph.AddSourceFilter(FileName, "Source", out sourceFilter), "ビデオ設定に失敗しました。");
			// getOutputPin returns null when the source has no pin of that name; the Connect then
			// fails and validateDShowHR throws.
			validateDShowHR(m_FilterGraph.Connect(getOutputPin(sourceFilter, VIDEO_OUT), getInputPin(baseGrabVideo)), "ビデオ設定に失敗しました。");

			// Videoフィルタ接続
			IBaseFilter nullVideo = new NullRenderer() as IBaseFilter;
			validateDShowHR(m_FilterGraph.AddFilter(nullVideo, "NullRendererVideo"), "ビデオフィルタ追加に失敗しました。");
			validateDShowHR(m_FilterGraph.Connect(getOutputPin(baseGrabVideo, ""), getInputPin(nullVideo)), "ビデオフィルタ接続に失敗しました。");

			// 映像情報取得
			SaveSizeInfo(m_sampGrabber);

			//---------------------
			// Audio
			//---------------------

			// Audioストリームが取得できるならば行う
			IPin audioPin = getOutputPin(sourceFilter, AUDIO_IN);

			// Without that pin, m_audioSampGrabber and m_waveFormat stay null.
			if (audioPin != null) {
				// オーディオグラバーの設定
				m_audioSampGrabber = new SampleGrabber() as ISampleGrabber;
				IBaseFilter baseGrabAudio = m_audioSampGrabber as IBaseFilter;
				ConfigureAudioSampleGrabber(m_audioSampGrabber);
				validateDShowHR(m_FilterGraph.AddFilter(baseGrabAudio, "Audio Grabber"), "オーディオフィルタ追加に失敗しました。");

				// Audioフィルタ接続
				validateDShowHR(m_FilterGraph.Connect(audioPin, getInputPin(baseGrabAudio)), "フィルタ接続に失敗しました。");
				IBaseFilter nullAudio = new NullRenderer() as IBaseFilter;
				validateDShowHR(m_FilterGraph.AddFilter(nullAudio, "NullRendererAudio"), "オーディオフィルタ追加に失敗しました。");
				validateDShowHR(m_FilterGraph.Connect(getOutputPin(baseGrabAudio, ""), getInputPin(nullAudio)), "フィルタ接続に失敗しました。");

				// wavフォーマット情報取得
				SaveWaveFormat(m_audioSampGrabber);
			}

			// 再生時間
			((IMediaSeeking)m_FilterGraph).GetDuration(out long duration);
			// The duration is in 100 ns units; for example, 600000000 becomes 60000 ms. A zero
			// duration throws. The field is set directly, so the StopPositionMs setter and its
			// put_StopTime call are not involved.
			m_durationMs = duration / 10000d;
			if (m_durationMs == 0) {
				throw new Exception("動画ファイルに音声データがありません。");
			}
			m_stopPositionMs = m_durationMs;
		}

		/// <summary>
		/// DsError.ThrowExceptionForHR throws only for failure HRESULTs (negative values); the
		/// result is wrapped with the given message, and the original exception is kept as the
		/// inner exception.
		/// </summary>
		private void validateDShowHR(int hr, string errorMessage) {
			try {
				DsError.ThrowExceptionForHR(hr);
			}
			catch(Exception ex) {
                throw new Exception(errorMessage, ex);
			}
        }

		private void setNewClock() {
			m_clock = new ReferenceClock();
			int hr = ((IMediaFilter)m_FilterGraph).SetSyncSource(m_clock);
			validateDShowHR(hr, "リファレンスクロックの設定に失敗しました。");
		}

		/// <summary>
		/// 接続ポートの取得
		/// </summary>
		/// <param name="baseFilter">IBaseFilter</param>
		/// <returns>入力ポート</returns>
		private IPin getInputPin(IBaseFilter baseFilter) {
			// The loop has no body: Next advances until it finds an input pin or runs out. A pin
			// that isn't an input yields null.
			IEnumPins epins;
			IPin[] ipins = new IPin[1];
			IntPtr num = new IntPtr(0);

			if (baseFilter == null)
				return null;

			int hr = baseFilter.EnumPins(out epins);
			if (hr == 0) {
				epins.Reset();
				do {
				}
				while ((epins.Next(1, ipins, num) == 0) && (getPinInfo(ipins[0]).dir != PinDirection.Input)) ;

				if (getPinInfo(ipins[0]).dir != PinDirection.Input)
					return null;
			}
			return ipins[0];
		}

		/// <summary>
		/// 接続ポートの取得
		/// </summary>
		/// <param name="baseFilter">IBaseFilter</param>
		/// <returns>出力ポート</returns>
		private IPin getOutputPin(IBaseFilter baseFilter, string name = "") {
			// Takes the first output pin whose name matches case-insensitively, or any output pin
			// when the name is empty; it returns null when there is no match or no filter.
			IEnumPins epins;
			IPin[] ipins = new IPin[1];
			IntPtr num = new IntPtr(0);

			if (baseFilter == null)
				return null;

			int hr = baseFilter.EnumPins(out epins);
			if (hr == 0) {
				epins.Reset();
				bool found = false;
				while (epins.Next(1, ipins, num) == 0) {
					PinInfo info = getPinInfo(ipins[0]);
					if (info.dir == PinDirection.Output && (name == "" || string.Equals(name, info.name, StringComparison.OrdinalIgnoreCase))) {
						found = true;
						break;
					}
				}

				if (!found)
					return null;
			}
			return ipins[0];
		}

		/// <summary>
		/// ピンの情報を取得
		/// </summary>
		/// <param name="pin">対象のピン</param>
		/// <returns>取得した情報</returns>
		private PinInfo getPinInfo(IPin pin) {
			// A null pin yields a default PinInfo.
			PinInfo info = new PinInfo();
			if (pin != null) {
				pin.QueryPinInfo(out info);
			}

			return info;
		}

		/// <summary>
		/// 出力設定
		/// </summary>
		/// <param name="grabber">静止画</param>
		private void ConfigureSampleGrabber(ISampleGrabber grabber) {
			AMMediaType mediaType = new AMMediaType();
			mediaType.majorType = MediaType.Video;
			mediaType.subType = MediaSubType.RGB24;
			mediaType.formatType = FormatType.VideoInfo;

			int hr = grabber.SetMediaType(mediaType);
			validateDShowHR(hr, "ビットマップの設定に失敗しました。");

			DsUtils.FreeAMMediaType(mediaType);
			mediaType = null;

			// SetBufferSamples(false) keeps no copy inside the grabber, so data arrives only
			// through the callback; SetOneShot(false) keeps the graph running after each sample.
			validateDShowHR(grabber.SetBufferSamples(false), "画像キャッシュの設定に失敗しました。");
			grabber.SetOneShot(false);
        }

        /// <summary>
        /// 出力設定
        /// </summary>
        /// <param name="grabber">オーディオ</param>
        private void ConfigureAudioSampleGrabber(ISampleGrabber grabber) {
			AMMediaType mediaType = new AMMediaType();
			mediaType.majorType = MediaType.Audio;
			mediaType.subType = MediaSubType.PCM;
			mediaType.formatType = FormatType.WaveEx;

			int hr = grabber.SetMediaType(mediaType);
			validateDShowHR(hr, "オーディオの設定に失敗しました。");

			DsUtils.FreeAMMediaType(mediaType);
			mediaType = null;

			validateDShowHR(grabber.SetBufferSamples(false), "音声キャッシュの設定に失敗しました。");
			grabber.SetOneShot(false);
        }

		/// <summary>
		/// 静止画のサイズ保存
		/// </summary>
		/// <param name="grabber">静止画</param>
		private void SaveSizeInfo(ISampleGrabber grabber) {
			int hr = 0;
			AMMediaType media = new AMMediaType();

			int retry = 0;
			bool b	  = false;
			// Up to 4 attempts, 50 ms apart, wait for the connected media type; after the last
			// failure the last HRESULT is passed to validateDShowHR.
			while (retry < 4) {
				if ((hr = grabber.GetConnectedMediaType(media)) != 0) {
					Thread.Sleep(50);
					retry++;
                    continue;
				}
                b = true;
                break;
			}
            // ムービーがいつまでも開かないとき
            if (!b) {
                validateDShowHR(hr, "ビットマップの取得に失敗しました。");
            }

			try {
					// 型が異なる場合
					if (media.formatType != FormatType.VideoInfo || media.formatPtr == IntPtr.Zero) {
						throw new NotSupportedException("Unknown Grabber Media Format");
					}

					// 画像情報の取得
					VideoInfoHeader vih = new VideoInfoHeader();
					Marshal.PtrToStructure(media.formatPtr, vih);
					m_videoWidth = vih.BmiHeader.Width;
					m_videoHeight = vih.BmiHeader.Height;
					// For example, a 640x480 RGB24 image with an ImageSize of 921600 gives a
					// stride of 1920.
					m_stride = vih.BmiHeader.ImageSize / m_videoHeight;
					m_ImageSize = vih.BmiHeader.ImageSize;
			}
			finally {
				DsUtils.FreeAMMediaType(media);
				media = null;
			}
		}

		/// <summary>
		/// オーディオのwav情報保存
		/// </summary>
		/// <param name="grabber">オーディオ</param>
		private void SaveWaveFormat(ISampleGrabber grabber) {
			int hr = 0;
			AMMediaType media = new AMMediaType();

			int retry = 0;
			bool b	  = false;
			while( retry < 4) {
				if( (hr = grabber.GetConnectedMediaType(media)) != 0 ) {
					Thread.Sleep(50);
					retry++;
                    continue;
                }
				b	= true;
				break;
            }
			if (!b) {
				validateDShowHR(hr, "ビットマップの取得に失敗しました。");
			}

			try {
				// 型が異なる場合
				if (media.formatType != FormatType.WaveEx || media.formatPtr == IntPtr.Zero) {
					throw new NotSupportedException("Unknown Grabber Media Format");
				}

				// wav情報の取得
				WaveFormatEx format = new WaveFormatEx();
				Marshal.PtrToStructure(media.formatPtr, format);

				// A 6-channel format is rewritten as 2 channels. For example, at 16 bits and 48000
				// Hz, nBlockAlign becomes 4 and nAvgBytesPerSec becomes 192000. Only the stored
				// format fields change here.
				if(format.nChannels == 6) {
					format.nChannels = 2;
					format.nBlockAlign = (short)(format.nChannels * format.wBitsPerSample / 8);
					format.nAvgBytesPerSec = format.nBlockAlign * format.nSamplesPerSec;
				}
				m_waveFormat = format;
			}
			finally {
				DsUtils.FreeAMMediaType(media);
				media = null;
			}
		}

		/// <summary>
		/// オブジェクトの解放
		/// </summary>
		private void CloseInterfaces() {
            try {
                lock (this) {
                    // Exiting is set first, so Rewind returns early, and unregistering from the
                    // event handler happens only once. Releasing m_FilterGraph also covers
                    // m_mediaCtrl, since it is the same COM object. Any exception is swallowed.
                    if (m_State != GraphState.Exiting) {
                        m_State = GraphState.Exiting;

                        if (m_eventHandler != null) {
                            m_eventHandler.removePlayer(this);
                            m_eventHandler = null;
                        }
                    }

                    if (m_mediaCtrl != null) {
                        m_mediaCtrl.Stop();
                        m_mediaCtrl = null;
                    }
                    if (m_sampGrabber != null) {
                        Marshal.ReleaseComObject(m_sampGrabber);
                        m_sampGrabber = null;
                    }
                    if (m_audioSampGrabber != null) {
                        Marshal.ReleaseComObject(m_audioSampGrabber);
                        m_audioSampGrabber = null;
                    }
                    if (m_FilterGraph != null) {
                        Marshal.ReleaseComObject(m_FilterGraph);
                        m_FilterGraph = null;
                    }
                }
            }
            catch { }
        }
	}

    /// <summary>
    /// Each beginConnect increments a generation and returns it. completeSuccess and
    /// completeFailure act only when given the current generation, and abandonIfStuck and reset
    /// bump the generation, so late completions from older attempts are ignored. Callers supply
    /// times in ms.
    /// </summary>
    internal sealed class CaptureConnectGate {
        internal enum EState { idle, connecting, failed, }

        private volatile EState m_state;
        private long m_generation;
        private long m_startedMs;

        internal const long DefaultTimeoutMs = 30000;

        private readonly long m_timeoutMs;

        internal CaptureConnectGate(long timeoutMs = DefaultTimeoutMs) {
            m_timeoutMs = timeoutMs;
        }

        internal EState   State        => m_state;
        internal long     Generation   => Interlocked.Read(ref m_generation);
        /// <summary>
        /// beginConnect doesn't check this itself; it overwrites any state.
        /// </summary>
        internal bool     CanBeginConnect => m_state == EState.idle;
        internal bool     IsBusy       => m_state != EState.idle;

        internal long beginConnect(long nowMs) {
            m_state = EState.connecting;
            Volatile.Write(ref m_startedMs, nowMs);
            return Interlocked.Increment(ref m_generation);
        }

        /// <summary>
        /// For example, an attempt started at 1000 with a 30000 ms timeout counts as stuck once
        /// nowMs reaches 31000.
        /// </summary>
        internal bool isStuck(long nowMs) =>
            m_state == EState.connecting
            && nowMs - Volatile.Read(ref m_startedMs) >= m_timeoutMs;

        internal bool abandonIfStuck(long nowMs) {
            if (!isStuck(nowMs))
                return false;
            Interlocked.Increment(ref m_generation);
            m_state = EState.failed;
            return true;
        }

        /// <summary>
        /// For example, if beginConnect returned 5 and abandonIfStuck then bumped the generation to
        /// 6, completeSuccess(5) returns false and leaves the state failed.
        /// </summary>
        internal bool completeSuccess(long generation) {
            if (generation != Interlocked.Read(ref m_generation))
                return false;
            m_state = EState.idle;
            return true;
        }

        internal bool completeFailure(long generation) {
            if (generation != Interlocked.Read(ref m_generation))
                return false;
            m_state = EState.failed;
            return true;
        }

        /// <summary>
        /// Invalidates any pending attempt's generation and returns to idle, which allows a new
        /// connect after a failure.
        /// </summary>
        internal void reset() {
            Interlocked.Increment(ref m_generation);
            m_state = EState.idle;
        }
    }
}
