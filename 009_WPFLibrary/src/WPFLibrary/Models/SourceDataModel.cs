/*
 * Holds an audio file's metadata, a per-column peak summary, gain and envelope edits, the play
 * region and the playback position, and renders them into a WaveWidth by WaveHeight byte array of
 * palette indices. OpenAudioFile either restores state from a binary cache file or takes a decode
 * stream handle and queues the model on WorkerManager, whose timer hands queued models to five
 * BackgroundWorkers. A worker decodes block by block into max/min pairs and a source RMS; its
 * completion handler then recomputes RMS, writes the cache and redraws. The gain, region and
 * position setters and the bulk envelope setter redraw through CreateWaveColorBuffer, which
 * rebuilds the whole array and raises WaveColorBuffer. Config maps colours to one-byte indices.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;
using Un4seen.Bass;
using WpfLibrary.Components;
using WaveConfig = WpfLibrary.UserControls.WaveControl.Config;

namespace WpfLibrary.Models
{
    public class SourceDataModel : ModelBase
    {
        public delegate void FileOpenCompleteHander(SourceDataModel sender);

        public delegate void FileOpenCanceledHander(SourceDataModel sender);

        public delegate void FileOpenProgressHander(SourceDataModel sender, int progress);

        public delegate void FileOpenBeginHander(SourceDataModel sender);

        public delegate void EnvelopeChangedHander(SourceDataModel model, float[] oldEnvelopeData, float[] newEnvelopeData);

        public delegate void RegionChangedHander(SourceDataModel model, long oldStartSample, long oldEndSample, long newStartSample, long newEndSample);

        /// <summary>
        /// FileOpenComplete is raised on the caller's thread when the cache is used and from
        /// RunWorkerCompleted after decoding; FileOpenBegin and FileOpenCanceled are raised inside
        /// DoWork on the worker thread, and FileOpenProgressChanged from the worker's
        /// ProgressChanged handler.
        /// </summary>
        public event FileOpenCompleteHander FileOpenComplete;

        public event FileOpenCanceledHander FileOpenCanceled;

        public event FileOpenProgressHander FileOpenProgressChanged;

        public event FileOpenBeginHander FileOpenBegin;

        public event EnvelopeChangedHander EnvelopeChanged;

        public event RegionChangedHander RegionChanged;

        public SourceDataModel Model
        {
            get
            {
                return this;
            }
        }

        #region Information

        private string _filename = string.Empty;
        public string Filename { get { return _filename; } }

        private long _filesize = 0;
        public long FileSize { get { return _filesize; } }

        private DateTime _filedate = DateTime.MinValue;
        public DateTime FileDate { get { return _filedate; } }

        /// <summary>
        /// Shows only the file name part of _filename, prefixed with "[R] " while the model is
        /// marked as reference; the IsReference setter raises this property's change because the
        /// text depends on that flag.
        /// </summary>
        public string FilenameNoDirectory
        {
            get
            {
                if (_isReference)
                {
                    return "[R] " + Path.GetFileName(_filename);
                }
                else
                {
                    return Path.GetFileName(_filename);
                }
            }
        }

        private double _length = 0;
        public double Length { get { return _length; } }

        private string _lengthText = "---";
        public string LengthText { get { return _lengthText; } }

        private int _bit = 0;
        public int Bit { get { return _bit; } }

        private int _rate = 0;
        public int Rate { get { return _rate; } }

        private int _channelCount = 0;
        public int ChannelCount { get { return _channelCount; } }

        /// <summary>
        /// Any channel count other than one or two, including the zero held before a file has been
        /// read, shows as "---".
        /// </summary>
        public string ChannelText
        {
            get
            {
                if (_channelCount == 1)
                {
                    return "Mono";
                }
                else if (_channelCount == 2)
                {
                    return "Stereo";
                }
                else
                {
                    return "---";
                }
            }
        }

        private long _sampleCount = 0;
        public long SampleCount { get { return _sampleCount; } }

        /// <summary>
        /// _sourceRMSRatio is the linear RMS of the decoded file with no edits, counting only
        /// non-silent samples; _powerPerRMS is the peak total from GetrPowerPerRMS divided by it,
        /// and UpdateRMS uses both to estimate _rmsRatio after gain and envelope edits.
        /// </summary>
        private float _sourceRMSRatio = 1.0f;
        private float _rmsRatio = 0.0f;
        private float _powerPerRMS = 0.0f;
        public float RMSRatio
        {
            get
            {
                return _rmsRatio;
            }
            // The meter colour comes from twice the ratio, so a ratio of 0.5 already reaches full
            // red in GetRMSColor; the first of the brush's two stops is recoloured and moved to
            // the middle, and the brush is drawn half transparent. Only the RMSText change is
            // raised here.
            set
            {
                _rmsRatio = value;
                _rmsText = Utility.GetDecibel(_rmsRatio).ToString("0.00 dB");
                _rmsColorBrush.GradientStops[0].Color = GetRMSColor(_rmsRatio*2.0f);
                _rmsColorBrush.GradientStops[0].Offset = 0.5;
                _rmsColorBrush.Opacity = 0.5;
                OnPropertyChanged("RMSText");
            }
        }
        
        private string _rmsText = "0.00 dB";
        public string RMSText { get { return _rmsText; } }

        #endregion

        #region Gain

        private float _gain = 0.0f;
        public float Gain 
        { 
            get 
            { 
                return _gain; 
            } 
            set
            {
                // Anything below -96 dB is pinned to -96 with a linear ratio of 0; every drawn
                // height is multiplied by that ratio, so each column's max and min rows coincide
                // and no wave pixels are filled.
                if (value != -96.0f && value < -96.0f)
                {
                    _gain = -96.0f;
                    _gainRatio = 0.0f;
                    _gainText = _gain.ToString("0.00 dB");

                    OnPropertyChanged("Gain");
                    OnPropertyChanged("GainText");
                    CreateWaveColorBuffer();
                }
                else if (_gain != value)
                {
                    // The gain text switches to the peak-over colour once the gain exceeds
                    // _maxGain, the headroom in dB before the loudest enveloped peak reaches 1.0;
                    // a peak of 0.5 gives a _maxGain of about 6.02, so a gain of 7 dB shows in red
                    // with the default colours.
                    _gain = value;
                    if (_gain <= _maxGain && _gainTextBrush.Color != Config.GainTextColorNomal)
                    {
                        _gainTextBrush.Color = Config.GainTextColorNomal;
                    }
                    else if (_gain > _maxGain && _gainTextBrush.Color != Config.GainTextColorPeakOver)
                    {
                        _gainTextBrush.Color = Config.GainTextColorPeakOver;
                    }

                    // The linear ratio has to be updated before UpdateRMS and
                    // CreateWaveColorBuffer, because both multiply every peak by _gainRatio.
                    _gainRatio = Utility.GetGain(_gain);
                    GainText = _gain.ToString("0.00 dB");
                    UpdateRMS();
                    CreateWaveColorBuffer();

                    OnPropertyChanged("Gain");
                }
            }
        }

        private string _gainText = "0.00 dB";
        public string GainText
        {
            get
            {
                return _gainText;
            }
            set
            {
                _gainText = value;
                OnPropertyChanged("GainText");
            }
        }

        private float _gainRatio = 1.0f;
        public float GainRatio { get { return _gainRatio; } }

        private float _maxGain = 0.0f;
        public float MaxGain { get { return _maxGain; } }

        /// <summary>
        /// Recoloured in place by Gain and UpdateRMS rather than replaced, so anything bound to
        /// this brush sees the new colour without a property notification.
        /// </summary>
        private SolidColorBrush _gainTextBrush = new SolidColorBrush(Colors.Black);
        public SolidColorBrush GainTextBrush
        {
            get
            {
                return _gainTextBrush;
            }
        }

        /// <summary>
        /// Recoloured in place by the IsReference setter, the same way as the gain text brush.
        /// </summary>
        private SolidColorBrush _textBrush = new SolidColorBrush(Config.TextColorNomal);
        public SolidColorBrush TextBrush
        {
            get
            {
                return _textBrush;
            }
        }

        #endregion

        #region Stream

        /// <summary>
        /// Zero means no stream. The decode worker frees the handle when it finishes or is
        /// cancelled but leaves this field as it was, and while playing the region setters pass new
        /// bounds to the stream in this field.
        /// </summary>
        private int _streamHandle = 0;
        public int StreamHandle
        {
            get
            {
                return _streamHandle;
            }
            set
            {
                _streamHandle = value;
            }
        }

        /// <summary>
        /// Set false when a worker starts and true only after the new peak lists are in place, or
        /// after a cache load succeeds; PlayStartSample uses it to decide whether a start past the
        /// end is parked for later.
        /// </summary>
        private bool _hasDecodedData = false;
        public bool HasDecodedData { get { return _hasDecodedData; } }

        #endregion

        #region Status

        private bool _isPlaying = false;
        public bool IsPlaying
        {
            get
            {
                return _isPlaying;
            }
            set
            {
                if (_isPlaying != value)
                {
                    _isPlaying = value;
                    OnPropertyChanged("IsPlaying");
                }
            }
        }

        private bool _isReference = false;
        public bool IsReference
        {
            get
            {
                return _isReference;
            }
            set
            {
                if (_isReference != value)
                {
                    _isReference = value;
                    OnPropertyChanged("IsReference");
                    OnPropertyChanged("FilenameNoDirectory");

                    if (_isReference)
                    {
                        _textBrush.Color = Config.TextColorReference;
                    }
                    else
                    {
                        _textBrush.Color = Config.TextColorNomal;
                    }
                }
            }
        }

        /// <summary>
        /// _reserveStartSample holds a start position requested before the sample count is known,
        /// with -1 meaning none; the cache path and the decode completion handler apply it through
        /// PlayStartSample once data exists.
        /// </summary>
        private long _reserveStartSample = -1;
        private long _playStartSample = 0;
        public long PlayStartSample
        {
            get
            {
                return _playStartSample;
            }
            set
            {
                // The checks run in order: negatives become 0, a value past the end is parked in
                // _reserveStartSample while nothing is decoded and otherwise clamped to the sample
                // count, and a value inside the file but after the region end is pulled back to
                // the end. With 1000 samples and the end at 800, a request for 900 becomes 800 and
                // -5 becomes 0.
                if (value < 0)
                {
                    value = 0;
                }
                else if (value > _sampleCount)
                {
                    if (_sampleCount == 0 || _hasDecodedData == false)
                    {
                        _reserveStartSample = value;
                        return;
                    }
                    else
                    {
                        value = _sampleCount;
                    }
                }
                else if (value > _playEndSample)
                {
                    value = _playEndSample;
                }

                if (_playStartSample != value)
                {
                    _playStartSample = value;
                    // Times are sample index over rate; at 44100 Hz, sample 88200 is 2.0 seconds.
                    _playStartSecond = (double)_playStartSample / (double)_rate;
                    _playStartText = Utility.GetTimeString((double)_playStartSample / (double)_rate);
                    OnPropertyChanged("PlayStartText");

                    // A sample maps to its waveform column by integer division by _compressRate,
                    // clamped to the last column; with _compressRate 440, sample 100000 lands in
                    // column 227. The buffer is rebuilt only when the column changes, so moves
                    // within one column do not redraw.
                    int _playStartPixel1 = (int)(_playStartSample / _compressRate);
                    if (_playStartPixel1 > WaveConfig.WaveWidth - 1)
                    {
                        _playStartPixel1 = WaveConfig.WaveWidth - 1;
                    }
                    if (_playStartPixel != _playStartPixel1)
                    {
                        _playStartPixel = _playStartPixel1;
                        CreateWaveColorBuffer();
                    }

                    // While playing, the new bound is also passed to BassEngine for the stream in
                    // _streamHandle.
                    if (_isPlaying)
                    {
                        BassEngine.SetStartSamplePosition(_streamHandle, _playStartSample);
                    }
                }
            }
        }

        private double _playStartSecond = 0.0;
        public double PlayStartSecond { get { return _playStartSecond; } }

        private string _playStartText = "0:00.0";
        public string PlayStartText { get { return _playStartText; } }

        private int _playStartPixel = 0;
        public int PlayStartPixel { get { return _playStartPixel; } }

        private long _playEndSample = 0;
        public long PlayEndSample
        {
            get
            {
                return _playEndSample;
            }
            set
            {
                // Any value outside 0 to the sample count, such as -1, is taken as the end of the
                // file; a value before the current start is raised to the start, so an end before
                // the start is not stored through this setter.
                if (value < 0 || value > _sampleCount)
                {
                    value = _sampleCount;
                }
                else if (value < _playStartSample)
                {
                    value = _playStartSample;
                }

                if (_playEndSample != value)
                {
                    _playEndSample = value;
                    _playEndSecond = (double)_playEndSample / (double)_rate;
                    _playEndText = Utility.GetTimeString((double)_playEndSample / (double)_rate);
                    OnPropertyChanged("PlayEndText");

                    // Same column mapping and redraw rule as the start bound.
                    int _playEndPixel1 = (int)(_playEndSample / _compressRate);
                    if (_playEndPixel1 > WaveConfig.WaveWidth - 1)
                    {
                        _playEndPixel1 = WaveConfig.WaveWidth - 1;
                    }
                    if (_playEndPixel != _playEndPixel1)
                    {
                        _playEndPixel = _playEndPixel1;
                        CreateWaveColorBuffer();
                    }

                    if (_isPlaying)
                    {
                        BassEngine.SetEndSamplePosition(_streamHandle, _playEndSample);
                    }
                }
            }
        }

        private double _playEndSecond = 0.0;
        public double PlayEndSecond { get { return _playEndSecond; } }

        private string _playEndText = "0:00.0";
        public string PlayEndText { get { return _playEndText; } }

        private int _playEndPixel = WaveConfig.WaveWidth - 1;
        public int PlayEndPixel { get { return _playEndPixel; } }

        private long _currentPostionSample = -1;
        public long CurrentPositionSample 
        {
            get
            {
                return _currentPostionSample;
            }
            set
            {
                // A negative value hides the position: all three position fields go to -1, and the
                // buffer is redrawn only on the first such call, while a bar could still have been
                // visible. Values past the end are clamped to the sample count.
                if (value < 0)
                {
                    if (_currentPostionSample >= 0)
                    {
                        _currentPostionSample = -1;
                        _currentSecond = -1;
                        _currentPixelIndex = -1;
                        CreateWaveColorBuffer();
                    }
                }
                else
                {
                    if (value > _sampleCount)
                    {
                        value = _sampleCount;
                    }

                    if (_currentPostionSample != value)
                    {
                        _currentPostionSample = value;
                        _currentSecond = (double)_currentPostionSample / (double)_rate;

                        // This column index places the vertical position bar in
                        // CreateWaveColorBuffer, which draws it only while _isPlaying is true.
                        int currentPixelIndex1 = (int)(_currentPostionSample / _compressRate);
                        if (currentPixelIndex1 > WaveConfig.WaveWidth - 1)
                        {
                            currentPixelIndex1 = WaveConfig.WaveWidth - 1;
                        }
                        if (_currentPixelIndex != currentPixelIndex1)
                        {
                            _currentPixelIndex = currentPixelIndex1;
                            CreateWaveColorBuffer();
                        }
                    }
                }
            }
        }

        private double _currentSecond = -1;
        public double CurrentSecond { get { return _currentSecond; } }

        #endregion

        #region Wave Drawing

        /// <summary>
        /// Starts with two white stops; the RMSRatio setter recolours stop 0 and Reload resets it
        /// to white while the file is reopened.
        /// </summary>
        private LinearGradientBrush _rmsColorBrush = new LinearGradientBrush(Colors.White, Colors.White, 0.0);
        public LinearGradientBrush RMSColorBrush
        {
            get
            {
                return _rmsColorBrush;
            }
        }

        /// <summary>
        /// Row-major palette indices, index = row × WaveWidth + column, null until the first draw.
        /// Each redraw allocates a new array, so a holder of the old reference keeps the old image
        /// until it reads the property again.
        /// </summary>
        private byte[] _waveColorBuffer = null;
        public byte[] WaveColorBuffer { get { return _waveColorBuffer; } }

        /// <summary>
        /// -1 means no decode is running; workers report percentages here and the completion
        /// handler puts it back to -1.
        /// </summary>
        private int _progress = -1;
        public int Progress
        {
            get
            {
                return _progress;
            }
            set
            {
                if (_progress != value)
                {
                    _progress = value;
                    OnPropertyChanged("Progress");
                }
            }
        }

        /// <summary>
        /// Samples per waveform column; stays 1 until a worker or a cache load sets it.
        /// </summary>
        private int _compressRate = 1;
        public int CompressRate { get { return _compressRate; } }

        /// <summary>
        /// One linear gain per column, starting at 1.0, which leaves the wave unchanged. The length
        /// is fixed at WaveWidth and the array is only ever written in place, never replaced, so
        /// references handed out stay current.
        /// </summary>
        private float[] _envelopeData = Enumerable.Repeat(1.0f, WaveConfig.WaveWidth).ToArray();
        public float[] EnvelopeData
        {
            get
            {
                return _envelopeData;
            }
        }

        /// <summary>
        /// Returns, per column, the largest absolute raw peak without gain or envelope, taking the
        /// louder channel for stereo. The length is the number of summarised columns capped at
        /// WaveWidth, so the result is empty before decoding.
        /// </summary>
        public float[] MaxData
        {
            get
            {
                int count = _valuesLeft.Count;
                if (count > WaveConfig.WaveWidth)
                {
                    count = WaveConfig.WaveWidth;
                }

                var results = new float[count];
                if (_channelCount == 1)
                {
                    for (int i = 0; i < count; i++)
                    {
                        results[i] = Math.Max(_valuesLeft[i].MaxValue, Math.Abs(_valuesLeft[i].MinValue));
                    }
                }
                else
                {
                    for (int i = 0; i < count; i++)
                    {
                        results[i] = Math.Max(
                            Math.Max(_valuesLeft[i].MaxValue, Math.Abs(_valuesLeft[i].MinValue)),
                            Math.Max(_valuesRight[i].MaxValue, Math.Abs(_valuesRight[i].MinValue))
                            );
                    }
                }
                return results;
            }
        }
        #endregion

        #region Edit

        bool _isEdited = false;
        public bool IsEdited
        {
            get
            {
                return _isEdited;
            }
            set
            {
                if (_isEdited != value)
                {
                    _isEdited = value;
                    OnPropertyChanged("IsEdited");
                }
            }
        }        
        #endregion

        /// <summary>
        /// Per-column peak pairs for the left (or only) channel and for the right channel; the
        /// right list stays empty for mono, and stereo code expects it to have as many entries as
        /// the left.
        /// </summary>
        private List<MaxMinValue> _valuesLeft = new List<MaxMinValue>();
        private List<MaxMinValue> _valuesRight = new List<MaxMinValue>();
        /// <summary>
        /// Column of the playback position, -1 while hidden.
        /// </summary>
        private int _currentPixelIndex = -1;

        /// <summary>
        /// Empties both lists and then drops them, leaving the fields null; MaxData,
        /// GetrPowerPerRMS, UpdateRMS, CreateWaveColorBuffer, the cache code and the decode worker
        /// all dereference these fields, so lists have to be assigned again before any of them
        /// runs.
        /// </summary>
        public void ClearData()
        {
            _valuesLeft.Clear();
            _valuesRight.Clear();
            _valuesLeft = null;
            _valuesRight = null;
        }

        /// <summary>
        /// Maps a level onto a blue, green, yellow, red ramp: below 0.25 blue is full and green
        /// rises, from 0.25 to 0.5 blue falls, from 0.5 to 0.75 red rises, and above 0.75 green
        /// falls. 1.0 or more is pure red and below 0.001 pure blue; 0.6 gives red 102, green 255,
        /// blue 0.
        /// </summary>
        Color GetRMSColor(float rms)
        {
            if (rms >= 1.0f)
            {
                return Color.FromArgb(255, 255, 0, 0);
            }
            else if (rms < 0.001)
            {
                return Color.FromArgb(255, 0, 0, 255);
            }
            else
            {
                byte r, g, b;
                if (rms > 0.75)
                {
                    r = 255;
                }
                else if (rms < 0.5)
                {
                    r = 0;
                }
                else
                {
                    r = (byte)(255 * ((rms - 0.5) / 0.25));
                }

                if (rms < 0.25)
                {
                    g = (byte)(1020.0 * rms);
                }
                else if (rms > 0.75)
                {
                    g = (byte)(-1020.0 * rms + 1020.0);
                }
                else
                {
                    g = 255;
                }

                if (rms > 0.5)
                {
                    b = 0;
                }
                else if (rms < 0.25)
                {
                    b = 255;
                }
                else
                {
                    b = (byte)(-1020.0 * rms + 510.0);
                }

                return Color.FromArgb(255, r, g, b);
            }
        }

        /// <summary>
        /// Sums max plus absolute min over the summarised columns of both channels, the same peak
        /// measure UpdateRMS weights by gain, and divides by the unedited RMS s. With all envelopes
        /// at 1 and gain ratio g, UpdateRMS then yields s + (g − 1)·P / (P / s) = s·g, so this has
        /// to run after _sourceRMSRatio is known and before UpdateRMS.
        /// </summary>
        private void GetrPowerPerRMS()
        {
            // Columns beyond the envelope length are left out, the same limit UpdateRMS uses.
            int length = Math.Min(_envelopeData.Length, _valuesLeft.Count);
            float power = 0.0f;
            for (int i = 0; i < length; i++)
            {
                power = power + _valuesLeft[i].MaxValue + Math.Abs(_valuesLeft[i].MinValue);
                if (_channelCount == 2)
                {
                    power = power + _valuesRight[i].MaxValue + Math.Abs(_valuesRight[i].MinValue);
                }
            }
            _powerPerRMS = power / _sourceRMSRatio;
        }

        public bool OpenAudioFile(string filename)
        {
            // Size and write time are read first because LoadCache compares them with the values
            // stored in the cache; FileInfo.Length throws FileNotFoundException when the file does
            // not exist.
            _filename = filename;
            FileInfo fileinfo = new FileInfo(_filename);
            _filesize = fileinfo.Length;
            _filedate = fileinfo.LastWriteTime;

            // Cache hit: everything is restored synchronously and the notifications that follow
            // decoding are raised here. GetrPowerPerRMS runs before UpdateRMS, which divides by
            // its result, and the parked start is applied only after _hasDecodedData is set, so
            // the setter stores it instead of parking it again.
            if (Config.UseCache && LoadCache())
            {
                _hasDecodedData = true;
                _lengthText = Utility.GetTimeString(_length);
                if (FileOpenComplete != null)
                {
                    FileOpenComplete(this);
                }

                OnPropertyChanged("LengthText");
                OnPropertyChanged("ChannelText");
                OnPropertyChanged("Bit");
                OnPropertyChanged("Rate");
                GetrPowerPerRMS();
                UpdateRMS();

                if (_reserveStartSample != -1)
                {
                    PlayStartSample = _reserveStartSample;
                    _reserveStartSample = -1;
                }

                CreateWaveColorBuffer();

                return true;
            }            
            else
            {
                // Cache miss: a zero handle means the file could not be opened for decoding and
                // false is returned. Otherwise the model is queued, and true only means decoding
                // has been scheduled; FileOpenComplete reports when it ends.
                _streamHandle = BassEngine.GetDecodeStreamHandle(_filename);
                if (_streamHandle != 0)
                {
                    WorkerManager.AddModel(this);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// With onlyUpdateFile, the reload is skipped when size and write time are unchanged, or
        /// when the file is gone.
        /// </summary>
        public void Reload(bool onlyUpdateFile)
        {
            if (onlyUpdateFile)
            {
                FileInfo fileinfo = new FileInfo(_filename);
                if (fileinfo != null && (!fileinfo.Exists || _filesize == fileinfo.Length && _filedate == fileinfo.LastWriteTime))
                {
                    return;
                }
            }

            // The old image and meter colour are cleared before reopening, so no stale picture
            // shows while a worker decodes again.
            _waveColorBuffer = null;
            OnPropertyChanged("WaveColorBuffer");
            _rmsColorBrush.GradientStops[0].Color = Colors.White;
            OpenAudioFile(_filename);
        }

        public void SetEnvelopeValue(int index, float value)
        {
            // Negative gains are floored at 0 and out-of-range indexes are ignored. Only the array
            // slot changes; UpdateEnvelopeData has to be called afterwards to redraw and recompute
            // RMS, so several points can be set before a single redraw.
            if (value < 0.0f)
            {
                value = 0.0f;
            }

            if (index >= 0 && index < _envelopeData.Length && _envelopeData[index] != value)
            {
                _envelopeData[index] = value;
            }
        }

        public void SetEnvelopeValue(float[] values)
        {
            // An array of any other length is ignored without notice; a matching one is copied in
            // place, so the envelope array reference held by callers stays the same.
            if (_envelopeData.Length == values.Length)
            {
                values.CopyTo(_envelopeData, 0);
                CreateWaveColorBuffer();
                UpdateRMS();
            }
        }

        /// <summary>
        /// Estimates the edited RMS linearly: each column's peak sum is weighted by (gain ratio ×
        /// envelope − 1), so unchanged columns add nothing, and the total is scaled by _powerPerRMS
        /// onto the source RMS. Source RMS 0.2 with a gain ratio of 2 and all envelopes at 1 gives
        /// 0.4. It also refreshes _maxGain from the enveloped peaks, without the gain, and
        /// recolours the gain text.
        /// </summary>
        private void UpdateRMS()
        {
            float power = 0.0f;

            int length = Math.Min(_envelopeData.Length, _valuesLeft.Count);
            float maxAmplitude = 0.0f;
            for (int i = 0; i < length; i++)
            {
                maxAmplitude = Math.Max(maxAmplitude, Math.Max(_valuesLeft[i].MaxValue * _envelopeData[i], Math.Abs(_valuesLeft[i].MinValue) * _envelopeData[i]));
                power = power + _valuesLeft[i].MaxValue * (_gainRatio * _envelopeData[i] - 1.0f) + Math.Abs(_valuesLeft[i].MinValue) * (_gainRatio * _envelopeData[i] - 1.0f);
                if (_channelCount == 2)
                {
                    maxAmplitude = Math.Max(maxAmplitude, Math.Max(_valuesRight[i].MaxValue * _envelopeData[i], Math.Abs(_valuesRight[i].MinValue) * _envelopeData[i]));
                    power = power + _valuesRight[i].MaxValue * (_gainRatio * _envelopeData[i] - 1.0f) + Math.Abs(_valuesRight[i].MinValue) * (_gainRatio * _envelopeData[i] - 1.0f);
                }
            }

            RMSRatio = _sourceRMSRatio + (power / _powerPerRMS);

            // Headroom in dB: a peak of 0.5 gives about 6.02. A peak of 0, as with silence or no
            // columns, gives log10(0) = −∞ and so a positive infinite _maxGain.
            _maxGain = -(float)(20.0 * Math.Log10(maxAmplitude));
            if (_gain <= _maxGain && _gainTextBrush.Color != Config.GainTextColorNomal)
            {
                _gainTextBrush.Color = Config.GainTextColorNomal;
            }
            else if (_gain > _maxGain && _gainTextBrush.Color != Config.GainTextColorPeakOver)
            {
                _gainTextBrush.Color = Config.GainTextColorPeakOver;
            }
        }

        /// <summary>
        /// The step to run after single-point SetEnvelopeValue edits; it redraws first and then
        /// recomputes RMS and the gain text colour.
        /// </summary>
        public void UpdateEnvelopeData()
        {
            CreateWaveColorBuffer();
            UpdateRMS();
        }

        /// <summary>
        /// Takes the envelope as it was before an edit and raises EnvelopeChanged once if any
        /// column differs from the current one. Both arrays are copied into fresh ones first, so
        /// handlers keep snapshots that later in-place edits to _envelopeData cannot alter, and the
        /// caller may reuse its own array.
        /// </summary>
        public void InvokeEnvelopeChangedEvent(float[] oldEnvelopeData)
        {
            if (EnvelopeChanged != null && oldEnvelopeData.Length == _envelopeData.Length)
            {
                var oldData = new float[WaveConfig.WaveWidth];
                var newData = new float[WaveConfig.WaveWidth];
                oldEnvelopeData.CopyTo(oldData, 0);
                _envelopeData.CopyTo(newData, 0);

                for (int i = 0; i < oldData.Length; i++)
                {
                    if (oldData[i] != newData[i])
                    {
                        EnvelopeChanged(this, oldData, newData);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Takes the region as it was before the edit and reports the current fields as the new
        /// values, so it has to be called after the new bounds are set; nothing is raised when
        /// neither bound moved.
        /// </summary>
        public void InvokeRegionChangedEvent(long startSample, long endSample)
        {
            if (RegionChanged != null)
            {
                if (startSample != _playStartSample || endSample != _playEndSample)
                {
                    RegionChanged(this, startSample, endSample, _playStartSample, _playEndSample);
                }
            }
        }

        private void CreateWaveColorBuffer()
        {
            // Every call starts from a fresh background-filled array and redraws all marks in a
            // fixed order: wave and guide lines, then region bars, then the position bar on top.
            _waveColorBuffer = Enumerable.Repeat(Config.BackgroundColorIndex, WaveConfig.WaveWidth * WaveConfig.WaveHeight).ToArray();

            // Only as many columns as fit the width are drawn; the peak list can be longer than
            // WaveWidth because _compressRate is rounded down to an even number.
            int pixcel = _valuesLeft.Count;
            if (pixcel > WaveConfig.WaveWidth)
            {
                pixcel = WaveConfig.WaveWidth;
            }

            if (_channelCount == 2)
            {
                for (int i = 0; i < pixcel; i++)
                {
                    // Stereo splits the height into two bands of WaveHeight/2, each with its zero
                    // row at a quarter of the height: row = (1 − peak × gain × envelope) ×
                    // WaveHeight/4. If WaveHeight were 200, a peak of 0.5 maps to row 25 and a
                    // trough of −0.5 to row 75, filling rows 25 to 74. Rows are clamped to the
                    // band so loud or boosted peaks stay inside it.
                    int leftMax = (int)((1.0f - _valuesLeft[i].MaxValue * _gainRatio * _envelopeData[i]) * (WaveConfig.WaveHeight / 4));
                    int leftMin = (int)((1.0f - _valuesLeft[i].MinValue * _gainRatio * _envelopeData[i]) * (WaveConfig.WaveHeight / 4));
                    if (leftMax < 0)
                    {
                        leftMax = 0;
                    }

                    if (leftMin > WaveConfig.WaveHeight / 2 - 1)
                    {
                        leftMin = WaveConfig.WaveHeight / 2 - 1;
                    }

                    // The right channel uses the same formula shifted down by half the height and
                    // clamped to the lower band.
                    int rightMax = (int)((1.0f - _valuesRight[i].MaxValue * _gainRatio * _envelopeData[i]) * (WaveConfig.WaveHeight / 4) + WaveConfig.WaveHeight / 2);
                    int rightMin = (int)((1.0f - _valuesRight[i].MinValue * _gainRatio * _envelopeData[i]) * (WaveConfig.WaveHeight / 4) + WaveConfig.WaveHeight / 2);
                    if (rightMax < WaveConfig.WaveHeight / 2)
                    {
                        rightMax = WaveConfig.WaveHeight / 2;
                    }

                    if (rightMin > WaveConfig.WaveHeight - 1)
                    {
                        rightMin = WaveConfig.WaveHeight - 1;
                    }

                    // While playing, the whole wave uses a single colour; otherwise each column is
                    // coloured by its envelope value alone, so changing Gain does not change the
                    // colour.
                    if (_isPlaying)
                    {
                        for (int y = leftMax; y < leftMin; y++)
                        {
                            int yy = y * WaveConfig.WaveWidth + i;
                            _waveColorBuffer[yy] = Config.PlayingWaveColorIndex;
                        }

                        for (int y = rightMax; y < rightMin; y++)
                        {
                            int yy = y * WaveConfig.WaveWidth + i;
                            _waveColorBuffer[yy] = Config.PlayingWaveColorIndex;
                        }
                    }
                    else
                    {
                        for (int y = leftMax; y < leftMin; y++)
                        {
                            int yy = y * WaveConfig.WaveWidth + i;
                            if (_envelopeData[i] > 1.0f)
                            {
                                _waveColorBuffer[yy] = Config.GainUpWaveColorIndex;
                            }
                            else if (_envelopeData[i] < 1.0f)
                            {
                                _waveColorBuffer[yy] = Config.GainDownWaveColorIndex;
                            }
                            else
                            {
                                _waveColorBuffer[yy] = Config.WaveColorIndex;
                            }
                        }

                        for (int y = rightMax; y < rightMin; y++)
                        {
                            int yy = y * WaveConfig.WaveWidth + i;
                            if (_envelopeData[i] > 1.0f)
                            {
                                _waveColorBuffer[yy] = Config.GainUpWaveColorIndex;
                            }
                            else if (_envelopeData[i] < 1.0f)
                            {
                                _waveColorBuffer[yy] = Config.GainDownWaveColorIndex;
                            }
                            else
                            {
                                _waveColorBuffer[yy] = Config.WaveColorIndex;
                            }
                        }
                    }

                    // Guide lines are written after the wave so they stay visible across it: each
                    // band's zero row just above the quarter marks, and a centre divider on the
                    // row above the midpoint.
                    _waveColorBuffer[(WaveConfig.WaveHeight / 4 - 1) * WaveConfig.WaveWidth + i] = Config.ZeroLineColorIndex;
                    _waveColorBuffer[(3 * WaveConfig.WaveHeight / 4 - 1) * WaveConfig.WaveWidth + i] = Config.ZeroLineColorIndex;
                    _waveColorBuffer[(WaveConfig.WaveHeight / 2 - 1) * WaveConfig.WaveWidth + i] = Config.CenterLineColorIndex;
                }
            }
            else
            {
                for (int i = 0; i < pixcel; i++)
                {
                    // Mono uses the full height with its zero row at WaveHeight/2, the same
                    // formula scaled by WaveHeight/2.
                    int leftMax = (int)((1.0f - _valuesLeft[i].MaxValue * _gainRatio * _envelopeData[i]) * (WaveConfig.WaveHeight / 2));
                    int leftMin = (int)((1.0f - _valuesLeft[i].MinValue * _gainRatio * _envelopeData[i]) * (WaveConfig.WaveHeight / 2));
                    if (leftMax < 0)
                    {
                        leftMax = 0;
                    }

                    if (leftMin > WaveConfig.WaveHeight - 1)
                    {
                        leftMin = WaveConfig.WaveHeight - 1;
                    }

                    if (_isPlaying)
                    {
                        for (int y = leftMax; y < leftMin; y++)
                        {
                            int yy = y * WaveConfig.WaveWidth + i;
                            _waveColorBuffer[yy] = Config.PlayingWaveColorIndex;
                        }
                    }
                    else
                    {
                        for (int y = leftMax; y < leftMin; y++)
                        {
                            int yy = y * WaveConfig.WaveWidth + i;
                            if (_envelopeData[i] > 1.0f)
                            {
                                _waveColorBuffer[yy] = Config.GainUpWaveColorIndex;
                            }
                            else if (_envelopeData[i] < 1.0f)
                            {
                                _waveColorBuffer[yy] = Config.GainDownWaveColorIndex;
                            }
                            else
                            {
                                _waveColorBuffer[yy] = Config.WaveColorIndex;
                            }
                        }
                    }

                    _waveColorBuffer[WaveConfig.WaveHeight / 2 * WaveConfig.WaveWidth + i - 1] = Config.CenterLineColorIndex;
                }
            }

            // Region bars are drawn over the wave, and the position bar drawn after them stays on
            // top.
            DrawRangeBar();

            if (_isPlaying && _currentPixelIndex >= 0)
            {
                for (int y = 0; y < WaveConfig.WaveHeight; y++)
                {
                    int yy = y * WaveConfig.WaveWidth + _currentPixelIndex;
                    _waveColorBuffer[yy] = Config.PositionBarColorIndex;
                }
            }

            OnPropertyChanged("WaveColorBuffer");
        }

        /// <summary>
        /// Draws full-height lines at the start and end columns, each with a small flag in the top
        /// three rows that is three, two and one pixels wide, pointing right from the start and
        /// left from the end. The bounds checks keep flag pixels within their row: in this
        /// row-major array an index past the last column would wrap into the next row.
        /// </summary>
        private void DrawRangeBar()
        {
            for (int y = 0; y < WaveConfig.WaveHeight; y++)
            {
                int yy = y * WaveConfig.WaveWidth + _playStartPixel;
                _waveColorBuffer[yy] = Config.RegionBarColorIndex;
            }

            if (_playStartPixel + 1 < WaveConfig.WaveWidth)
            {
                _waveColorBuffer[_playStartPixel + 1] = Config.RegionBarColorIndex;
                _waveColorBuffer[WaveConfig.WaveWidth + _playStartPixel + 1] = Config.RegionBarColorIndex;
                _waveColorBuffer[2 * WaveConfig.WaveWidth + _playStartPixel + 1] = Config.RegionBarColorIndex;
            }

            if (_playStartPixel + 2 < WaveConfig.WaveWidth)
            {
                _waveColorBuffer[_playStartPixel + 2] = Config.RegionBarColorIndex;
                _waveColorBuffer[WaveConfig.WaveWidth + _playStartPixel + 2] = Config.RegionBarColorIndex;
            }

            if (_playStartPixel + 3 < WaveConfig.WaveWidth)
            {
                _waveColorBuffer[_playStartPixel + 3] = Config.RegionBarColorIndex;
            }

            for (int y = 0; y < WaveConfig.WaveHeight; y++)
            {
                int yy = y * WaveConfig.WaveWidth + PlayEndPixel;
                _waveColorBuffer[yy] = Config.RegionBarColorIndex;
            }

            if (_playEndPixel - 1 >= 0)
            {
                _waveColorBuffer[PlayEndPixel - 1] = Config.RegionBarColorIndex;
                _waveColorBuffer[WaveConfig.WaveWidth + PlayEndPixel - 1] = Config.RegionBarColorIndex;
                _waveColorBuffer[2 * WaveConfig.WaveWidth + PlayEndPixel - 1] = Config.RegionBarColorIndex;
            }

            if (_playEndPixel - 2 >= 0)
            {
                _waveColorBuffer[PlayEndPixel - 2] = Config.RegionBarColorIndex;
                _waveColorBuffer[WaveConfig.WaveWidth + PlayEndPixel - 2] = Config.RegionBarColorIndex;
            }

            if (_playEndPixel - 3 >= 0)
            {
                _waveColorBuffer[PlayEndPixel - 3] = Config.RegionBarColorIndex;
            }
        }

        #region Cache
        /// <summary>
        /// Cache files are named after the source file name alone, with a .vch extension, inside
        /// Config.CacheDirectory, so two sources with the same name share one cache file and only
        /// the stored size and write time tell them apart. Any mismatched check returns false,
        /// which sends OpenAudioFile to full decoding.
        /// </summary>
        bool LoadCache()
        {
            string filename = Path.Combine(Config.CacheDirectory, Path.ChangeExtension(Path.GetFileName(_filename), ".vch"));
            if (!File.Exists(filename))
            {
                return false;
            }
            BinaryReader reader = new BinaryReader(new FileStream(filename, FileMode.Open));
            try
            {
                // ReadChars returns fewer than four characters at the end of the stream, and the
                // length check turns that into a cache miss.
                var header = reader.ReadChars(4);
                if (header.Length != 4 || header[0] != 'V' || header[1] != 'C' || header[2] != 'H' || header[3] != 'E')
                {
                    return false;
                }

                int version = reader.ReadInt32();
                if (version != CACHE_VERSION)
                {
                    return false;
                }

                if (_filesize != reader.ReadInt64())
                {
                    return false;
                }

                // The write time is stored as DateTime ticks and must match exactly; the stored
                // SilenceLevel must match too, since it changes which samples count towards the
                // cached RMS.
                if (_filedate != new DateTime(reader.ReadInt64()))
                {
                    return false;
                }

                if (Config.SilenceLevel != reader.ReadSingle())
                {
                    return false;
                }

                // From here on, fields are overwritten before the WAVE marker is checked; a miss
                // after this point leaves them partly replaced, and the decode path that follows
                // resets and recomputes them.
                _length = reader.ReadDouble();
                _bit = reader.ReadInt32();
                _rate = reader.ReadInt32();
                _channelCount = reader.ReadInt32();
                _sampleCount = reader.ReadInt64();
                _sourceRMSRatio = reader.ReadSingle();
                _maxGain = reader.ReadSingle();
                _compressRate = reader.ReadInt32();
                // Both bounds go through their setters: the start of 0 is not parked even though
                // _hasDecodedData is still false, and the end and its column are derived from the
                // loaded count and _compressRate.
                PlayStartSample = 0;
                PlayEndSample = _sampleCount;

                header = reader.ReadChars(4);
                if (header.Length != 4 || header[0] != 'W' || header[1] != 'A' || header[2] != 'V' || header[3] != 'E')
                {
                    return false;
                }

                var maxminValueCount = reader.ReadInt32();
                _valuesLeft.Clear();
                _valuesRight.Clear();

                // Pairs are interleaved per column, left then right for stereo, in the order
                // SaveCache writes them.
                for (int i = 0; i < maxminValueCount; i++)
                {
                    _valuesLeft.Add(new MaxMinValue(reader.ReadSingle(), reader.ReadSingle()));
                    if (_channelCount == 2)
                    {
                        _valuesRight.Add(new MaxMinValue(reader.ReadSingle(), reader.ReadSingle()));
                    }
                }
            }
            finally
            {
                reader.Dispose();
            }
            return true;
        }

        void SaveCache()
        {
            // Overwrites any existing cache file. The write order here is the file format and has
            // to stay in step with LoadCache. Characters go through the writer's default UTF-8
            // encoding, one byte each for these letters, and ReadChars decodes them the same way.
            string filename = Path.Combine(Config.CacheDirectory, Path.ChangeExtension(Path.GetFileName(_filename), ".vch"));
            using (BinaryWriter writer = new BinaryWriter(new FileStream(filename, FileMode.Create)))
            {
                writer.Write('V'); // Identify
                writer.Write('C');
                writer.Write('H');
                writer.Write('E');

                writer.Write(CACHE_VERSION); // version

                writer.Write(_filesize); // filesize
                writer.Write(_filedate.Ticks); // filedate
                writer.Write(Config.SilenceLevel); // silenceLevel
                writer.Write(_length); // length
                writer.Write(_bit);
                writer.Write(_rate);
                writer.Write(_channelCount);
                writer.Write(_sampleCount);
                writer.Write(_sourceRMSRatio);
                writer.Write(_maxGain);
                writer.Write(_compressRate);

                writer.Write('W'); // Identify
                writer.Write('A');
                writer.Write('V');
                writer.Write('E');

                writer.Write(_valuesLeft.Count);
                for (int i = 0; i < _valuesLeft.Count; i++)
                {
                    writer.Write(_valuesLeft[i].MaxValue);
                    writer.Write(_valuesLeft[i].MinValue);
                    if (_channelCount == 2)
                    {
                        writer.Write(_valuesRight[i].MaxValue);
                        writer.Write(_valuesRight[i].MinValue);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Peak pair for one column. Pairs built by the decoder satisfy MinValue ≤ 0 ≤ MaxValue,
        /// because both accumulators start at zero, and are clamped to the range −1 to 1.
        /// </summary>
        public class MaxMinValue
        {
            public float MaxValue = 0.0f;
            public float MinValue = 0.0f;

            public MaxMinValue()
            {
            }

            public MaxMinValue(float max, float min)
            {
                MaxValue = max;
                MinValue = min;
            }
        }

        /// <summary>
        /// Decodes queued models on at most five BackgroundWorkers. AddModel queues a model and
        /// starts a timer; each tick gives queue heads to idle workers, and the timer stops once
        /// the queue is empty. The static constructor runs on whichever thread first uses the
        /// class, and the DispatcherTimer ties its ticks to that thread's dispatcher.
        /// </summary>
        public static class WorkerManager
        {
            private const int WORKER_MAX = 5;

            private static List<BackgroundWorker> _workers;
            private static List<SourceDataModel> _queuingModels;
            private static DispatcherTimer _setNextTimer;

            /// <summary>
            /// True while any decode stream counted by the workers is still open; the count is
            /// changed under a lock because workers update it from their own threads.
            /// </summary>
            public static bool IsBusy
            {
                get
                {
                    return _decodingStreamCount != 0;
                }
            }

            static WorkerManager()
            {
                _workers = new List<BackgroundWorker>();
                _queuingModels = new List<SourceDataModel>();
                _setNextTimer = new DispatcherTimer();
                for (int i = 0; i < WORKER_MAX; i++)
                {
                    BackgroundWorker worker = new BackgroundWorker();
                    worker.WorkerReportsProgress = true;
                    worker.WorkerSupportsCancellation = true;
                    worker.DoWork += new DoWorkEventHandler(worker_DoWork);
                    worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
                    worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
                    _workers.Add(worker);
                }
                // TimeSpan ticks are 100 ns each, so 10 × 1000 × 20 = 200,000 ticks is a 20 ms
                // interval.
                _setNextTimer.Interval = new TimeSpan(10 * 1000 * 20);
                _setNextTimer.Tick += new EventHandler(_setNextTimer_Tick);
            }

            /// <summary>
            /// キューにモデルを追加する
            /// </summary>
            /// <param name="model"></param>
            public static void AddModel(SourceDataModel model)
            {
                _queuingModels.Add(model);
                _setNextTimer.Start();
            }

            /// <summary>
            /// Requests cancellation from every worker, which each notices at its next block, and
            /// drops models still waiting in the queue; a cancelled worker that holds a stream
            /// frees it and raises FileOpenCanceled.
            /// </summary>
            public static void Cancel()
            {
                foreach (BackgroundWorker worker in _workers)
                {
                    worker.CancelAsync();
                }

                _setNextTimer.Stop();

                _queuingModels.Clear();
            }

            /// <summary>
            /// Hands the head of the queue to each idle worker in turn and removes it; busy workers
            /// are skipped, and models stay queued until a later tick finds a worker free.
            /// </summary>
            static void _setNextTimer_Tick(object sender, EventArgs e)
            {
                if (_queuingModels.Count != 0)
                {
                    foreach (BackgroundWorker worker in _workers)
                    {
                        if (!worker.IsBusy)
                        {
                            worker.RunWorkerAsync(_queuingModels[0]);
                            _queuingModels.RemoveAt(0);

                            if (_queuingModels.Count == 0)
                            {
                                _setNextTimer.Stop();
                                break;
                            }
                        }
                    }
                }
                else
                {
                    _setNextTimer.Stop();
                }
            }

            /// <summary>
            /// Runs on a worker thread. It resets the model's format fields, reads the format,
            /// derives the sample count and column width, then decodes block by block, turning each
            /// block into one max/min pair per channel while summing squared levels for the RMS.
            /// </summary>
            static void worker_DoWork(object sender, DoWorkEventArgs e)
            {
                SourceDataModel model = (SourceDataModel)e.Argument;
                e.Result = model;

                model._hasDecodedData = false;
                lock (typeof(WorkerManager))
                {
                    _decodingStreamCount++;
                }

                model._bit = 0;
                model._rate = 0;
                model._channelCount = 1;
                model._sampleCount = 0;
                model._compressRate = 1;
                model._valuesLeft.Clear();
                model._valuesRight.Clear();

                // The format comes from AudioInfo when it returns data for the file, otherwise
                // from the stream's channel info, where an original resolution of 0 is recorded as
                // 16 bits.
                AudioInfo.InfoData info = AudioInfo.GetAudioInfo(model._filename);
                if (info != null)
                {
                    model._bit = info.Bit;
                    model._rate = info.Rate;
                    model._channelCount = info.ChannelCount;
                }
                else
                {
                    BASS_CHANNELINFO channelInfo = BassEngine.GetChannelInfo(model._streamHandle);
                    model._bit = channelInfo.origres;
                    if (model._bit == 0)
                    {
                        model._bit = 16;
                    }

                    model._rate = channelInfo.freq;
                    model._channelCount = channelInfo.chans;
                }

                // The stream length is divided by channels × 4, treating it as bytes of 4-byte
                // float samples: 10 seconds of 44.1 kHz stereo is 3,528,000 bytes, giving 441,000
                // samples per channel.
                model._sampleCount = BassEngine.GetLength(model._streamHandle) / (model._channelCount * 4);
                model._playStartSample = 0;
                // Only the end goes through its setter, while _compressRate is still 1, so the end
                // column is the raw sample count clamped to the last column; the setter also
                // raises PlayEndText from this thread.
                model.PlayEndSample = model._sampleCount;
                model._length = (double)model._sampleCount / (double)model._rate;
                model._lengthText = Utility.GetTimeString(model._length);
                // Column width is the samples per column rounded up, and an odd value above 1 is
                // then made even by subtracting one. If WaveWidth were 1000, 441,000 samples give
                // 441 and then 440, so about 1003 blocks are decoded and only the first 1000 are
                // drawn.
                model._compressRate = (int)Math.Ceiling((double)model._sampleCount / (double)WaveConfig.WaveWidth);
                if (model._compressRate % 2 != 0 && model._compressRate != 1)
                {
                    model._compressRate--;
                }

                // FileOpenBegin is raised on this worker thread, so handlers that touch WPF
                // objects need to dispatch to the UI thread.
                if (model.FileOpenBegin != null)
                {
                    model.FileOpenBegin(model);
                }

                bool readComplete = false;
                long decodedByteLength = 0;
                long decodedSampleLength = 0;
                float tmpMax = 0.0f;
                float tmpMin = 0.0f;
                float tmpMaxRight = 0.0f;
                float tmpMinRight = 0.0f;
                float decodedData = 0.0f;
                float decodedDataRight = 0.0f;
                double sumSquare = 0.0f;
                long sampleSilenceCount = 0;

                // Fresh lists are filled here and handed to the model only when decoding ends, so
                // readers on the UI thread never index a list that the worker is appending to.
                List<MaxMinValue> valuesLeft = new List<MaxMinValue>();
                List<MaxMinValue> valuesRight = new List<MaxMinValue>();

                if (model._channelCount == 2)
                {
                    //ステレオデータ
                    float[] buffer = new float[model._compressRate * 4 * 2];
                    // Cancellation is checked once per block. On cancel the stream is freed,
                    // FileOpenCanceled is raised on this thread and the busy count lowered; the
                    // new lists are never handed over, so the model keeps the empty lists cleared
                    // above.
                    while (!readComplete)
                    {
                        if (((BackgroundWorker)sender).CancellationPending)
                        {
                            if (model._streamHandle != 0)
                            {
                                BassEngine.FreeStreamHandle(model._streamHandle);
                                if (model.FileOpenCanceled != null)
                                {
                                    model.FileOpenCanceled(model);
                                }

                                lock (typeof(WorkerManager))
                                {
                                    _decodingStreamCount--;
                                }
                            }
                            e.Cancel = true;
                            return;
                        }

                        // A block shorter than compressRate frames of two 4-byte floats, that is
                        // compressRate × 8 bytes, is taken as the last one; it is still summarised
                        // below before the loop ends.
                        decodedByteLength = BassEngine.Decode(model._streamHandle, ref buffer);
                        if (decodedByteLength < model._compressRate * 4 * 2)
                        {
                            readComplete = true;
                        }

                        tmpMax = 0.0f;
                        tmpMin = 0.0f;
                        tmpMaxRight = 0.0f;
                        tmpMinRight = 0.0f;
                        decodedSampleLength = decodedByteLength / 4;
                        // Samples are interleaved left, right. A frame counts as silent unless
                        // both channels exceed SilenceLevel, and only the other frames add their
                        // squares, each capped at 1, to the RMS sum.
                        for (int i = 0; i < decodedSampleLength; i += 2)
                        {
                            tmpMax = Math.Max(tmpMax, buffer[i]);
                            tmpMin = Math.Min(tmpMin, buffer[i]);
                            tmpMaxRight = Math.Max(tmpMaxRight, buffer[i + 1]);
                            tmpMinRight = Math.Min(tmpMinRight, buffer[i + 1]);

                            if (Math.Abs(buffer[i]) > Config.SilenceLevel && Math.Abs(buffer[i + 1]) > Config.SilenceLevel)
                            {
                                decodedData = Math.Min(buffer[i] * buffer[i], 1.0f);
                                decodedDataRight = Math.Min(buffer[i + 1] * buffer[i + 1], 1.0f);

                                sumSquare = sumSquare + decodedData + decodedDataRight;
                            }
                            else
                            {
                                sampleSilenceCount++;
                            }
                        }

                        // Block peaks beyond full scale are stored as ±1.
                        if (tmpMax > 1.0f)
                        {
                            tmpMax = 1.0f;
                        }
                        if (tmpMin < -1.0f)
                        {
                            tmpMin = -1.0f;
                        }
                        if (tmpMaxRight > 1.0f)
                        {
                            tmpMaxRight = 1.0f;
                        }
                        if (tmpMinRight < -1.0f)
                        {
                            tmpMinRight = -1.0f;
                        }

                        valuesLeft.Add(new MaxMinValue(tmpMax, tmpMin));
                        valuesRight.Add(new MaxMinValue(tmpMaxRight, tmpMinRight));

                        ((BackgroundWorker)sender).ReportProgress((int)((double)valuesLeft.Count / WaveConfig.WaveWidth * 100), model);
                    }
                    // Readers size their loops by the left list, so the right one is handed over
                    // first.
                    model._valuesRight = valuesRight;
                    model._valuesLeft = valuesLeft;

                    // maxAmplitude is the loudest raw peak of either channel; a peak of 0.5 gives
                    // a _maxGain of about 6.02 dB, the boost that would bring it to 1.0.
                    float maxAmplitude = 0.0f;
                    for (int i = 0; i < model._valuesLeft.Count; i++)
                    {
                        maxAmplitude = Math.Max(maxAmplitude, Math.Max(Math.Max(model._valuesLeft[i].MaxValue, Math.Abs(model._valuesLeft[i].MinValue)), Math.Max(model._valuesRight[i].MaxValue, Math.Abs(model._valuesRight[i].MinValue))));
                    }
                    model._maxGain = -(float)(20.0 * Math.Log10(maxAmplitude));

                    // The RMS divides the squared sum by the count of non-silent frames times two
                    // channels: 100 loud frames at 0.5 on both sides sum to 50, and √(50 / 200) =
                    // 0.5. When every frame is silent the ratio is 0.
                    if (model._sampleCount > sampleSilenceCount)
                    {
                        model._sourceRMSRatio = (float)Math.Sqrt(sumSquare / ((model._sampleCount - sampleSilenceCount) * 2));
                    }
                    else
                    {
                        model._sourceRMSRatio = 0.0f;
                    }
                }
                else
                {
                    //モノラルデータ
                    float[] buffer = new float[model._compressRate * 4];
                    // Mono repeats the stereo steps with one sample per frame: a block counts as
                    // short below compressRate × 4 bytes, silence is judged on the single channel,
                    // and the RMS divisor has no factor of two.
                    while (!readComplete)
                    {
                        if (((BackgroundWorker)sender).CancellationPending)
                        {
                            if (model._streamHandle != 0)
                            {
                                BassEngine.FreeStreamHandle(model._streamHandle);
                                if (model.FileOpenCanceled != null)
                                {
                                    model.FileOpenCanceled(model);
                                }

                                lock (typeof(WorkerManager))
                                {
                                    _decodingStreamCount--;
                                }
                            }
                            e.Cancel = true;
                            return;
                        }

                        decodedByteLength = BassEngine.Decode(model._streamHandle, ref buffer);
                        if (decodedByteLength < model._compressRate * 4)
                        {
                            readComplete = true;
                        }

                        tmpMax = 0.0f;
                        tmpMin = 0.0f;

                        decodedSampleLength = decodedByteLength / 4;
                        for (int i = 0; i < decodedSampleLength; i++)
                        {
                            tmpMax = Math.Max(tmpMax, buffer[i]);
                            tmpMin = Math.Min(tmpMin, buffer[i]);

                            if (Math.Abs(buffer[i]) > Config.SilenceLevel)
                            {
                                decodedData = Math.Min(buffer[i] * buffer[i], 1.0f);
                                sumSquare += decodedData;
                            }
                            else
                            {
                                sampleSilenceCount++;
                            }
                        }

                        if (tmpMax > 1.0f)
                        {
                            tmpMax = 1.0f;
                        }
                        if (tmpMin < -1.0f)
                        {
                            tmpMin = -1.0f;
                        }

                        valuesLeft.Add(new MaxMinValue(tmpMax, tmpMin));

                        ((BackgroundWorker)sender).ReportProgress((int)((double)valuesLeft.Count / WaveConfig.WaveWidth * 100), model);
                    }
                    // The right list handed over here is empty, matching the mono layout the
                    // readers expect.
                    model._valuesRight = valuesRight;
                    model._valuesLeft = valuesLeft;

                    float maxAmplitude = 0.0f;
                    for (int i = 0; i < model._valuesLeft.Count; i++)
                    {
                        maxAmplitude = Math.Max(maxAmplitude, Math.Max(model._valuesLeft[i].MaxValue, Math.Abs(model._valuesLeft[i].MinValue)));
                    }
                    model._maxGain = -(float)(20.0 * Math.Log10(maxAmplitude));

                    if (model._sampleCount > sampleSilenceCount)
                    {
                        model._sourceRMSRatio = (float)Math.Sqrt(sumSquare / (model._sampleCount - sampleSilenceCount));
                    }
                    else
                    {
                        model._sourceRMSRatio = 0.0f;
                    }
                }

                // The decode stream is freed and the busy count lowered before _hasDecodedData is
                // set.
                if (model._streamHandle != 0)
                {
                    BassEngine.FreeStreamHandle(model._streamHandle);
                    lock (typeof(WorkerManager))
                    {
                        _decodingStreamCount--;
                    }
                }

                model._hasDecodedData = true;
            }

            /// <summary>
            /// The model travels as the progress user state. The percentage is blocks so far over
            /// WaveWidth, so it can pass 100 when there are more blocks than columns.
            /// </summary>
            static void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
            {
                SourceDataModel model = (SourceDataModel)e.UserState;
                if (model != null)
                {
                    model.Progress = e.ProgressPercentage;

                    if (model.FileOpenProgressChanged != null)
                    {
                        model.FileOpenProgressChanged(model, e.ProgressPercentage);
                    }
                }
            }

            /// <summary>
            /// Cancelled runs return at once, since DoWork handles that case itself. Otherwise the
            /// order matters: listeners hear FileOpenComplete, the format texts are announced,
            /// power per RMS is computed before UpdateRMS divides by it, the cache is written with
            /// the final values, a parked start is applied now that _hasDecodedData is true, and
            /// the redraw comes last so it reflects all of these.
            /// </summary>
            static void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
            {
                if (e.Cancelled)
                {
                    return;
                }


                SourceDataModel model = (SourceDataModel)e.Result;
                if (model != null)
                {
                    if (model.FileOpenComplete != null)
                    {
                        model.FileOpenComplete(model);
                    }

                    model.OnPropertyChanged("LengthText");
                    model.OnPropertyChanged("ChannelText");
                    model.OnPropertyChanged("Bit");
                    model.OnPropertyChanged("Rate");
                    model.OnPropertyChanged("PlayStartText");
                    model.OnPropertyChanged("PlayEndText");
                    model.GetrPowerPerRMS();
                    model.UpdateRMS();

                    if (Config.UseCache)
                    {
                        model.SaveCache();
                    }

                    if (model._reserveStartSample != -1)
                    {
                        model.PlayStartSample = model._reserveStartSample;
                        model._reserveStartSample = -1;
                    }

                    model.CreateWaveColorBuffer();
                    model.Progress = -1;
                }
            }

            /// <summary>
            /// Number of open decode streams, raised at the start of DoWork and lowered when a
            /// stream is freed.
            /// </summary>
            static int _decodingStreamCount = 0;
        }

        #region Config
        /// <summary>
        /// Static settings shared by all models. Each colour is stored alongside the one-byte
        /// palette index used in WaveColorBuffer; each colour setter refreshes its index, and a
        /// change shows only on the next redraw.
        /// </summary>
        public static class Config
        {
            /// <summary>
            /// With an empty CacheDirectory, Path.Combine returns the bare file name, so cache
            /// files go to the process's current directory.
            /// </summary>
            public static string CacheDirectory = string.Empty;
            public static bool UseCache = true;
            /// <summary>
            /// SilenceLevel is an absolute sample level; it is written into each cache and compared
            /// on load, so changing it turns existing caches into misses.
            /// </summary>
            public static float SilenceLevel = 0.1f;

            public static Color TextColorNomal = Colors.Black;
            public static Color TextColorReference = Colors.Blue;
            public static Color GainTextColorNomal = Colors.Black;
            public static Color GainTextColorPeakOver = Colors.Red;

            private static Color _waveColor = Color.FromArgb(255, 31, 157, 21);
            public static Color WaveColor
            {
                get
                {
                    return _waveColor;
                }
                set
                {
                    _waveColor = value;
                    _waveColorIndex = GetColorIndex(_waveColor);
                }
            }

            /// <summary>
            /// Static initialisers run in declaration order, so each index initialiser sees its
            /// colour field already set; an index declared above its colour would be computed from
            /// the default Color value.
            /// </summary>
            private static byte _waveColorIndex = GetColorIndex(_waveColor);
            public static byte WaveColorIndex
            {
                get
                {
                    return _waveColorIndex;
                }
            }

            private static Color _gainUpWaveColor = Color.FromArgb(255, 255, 106, 0);
            public static Color GainUpWaveColor
            {
                get
                {
                    return _gainUpWaveColor;
                }
                set
                {
                    _gainUpWaveColor = value;
                    _gainUpWaveColorIndex = GetColorIndex(_gainUpWaveColor);
                }
            }

            private static byte _gainUpWaveColorIndex = GetColorIndex(_gainUpWaveColor);
            public static byte GainUpWaveColorIndex
            {
                get
                {
                    return _gainUpWaveColorIndex;
                }
            }

            private static Color _gainDownWaveColor = Colors.YellowGreen;
            public static Color GainDownWaveColor
            {
                get
                {
                    return _gainDownWaveColor;
                }
                set
                {
                    _gainDownWaveColor = value;
                    _gainDownWaveColorIndex = GetColorIndex(_gainDownWaveColor);
                }
            }

            private static byte _gainDownWaveColorIndex = GetColorIndex(_gainDownWaveColor);
            public static byte GainDownWaveColorIndex
            {
                get
                {
                    return _gainDownWaveColorIndex;
                }
            }

            private static Color _backgroundColor = Colors.White;
            public static Color BackgroundColor
            {
                get
                {
                    return _backgroundColor;
                }
                set
                {
                    _backgroundColor = value;
                    _backgroundColorIndex = GetColorIndex(_backgroundColor);
                }
            }

            private static byte _backgroundColorIndex = GetColorIndex(_backgroundColor);
            public static byte BackgroundColorIndex
            {
                get
                {
                    return _backgroundColorIndex;
                }
            }

            private static Color _playingWaveColor = Colors.Purple;
            public static Color PlayingWaveColor
            {
                get
                {
                    return _playingWaveColor;
                }
                set
                {
                    _playingWaveColor = value;
                    _playingWaveColorIndex = GetColorIndex(_playingWaveColor);
                }
            }

            private static byte _playingWaveColorIndex = GetColorIndex(_playingWaveColor);
            public static byte PlayingWaveColorIndex
            {
                get
                {
                    return _playingWaveColorIndex;
                }
            }

            private static Color _zeroLineColor = Colors.DarkGray;
            public static Color ZeroLineColor
            {
                get
                {
                    return _zeroLineColor;
                }
                set
                {
                    _zeroLineColor = value;
                    _zeroLineColorIndex = GetColorIndex(_zeroLineColor);
                }
            }

            private static byte _zeroLineColorIndex = GetColorIndex(_zeroLineColor);
            public static byte ZeroLineColorIndex
            {
                get
                {
                    return _zeroLineColorIndex;
                }
            }

            private static Color _centerLineColor = Colors.WhiteSmoke;
            public static Color CenterLineColor
            {
                get
                {
                    return _centerLineColor;
                }
                set
                {
                    _centerLineColor = value;
                    _centerLineColorIndex = GetColorIndex(_centerLineColor);
                }
            }

            private static byte _centerLineColorIndex = GetColorIndex(_centerLineColor);
            public static byte CenterLineColorIndex
            {
                get
                {
                    return _centerLineColorIndex;
                }
            }

            private static Color _positionBarColor = Colors.OrangeRed;
            public static Color PositionBarColor
            {
                get
                {
                    return _positionBarColor;
                }
                set
                {
                    _positionBarColor = value;
                    _positionBarColorIndex = GetColorIndex(_positionBarColor);
                }
            }

            private static byte _positionBarColorIndex = GetColorIndex(_positionBarColor);
            public static byte PositionBarColorIndex
            {
                get
                {
                    return _positionBarColorIndex;
                }
            }

            private static Color _regionBarColor = Colors.Blue;
            public static Color RegionBarColor
            {
                get
                {
                    return _regionBarColor;
                }
                set
                {
                    _regionBarColor = value;
                    _regionBarColorIndex = GetColorIndex(_regionBarColor);
                }
            }

            private static byte _regionBarColorIndex = GetColorIndex(_regionBarColor);
            public static byte RegionBarColorIndex
            {
                get
                {
                    return _regionBarColorIndex;
                }
            }

            /// <summary>
            /// Packs a colour into 3 bits of red, 3 of green and 2 of blue, ignoring alpha: red and
            /// green divide by 36 to 0–7, blue by 85 to 0–3, and the index is red × 32 + green × 4
            /// + blue, at most 255. The default wave colour (31, 157, 21) gives 0, 4 and 0, so
            /// index 16.
            /// </summary>
            private static byte GetColorIndex(Color color)
            {
                int red = color.R / 36;
                int green = color.G / 36;
                int blue = color.B / 85;

                return (byte)(red * 32 + green * 4 + blue);
            }
        }
        #endregion

        #region ConstInt
        private const int BUFFER_SIZE = 1024 * 256;
        private const int RATIO_CONTROL = 4;
        /// <summary>
        /// Written into every cache file and required on load; raising it makes every older cache
        /// file a miss, which is needed whenever the SaveCache and LoadCache layout changes.
        /// </summary>
        private const int CACHE_VERSION = 1;
        #endregion
    }
}
