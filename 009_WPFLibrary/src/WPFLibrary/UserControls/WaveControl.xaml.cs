/*
 * Displays a fixed-size waveform bitmap with a progress bar and lets the mouse edit the bound
 * SourceDataModel: its playback start and end samples and its per-column volume envelope.
 * Dependency properties push in the pixel buffer, the model and the progress value. A left press
 * picks the mode, and two DispatcherTimers then poll the mouse every 5 ms, writing changes into
 * the model until the button is released. On release, whether a timer or the button-up handler
 * sees it, the model's change event is raised once with the values saved at the press. Right
 * clicks set the start, or with Shift the end, in one step.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Un4seen.Bass;
using WpfLibrary.Components;
using WpfLibrary.Models;

namespace WpfLibrary.UserControls
{
    public partial class WaveControl : UserControl
    {
        /// <summary>
        /// Shared by every WaveControl. The bitmap is sized from these values when a control is
        /// created, so they must be set before any control is built; each pixel column maps to one
        /// envelope entry.
        /// </summary>
        public static class Config
        {
            // 表示する波形の幅
            public static int WaveWidth = 200;
            // 表示する波形の高さ
            public static int WaveHeight = 30;
            // エンベロープの1クリックあたりのゲイン変更量
            public static float EnvelopeGainChangeInterval = 0.01f;
            // エンベロープの編集ペンサイズ
            public static int EnvelopePenSize = 5;
            // マウスでエンベロープを編集するモード
            public static bool EnveropeEditMode = false;
        }

        #region プロパティ
        /// <summary>
        /// Expects an Indexed8 buffer of WaveWidth × WaveHeight bytes, one palette index per pixel;
        /// with the defaults that is 200 × 30 = 6000 bytes.
        /// </summary>
        public static readonly DependencyProperty WaveColorBufferProperty
            = DependencyProperty.Register("WaveColorBuffer", typeof(Byte[]), typeof(WaveControl),
            new PropertyMetadata(null, new PropertyChangedCallback(OnWaveColorBufferChangedCallback)));

        public static readonly DependencyProperty ModelProperty
            = DependencyProperty.Register("Model", typeof(SourceDataModel), typeof(WaveControl),
            new PropertyMetadata(null, new PropertyChangedCallback(OnModelChangedCallback)));

        /// <summary>
        /// The default of -1 keeps the progress bar hidden; any value of 0 or more shows it.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty
            = DependencyProperty.Register("Progress", typeof(int), typeof(WaveControl),
            new PropertyMetadata(-1 , new PropertyChangedCallback(OnProgressChangedCallback)));

        private static void OnWaveColorBufferChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WaveControl obj = (WaveControl)d;
            if (e.NewValue != null)
            {
                // The stride equals WaveWidth because each Indexed8 pixel is one byte; the same
                // bitmap is rewritten in place and reassigned to the image.
                obj._waveBitmap.WritePixels(new Int32Rect(0, 0,
                    Config.WaveWidth, Config.WaveHeight),
                    ((Byte[])e.NewValue), Config.WaveWidth, 0);
                obj.waveImage.Source = obj._waveBitmap;
            }
            else
            {
                obj.waveImage.Source = null;
            }
        }

        private static void OnModelChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WaveControl obj = (WaveControl)d;
            // Cached in a field so the mouse handlers and timers can read the model without
            // GetValue; while it is null the press handlers change nothing in the model.
            obj._model = (SourceDataModel)e.NewValue;
        }

        private static void OnProgressChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WaveControl obj = (WaveControl)d;

            if ((int)e.NewValue < 0)
            {
                obj.progressBar.Visibility = Visibility.Hidden;
            }
            else
            {
                obj.progressBar.Visibility = Visibility.Visible;
                obj.progressBar.Value = (int)e.NewValue;
            }
        }
        #endregion

        /// <summary>
        /// Sized from Config at construction; its Halftone256 palette gives the meaning of each
        /// byte in WaveColorBuffer.
        /// </summary>
        private WriteableBitmap _waveBitmap = new WriteableBitmap(Config.WaveWidth, Config.WaveHeight, 96, 96,
            System.Windows.Media.PixelFormats.Indexed8, System.Windows.Media.Imaging.BitmapPalettes.Halftone256);
        // 表示するソースデータ
        private SourceDataModel _model = null;
        // 再生開始位置ドラッグ中フラグ
        private bool _startBarDragging = false;
        // 再生終了位置ドラッグ中フラグ
        private bool _endBarDragging = false;
        // 再生開始終了位置ドラッグ中用タイマー
        private System.Windows.Threading.DispatcherTimer _regionDragTimer = new System.Windows.Threading.DispatcherTimer();
        // エンベロープのマウス変更中用タイマー
        private System.Windows.Threading.DispatcherTimer _envelopeChangeTimer = new System.Windows.Threading.DispatcherTimer();
        // エンベロープ変更中のオリジナルのピークデータ
        private float[] _originalMaxData = new float[Config.WaveWidth];
        // エンベロープ変更中の旧エンベロープデータ
        private float[] _oldEnvelopeData = null;
        // ドラッグ中の旧再生開始位置
        private long _oldStartSample = -1;
        // ドラッグ中の旧再生終了位置
        private long _oldEndSample = -1;

        /// <summary>
        /// X pixel handled by the last envelope tick, or the press position before the first tick;
        /// the next tick fills every column between it and the current x.
        /// </summary>
        private int _envelopeChangePrevPointX = 0;

        public WaveControl()
        {
            InitializeComponent();
            // 50,000 ticks of 100 ns is 5 ms, so each timer samples the mouse about 200 times a
            // second.
            _regionDragTimer.Interval = new TimeSpan(50000);
            _regionDragTimer.Tick += new EventHandler(_regionDragTimer_Tick);
            _envelopeChangeTimer.Interval = new TimeSpan(50000);
            _envelopeChangeTimer.Tick += new EventHandler(_envelopeChangeTimer_Tick);
        }

        /// <summary>
        /// マウスカーソルが再生開始位置を示すバーの位置にあるかを判定する
        /// </summary>
        /// <returns></returns>
        private bool IsOnStartBar()
        {
            if (_model != null)
            {
                Point p = Mouse.GetPosition(waveImage);
                // startDiff is 1 on the start pixel and grows to the right, forming a grab handle
                // that is widest at the top: row 0 accepts 4 pixels, row 1 accepts 3, and rows
                // down to a third of the image height accept 2. Example: start pixel 50, pointer
                // at (52, 0) gives 3 and hits; at (52, 5) it misses.
                int startDiff = (int)p.X - _model.PlayStartPixel + 1;
                if(((int)p.Y == 0 && startDiff > 0 && startDiff <= 4) ||
                   ((int)p.Y == 1 && startDiff > 0 && startDiff <= 3) ||
                   ((int)p.Y <= waveImage.Height / 3 && startDiff <= 2 && startDiff > 0))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// マウスカーソルが再生終了位置を示すバーの位置にあるかを判定する
        /// </summary>
        /// <returns></returns>
        private bool IsOnEndBar()
        {
            if (_model != null)
            {
                Point p = Mouse.GetPosition(waveImage);
                // Mirror of the start test: endDiff grows to the left of the end pixel, so this
                // handle points inward from the end of the region.
                int endDiff = _model.PlayEndPixel - (int)p.X + 1;
                if (((int)p.Y == 0 && endDiff > 0 && endDiff <= 4) ||
                   ((int)p.Y == 1 && endDiff > 0 && endDiff <= 3) ||
                   ((int)p.Y <= waveImage.Height / 3 && endDiff <= 2 && endDiff > 0))
                {
                    return true;
                }
            }

            return false;
        }

        private void _regionDragTimer_Tick(object sender, EventArgs e)
        {
            // Polling the button state ends the drag even when no button-up event reaches the
            // image.
            if (Mouse.LeftButton == MouseButtonState.Released)
            {
                // _oldStartSample stays -1 unless a drag was armed, so the event is raised only
                // after a drag and carries the region as it was at the press.
                if (_model != null && _oldStartSample != -1)
                {
                    _model.InvokeRegionChangedEvent(_oldStartSample, _oldEndSample);
                }
                _regionDragTimer.Stop();
                _startBarDragging = false;
                _endBarDragging = false;
                this.waveImage.Cursor = null;
                _oldStartSample = -1;
                _oldEndSample = -1;
            }
            else
            {
                if (_startBarDragging)
                {
                    Point p = Mouse.GetPosition(waveImage);
                    // Maps the pointer x to a sample in proportion to the width: with 1,000,000
                    // samples and the default 200-pixel width, x = 50 gives 250,000.
                    _model.PlayStartSample = (long)((double)_model.SampleCount * (p.X / (double)(Config.WaveWidth)));
                }
                else if (_endBarDragging)
                {
                    Point p = Mouse.GetPosition(waveImage);
                    _model.PlayEndSample = (long)((double)_model.SampleCount * (p.X / (double)(Config.WaveWidth)));
                }
            }
        }

        private void _envelopeChangeTimer_Tick(object sender, EventArgs e)
        {
            // The edit ends when the button is released or when neither edit mode nor Ctrl is
            // held, so letting go of Ctrl stops an edit that Ctrl started.
            if (Mouse.LeftButton == MouseButtonState.Released ||
                (!Config.EnveropeEditMode && !((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)))
            {
                if (_model != null && _oldEnvelopeData != null)
                {
                    // Passes the envelope copied at the press, so listeners receive the state from
                    // before the edit.
                    _model.InvokeEnvelopeChangedEvent(_oldEnvelopeData);
                }
                _envelopeChangeTimer.Stop();
                _oldEnvelopeData = null;
                this.waveImage.Cursor = null;
            }
            else
            {
                if (_model != null)
                {
                    Point p = Mouse.GetPosition(waveImage);
                    int pointX = (int)p.X;

                    // どちらもコントロールの外だったら何もしない
                    if ((pointX < 0 && _envelopeChangePrevPointX < 0) ||
                        (pointX > _model.EnvelopeData.Length - 1 && _envelopeChangePrevPointX > _model.EnvelopeData.Length - 1))
                    {
                        _envelopeChangePrevPointX = pointX;
                        return;
                    }

                    int startX;
                    int endX;
                    // Filling every column between the last and current x keeps a fast stroke
                    // continuous, since the timer sees only one point per tick.
                    if (pointX <= _envelopeChangePrevPointX)
                    {
                        startX = pointX;
                        endX = _envelopeChangePrevPointX;
                    }
                    else
                    {
                        startX = _envelopeChangePrevPointX;
                        endX = pointX;
                    }

                    // Clamping keeps the loop inside the envelope array when the pointer has moved
                    // past an edge.
                    if (startX < 0)
                    {
                        startX = 0;
                    }
                    if (endX > _model.EnvelopeData.Length - 1)
                    {
                        endX = _model.EnvelopeData.Length - 1;
                    }

                    for (int x = startX; x <= endX; x++)
                    {
                        // Alt resets a column to 1, Shift lowers it and no modifier raises it. The
                        // step is divided by the column's original peak, so envelope times peak
                        // moves by EnvelopeGainChangeInterval: with a peak of 0.5 the envelope
                        // changes by 0.02 per tick.
                        if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
                        {
                            _model.SetEnvelopeValue(x, 1);
                        }
                        else if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                        {
                            _model.SetEnvelopeValue(x, _model.EnvelopeData[x] - Config.EnvelopeGainChangeInterval / _originalMaxData[x]);
                        }
                        else
                        {
                            _model.SetEnvelopeValue(x, _model.EnvelopeData[x] + Config.EnvelopeGainChangeInterval / _originalMaxData[x]);
                        }
                    }

                    // The pen taper applies only when the pointer has not moved since the last
                    // tick and is inside the envelope, so holding still builds a soft bump rather
                    // than a one-pixel spike.
                    if (startX == endX && Config.EnvelopePenSize > 2 && pointX >= 0 && pointX <= _model.EnvelopeData.Length - 1)
                    {
                        float[] gain = new float[Config.EnvelopePenSize - 1];
                        for (int x = 0; x < gain.Length; x++)
                        {
                            // With the default pen size 5 there are 4 weights, interval × x / 5:
                            // 0, 0.002, 0.004 and 0.006.
                            gain[x] = (float)(Config.EnvelopeGainChangeInterval * x / (gain.Length + 1));
                        }

                        if (pointX > 0)
                        {
                            // Left neighbours pointX-4 to pointX-1 take the weights 0 to 0.006,
                            // rising toward the centre column; the start is kept at column 1 or
                            // above.
                            int startX2 = pointX - gain.Length;
                            if (startX2 < 1)
                            {
                                startX2 = 1;
                            }
                            for (int x = startX2, i = 0; x < pointX; x++, i++)
                            {
                                if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
                                {
                                    _model.SetEnvelopeValue(x, 1);
                                }
                                else if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                                {
                                    _model.SetEnvelopeValue(x, _model.EnvelopeData[x] - gain[i] / _originalMaxData[x]);
                                }
                                else
                                {
                                    _model.SetEnvelopeValue(x, _model.EnvelopeData[x] + gain[i] / _originalMaxData[x]);
                                }
                            }
                        }

                        if (pointX < _model.EnvelopeData.Length - 1)
                        {
                            int endX2 = pointX + gain.Length;
                            if (endX2 > _model.EnvelopeData.Length - 1)
                            {
                                endX2 = _model.EnvelopeData.Length - 1;
                            }
                            // Right neighbours read the weights in reverse, so column pointX+1
                            // gets the largest and the taper falls away to the right.
                            for (int x = (pointX + 1), i = 0; x <= endX2; x++, i++)
                            {
                                if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
                                {
                                    _model.SetEnvelopeValue(x, 1);
                                }
                                else if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                                {
                                    _model.SetEnvelopeValue(x, _model.EnvelopeData[x] - gain[gain.Length - 1 - i] / _originalMaxData[x]);
                                }
                                else
                                {
                                    _model.SetEnvelopeValue(x, _model.EnvelopeData[x] + gain[gain.Length - 1 - i] / _originalMaxData[x]);
                                }
                            }
                        }
                    }

                    // Called once per tick after all columns are set, not inside the loops.
                    _model.UpdateEnvelopeData();
                    _envelopeChangePrevPointX = pointX;
                }

            }
        }

        /// <summary>
        /// ボリュームエンベロープ変更、鳴玉再生開始位置変更用
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void waveImage_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // An edit still running from an earlier press is dropped without raising its change
            // event before the new press is handled.
            if (_regionDragTimer.IsEnabled)
            {
                _startBarDragging = false;
                _endBarDragging = false;
                _regionDragTimer.Stop();
                _oldStartSample = -1;
                _oldEndSample = -1;
            }
            if (_envelopeChangeTimer.IsEnabled)
            {
                _envelopeChangeTimer.Stop();
                _oldEnvelopeData = null;
            }

            if (_model != null)
            {
                // The order sets precedence: Ctrl forces envelope editing even over a bar handle,
                // the handles come before the general edit mode, and a plain click only seeks.
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    Point p = Mouse.GetPosition(waveImage);
                    this.waveImage.Cursor = System.Windows.Input.Cursors.Hand;
                    _envelopeChangePrevPointX = (int)p.X;
                    // The peaks read here scale every step of this edit.
                    _originalMaxData = _model.MaxData;
                    _oldEnvelopeData = new float[Config.WaveWidth];
                    // CopyTo makes a separate copy, so later writes to the envelope leave the
                    // saved one as it was; it needs EnvelopeData to have no more than WaveWidth
                    // entries.
                    _model.EnvelopeData.CopyTo(_oldEnvelopeData, 0);
                    _envelopeChangeTimer.Start();
                    e.Handled = true;
                }
                else if (IsOnStartBar())
                {
                    // This only arms the drag: the timer starts on the first move with the button
                    // down, so a click without movement leaves the positions as they are. Both old
                    // bounds are saved because the change event takes the full region.
                    this._startBarDragging = true;
                    this._endBarDragging = false;
                    _oldStartSample = _model.PlayStartSample;
                    _oldEndSample = _model.PlayEndSample;
                    e.Handled = true;
                }
                else if (IsOnEndBar())
                {
                    this._startBarDragging = false;
                    this._endBarDragging = true;
                    _oldStartSample = _model.PlayStartSample;
                    _oldEndSample = _model.PlayEndSample;
                    e.Handled = true;
                }
                else if (Config.EnveropeEditMode)
                {
                    Point p = Mouse.GetPosition(waveImage);
                    this.waveImage.Cursor = System.Windows.Input.Cursors.Hand;
                    _envelopeChangePrevPointX = (int)p.X;
                    _originalMaxData = _model.MaxData;
                    _oldEnvelopeData = new float[Config.WaveWidth];
                    _model.EnvelopeData.CopyTo(_oldEnvelopeData, 0);
                    _envelopeChangeTimer.Start();
                    e.Handled = true;
                }
                else
                {
                    
                    if (_model.IsPlaying)
                    {
                        Point p = Mouse.GetPosition(waveImage);
                        // While playing, a plain click seeks the stream to the sample under the
                        // pointer, using the same proportional mapping as the drags.
                        BassEngine.SetCurrentSamplePosition(_model.StreamHandle,
                            (long)((double)_model.SampleCount * (p.X / (double)(Config.WaveWidth))), _model.ChannelCount);
                    }
                }
            }
            else
            {
                this._startBarDragging = false;
                this._endBarDragging = false;
            }

            // A double-click during playback is marked handled so it does not travel on to parent
            // handlers.
            if (e.ClickCount == 2 && _model != null && _model.IsPlaying)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// 鳴玉再生終了位置変更用
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void waveImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_model != null)
            {
                // Shift moves the end, otherwise the start; the event fires only when the position
                // changes and passes the old value for the moved bound with the current value of
                // the other.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    Point p = Mouse.GetPosition(waveImage);
                    long oldEnd = _model.PlayEndSample;
                    long newEnd =(long)((double)_model.SampleCount * (p.X / (double)(Config.WaveWidth)));
                    if (oldEnd != newEnd)
                    {
                        _model.PlayEndSample = newEnd;
                        _model.InvokeRegionChangedEvent(_model.PlayStartSample, oldEnd);
                    }
                    return;
                }

                {
                    Point p = Mouse.GetPosition(waveImage);
                    long oldStart = _model.PlayStartSample;
                    long newStart = (long)((double)_model.SampleCount * (p.X / (double)(Config.WaveWidth)));
                    if (oldStart != newStart)
                    {
                        _model.PlayStartSample = newStart;
                        _model.InvokeRegionChangedEvent(oldStart, _model.PlayEndSample);
                    }
                }
            }
        }

        /// <summary>
        /// ボリュームエンベロープ変更、鳴玉再生開始位置変更、鳴玉再生終了位置変更用
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void waveImage_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // A press on a handle only arms the drag; movement with the button still down starts
            // the timer, and only once.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                if ((_startBarDragging || _endBarDragging) && (!_regionDragTimer.IsEnabled))
                {
                    _regionDragTimer.Start();
                }
            }
            else
            {
                // While idle, the cursor follows the same precedence as a left press: hand for
                // Ctrl, resize arrows on a handle, hand in edit mode, default otherwise.
                if (!_regionDragTimer.IsEnabled && !_envelopeChangeTimer.IsEnabled)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        this.waveImage.Cursor = System.Windows.Input.Cursors.Hand;
                    }
                    else if (IsOnStartBar() || IsOnEndBar())
                    {
                        this.waveImage.Cursor = System.Windows.Input.Cursors.SizeWE;
                    }
                    else if(Config.EnveropeEditMode)
                    {
                        this.waveImage.Cursor = System.Windows.Input.Cursors.Hand;
                    }
                    else
                    {
                        this.waveImage.Cursor = null;
                    }
                }
            }
        }

        /// <summary>
        /// ボリュームエンベロープ変更、鳴玉再生開始位置変更、鳴玉再生終了位置変更用
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void waveImage_MouseEnter(object sender, MouseEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                this.waveImage.Cursor = System.Windows.Input.Cursors.Hand;
            }
            else if (_regionDragTimer.IsEnabled || IsOnStartBar() || IsOnEndBar())
            {
                this.waveImage.Cursor = System.Windows.Input.Cursors.SizeWE;
            }
            else if (Config.EnveropeEditMode)
            {
                this.waveImage.Cursor = System.Windows.Input.Cursors.Hand;
            }
            else
            {
                this.waveImage.Cursor = null;
            }
        }

        /// <summary>
        /// ボリュームエンベロープ変更用
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void waveImage_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Commits whatever edit is pending. The timers commit on release too, but each side
            // clears the saved state after raising, so whichever runs first raises the event and
            // the other finds nothing left.
            if (_model != null && _oldEnvelopeData != null)
            {
                _model.InvokeEnvelopeChangedEvent(_oldEnvelopeData);
            }
            if (_model != null && _oldStartSample != -1)
            {
                _model.InvokeRegionChangedEvent(_oldStartSample, _oldEndSample);
            }
            _startBarDragging = false;
            _endBarDragging = false;
            _regionDragTimer.Stop();
            _envelopeChangeTimer.Stop();
            _oldEnvelopeData = null;
            _oldStartSample = -1;
            _oldEndSample = -1;
        }

        /// <summary>
        /// 鳴玉再生終了位置変更用
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void waveImage_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Marks the right-button release handled so it is not routed further after the press
            // handler has already moved a bound.
            e.Handled = true;
        }
    }
}
