/*
 * Wraps the BASS audio library in one static class that plays a single active stream with gain and
 * envelope processing, and re-encodes a file to another format on a background worker. Playback
 * state lives in static fields: Play opens a float stream, installs a gain DSP and end/position
 * syncs, and records the handle that Stop, Pause, CurrentTime and GetSpectrumData act on. The sync
 * callbacks and a DispatcherTimer either loop back to the start sample or end playback at the end
 * sample, then raise PlayEnd. Encode copies its arguments into static fields and starts the
 * worker, whose DoWork picks the output format and file name and runs one Encode* method. Each
 * Encode* method either pulls decoded data through a gain DSP into a Bass.Net encoder or writes
 * AIFF by hand, reporting through DecodeProgress and DecodeComplete. Initialize must succeed
 * before any stream can be opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Un4seen.Bass;
using Un4seen.Bass.Misc;
using Un4seen.Bass.AddOn.Enc;
using Un4seen.Bass.AddOn.Tags;
using Un4seen.Bass.AddOn.Cd;
using Un4seen.Bass.AddOn.Wma;
using Un4seen.Bass.AddOn.Aac;
using Un4seen.Bass.AddOn.Alac;

namespace WpfLibrary.Components
{
	/// <summary>
	/// Every member is static, so the class acts as one process-wide player plus one encode job,
	/// and all callers share the same active stream and settings.
	/// </summary>
	public class BassEngine
	{
		/// <summary>
		/// AUTO makes DoWork pick the output format from the input file's extension; the others
		/// name a target, and MP3, OGG and AAC fall back to WAV when their encoder was not found at
		/// startup.
		/// </summary>
		public enum EncodeFormat
		{
			AUTO,
			WAV,AIF,
			MP3,OGG,WMA,AAC
		}

		/// <summary>
		/// Size of the bitmap GetSpectrumData draws into; the height sets the resolution of each
		/// returned value, in steps of 1/50.
		/// </summary>
		private const int FFT_BITMAP_WIDTH = 80;
		private const int FFT_BITMAP_HEIGHT = 50;

		private static bool _initialized = false;

		/// <summary>
		/// Callback delegates are held in static fields so they stay reachable for as long as BASS
		/// holds them as native callbacks and are not collected by the garbage collector.
		/// </summary>
		private static SYNCPROC _endSync = null;
		private static SYNCPROC _reachSync = null;
		private static DSPPROC _normalGainDSP = null;
		private static DSPPROC _envelopeGainDSP = null;
		/// <summary>
		/// Sync handles returned by BASS_ChannelSetSync, kept so SetSync and SetEndSamplePosition
		/// can remove the previous sync before adding a new one; 0 means none is set.
		/// </summary>
		private static int _endSyncStatus = 0;
		private static int _reachSyncStatus = 0;

		/// <summary>
		/// Each thread that runs a DSP callback gets its own scratch buffer, so playback and encode
		/// callbacks on different threads never write into the same array.
		/// </summary>
		[ThreadStatic]
		private static float[] _gainData;
		
		/// <summary>
		/// Section bounds in bytes of the float stream (frames × channels × 4); an _endBytes of 0
		/// means no end point, and playback then runs to the end of the stream.
		/// </summary>
		private static long _startBytes = 0;
		private static long _endBytes = 0;
		private static int _activeStreamHandle = 0;

		/// <summary>
		/// Frame counters for the envelope DSP: _playedSampleCount is the frame the next DSP block
		/// starts at, and the other two bound the section it wraps within.
		/// </summary>
		private static long _playedSampleCount = 0;
		private static long _startSampleCount = 0;
		private static long _endSampleCount = 0;
		private static int _samplePerEnvelopeData = 1;

		/// <summary>
		/// Channel passed in by ReachSync that the timer watches and stops; it is reset to 0 once
		/// that channel is freed.
		/// </summary>
		private static int _reachHandle = 0;
		private static DispatcherTimer _reachEndTimer = new DispatcherTimer();

		/// <summary>
		/// The single worker runs at most one encode at a time; the _encode* fields below are its
		/// input and are set by Encode before RunWorkerAsync.
		/// </summary>
		private static System.ComponentModel.BackgroundWorker _encodeWorker = new System.ComponentModel.BackgroundWorker();
		private static EncodeFormat _encodeFormat = EncodeFormat.AUTO;
		private static int _encodeBitrate = 0;
		/// <summary>
		/// Held as a double so _encodedSampleCount / _encodeTotalSampleCount gives a fraction in
		/// the progress calculation instead of an integer 0.
		/// </summary>
		private static double _encodeTotalSampleCount = 0;
		private static long _encodedSampleCount = 0;
		private static float _encodeGain = 1.0f;
		private static float[] _encodeEnvelopeData = null;
		private static int _samplePerEncodeEnvelopeData = 1;
		private static string _encodeInputFile = string.Empty;
		private static string _encodeOutputFile = string.Empty;
		private static string _encodeOutputDirectory = string.Empty;
		private static bool _encodeOverwrite = true;

		/// <summary>
		/// Set once in the static constructor from each encoder's EncoderExists; DoWork falls back
		/// to WAV when the matching flag is false.
		/// </summary>
		private static bool _lameExists = false;
		private static bool _oggExists = false;
		private static bool _aacExists = false;

		/// <summary>
		/// Set by whichever Play overload ran last; SetSync reads it to decide whether to add the
		/// end-position sync.
		/// </summary>
		private static bool _useEnvelope = false;
		private static Visuals _fftVis = new Visuals();
		private static System.Drawing.Bitmap _fftBMP = new System.Drawing.Bitmap(FFT_BITMAP_WIDTH, FFT_BITMAP_HEIGHT);

		public static event EventHandler PlayStart = null;
		public static event EventHandler PlayStop = null;
		public static event EventHandler PlayEnd = null;
		public static event EventHandler PlayPause = null;
		public static event EventHandler PlayResume = null;
		/// <summary>
		/// Raised for encode jobs: progress in whole percent from the worker's ProgressChanged, and
		/// completion with false when the input file is missing or the job failed.
		/// </summary>
		public delegate void DecodeProgressHander(int percent);
		public delegate void DecodeCompleteHander(bool success);
		public static event DecodeProgressHander DecodeProgress = null;
		public static event DecodeCompleteHander DecodeComplete = null;

		/// <summary>
		/// The part after '|' repeats the list with a trailing ';', so every entry, the last one
		/// included, can be found as "*.ext;" by IsValidFileExt.
		/// </summary>
		private static string _validSoundExtFilter = "*.wav;*.aif;*.aiff;*.mp3;*.ogg;*.wma;*.m4a;*.cda|*.wav;*.aif;*.aiff;*.mp3;*.ogg;*.wma;*.m4a;*.cda;";
		/// <summary>
		/// Filled by the static constructor with the same extensions the filter holds.
		/// </summary>
		private static List<string> _audioExtention = new List<string>();
		public static string ValidSoundExtFilter { get { return _validSoundExtFilter; } }
		public static List<string> AudioExtention { get { return _audioExtention; } }

		private static float _masterGain = 1.0f;
		private static float _subGain = 1.0f;
		private static float[] _envelopeData = null;
		private static bool _isLoop = false;
		private static string _filename = string.Empty;

		public static float MasterGain { get { return _masterGain; }
			set
			{
				// Clamped to 0..1, so 1.5 stores 1.0 and -0.2 stores 0.0; because the DSPs
				// multiply by this after LimitGain has clipped to -1..1, the output stays in
				// range.
				if (value < 0.0f)
				{
					value = 0.0f;
				}
				else if (value > 1.0f)
				{
					value = 1.0f;
				}

				_masterGain = value;
			}
		}
		/// <summary>
		/// Not clamped: values above 1 amplify, and LimitGain clips the product to -1..1 before
		/// MasterGain is applied.
		/// </summary>
		public static float SubGain
		{
			get
			{
				return _subGain;
			}
			set
			{
				_subGain = value;
			}
		}

		/// <summary>
		/// Read by EnvelopeGainDSP on the BASS mixing thread, so replacing the array changes the
		/// gain from the next processed block; the envelope Play overload also sets it.
		/// </summary>
		public static float[] EnvelopeData { get { return _envelopeData; }
			set
			{
				_envelopeData = value;
			}
		}

		public static bool IsLoop { get { return _isLoop; } }
		public static bool IsEncodeing { get { return _encodeWorker.IsBusy; } }
		public static string Filename { get { return _filename; } }

		public static double Duration
		{
			get
			{
				// Converts the active stream's byte length to seconds; -1 signals that no stream
				// is active.
				if (_activeStreamHandle != 0)
				{
					long lengthBytes = Bass.BASS_ChannelGetLength(_activeStreamHandle);
					return Bass.BASS_ChannelBytes2Seconds(_activeStreamHandle, lengthBytes);
				}
				else
				{
					return -1;
				}
			}
		}

		public static double CurrentTime
		{
			get
			{
				// Byte position converted to seconds; -1 when nothing is active.
				if (_activeStreamHandle != 0)
				{
					long currentBytes = Bass.BASS_ChannelGetPosition(_activeStreamHandle);
					return Bass.BASS_ChannelBytes2Seconds(_activeStreamHandle, currentBytes);
				}
				else
				{
					return -1;
				}
			}
			set
			{
				// Clamps to 0..Duration before seeking, so 200 on a 180-second stream seeks to
				// 180; with no active stream the value is ignored.
				if (_activeStreamHandle != 0)
				{
					if (value < 0)
					{
						value = 0;
					}
					else if (value > Duration)
					{
						value = Duration;
					}

					Bass.BASS_ChannelSetPosition(_activeStreamHandle, value);
				}
			}
		}

		public static bool IsSeekable
		{
			get
			{
				// True only while the active stream is playing or paused; any other state,
				// including a freed or zero handle, gives false.
				BASSActive status = Bass.BASS_ChannelIsActive(_activeStreamHandle);
				if (status == BASSActive.BASS_ACTIVE_PLAYING || status == BASSActive.BASS_ACTIVE_PAUSED)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		static BassEngine()
		{
			// Progress and cancellation are switched on because the Encode* loops call
			// ReportProgress and poll CancellationPending.
			_encodeWorker.WorkerReportsProgress = true;
			_encodeWorker.WorkerSupportsCancellation = true;
			_encodeWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(_encodeWorker_DoWork);
			_encodeWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(_encodeWorker_ProgressChanged);
			_encodeWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(_encodeWorker_RunWorkerCompleted);
			
			// Encoders are built on handle 0 only to read EncoderExists; the results decide the
			// format fallback in DoWork.
			EncoderLAME encLAME = new EncoderLAME(0);
			_lameExists = encLAME.EncoderExists;
			EncoderOGG encOGG = new EncoderOGG(0);
			_oggExists = encOGG.EncoderExists;
			EncoderNeroAAC encAAC = new EncoderNeroAAC(0);
			_aacExists = encAAC.EncoderExists;
			
			// Delegates are created once here and reused by every Play, SetSync and
			// SetEndSamplePosition.
			_endSync = new SYNCPROC(EndSync);
			_reachSync = new SYNCPROC(ReachSync);
			_normalGainDSP = new DSPPROC(NormalGainDSP);
			_envelopeGainDSP = new DSPPROC(EnvelopeGainDSP);

			// 50000 ticks of 100 ns each is 5 ms, so the end-position check in _reachEndTimer_Tick
			// runs about 200 times a second while the timer is on.
			_reachEndTimer.Interval = new TimeSpan(50000);
			_reachEndTimer.Tick += new EventHandler(_reachEndTimer_Tick);

			_audioExtention.Add(".wav");
			_audioExtention.Add(".aif");
			_audioExtention.Add(".aiff");
			_audioExtention.Add(".mp3");
			_audioExtention.Add(".m4a");
			_audioExtention.Add(".cda");
			_audioExtention.Add(".ogg");
			_audioExtention.Add(".wma");
		}

		public static void Resist()
		{
			// Passes fixed registration values to BassNet.Registration; it touches none of the
			// engine's own state.
			BassNet.Registration("registered.user@mail.example", "REGISTRATION-KEY");
		}

		/// <summary>
		/// サウンド初期化
		/// </summary>
		public static void Initialize(int device, int frequency)
		{
			if (!_initialized)
			{
				// Only a successful BASS_Init sets _initialized; a failed init leaves it false so
				// a later call retries, and until then every stream open returns 0.
				if (Bass.BASS_Init(device, frequency, BASSInit.BASS_DEVICE_LATENCY, IntPtr.Zero))
				{
					_initialized = true;
				}
			}
		}

		/// <summary>
		/// サウンド終了処理
		/// </summary>
		public static void Free()
		{
			if (_initialized)
			{
				// The active stream is stopped and freed before BASS_Stop and BASS_Free so no
				// handle is left tracked after the library shuts down; afterwards Initialize can
				// start BASS again.
				Stop();

				Bass.BASS_Stop();
				Bass.BASS_Free();

				_initialized = false;
			}
		}

		/// <summary>
		/// 対象ファイルのデコードし、正しくデコードできるかを判定
		/// </summary>
		public static bool IsValidFile(string filename)
		{
			// Opening a decode-only stream is enough to prove the file decodes, and the handle is
			// freed at once; before Initialize this always returns false, because GetStreamHandle
			// then yields 0.
			int streamHandle = GetDecodeStreamHandle(filename);

			if (streamHandle != 0)
			{
				FreeStreamHandle(streamHandle);
				return true;
			}

			return false;
		}

		/// <summary>
		/// 拡張子チェック
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		public static bool IsValidFileExt(string filename)
		{
			// Builds "*" + lower-cased extension + ";" and searches the filter, so "Song.MP3"
			// gives "*.mp3;", which is found, while a name with no extension gives "*;", which is
			// not.
			return _validSoundExtFilter.Contains("*" + Path.GetExtension(filename).ToLower() + ";");
		}

		/// <summary>
		/// ストリームのハンドルを取得
		/// </summary>
		/// <param name="filename"></param>
		/// <param name="flags"></param>
		/// <returns></returns>
		private static int GetStreamHandle(string filename, BASSFlag flags)
		{
			int streamHandle = 0;

			if (!_initialized)
			{
				return streamHandle;
			}

			// A missing file returns 0 before any BASS call is made.
			if (!File.Exists(filename))
			{
				return 0;
			}

			// The lower-cased extension picks the decoder: .cda goes to the CD add-on, .wma to the
			// WMA add-on, .m4a to the MP4 decoder, and everything else to BASS's own file stream.
			string fileExt = Path.GetExtension(filename).ToLower();

			if (fileExt.CompareTo(".cda") == 0)
			{
				// full path mode
				streamHandle = BassCd.BASS_CD_StreamCreateFile(filename, flags);
			}
			else if (fileExt.CompareTo(".wma") == 0)
			{
				streamHandle = BassWma.BASS_WMA_StreamCreateFile(filename, 0, 0, flags);
			}
			else if (fileExt.CompareTo(".m4a") == 0)
			{
				streamHandle = BassAac.BASS_MP4_StreamCreateFile(filename, 0, 0, flags);

				// A zero handle means the MP4 decoder refused the file, so the same path is tried
				// as ALAC; zero from both is returned as failure.
				if(streamHandle == 0)
				{
					streamHandle = BassAlac.BASS_ALAC_StreamCreateFile(filename, 0, 0, flags);
				}
			}
			else
			{
				streamHandle = Bass.BASS_StreamCreateFile(filename, 0, 0, flags);
			}

			return streamHandle;
		}

		public static BASS_CHANNELINFO GetChannelInfo(int streamHandle)
		{
			return Bass.BASS_ChannelGetInfo(streamHandle);
		}

		public static BASS_CHANNELINFO GetChannelInfo(string filename)
		{
			// Opens a temporary stream only to read its format info and frees it right away, so
			// the active stream is left untouched.
			int streamHandle = GetPlayStreamHandle(filename);
			BASS_CHANNELINFO channelInfo = Bass.BASS_ChannelGetInfo(streamHandle);
			FreeStreamHandle(streamHandle);

			return channelInfo;
		}

		/// <summary>
		/// 指定されたストリーム再生位置をサンプル単位で取得する
		/// </summary>
		/// <param name="sample"></param>
		/// <returns></returns>
		public static long GetCurrentSamplePosition(int streamHandle, int channelCount)
		{
			if (streamHandle != 0)
			{
				// The stream holds floats, so each frame takes channelCount × 4 bytes; stereo at
				// byte 8000 is frame 1000. A zero handle gives -1.
				return Bass.BASS_ChannelGetPosition(streamHandle) / (channelCount * 4);
			}

			return -1;
		}

		/// <summary>
		/// 指定されたストリームの再生位置をサンプル単位で設定する
		/// </summary>
		/// <param name="streamHandle"></param>
		/// <param name="sample"></param>
		public static void SetCurrentSamplePosition(int streamHandle, long sample, int channelCount)
		{
			if (streamHandle != 0)
			{
				// Inverse of GetCurrentSamplePosition: frame 1000 in stereo seeks to byte 8000.
				Bass.BASS_ChannelSetPosition(streamHandle, sample * channelCount * 4);
			}
		}

		/// <summary>
		/// 指定されたストリームの再生開始サンプル位置を設定する
		/// </summary>
		/// <param name="streamHandle"></param>
		/// <param name="sample"></param>
		public static void SetStartSamplePosition(int streamHandle, long sample)
		{
			if (streamHandle != 0)
			{
				long startBytes = sample * (Bass.BASS_ChannelGetInfo(streamHandle).chans) * 4;
				// The new start is kept only if it lies within 0..stream length and, when an end
				// is set, before that end; otherwise _startBytes keeps its old value. Only the
				// field changes, not the play position.
				if (startBytes >= 0 && startBytes <= Bass.BASS_ChannelGetLength(streamHandle) && (_endBytes == 0 || (_endBytes != 0 && startBytes < _endBytes)))
				{
					_startBytes = startBytes;
				}
			}
		}

		/// <summary>
		/// 指定されたストリームの再生終了サンプル位置を設定する(0=無効)
		/// </summary>
		/// <param name="streamHandle"></param>
		/// <param name="sample"></param>
		public static void SetEndSamplePosition(int streamHandle, long sample)
		{
			if (streamHandle != 0)
			{
				long endBytes = sample * (Bass.BASS_ChannelGetInfo(streamHandle).chans) * 4;

				// Skipped when the value is unchanged, out of range or not after _startBytes. On a
				// change the old reach sync is removed and a plain position sync is set at the new
				// end, without the mixtime flag SetSync uses when looping.
				if (_endBytes != endBytes && endBytes >= 0 && endBytes <= Bass.BASS_ChannelGetLength(streamHandle) && _startBytes < endBytes)
				{
					_endBytes = endBytes;

					Bass.BASS_ChannelRemoveSync(streamHandle, _reachSyncStatus);
					_reachSyncStatus = Bass.BASS_ChannelSetSync(streamHandle, BASSSync.BASS_SYNC_POS, _endBytes, _reachSync, IntPtr.Zero);
				}
			}
		}

		/// <summary>
		/// 指定されたストリームの長さをバイト単位で返す
		/// </summary>
		/// <param name="streamHandle"></param>
		/// <returns></returns>
		public static long GetLength(int streamHandle)
		{
			return Bass.BASS_ChannelGetLength(streamHandle);
		}

		public static int GetPlayStreamHandle(string filename)
		{
			// Float samples make every later byte/frame conversion use 4 bytes per channel.
			return GetStreamHandle(filename, BASSFlag.BASS_SAMPLE_FLOAT);
		}

		public static int GetDecodeStreamHandle(string filename)
		{
			// Decode-only streams produce data only when it is pulled with BASS_ChannelGetData and
			// are never sent to the output device.
			return GetStreamHandle(filename, BASSFlag.BASS_SAMPLE_FLOAT | BASSFlag.BASS_STREAM_DECODE);
		}

		public static bool IsPlaying(int streamHandle)
		{
			return (Bass.BASS_ChannelIsActive(streamHandle) == BASSActive.BASS_ACTIVE_PLAYING);
		}

		public static bool IsStopped(int streamHandle)
		{
			return (Bass.BASS_ChannelIsActive(streamHandle) == BASSActive.BASS_ACTIVE_STOPPED);
		}

		public static BASSActive GetStreamStatus(int streamHandle)
		{
			return (Bass.BASS_ChannelIsActive(streamHandle));
		}

		public static int Play(string filename)
		{
			// The new stream is opened before Stop, so a file that fails to open leaves current
			// playback running and returns 0.
			int streamHandle = GetPlayStreamHandle(filename);
			if (streamHandle == 0)
			{
				return 0;
			}

			// Set before SetSync, which reads it; false means only the end-of-stream sync is
			// installed.
			_useEnvelope = false;

			// 再生中の音源は停止させる
			Stop();
			
			// The DSP is installed before playback starts so the very first buffer already gets
			// the gain.
			Bass.BASS_ChannelSetDSP(streamHandle, _normalGainDSP, IntPtr.Zero, 2);
			BASS_CHANNELINFO channelInfo = GetChannelInfo(streamHandle);
			SetSync(streamHandle);
			// 一度内部バッファ更新しないと最初の EndSync が拾えないことがあるため
			Bass.BASS_ChannelUpdate(streamHandle, 0);

			// On success the handle becomes the active stream used by Stop, Pause and the
			// properties; on failure the stream is freed and nothing is active, since Stop has
			// already cleared the old one.
			if (Bass.BASS_ChannelPlay(streamHandle, false))
			{
				_filename = filename;
				_activeStreamHandle = streamHandle;

				// イベント通知
				if (PlayStart != null)
				{
					PlayStart(null, null);
				}

				return streamHandle;
			}
			else
			{
				_filename = string.Empty;
				FreeStreamHandle(streamHandle);
				_activeStreamHandle = 0;

				return 0;
			}
		}

		public static int Play(string filename, long startSample, long endSample, float[] envelopeData, int samplePerEnvelopeData)
		{
			int streamHandle = GetPlayStreamHandle(filename);
			if (streamHandle == 0)
			{
				return 0;
			}

			_useEnvelope = true;

			// 再生中の音源は停止させる
			Stop();
			
			// The envelope DSP adds the per-frame envelope factor and the wrap-around at the end
			// frame to the plain gain.
			Bass.BASS_ChannelSetDSP(streamHandle, _envelopeGainDSP, IntPtr.Zero, 2);
			BASS_CHANNELINFO channelInfo = GetChannelInfo(streamHandle);

			// 再生開始・終了位置を設定
			_startBytes = startSample * (4 * channelInfo.chans);
			// Frames become bytes at 4 bytes per float per channel, so a stereo startSample of
			// 44100 gives 352800 bytes.
			_endBytes = endSample * (4 * channelInfo.chans);

			// 正しい値に補正
			if (_startBytes < 0)
			{
				_startBytes = 0;
			}
			// An end before the start or beyond the stream length becomes 0, so no end-position
			// sync is set and playback runs to the stream's end.
			if (_endBytes < _startBytes || _endBytes > Bass.BASS_ChannelGetLength(streamHandle))
			{
				_endBytes = 0;
			}

			// 再生位置合わせ
			SetCurrentSamplePosition(streamHandle, startSample, channelInfo.chans);

			// 環境データを設定
			_envelopeData = envelopeData;
			_samplePerEnvelopeData = samplePerEnvelopeData;
			SetSync(streamHandle);
			// The envelope DSP counts frames from here, matching the seek to startSample above so
			// each envelope value lands on the right frame.
			_playedSampleCount = startSample;
			_startSampleCount = startSample;
			// These frames bound the wrap-around in EnvelopeGainDSP and the reset done by the loop
			// syncs.
			_endSampleCount = endSample;

			// 一度内部バッファ更新しないと最初の EndSync が拾えないことがあるため
			Bass.BASS_ChannelUpdate(streamHandle, 0);

			if (Bass.BASS_ChannelPlay(streamHandle, false))
			{
				_filename = filename;
				_activeStreamHandle = streamHandle;

				// イベント通知
				if (PlayStart != null)
				{
					PlayStart(null, null);
				}

				return streamHandle;
			}
			else
			{
				_filename = string.Empty;
				FreeStreamHandle(streamHandle);
				_activeStreamHandle = 0;
				// Clears the frame counter the envelope DSP would otherwise start from.
				_playedSampleCount = 0;

				return 0;
			}
		}

		public static void Stop()
		{
			// Blocks the caller, polling every 50 ms until BASS leaves the playing state, then
			// frees the stream and raises PlayStop; with no active stream it does nothing and
			// raises nothing.
			if (_activeStreamHandle != 0)
			{
				Bass.BASS_ChannelStop(_activeStreamHandle);

				// 停止するまで待つ
				while (Bass.BASS_ChannelIsActive(_activeStreamHandle) == BASSActive.BASS_ACTIVE_PLAYING)
				{
					Thread.Sleep(50);
				}
				FreeStreamHandle(_activeStreamHandle);
				_activeStreamHandle = 0;

				// イベント通知
				if (PlayStop != null)
				{
					PlayStop(null, null);
				}
			}
		}

		public static void Pause()
		{
			// Works as a toggle: a playing stream is paused with PlayPause, a paused one resumes
			// with PlayResume, and a stopped or stalled stream is left alone.
			if (_activeStreamHandle != 0)
			{
				if (Bass.BASS_ChannelIsActive(_activeStreamHandle) == BASSActive.BASS_ACTIVE_PLAYING)
				{
					Bass.BASS_ChannelPause(_activeStreamHandle);

					// イベント通知
					if (PlayPause != null)
					{
						PlayPause(null, null);
					}
				}
				else if (Bass.BASS_ChannelIsActive(_activeStreamHandle) == BASSActive.BASS_ACTIVE_PAUSED)
				{
					Bass.BASS_ChannelPlay(_activeStreamHandle, false);

					// イベント通知
					if (PlayResume != null)
					{
						PlayResume(null, null);
					}
				}
			}
		}

		public static void Resume()
		{
			if (_activeStreamHandle != 0)
			{
				// Only a paused stream resumes, so calling this while playing raises no event.
				if (Bass.BASS_ChannelIsActive(_activeStreamHandle) == BASSActive.BASS_ACTIVE_PAUSED)
				{
					Bass.BASS_ChannelPlay(_activeStreamHandle, false);

					// イベント通知
					if (PlayResume != null)
					{
						PlayResume(null, null);
					}
				}
			}
		}

		public static void SetLoop(bool isLoop, int streamHandle)
		{
			// Only a change re-registers the syncs, letting SetSync switch the end-position sync
			// between the looping mixtime form and the plain form that leads to a stop.
			if (_isLoop != isLoop)
			{
				_isLoop = isLoop;
				if (streamHandle != 0)
				{
					SetSync(streamHandle);
				}
			}
		}

		/// <summary>
		/// 指定されたストリームの音声をデコードする
		/// </summary>
		/// <param name="streamHandle">
		/// ストリームハンドル
		/// </param>
		/// <param name="buffer">
		/// ストリームデータを格納するバッファ
		/// </param>
		/// <returns>
		/// 書き込まれたバイト数、異常終了した場合は -1
		/// </returns>
		public static int Decode(int streamHandle, ref float[] buffer)
		{
			// A decode-only stream stays playing until its data runs out, so 0 here means the end
			// was reached or the handle is not valid; the AIFF writer treats it as finished.
			if (Bass.BASS_ChannelIsActive(streamHandle) != BASSActive.BASS_ACTIVE_PLAYING)
			{
				return 0;
			}

			return Bass.BASS_ChannelGetData(streamHandle, buffer, buffer.Count());
		}

		public static void FreeStreamHandle(int streamHandle)
		{
			// After this the handle is no longer valid; callers that keep a copy
			// (_activeStreamHandle, _reachHandle) set it to 0 themselves.
			Bass.BASS_StreamFree(streamHandle);
		}

		private static void SetSync(int streamHandle)
		{
			// 既存のシンクを削除
			Bass.BASS_ChannelRemoveSync(streamHandle, _endSyncStatus);
			// The previously stored syncs are removed first, so calling SetSync again on the same
			// stream does not stack duplicates.
			Bass.BASS_ChannelRemoveSync(streamHandle, _reachSyncStatus);

			// 再生終了シンク
			_endSyncStatus = Bass.BASS_ChannelSetSync(streamHandle, BASSSync.BASS_SYNC_END, 0, _endSync, IntPtr.Zero);

			// ループ設定 OR エンベロープ指定がされていたらListenerSyncを設定
			if (_useEnvelope)
			{
				// A reach sync is set only for an envelope play with a real end point after the
				// start; without one, playback simply runs on to the end sync.
				if (_endBytes > 0 && _endBytes > _startBytes)
				{
					// ループ指定されていれば指定位置でリスタートさせる
					if (_isLoop)
					{
						// MIXTIME runs the callback when BASS mixes that position rather than when
						// it is heard, so the seek back to the start happens before the end is
						// played out and the loop has no gap.
						_reachSyncStatus = Bass.BASS_ChannelSetSync(streamHandle, BASSSync.BASS_SYNC_POS | BASSSync.BASS_SYNC_MIXTIME, _endBytes, _reachSync, IntPtr.Zero);
					}
					else
					{
						// Without looping the callback only hands the channel to the stop timer,
						// so firing when the position is reached in playback is enough.
						_reachSyncStatus = Bass.BASS_ChannelSetSync(streamHandle, BASSSync.BASS_SYNC_POS, _endBytes, _reachSync, IntPtr.Zero);
					}
				}
				else
				{
					// 0 tells the next removal that there is no reach sync to remove.
					_reachSyncStatus = 0;
				}
			}
			else
			{
				_reachSyncStatus = 0;
			}
		}

		/// <summary>
		/// Called by BASS on its own thread rather than the UI thread, so PlayEnd subscribers also
		/// run there.
		/// </summary>
		private static void EndSync(int handle, int channel, int data, IntPtr user)
		{
			// ループ再生設定がされていたら、最初からリプレイ
			if (_isLoop)
			{
				// エンベロープ情報が正常に取得できれば区間ループ
				if (_useEnvelope && _endBytes > 0 && _endBytes > _startBytes)
				{
					// Section loop: both the frame counter and the position go back to the start,
					// so a _startBytes of 352800 in stereo seeks to frame 44100.
					_playedSampleCount = _startSampleCount;
					SetCurrentSamplePosition(channel, _startBytes / (Bass.BASS_ChannelGetInfo(channel).chans * 4), Bass.BASS_ChannelGetInfo(channel).chans);
					return;
				}
				// 通常のループ再生だったら最初からループ再生
				else if (!_useEnvelope)
				{
					// A whole-file loop restarts from frame 0.
					SetCurrentSamplePosition(channel, 0, Bass.BASS_ChannelGetInfo(channel).chans);
					return;
				}
			}

			// 再生終了を待つ
			while (true)
			{
				// Reached when not looping, or when an envelope play loops without a valid end
				// point; polls every 200 ms until BASS reports the channel stopped.
				var result = Bass.BASS_ChannelIsActive(channel);

				if (result == BASSActive.BASS_ACTIVE_STOPPED)
				{
					break;
				}

				System.Threading.Thread.Sleep(200);
			}

			//HACK: 即時Freeすると残留音がなくなる場合あるため暫定対応として一呼吸おく
			System.Threading.Thread.Sleep(100);
			// Frees the channel handed in by BASS; _activeStreamHandle keeps its value.
			FreeStreamHandle(channel);

			// イベント通知
			if (PlayEnd != null)
			{
				PlayEnd(null, null);
			}
		}

		private static void ReachSync(int handle, int channel, int data, IntPtr user)
		{
			// Same section loop as EndSync for a looping play; otherwise the channel is handed to
			// the 5 ms timer, which stops it once its position passes _endBytes.
			if (_isLoop && _endBytes > 0 && _endBytes > _startBytes)
			{
				_playedSampleCount = _startSampleCount;
				SetCurrentSamplePosition(channel, _startBytes / (Bass.BASS_ChannelGetInfo(channel).chans * 4), Bass.BASS_ChannelGetInfo(channel).chans);
			}
			// ループ再生しない場合で終了のサンプル位置をオーバーしたら停止
			else
			{
				// HACK: ストリームハンドル情報が破棄された後で取得できなくて IsStopped とか使えないので
				//       通知されるチャネルハンドル情報を見て意図しないストリーム停止を防ぐ
				_reachHandle = channel;
				_reachEndTimer.Start();
			}
		}

		private static float LimitGain(float a, float b)
		{
			// Multiplies in double and clips to -1..1, so 0.8 × 1.5 = 1.2 becomes 1.0 and -0.9 × 2
			// = -1.8 becomes -1.0.
			double c = a * b;

			if (c > 1.0)
			{
				c = 1.0;
			}
			else if (c < -1.0)
			{
				c = -1.0;
			}

			return (float)c;
		}

		private static void NormalGainDSP(int handle, int channel, IntPtr buffer, int length, IntPtr user)
		{
			// No work when the total gain is exactly 1 or the block is empty; BASS passes length
			// in bytes, so count below is the number of floats.
			if(_masterGain * _subGain == 1.0f || length == 0 || buffer == IntPtr.Zero)
			{
				return;
			}

			int count = length / 4;

			// _gainData is kept per thread and only ever grows; it is reused across calls to
			// avoid an allocation per buffer.
			if (_gainData == null || _gainData.Length < count)
			{
				_gainData = new float[count];
			}

			Marshal.Copy(buffer, _gainData, 0, count);

			for (int index = 0; index < count; index++)
			{
				// SubGain is applied and clipped first, then MasterGain (0..1) scales the result,
				// so it never leaves -1..1.
				_gainData[index] = LimitGain(_gainData[index], _subGain) * _masterGain;
			}

			Marshal.Copy(_gainData, 0, buffer, count);
		}

		private static void EnvelopeGainDSP(int handle, int channel, IntPtr buffer, int length, IntPtr user)
		{
			// && binds tighter than ||, so the block is skipped when the gain is unity and there
			// is no envelope, or when it is empty; unity gain with an envelope still runs.
			if (_masterGain * _subGain == 1.0f && _envelopeData == null || length == 0 || buffer == IntPtr.Zero)
			{
				return;
			}

			int count = length / 4;

			if (_gainData == null || _gainData.Length < count)
			{
				_gainData = new float[count];
			}

			// The channel count is read for every block and decides how the interleaved floats map
			// to frames.
			int chanCount = Bass.BASS_ChannelGetInfo(channel).chans;

			Marshal.Copy(buffer, _gainData, 0, count);

			// A local copy lets the shared counter advance once per block, by whole frames, at the
			// end.
			long sampleCount = _playedSampleCount;

			// Stereo data is L,R,L,R: the frame advances after each odd index, so both channels of
			// a frame get the same envelope value.
			if (chanCount == 2)
			{
				for (int index = 0; index < count; index++)
				{
					// Past the end frame the position wraps to the start, so start 1000, end 2000
					// and frame 2001 become 1001, matching the seek the loop syncs make.
					if (sampleCount > _endSampleCount)
					{
						sampleCount = _startSampleCount + (sampleCount - _endSampleCount);
					}

					_gainData[index] = LimitGain(_gainData[index], _subGain * GetEnvelopedGain(sampleCount)) * _masterGain;
					if (index % 2 != 0)
					{
						sampleCount++;
					}
				}
			}
			else
			{
				// Mono, and any channel count other than 2, advance the frame once per float.
				for (int index = 0; index < count; index++)
				{
					if (sampleCount > _endSampleCount)
					{
						sampleCount = _startSampleCount + (sampleCount - _endSampleCount);
					}

					_gainData[index] = LimitGain(_gainData[index], _subGain * GetEnvelopedGain(sampleCount)) * _masterGain;
					sampleCount++;
				}
			}

			Marshal.Copy(_gainData, 0, buffer, count);
			// Advances by whole frames, so 1024 floats in stereo add 512.
			_playedSampleCount += (count / chanCount);
		}

		private static float GetEnvelopedGain(long sample)
		{
			if (_envelopeData == null)
			{
				return 1.0f;
			}

			// Each entry covers _samplePerEnvelopeData frames via ceil(sample / per) − 1, clamped
			// to 0: with per = 100, frames 0 and 100 map to entry 0, 101 to entry 1 and 250 to
			// entry 2; past the array the last entry holds.
			int index = (int)Math.Ceiling((double)sample / (double)_samplePerEnvelopeData) - 1;
			if (index < 0)
			{
				index = 0;
			}

			if (index < _envelopeData.Length)
			{
				return _envelopeData[index];
			}
			else
			{
				return _envelopeData[_envelopeData.Length - 1];
			}
		}

		public static List<string> GetDeviceList()
		{
			List<string> list = new List<string>();

			// "(System Device)" goes first whenever BASS reports any device, then the names of
			// enabled devices in index order, so list positions are shifted from BASS device
			// numbers by that entry and by any skipped disabled devices.
			if (Bass.BASS_GetDeviceCount() != 0)
			{
				list.Add("(System Device)");
			}

			BASS_DEVICEINFO deviceInfo;
			for (int deviceIndex = 0; (deviceInfo = Bass.BASS_GetDeviceInfo(deviceIndex)) != null; deviceIndex++)
			{
				if (deviceInfo.IsEnabled)
				{
					list.Add(deviceInfo.name);
				}
			}

			return list;
		}

		public static TAG_INFO GetTagInfo(string filename)
		{
			// The TAG_INFO is filled from the file only when a stream opens; otherwise it comes
			// back holding just what its constructor set from the file name.
			TAG_INFO tagInfo = new TAG_INFO(filename);
			int streamHandle = GetStreamHandle(filename, BASSFlag.BASS_SAMPLE_FLOAT);
			if (streamHandle != 0)
			{
				BassTags.BASS_TAG_GetFromFile(streamHandle, tagInfo);
				Bass.BASS_StreamFree(streamHandle);
			}

			return tagInfo;
		}

		public static void Encode(EncodeFormat encodeFormat, int bitrate, string filename, string outputDirectory, float gain, float[] envelopeData, int samplePerEnvelope, bool overwrite)
		{
			// The settings go into shared static fields that the worker reads; DoWork builds the
			// output path from them.
			_encodeFormat = encodeFormat;
			_encodeBitrate = bitrate;

			_encodeInputFile = filename;
			_encodeOutputDirectory = outputDirectory;

			_encodeGain = gain;
			_encodeEnvelopeData = envelopeData;
			_samplePerEncodeEnvelopeData = samplePerEnvelope;
			_encodeOverwrite = overwrite;

			// A missing input reports failure through DecodeComplete at once on the caller's
			// thread, and no worker runs.
			if (!File.Exists(_encodeInputFile))
			{
				if (DecodeComplete != null) { DecodeComplete(false); }
			}
			else
			{
				// エンコード中でなければ動作開始
				if (!_encodeWorker.IsBusy)
				{
					// If a job is already running nothing new starts, although the fields above
					// have already been overwritten.
					_encodeWorker.RunWorkerAsync();
				}
			}
		}

		public static void Encode(EncodeFormat encodeFormat, int bitrate, string filename, string outputDirectory, bool overwrite)
		{
			_encodeFormat = encodeFormat;
			_encodeBitrate = bitrate;
			_encodeInputFile = filename;
			_encodeOutputDirectory = outputDirectory;

			// Neutral settings: gain 1 and no envelope, which lets the copy shortcut apply when
			// the input already has the target extension; the 0 per-entry value is never divided
			// by, because GetEncodeEnvelopedGain returns 1 first when there is no envelope.
			_encodeGain = 1.0f;
			_encodeEnvelopeData = null;
			_samplePerEncodeEnvelopeData = 0;
			_encodeOverwrite = overwrite;

			if (!File.Exists(_encodeInputFile))
			{
				if (DecodeComplete != null) { DecodeComplete(false); }
			}
			else
			{
				// エンコード中でなければ動作開始
				if (!_encodeWorker.IsBusy)
				{
					_encodeWorker.RunWorkerAsync();
				}
			}
		}

		public static void CancelEncode()
		{
			// Only sets CancellationPending; the running Encode* loop checks it after each block
			// and returns, leaving whatever was already written.
			_encodeWorker.CancelAsync();
		}

		/// <summary>
		/// 指定したストリームの周波数スペクトルを取得する
		/// </summary>
		/// <param name="dataLength"></param>
		/// <returns></returns>
		public static float[] GetSpectrumData(int dataLength)
		{
			// The result always holds dataLength values, all 0 when nothing is active or no bitmap
			// is produced.
			float[] result = Enumerable.Repeat(0.0f, dataLength).ToArray();

			if (_activeStreamHandle != 0)
			{
				// Draws the active stream's spectrum as a green line on white at 80 × 50 pixels,
				// so the red channel tells line (0) from background (255).
				_fftBMP = _fftVis.CreateSpectrumLine(_activeStreamHandle, FFT_BITMAP_WIDTH, FFT_BITMAP_HEIGHT,System.Drawing.Color.Green, System.Drawing.Color.Green, System.Drawing.Color.White, 1, 0, false, true, false);
				if (_fftBMP != null)
				{
					// ビットマップのピクセル値をチェックし、高さで正規化する
					for (int imgX = 0; imgX < result.Length; imgX++)
					{
						result[imgX] = 0.0f;
						for (int imgY = 0; imgY < _fftBMP.Height; imgY++)
						{
							// Scans each column from the top, and the first line pixel gives the
							// height: y = 10 gives (50 − 10) / 50 = 0.8. A column with no line
							// pixel stays 0. The pixel read is at column imgX + 1.
							if (_fftBMP.GetPixel(imgX + 1, imgY).R == 0) // R の Pixel を確認
							{
								result[imgX] = (float)(_fftBMP.Height - imgY) / (float)_fftBMP.Height;
								break;
							}
						}
					}
					return result;
				}
			}

			return result;
		}

		private static void EncodeGainStereoDSP(int handle, int channel, IntPtr buffer, int length, IntPtr user)
		{
			// The frame position starts at _encodedSampleCount for the block and steps after each
			// odd index, so L and R share it: 8 floats cover frames n..n+3 and the counter then
			// grows by 4.
			int count = length / 4;

			// The encode DSPs use the same per-thread growing buffer field as the playback DSPs.
			if (_gainData == null || _gainData.Length < count)
			{
				_gainData = new float[count];
			}

			int chanCount = Bass.BASS_ChannelGetInfo(channel).chans;

			Marshal.Copy(buffer, _gainData, 0, count);

			long sampleCount = 0;
			for (int index = 0; index < count; index++)
			{
				_gainData[index] = LimitGain(_gainData[index], _encodeGain * GetEncodeEnvelopedGain(_encodedSampleCount + sampleCount));
				if(index % 2 != 0)
				{
					sampleCount++;
				}
			}
			Marshal.Copy(_gainData, 0, buffer, count);
			_encodedSampleCount += (count / chanCount);
		}

		private static void EncodeGainMonoDSP(int handle, int channel, IntPtr buffer, int length, IntPtr user)
		{
			int count = length / 4;

			if (_gainData == null || _gainData.Length < count)
			{
				_gainData = new float[count];
			}

			int chanCount = Bass.BASS_ChannelGetInfo(channel).chans;

			Marshal.Copy(buffer, _gainData, 0, count);

			for (int index = 0; index < count; index++)
			{
				// Mono has one float per frame, so the envelope position is _encodedSampleCount +
				// index.
				_gainData[index] = LimitGain(_gainData[index], _encodeGain * GetEncodeEnvelopedGain(_encodedSampleCount + index));
			}
			Marshal.Copy(_gainData, 0, buffer, count);
			_encodedSampleCount += (count / chanCount);
		}

		private static float GetEncodeEnvelopedGain(long sample)
		{
			if (_encodeEnvelopeData == null)
			{
				return 1.0f;
			}

			// Same mapping as GetEnvelopedGain, but over the encode envelope: with per = 441,
			// frame 442 gives ceil(1.002) − 1 = entry 1.
			int index = (int)Math.Ceiling((double)sample / (double)_samplePerEncodeEnvelopeData) - 1;
			if (index < 0)
			{
				index = 0;
			}

			if (index < _encodeEnvelopeData.Length)
			{
				return _encodeEnvelopeData[index];
			}
			else
			{
				return _encodeEnvelopeData[_encodeEnvelopeData.Length - 1];
			}
		}

		private static bool CopyFile(string inputFile, string outputFile)
		{
			try
			{
				// Overwrites the target, and a read-only flag carried over from the source is
				// cleared so the output can be replaced later. Any exception is shown in a message
				// box from the worker thread and reported as false.
				File.Copy(inputFile, outputFile, true);

				FileAttributes attributes = File.GetAttributes(outputFile);
				if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				{
					File.SetAttributes(outputFile, attributes & ~FileAttributes.ReadOnly);
				}
			}
			catch (Exception e)
			{
				System.Windows.MessageBox.Show(e.Message);
				return false;
			}

			return true;
		}

		private static bool EncodeWav(string inputFile, string outputFile)
		{
			// A plain byte copy when the input already is WAV and neither the gain nor any
			// envelope entry changes the sound; an envelope of all 1.0 counts as unchanged.
			if (Path.GetExtension(inputFile).ToLower() == ".wav" && _encodeGain == 1.0f && (_encodeEnvelopeData == null || !_encodeEnvelopeData.Where(x => x != 1.0f).Any()))
			{
				return CopyFile(inputFile, outputFile);
			}

			int streamHandle = GetDecodeStreamHandle(inputFile);
			if (streamHandle == 0)
			{
				return false;
			}

			DSPPROC dsp = null;
			// The mono DSP is used for one channel and the stereo frame-pairing DSP for anything
			// else.
			if (GetChannelInfo(streamHandle).chans == 1)
			{
				dsp = new DSPPROC(EncodeGainMonoDSP);
			}
			else
			{
				dsp = new DSPPROC(EncodeGainStereoDSP);
			}

			// The DSP runs on every block pulled with BASS_ChannelGetData below, which is how the
			// gain and envelope reach the encoded data.
			Bass.BASS_ChannelSetDSP(streamHandle, dsp, IntPtr.Zero, 2);

			AudioInfo.InfoData infoData = AudioInfo.GetAudioInfo(inputFile);
			
			// The bit depth comes from AudioInfo when it returns data; otherwise it comes from the
			// stream's original resolution, with 0 (unknown) mapped to 16.
			if (infoData == null)
			{
				var channelInfo = GetChannelInfo(streamHandle);
				infoData = new AudioInfo.InfoData();
				infoData.Bit = channelInfo.origres;
				
				if (infoData.Bit == 0)
				{
					infoData.Bit = 16;
				}

				infoData.Rate = channelInfo.freq;
				infoData.ChannelCount = channelInfo.chans;
			}

			// Total frames for progress are bytes / (channels × 4), so 14112000 bytes of stereo
			// float give 1764000 frames.
			_encodeTotalSampleCount = Bass.BASS_ChannelGetLength(streamHandle) / ((Bass.BASS_ChannelGetInfo(streamHandle).chans) * 4);
			_encodedSampleCount = 0;
			// With no input file, the encoder takes its data from the channel as it is pulled and
			// writes it to outputFile at the chosen bit depth.
			EncoderWAV encoder = new EncoderWAV(streamHandle);
			encoder.InputFile = null;
			encoder.OutputFile = outputFile;
			encoder.WAV_BitsPerSample = infoData.Bit;
			if (!encoder.Start(null, IntPtr.Zero, false))
			{
				Bass.BASS_StreamFree(streamHandle);

				return false;
			}

			// A smpl chunk with one loop is added only when both loop points are known; -1 marks
			// an unknown point.
			if (infoData.LoopStartSample != -1 && infoData.LoopEndSample != -1)
			{
				// Fifteen 32-bit fields, 60 bytes in all, written by BitConverter in machine
				// order, which is little-endian on the Windows platforms WPF runs on, as WAV
				// requires.
				List<byte> smplChunk = new List<byte>();

				smplChunk.AddRange(BitConverter.GetBytes((uint)0)); // manufacture
				smplChunk.AddRange(BitConverter.GetBytes((uint)0)); // product
				smplChunk.AddRange(BitConverter.GetBytes((uint)0)); // SamplePeriod
				smplChunk.AddRange(BitConverter.GetBytes((uint)0)); // MIDIUnityNode
				smplChunk.AddRange(BitConverter.GetBytes((uint)0)); // MIDIPitchFraction
				smplChunk.AddRange(BitConverter.GetBytes((uint)0)); // unused1
				smplChunk.AddRange(BitConverter.GetBytes((uint)0)); // unused1
				smplChunk.AddRange(BitConverter.GetBytes((uint)1)); // ループに使った番号
				smplChunk.AddRange(BitConverter.GetBytes((uint)0)); // 0
				smplChunk.AddRange(BitConverter.GetBytes((uint)0)); // ループセットオフセットバイト (0)
				smplChunk.AddRange(BitConverter.GetBytes((uint)0)); // dwFraction
				smplChunk.AddRange(BitConverter.GetBytes((uint)infoData.LoopStartSample)); // Start Sample
				// The cast applies before the subtraction, so the stored end is the last sample
				// inside the loop: a loop end of 48000 is written as 47999.
				smplChunk.AddRange(BitConverter.GetBytes((uint)infoData.LoopEndSample - 1)); // End Sample
				smplChunk.AddRange(BitConverter.GetBytes((uint)0)); // LoopType
				smplChunk.AddRange(BitConverter.GetBytes((uint)0)); // LoopCount

				BassEnc.BASS_Encode_AddChunk(encoder.EncoderHandle, "smpl", smplChunk.ToArray(), smplChunk.ToArray().Length);
			}

			// Pulls 65536 floats per pass while the decode stream has data; readSize goes unused
			// because each pull exists to drive the DSP and the encoder.
			float[] buffer = new float[65536];
			while(Bass.BASS_ChannelIsActive(streamHandle) == BASSActive.BASS_ACTIVE_PLAYING)
			{
				int readSize = Bass.BASS_ChannelGetData(streamHandle, buffer, buffer.Length);

				// Progress is frames done over total frames, so 882000 of 1764000 reports 50.
				_encodeWorker.ReportProgress((int)(_encodedSampleCount / _encodeTotalSampleCount * 100));

				if (_encodeWorker.CancellationPending)
				{
					// On cancel the encoder is stopped and the stream freed; the output keeps what
					// was encoded so far.
					encoder.Stop();
					Bass.BASS_StreamFree(streamHandle);

					return false;
				}
			}

			encoder.Stop();
			Bass.BASS_StreamFree(streamHandle);

			return true;
		}

		private static bool EncodeAIF(string inputFile, string outputFile)
		{
			// The copy shortcut applies only to a ".aif" input with no gain change; ".aiff" always
			// goes through the writer below.
			if (Path.GetExtension(_encodeInputFile).ToLower() == ".aif" && _encodeGain == 1.0f && (_encodeEnvelopeData == null || !_encodeEnvelopeData.Where(x => x != 1.0f).Any()))
			{
				return CopyFile(inputFile, outputFile);
			}

			int streamHandle = GetDecodeStreamHandle(inputFile);
			if (streamHandle == 0)
			{
				return false;
			}

			// Same bit-depth fallback as EncodeWav.
			AudioInfo.InfoData infoData = AudioInfo.GetAudioInfo(inputFile);

			if (infoData == null)
			{
				var channelInfo = GetChannelInfo(streamHandle);
				infoData = new AudioInfo.InfoData();
				infoData.Bit = channelInfo.origres;
				
				if (infoData.Bit == 0)
				{
					infoData.Bit = 16;
				}

				infoData.Rate = channelInfo.freq;
				infoData.ChannelCount = channelInfo.chans;
			}

			// Frames are derived from bytes using the channel count in infoData.
			long sampleCount = GetLength(streamHandle) / (infoData.ChannelCount * 4);

			// The AIFF is written by hand in big-endian order; no DSP is attached on this path, so
			// only _encodeGain is applied and the envelope is not used.
			using (BinaryWriter writer = new BinaryWriter(new FileStream(outputFile, FileMode.Create)))
			{
				// BinaryWriter.Write(char) writes one byte for each of these ASCII letters; the
				// size after FORM is a placeholder patched at the end.
				writer.Write('F'); writer.Write('O'); writer.Write('R'); writer.Write('M'); // ID
				writer.Write(0); // ファイルサイズ-8バイト (あとで代入)
				writer.Write('A'); writer.Write('I'); writer.Write('F'); writer.Write('F'); // 形式

				writer.Write('C'); writer.Write('O'); writer.Write('M'); writer.Write('M'); // COMM チャンク
				// The COMM body is 18 bytes: channels 2 + frames 4 + bits 2 + an 80-bit rate of
				// 10.
				writer.Write(Utility.ConvertToBigEndian(18));
				writer.Write(Utility.ConvertToBigEndian((short)infoData.ChannelCount)); // チャンネル数
				writer.Write(Utility.ConvertToBigEndian((int)sampleCount)); // サンプル数
				writer.Write(Utility.ConvertToBigEndian((short)infoData.Bit)); // bit深度
				writer.Write(Utility.ConvertToBigEndianExtended(infoData.Rate)); // サンプルレート(Extended型)

				// 波形本体
				writer.Write('S'); writer.Write('S'); writer.Write('N'); writer.Write('D'); // SSND チャンク
				// Data size is bytes per sample × channels × frames, so 16-bit stereo with 44100
				// frames gives 176400; the chunk size adds 8 for the offset and block-size fields.
				int chunkSize = (int)(infoData.Bit / 8 * infoData.ChannelCount * sampleCount);
				writer.Write(Utility.ConvertToBigEndian(chunkSize + 8)); // チャンクサイズ
				writer.Write(Utility.ConvertToBigEndian(0)); // オフセット
				writer.Write(Utility.ConvertToBigEndian(0)); // ブロックサイズ (0)

				// The header is 54 bytes (12 for FORM, 26 for COMM, 16 for SSND), so the expected
				// total used for progress is 54 + data size.
				double totalByteCount = writer.BaseStream.Length + chunkSize;
				bool finish = false;
				int size = 0;
				float[] buffer = new float[1024*infoData.ChannelCount];
				int intSize = 0;
				while (!finish)
				{
					size = Decode(streamHandle, ref buffer);
					
					intSize = size / 4;
					// A short or empty read ends the loop after this block has been written.
					if (size < buffer.Length)
					{
						finish = true;
					}

					if (infoData.ChannelCount == 2)
					{
						for (int index = 0; index < intSize; index += 2)
						{
							if (infoData.Bit == 8)
							{
								double value = sbyte.MaxValue * LimitGain(buffer[index], _encodeGain);
								writer.Write((byte)(Math.Round(value, MidpointRounding.AwayFromZero)));
								
								value = sbyte.MaxValue * LimitGain(buffer[index + 1], _encodeGain);
								writer.Write((byte)(Math.Round(value, MidpointRounding.AwayFromZero)));
							}
							else if (infoData.Bit == 24)
							{
								// int.MaxValue / 256 is 8388607 in integer division, the 24-bit
								// peak; bytes 2, 1 and 0 of the little-endian value are written to
								// give big-endian 24-bit order.
								double value = (int.MaxValue / 256) * LimitGain(buffer[index], _encodeGain);
								byte[] intLeftBytes = BitConverter.GetBytes((Int64)Math.Round(value, MidpointRounding.AwayFromZero));
								
								value = (int.MaxValue / 256) * LimitGain(buffer[index + 1], _encodeGain);
								byte[] intRightBytes = BitConverter.GetBytes((Int64)Math.Round(value, MidpointRounding.AwayFromZero));
								
								writer.Write(intLeftBytes[2]);
								writer.Write(intLeftBytes[1]);
								writer.Write(intLeftBytes[0]);
								writer.Write(intRightBytes[2]);
								writer.Write(intRightBytes[1]);
								writer.Write(intRightBytes[0]);
							}
							else if (infoData.Bit == 32)
							{
								writer.Write(Utility.ConvertToBigEndian(LimitGain(buffer[index], _encodeGain)));
								writer.Write(Utility.ConvertToBigEndian(LimitGain(buffer[index + 1], _encodeGain)));
							}
							else
							{
								// ushort.MaxValue / 2 is 32767 in integer division, the same peak
								// as short.MaxValue in the mono branch.
								double value = ushort.MaxValue / 2 * LimitGain(buffer[index], _encodeGain);
								writer.Write(Utility.ConvertToBigEndian((short)Math.Round(value, MidpointRounding.AwayFromZero)));

								value = ushort.MaxValue / 2 * LimitGain(buffer[index + 1], _encodeGain);
								writer.Write(Utility.ConvertToBigEndian((short)Math.Round(value, MidpointRounding.AwayFromZero)));
							}
						}
					}
					else
					{
						for (int index = 0; index < intSize; index++)
						{
							if (infoData.Bit == 8)
							{
								double value = sbyte.MaxValue * LimitGain(buffer[index], _encodeGain);
								writer.Write((byte)(128 + Math.Round(value, MidpointRounding.AwayFromZero)));
							}
							else if (infoData.Bit == 24)
							{
								double value = (int.MaxValue / 256) * LimitGain(buffer[index], _encodeGain);
								byte[] intMonoBytes = BitConverter.GetBytes((Int64)Math.Round(value, MidpointRounding.AwayFromZero));
								
								writer.Write(intMonoBytes[2]);
								writer.Write(intMonoBytes[1]);
								writer.Write(intMonoBytes[0]);
							}
							else if (infoData.Bit == 32)
							{
								writer.Write(Utility.ConvertToBigEndian(LimitGain(buffer[index], _encodeGain)));
							}
							else
							{
								double value = short.MaxValue * LimitGain(buffer[index], _encodeGain);
								writer.Write(Utility.ConvertToBigEndian((short)Math.Round(value, MidpointRounding.AwayFromZero)));
							}
						}
					}

					// Progress is bytes written over the expected file size.
					_encodeWorker.ReportProgress((int)(writer.BaseStream.Length / totalByteCount * 100));

					if (_encodeWorker.CancellationPending)
					{
						// Returning here leaves the using block, so the writer closes the partial
						// file with its FORM size still 0.
						Bass.BASS_StreamFree(streamHandle);

						return false;
					}
				}

				// ファイルサイズをセット
				writer.Seek(4, SeekOrigin.Begin);
				// The FORM size counts everything after its own 8 bytes, so a 54 + 176400 =
				// 176454-byte file stores 176446.
				writer.Write(Utility.ConvertToBigEndian((int)(writer.BaseStream.Length - 8)));
			}

			FreeStreamHandle(streamHandle);

			return true;
		}

		private static bool EncodeMP3(string inputFile, string outputFile)
		{
			// The copy shortcut applies to an unchanged ".mp3"; anything else is decoded and
			// re-encoded through EncoderLAME.
			if (Path.GetExtension(inputFile).ToLower() == ".mp3" && _encodeGain == 1.0f && (_encodeEnvelopeData == null ||  !_encodeEnvelopeData.Where(x => x != 1.0f).Any()))
			{
				return CopyFile(inputFile, outputFile);
			}

			int streamHandle = GetDecodeStreamHandle(inputFile);
			if (streamHandle == 0)
			{
				return false;
			}

			DSPPROC dsp = null;
			if (GetChannelInfo(streamHandle).chans == 1)
			{
				dsp = new DSPPROC(EncodeGainMonoDSP);
			}
			else
			{
				dsp = new DSPPROC(EncodeGainStereoDSP);
			}

			Bass.BASS_ChannelSetDSP(streamHandle, dsp, IntPtr.Zero, 2);

			_encodeTotalSampleCount = Bass.BASS_ChannelGetLength(streamHandle) / ((Bass.BASS_ChannelGetInfo(streamHandle).chans) * 4);
			_encodedSampleCount = 0;
			EncoderLAME encoder = new EncoderLAME(streamHandle);
			// Tags read from the source go to the encoder so the output carries them.
			encoder.TAGs = GetTagInfo(inputFile);
			encoder.InputFile = null;
			encoder.OutputFile = outputFile;

			// Listed bitrates pass through unchanged; any other value, such as 0 or 200, falls
			// back to 128.
			switch (_encodeBitrate)
			{
				case 320:
					encoder.LAME_Bitrate = 320;
					break;
				case 256:
					encoder.LAME_Bitrate = 256;
					break;
				case 224:
					encoder.LAME_Bitrate = 224;
					break;
				case 192:
					encoder.LAME_Bitrate = 192;
					break;
				case 160:
					encoder.LAME_Bitrate = 160;
					break;
				case 144:
					encoder.LAME_Bitrate = 144;
					break;
				case 128:
					encoder.LAME_Bitrate = 128;
					break;
				case 112:
					encoder.LAME_Bitrate = 112;
					break;
				case 96:
					encoder.LAME_Bitrate = 96;
					break;
				case 64:
					encoder.LAME_Bitrate = 64;
					break;
				case 56:
					encoder.LAME_Bitrate = 56;
					break;
				case 48:
					encoder.LAME_Bitrate = 48;
					break;
				case 32:
					encoder.LAME_Bitrate = 32;
					break;
				default:
					encoder.LAME_Bitrate = 128;
					break;
			}
			encoder.LAME_Mode = EncoderLAME.LAMEMode.Default;
			encoder.LAME_Quality = EncoderLAME.LAMEQuality.Quality;

			if (!encoder.Start(null, IntPtr.Zero, false))
			{
				Bass.BASS_StreamFree(streamHandle);

				return false;
			}

			// Same pull loop, progress and cancel handling as EncodeWav.
			float[] buffer = new float[65536];
			while (Bass.BASS_ChannelIsActive(streamHandle) == BASSActive.BASS_ACTIVE_PLAYING)
			{
				int readSize = Bass.BASS_ChannelGetData(streamHandle, buffer, buffer.Length);

				_encodeWorker.ReportProgress((int)(_encodedSampleCount / _encodeTotalSampleCount * 100));

				if (_encodeWorker.CancellationPending)
				{
					encoder.Stop();
					Bass.BASS_StreamFree(streamHandle);

					return false;
				}
			}

			encoder.Stop();
			Bass.BASS_StreamFree(streamHandle);

			return true;
		}

		private static bool EncodeOgg(string inputFile, string outputFile)
		{
			// Same copy shortcut and decode-through-DSP setup as EncodeMP3, with EncoderOGG as the
			// target.
			if (Path.GetExtension(inputFile).ToLower() == ".ogg" && _encodeGain == 1.0f && (_encodeEnvelopeData == null ||  !_encodeEnvelopeData.Where(x => x != 1.0f).Any()))
			{
				return CopyFile(inputFile, outputFile);
			}

			int streamHandle = GetDecodeStreamHandle(inputFile);
			if (streamHandle == 0)
			{
				return false;
			}

			DSPPROC dsp = null;
			if (GetChannelInfo(streamHandle).chans == 1)
			{
				dsp = new DSPPROC(EncodeGainMonoDSP);
			}
			else
			{
				dsp = new DSPPROC(EncodeGainStereoDSP);
			}

			Bass.BASS_ChannelSetDSP(streamHandle, dsp, IntPtr.Zero, 2);

			_encodeTotalSampleCount = Bass.BASS_ChannelGetLength(streamHandle) / ((Bass.BASS_ChannelGetInfo(streamHandle).chans) * 4);
			_encodedSampleCount = 0;
			EncoderOGG encoder = new EncoderOGG(streamHandle);
			encoder.TAGs = GetTagInfo(inputFile);
			encoder.InputFile = null;
			encoder.OutputFile = outputFile;

			// Same bitrate table as EncodeMP3, with 128 for any value not listed.
			switch (_encodeBitrate)
			{
				case 320:
					encoder.OGG_Bitrate = 320;
					break;
				case 256:
					encoder.OGG_Bitrate = 256;
					break;
				case 224:
					encoder.OGG_Bitrate = 224;
					break;
				case 192:
					encoder.OGG_Bitrate = 192;
					break;
				case 160:
					encoder.OGG_Bitrate = 160;
					break;
				case 144:
					encoder.OGG_Bitrate = 144;
					break;
				case 128:
					encoder.OGG_Bitrate = 128;
					break;
				case 112:
					encoder.OGG_Bitrate = 112;
					break;
				case 96:
					encoder.OGG_Bitrate = 96;
					break;
				case 64:
					encoder.OGG_Bitrate = 64;
					break;
				case 56:
					encoder.OGG_Bitrate = 56;
					break;
				case 48:
					encoder.OGG_Bitrate = 48;
					break;
				case 32:
					encoder.OGG_Bitrate = 32;
					break;
				default:
					encoder.OGG_Bitrate = 128;
					break;
			}
			encoder.OGG_UseQualityMode = true;

			if (!encoder.Start(null, IntPtr.Zero, false))
			{
				Bass.BASS_StreamFree(streamHandle);

				return false;
			}

			float[] buffer = new float[65536];
			while (Bass.BASS_ChannelIsActive(streamHandle) == BASSActive.BASS_ACTIVE_PLAYING)
			{
				int readSize = Bass.BASS_ChannelGetData(streamHandle, buffer, buffer.Length);

				_encodeWorker.ReportProgress((int)(_encodedSampleCount / _encodeTotalSampleCount * 100));

				if (_encodeWorker.CancellationPending)
				{
					encoder.Stop();
					Bass.BASS_StreamFree(streamHandle);

					return false;
				}
			}

			encoder.Stop();
			Bass.BASS_StreamFree(streamHandle);

			return true;
		}

		private static bool EncodeWMA(string inputFile, string outputFile)
		{
			// Same flow as EncodeMP3 with EncoderWMA; DoWork sends WMA jobs here without checking
			// an encoder flag.
			if (Path.GetExtension(inputFile).ToLower() == ".wma" && _encodeGain == 1.0f && (_encodeEnvelopeData == null || !_encodeEnvelopeData.Where(x => x != 1.0f).Any()))
			{
				return CopyFile(inputFile, outputFile);
			}

			int streamHandle = GetDecodeStreamHandle(inputFile);
			if (streamHandle == 0)
			{
				return false;
			}

			DSPPROC dsp = null;
			if (GetChannelInfo(streamHandle).chans == 1)
			{
				dsp = new DSPPROC(EncodeGainMonoDSP);
			}
			else
			{
				dsp = new DSPPROC(EncodeGainStereoDSP);
			}

			Bass.BASS_ChannelSetDSP(streamHandle, dsp, IntPtr.Zero, 2);

			_encodeTotalSampleCount = Bass.BASS_ChannelGetLength(streamHandle) / ((Bass.BASS_ChannelGetInfo(streamHandle).chans) * 4);
			_encodedSampleCount = 0;
			EncoderWMA encoder = new EncoderWMA(streamHandle);
			encoder.TAGs = GetTagInfo(inputFile);
			encoder.InputFile = null;
			encoder.OutputFile = outputFile;

			// Same bitrate table, with 128 for any value not listed.
			switch (_encodeBitrate)
			{
				case 320:
					encoder.WMA_Bitrate = 320;
					break;
				case 256:
					encoder.WMA_Bitrate = 256;
					break;
				case 224:
					encoder.WMA_Bitrate = 224;
					break;
				case 192:
					encoder.WMA_Bitrate = 192;
					break;
				case 160:
					encoder.WMA_Bitrate = 160;
					break;
				case 144:
					encoder.WMA_Bitrate = 144;
					break;
				case 128:
					encoder.WMA_Bitrate = 128;
					break;
				case 112:
					encoder.WMA_Bitrate = 112;
					break;
				case 96:
					encoder.WMA_Bitrate = 96;
					break;
				case 64:
					encoder.WMA_Bitrate = 64;
					break;
				case 56:
					encoder.WMA_Bitrate = 56;
					break;
				case 48:
					encoder.WMA_Bitrate = 48;
					break;
				case 32:
					encoder.WMA_Bitrate = 32;
					break;
				default:
					encoder.WMA_Bitrate = 128;
					break;
			}

			if (!encoder.Start(null, IntPtr.Zero, false))
			{
				Bass.BASS_StreamFree(streamHandle);

				return false;
			}

			float[] buffer = new float[65536];
			while (Bass.BASS_ChannelIsActive(streamHandle) == BASSActive.BASS_ACTIVE_PLAYING)
			{
				int readSize = Bass.BASS_ChannelGetData(streamHandle, buffer, buffer.Length);

				_encodeWorker.ReportProgress((int)(_encodedSampleCount / _encodeTotalSampleCount * 100));

				if (_encodeWorker.CancellationPending)
				{
					encoder.Stop();
					Bass.BASS_StreamFree(streamHandle);

					return false;
				}
			}

			encoder.Stop();
			Bass.BASS_StreamFree(streamHandle);

			return true;
		}
		
		private static bool EncodeAAC(string inputFile, string outputFile)
		{
			// Same flow as EncodeMP3 with EncoderNeroAAC, and with ".m4a" as the extension that
			// allows a plain copy.
			if (Path.GetExtension(inputFile).ToLower() == ".m4a" && _encodeGain == 1.0f && (_encodeEnvelopeData == null || !_encodeEnvelopeData.Where(x => x != 1.0f).Any()))
			{
				return CopyFile(inputFile, outputFile);
			}

			int streamHandle = GetDecodeStreamHandle(inputFile);
			if (streamHandle == 0)
			{
				return false;
			}

			DSPPROC dsp = null;
			if (GetChannelInfo(streamHandle).chans == 1)
			{
				dsp = new DSPPROC(EncodeGainMonoDSP);
			}
			else
			{
				dsp = new DSPPROC(EncodeGainStereoDSP);
			}

			Bass.BASS_ChannelSetDSP(streamHandle, dsp, IntPtr.Zero, 2);

			_encodeTotalSampleCount = Bass.BASS_ChannelGetLength(streamHandle) / ((Bass.BASS_ChannelGetInfo(streamHandle).chans) * 4);
			_encodedSampleCount = 0;
			EncoderNeroAAC encoder = new EncoderNeroAAC(streamHandle);
			encoder.TAGs = GetTagInfo(inputFile);
			encoder.InputFile = null;
			encoder.OutputFile = outputFile;

			// Same bitrate table, with 128 for any value not listed.
			switch (_encodeBitrate)
			{
				case 320:
					encoder.NERO_Bitrate = 320;
					break;
				case 256:
					encoder.NERO_Bitrate = 256;
					break;
				case 224:
					encoder.NERO_Bitrate = 224;
					break;
				case 192:
					encoder.NERO_Bitrate = 192;
					break;
				case 160:
					encoder.NERO_Bitrate = 160;
					break;
				case 144:
					encoder.NERO_Bitrate = 144;
					break;
				case 128:
					encoder.NERO_Bitrate = 128;
					break;
				case 112:
					encoder.NERO_Bitrate = 112;
					break;
				case 96:
					encoder.NERO_Bitrate = 96;
					break;
				case 64:
					encoder.NERO_Bitrate = 64;
					break;
				case 56:
					encoder.NERO_Bitrate = 56;
					break;
				case 48:
					encoder.NERO_Bitrate = 48;
					break;
				case 32:
					encoder.NERO_Bitrate = 32;
					break;
				default:
					encoder.NERO_Bitrate = 128;
					break;
			}

			if (!encoder.Start(null, IntPtr.Zero, false))
			{
				Bass.BASS_StreamFree(streamHandle);

				return false;
			}

			float[] buffer = new float[65536];
			while(Bass.BASS_ChannelIsActive(streamHandle) == BASSActive.BASS_ACTIVE_PLAYING)
			{
				int readSize = Bass.BASS_ChannelGetData(streamHandle, buffer, buffer.Length);

				_encodeWorker.ReportProgress((int)(_encodedSampleCount / _encodeTotalSampleCount * 100));

				if (_encodeWorker.CancellationPending)
				{
					encoder.Stop();
					Bass.BASS_StreamFree(streamHandle);

					return false;
				}
			}

			encoder.Stop();
			Bass.BASS_StreamFree(streamHandle);

			return true;
		}

		private static void _encodeWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			string extention = string.Empty;
			EncodeFormat encodeExtention = EncodeFormat.AUTO;
			// The output path without an extension is the directory plus the input file name with
			// its extension removed, e.g. "dir\song".
			_encodeOutputFile = Path.Combine(_encodeOutputDirectory, Path.ChangeExtension(Path.GetFileName(_encodeInputFile), null));

			// エンコードフォーマットチェック＆エンコードフォーマットの有無
			switch (_encodeFormat)
			{
				case EncodeFormat.WAV:
					extention = ".wav";
					encodeExtention = EncodeFormat.WAV;
					break;
				case EncodeFormat.AIF:
					extention = ".aif";
					encodeExtention = EncodeFormat.AIF;
					break;
				// MP3, OGG and AAC fall back to WAV when their encoder was not found; WMA and the
				// PCM formats are used as asked.
				case EncodeFormat.MP3:
					if (_lameExists)
					{
						extention = ".mp3";
						encodeExtention = EncodeFormat.MP3;
					}
					else
					{
						extention = ".wav";
						encodeExtention = EncodeFormat.WAV;
					}
					break;
				case EncodeFormat.OGG:
					if (_oggExists)
					{
						extention = ".ogg";
						encodeExtention = EncodeFormat.OGG;
					}
					else
					{
						extention = ".wav";
						encodeExtention = EncodeFormat.WAV;
					}
					break;
				case EncodeFormat.WMA:
					extention = ".wma";
					encodeExtention = EncodeFormat.WMA;
					break;
				case EncodeFormat.AAC:
					if (_aacExists)
					{
						extention = ".m4a";
						encodeExtention = EncodeFormat.AAC;
					}
					else
					{
						extention = ".wav";
						encodeExtention = EncodeFormat.WAV;
					}
					break;
				case EncodeFormat.AUTO:
					// マルチエンコードのため、拡張子とビットレートをそろえる
					var ext = Path.GetExtension(_encodeInputFile).ToLower();
					if(ext == ".mp3" && _lameExists)
					{
						extention = ext;
						encodeExtention = EncodeFormat.MP3;

						// TAG情報取得
						var info = new TAG_INFO(_encodeInputFile);
						_encodeBitrate = info.bitrate;
					}
					else if(ext == ".ogg" && _oggExists)
					{
						extention = ext;
						encodeExtention = EncodeFormat.OGG;

						// TAG情報取得
						var info = new TAG_INFO(_encodeInputFile);
						_encodeBitrate = info.bitrate;
					}
					else if(ext == ".wma")
					{
						extention = ext;
						encodeExtention = EncodeFormat.WMA;

						// TAG情報取得
						var info = new TAG_INFO(_encodeInputFile);
						_encodeBitrate = info.bitrate;
					}
					else if(ext == ".m4a" && _aacExists)
					{
						extention = ext;
						encodeExtention = EncodeFormat.AAC;

						// TAG情報取得
						var info = new TAG_INFO(_encodeInputFile);
						_encodeBitrate = info.bitrate;
					}
					else if (ext == ".aif" || ext == ".aiff")
					{
						extention = ext;
						encodeExtention = EncodeFormat.AIF;
					}
					else
					{
						extention = ".wav";
						encodeExtention = EncodeFormat.WAV;
					}
					break;
			}

			// エンコード済みファイルが存在しているときは番号をつける
			if (!_encodeOverwrite)
			{
				// Without overwrite, a taken name gets "(1)", "(2)", … until one is free: when
				// song.wav and song(1).wav exist, the output is song(2).wav.
				if (File.Exists(_encodeOutputFile + extention))
				{
					decimal index = 1;
					string temp = _encodeOutputFile + "(" + index.ToString() + ")";

					while (File.Exists(temp + extention))
					{
						index++;
						temp = _encodeOutputFile + "(" + index.ToString() + ")";
					}

					_encodeOutputFile = temp;
				}
			}
			_encodeOutputFile += extention;

			// ソースと出力ファイル名が同じ場合は処理しない
			if (string.Compare(_encodeInputFile, _encodeOutputFile, true) == 0)
			{
				// A case-insensitive comparison of the full paths stops a job from writing over
				// its source, as in AUTO on dir\x.mp3 with output directory dir and overwrite on;
				// the message box is shown from the worker thread.
				e.Result = false;
				System.Windows.MessageBox.Show("Cannot overwrite source file." + Environment.NewLine + "Source: " + _encodeInputFile, "Overwrite Error", MessageBoxButton.OK);
				return;
			}

			// フォーマットに従って切り分け
			switch (encodeExtention)
			{
				case EncodeFormat.AIF:
					// Each Encode* returns false on failure or cancel, and that value becomes the
					// worker's Result.
					e.Result = EncodeAIF(_encodeInputFile, _encodeOutputFile);
					break;
				case EncodeFormat.MP3:
					e.Result = EncodeMP3(_encodeInputFile, _encodeOutputFile);
					break;
				case EncodeFormat.OGG:
					e.Result = EncodeOgg(_encodeInputFile, _encodeOutputFile);
					break;
				case EncodeFormat.WMA:
					e.Result = EncodeWMA(_encodeInputFile, _encodeOutputFile);
					break;
				case EncodeFormat.AAC:
					e.Result = EncodeAAC(_encodeInputFile, _encodeOutputFile);
					break;
				default:
					e.Result = EncodeWav(_encodeInputFile, _encodeOutputFile);
					break;
			}

			if (_encodeWorker.CancellationPending)
			{
				// Cancel is set only after the encoder has returned, which marks the run as
				// cancelled for RunWorkerCompleted.
				e.Cancel = true;
			}
		}

		private static void _encodeWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
		{
			// The worker raises ProgressChanged through the context captured by RunWorkerAsync, so
			// it runs on the UI thread when Encode was called from there.
			if (DecodeProgress != null)
			{
				DecodeProgress(e.ProgressPercentage);
			}
		}

		private static void _encodeWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
		{
			// A cancelled job raises no completion event; a job that threw reports false, any other
			// end reports the Result the encoder set.
			if (!e.Cancelled)
			{
				if (DecodeComplete != null)
				{
					DecodeComplete(e.Error == null && (bool)e.Result);
				}
			}
		}

		// 再生終了時の処理(BASS_SYNC_ENDが動作しない場合が度々あるので、強制的に再生終了させます)
		static void _reachEndTimer_Tick(object sender, EventArgs e)
		{
			// While the watched channel plays, it is stopped once its position passes _endBytes;
			// the wait for the stop and the 100 ms pause below block the UI thread that runs this
			// timer.
			if (Bass.BASS_ChannelIsActive(_reachHandle) == BASSActive.BASS_ACTIVE_PLAYING)
			{
				if (Bass.BASS_ChannelGetPosition(_reachHandle) > _endBytes)
				{
					Bass.BASS_ChannelStop(_reachHandle);

					// 再生終了を待つ
					BASSActive result;
					while (true)
					{
						result = Bass.BASS_ChannelIsActive(_reachHandle);

						if (result == BASSActive.BASS_ACTIVE_STOPPED)
						{
							break;
						}

						System.Threading.Thread.Sleep(200);
					}

					// HACK: 即時Freeすると残留音がなくなる場合あるため暫定対応として一呼吸おく
					System.Threading.Thread.Sleep(100);
					
					FreeStreamHandle(_reachHandle);
					// With _reachHandle at 0, the next tick finds nothing playing and takes the
					// branch that stops the timer.
					_reachHandle = 0;

					if (PlayEnd != null)
					{
						PlayEnd(null, null);
					}
				}
			}
			else
			{
				// いつの間にか止まっていたら終了
				_reachEndTimer.Stop();
				// Any state other than playing, paused included, ends the watch and clears the
				// handle.
				_reachHandle = 0;
			}
		}
	}
}
