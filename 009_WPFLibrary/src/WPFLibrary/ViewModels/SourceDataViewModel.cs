/*
 * Holds the list of audio source models behind the view and keeps a linear undo/redo history of
 * every edit made to it. Adding files, deleting, gain, range and envelope changes and reference
 * switches each push one BackupData entry through AddBackupData, which drops any redo tail first;
 * Undo and Redo then walk _backupIndex over that list and replay OldValue or NewValue. Playback
 * goes through BassEngine, with _playingModel and _prePlayingModel tracking what is heard so
 * reference toggling can return to the previous track. LoadList and SaveList read and write the
 * list as XML, and both reset the history and IsEdited on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WpfLibrary.Models;
using System.IO;
using System.Collections;
using System.Xml;
using System.Xml.Linq;
using WpfLibrary.Components;

namespace WpfLibrary.ViewModels
{
  public class SourceDataViewModel : ModelBase
  {
    /// <summary>
    /// One undo step. What the fields hold depends on Action: ADD and DELETE use only Models;
    /// GAIN_CHANGE keeps List&lt;float&gt; old and new gains parallel to Models; ENVELOPE_CHANGE
    /// keeps List&lt;float[]&gt; parallel to Models; REGION_CHANGE keeps a single model with
    /// long[2] {start, end} values; SET_REFERENCE leaves Models null and stores the previous and
    /// next reference models as the values.
    /// </summary>
    public class BackupData
    {
      public ActionType Action = ActionType.ADD;
      public List<SourceDataModel> Models = null;
      public object OldValue = null;
      public object NewValue = null;

      public BackupData(ActionType action, List<SourceDataModel> models, object oldValue, object newValue)
      {
        Action = action;
        this.Models = models;
        this.OldValue = oldValue;
        this.NewValue = newValue;
      }
    }
    /// <summary>
    /// Undo history in the order the edits were made; entries after _backupIndex are the redo tail.
    /// </summary>
    private List<BackupData> _backupDatas = new List<BackupData>();
    /// <summary>
    /// Index of the last applied entry in _backupDatas. -1 means nothing to undo; Redo is possible
    /// while it is below Count - 1.
    /// </summary>
    private int _backupIndex = -1;
    /// <summary>
    /// True while LoadList is adding files. ClearModels sets it false, which makes a running
    /// LoadList stop at its next source and return false.
    /// </summary>
    private bool _loadingList = false;
    private SourceDataModelCollection _models = new SourceDataModelCollection();
    private SourceDataModel _playingModel = null;
    /// <summary>
    /// The model that was playing before PlayReference switched to the reference, so a second call
    /// can switch back.
    /// </summary>
    private SourceDataModel _prePlayingModel = null;
    private SourceDataModel _referenceModel = null;
    public SourceDataModelCollection Models
    {
      get
      {
        return _models;
      }
    }
    public SourceDataModel PlayingModel
    {
      get
      {
        return _playingModel;
      }
    }
    public SourceDataModel PrePlayingModel
    {
      get
      {
        return _prePlayingModel;
      }
    }
    public SourceDataModel ReferenceModel
    {
      get
      {
        return _referenceModel;
      }
      // Assigning null, or the model that is already the reference, clears the reference and
      // records that as an undoable step; so assigning the current reference again toggles it off.
      // Any other model replaces the old one, and the step stores both so Undo and Redo can swap
      // them.
      set
      {
        if (value == null || _referenceModel == value)
        {
          if (_referenceModel != null)
          {
            AddBackupData(ActionType.SET_REFERENCE, null, _referenceModel, null);
            _referenceModel.IsReference = false;
            _referenceModel = null;
          }
          return;
        }
        if (_referenceModel != value)
        {
          AddBackupData(ActionType.SET_REFERENCE, null, _referenceModel, value);
          if (_referenceModel != null)
          {
            _referenceModel.IsReference = false;
          }
          _referenceModel = value;
          _referenceModel.IsReference = true;
        }
      }
    }
    private bool _isEdited = false;
    public bool IsEdited
    {
      get
      {
        return _isEdited;
      }
      // IsEditedChanged is raised only on a real change, with null sender and null arguments, so
      // repeated sets of the same value stay silent.
      set
      {
        if (_isEdited != value)
        {
          _isEdited = value;
          if (_IsEditedChanged != null)
          {
            _IsEditedChanged(null, null);
          }
        }
      }
    }

    /// <summary>
    /// Pushes a new step. Anything past _backupIndex is discarded first, so an edit after some
    /// undos loses the redo tail. Example: 5 entries with _backupIndex 2 after two undos; entries 4
    /// and 3 are removed, the new step lands at index 3 and _backupIndex becomes 3.
    /// </summary>
    private void AddBackupData(ActionType action, List<SourceDataModel> models, object oldValue, object newValue)
    {
      while (_backupIndex < (_backupDatas.Count - 1))
      {
        _backupDatas.RemoveAt(_backupDatas.Count - 1);
      }
      var item = new BackupData(action, models, oldValue, newValue);
      _backupDatas.Add(item);
      _backupIndex++;
      IsEdited = true;
    }

    /// <summary>
    /// Blocks the calling thread, polling every 50 ms, until the shared worker manager reports it
    /// is no longer busy.
    /// </summary>
    public void CancelDecode()
    {
      SourceDataModel.WorkerManager.Cancel();
      while (SourceDataModel.WorkerManager.IsBusy)
      {
        System.Threading.Thread.Sleep(50);
      }
    }

    /// <summary>
    /// Adds each file and records all that were added as one ADD step, so a single Undo removes the
    /// whole batch. DecodingCountChanged is raised with the number added, zero included; no step is
    /// recorded if nothing was added.
    /// </summary>
    public void AddSource(IList files)
    {
      var addedModels = new List<SourceDataModel>();

      foreach (string file in files)
      {
        var addedModel = AddSource(file);
        if (addedModel != null)
        {
          IsEdited = true;
          addedModels.Add(addedModel);
        }
      }
      if (_DecodingCountChanged != null)
      {
        _DecodingCountChanged(addedModels.Count);
      }

      if (addedModels.Count != 0)
      {
        AddBackupData(ActionType.ADD, addedModels, null, null);
      }
    }

    /// <summary>
    /// Returns null for a filename already in the list (compared without regard to case) or one
    /// that fails to open. The handlers are attached before opening so a model that does open
    /// reports its file-open, envelope and region events to this view model from the start.
    /// </summary>
    private SourceDataModel AddSource(string filename)
    {
      if (_models.Where(x => (String.Compare(x.Filename, filename, true) == 0)).Any())
      {
        return null;
      }

      var model = new SourceDataModel();
      model.FileOpenComplete += new SourceDataModel.FileOpenCompleteHander(model_FileOpenComplete);
      model.EnvelopeChanged += new SourceDataModel.EnvelopeChangedHander(model_EnvelopeChanged);
      model.RegionChanged += new SourceDataModel.RegionChangedHander(model_RegionChanged);
      if (model.OpenAudioFile(filename))
      {
        model.IsEdited = true;
        _models.Add(model);
        return model;
      }

      return null;
    }

    /// <summary>
    /// When the passed list has as many items as the collection, every model in the collection is
    /// recorded and cleared, not just the passed ones; otherwise only the passed models are
    /// removed. Either way the removal becomes one DELETE step, and a removed model that is playing
    /// is stopped first.
    /// </summary>
    public void DeleteModels(IList models)
    {
      if (models.Count == _models.Count)
      {
        if (_playingModel != null)
        {
          BassEngine.Stop();
          _playingModel = null;
        }
        if (_models.Count != 0)
        {
          var deleteModels = new List<SourceDataModel>();
          foreach (var model in _models)
          {
            deleteModels.Add(model);
          }
          AddBackupData(ActionType.DELETE, deleteModels, null, null);
        }
        _playingModel = null;
        _prePlayingModel = null;
        _models.Clear();
      }
      else if (models.Count != 0)
      {
        var deleteModels = new List<SourceDataModel>();
        // Walking from the last index records the removed models in the reverse of their order in
        // the passed list, and Undo re-adds them in that recorded order.
        for (int i = models.Count - 1; i >= 0; i--)
        {
          if (_playingModel == ((SourceDataModel)models[i]))
          {
            BassEngine.Stop();
            _playingModel = null;
          }
          if (_prePlayingModel == ((SourceDataModel)models[i]))
          {
            _prePlayingModel = null;
          }
          deleteModels.Add((SourceDataModel)models[i]);
          _models.Remove((SourceDataModel)models[i]);
        }
        AddBackupData(ActionType.DELETE, deleteModels, null, null);
      }
    }

    /// <summary>
    /// Empties the list and the whole history without recording a step, leaving nothing to undo.
    /// Clearing _loadingList here also aborts a LoadList that is still adding files.
    /// </summary>
    public void ClearModels()
    {
      _loadingList = false;
      _backupDatas.Clear();
      _backupIndex = -1;
      _playingModel = null;
      _prePlayingModel = null;
      _models.Clear();
      IsEdited = false;
    }

    /// <summary>
    /// Sets the reference by filename, compared without regard to case, without recording an undo
    /// step; LoadList uses it. Every model's IsReference is rewritten, so a name that matches
    /// nothing leaves no reference at all.
    /// </summary>
    public void SetReference(string filename)
    {
      _referenceModel = null;
      foreach (SourceDataModel model in _models)
      {
        if (String.Compare(model.Filename, filename, true) == 0)
        {
          model.IsReference = true;
          _referenceModel = model;
        }
        else
        {
          model.IsReference = false;
        }
      }
    }

    /// <summary>
    /// Models without decoded data are ignored. SubGain is set before starting so the new stream
    /// plays at the model's gain. A non-zero stream handle means success and moves the playing flag
    /// from the old model to the new one; a zero handle stops the engine and clears _playingModel.
    /// </summary>
    public void Play(SourceDataModel model)
    {
      if (model == null || !model.HasDecodedData)
      {
        return;
      }
      BassEngine.SubGain = model.GainRatio;
      model.StreamHandle = BassEngine.Play(model.Filename, model.PlayStartSample, model.PlayEndSample, model.EnvelopeData, model.CompressRate);
      if (model.StreamHandle != 0)
      {
        if (_playingModel != null)
        {
          _playingModel.IsPlaying = false;
          _playingModel.CurrentPositionSample = -1;
        }
        _playingModel = model;
        _playingModel.IsPlaying = true;
      }
      else
      {
        BassEngine.Stop();
        _playingModel = null;
      }
    }

    /// <summary>
    /// Toggles between the reference and whatever played before it. Example: A is playing and R is
    /// the reference; the first call saves A and plays R, the next call plays A again and forgets
    /// it. If nothing was playing before R, the second call does nothing.
    /// </summary>
    public void PlayReference()
    {
      SourceDataModel target = ReferenceModel;
      if (target != null)
      {
        if (_playingModel != target)
        {
          _prePlayingModel = _playingModel;
          Play(target);
        }
        else if (_prePlayingModel != null)
        {
          Play(_prePlayingModel);
          _prePlayingModel = null;
        }
      }
    }

    /// <summary>
    /// Only resets the model's playing state and handle; it does not stop the engine, so Undo and
    /// Redo call BassEngine.Stop before it.
    /// </summary>
    public void ClearPlayingModel()
    {
      if (_playingModel != null)
      {
        _playingModel.IsPlaying = false;
        _playingModel.CurrentPositionSample = -1;
        _playingModel.StreamHandle = 0;
        _playingModel = null;
      }
    }

    /// <summary>
    /// Adds changeValue to each model's gain as one GAIN_CHANGE step. The new value is read back
    /// from Gain after the assignment, so the step stores whatever the model actually holds. A zero
    /// change or empty list records nothing.
    /// </summary>
    public void ChangeGain(IList models, float changeValue)
    {
      if (models.Count == 0 || changeValue == 0)
      {
        return;
      }

      var addModels = new List<SourceDataModel>();
      var oldValues = new List<float>();
      var newValues = new List<float>();

      foreach (var model in models)
      {
        oldValues.Add(((SourceDataModel)model).Gain);
        ((SourceDataModel)model).Gain += changeValue;
        newValues.Add(((SourceDataModel)model).Gain);
        // The engine's SubGain is only refreshed for the model being heard, so a gain edit is
        // audible right away.
        if ((SourceDataModel)model == _playingModel)
        {
          BassEngine.SubGain = _playingModel.GainRatio;
        }
        addModels.Add((SourceDataModel)model);
        ((SourceDataModel)model).IsEdited = true;
      }
      AddBackupData(ActionType.GAIN_CHANGE, addModels, oldValues, newValues);
    }

    /// <summary>
    /// Raises each model to its MaxGain. Models already at it are skipped, so old and new lists
    /// stay parallel to the models that really changed, and no step is recorded if none did.
    /// </summary>
    public void SetMaxGain(IList models)
    {
      if (models.Count == 0)
      {
        return;
      }

      var addModels = new List<SourceDataModel>();
      var oldValues = new List<float>();
      var newValues = new List<float>();

      foreach (var model in models)
      {
        if (((SourceDataModel)model).Gain != ((SourceDataModel)model).MaxGain)
        {
          oldValues.Add(((SourceDataModel)model).Gain);
          ((SourceDataModel)model).Gain = ((SourceDataModel)model).MaxGain;
          newValues.Add(((SourceDataModel)model).Gain);
          if ((SourceDataModel)model == _playingModel)
          {
            BassEngine.SubGain = _playingModel.GainRatio;
          }
          addModels.Add((SourceDataModel)model);
          ((SourceDataModel)model).IsEdited = true;
        }
      }
      if (addModels.Count != 0)
      {
        AddBackupData(ActionType.GAIN_CHANGE, addModels, oldValues, newValues);
      }
    }

    /// <summary>
    /// Sets gain to 0 for each model that is not already 0, recording only the changed models in
    /// one step.
    /// </summary>
    public void ResetGain(IList models)
    {
      if (models.Count == 0)
      {
        return;
      }

      var addModels = new List<SourceDataModel>();
      var oldValues = new List<float>();
      var newValues = new List<float>();

      foreach (var model in models)
      {
        if (((SourceDataModel)model).Gain != 0)
        {
          oldValues.Add(((SourceDataModel)model).Gain);
          ((SourceDataModel)model).Gain = 0;
          newValues.Add(((SourceDataModel)model).Gain);
          if ((SourceDataModel)model == _playingModel)
          {
            BassEngine.SubGain = _playingModel.GainRatio;
          }
          addModels.Add((SourceDataModel)model);
          ((SourceDataModel)model).IsEdited = true;
        }
      }
      if (addModels.Count != 0)
      {
        AddBackupData(ActionType.GAIN_CHANGE, addModels, oldValues, newValues);
      }
    }

    /// <summary>
    /// Sets an absolute gain on the models that differ from it; the requested gain, not a read-back
    /// value, is stored as the new value.
    /// </summary>
    public void SetGain(IList models, float gain)
    {
      if (models.Count == 0)
      {
        return;
      }

      var addModels = new List<SourceDataModel>();
      var oldValues = new List<float>();
      var newValues = new List<float>();

      foreach (var model in models)
      {
        if (((SourceDataModel)model).Gain != gain)
        {
          oldValues.Add(((SourceDataModel)model).Gain);
          ((SourceDataModel)model).Gain = gain;
          newValues.Add(gain);
          if ((SourceDataModel)model == _playingModel)
          {
            BassEngine.SubGain = _playingModel.GainRatio;
          }
          addModels.Add((SourceDataModel)model);
          ((SourceDataModel)model).IsEdited = true;
        }
      }
      if (addModels.Count != 0)
      {
        AddBackupData(ActionType.GAIN_CHANGE, addModels, oldValues, newValues);
      }
    }

    /// <summary>
    /// Records the old {start, end} before applying the new range, so Undo can restore it. A null
    /// model or an unchanged range records nothing.
    /// </summary>
    public void ChangeRange(SourceDataModel model, long startSample, long endSample)
    {
      if (model == null || (model.PlayStartSample == startSample && model.PlayEndSample == endSample))
      {
        return;
      }
      model.IsEdited = true;
      var targetModels = new List<SourceDataModel>();
      targetModels.Add(model);
      AddBackupData(
        ActionType.REGION_CHANGE,
        targetModels,
        (new[] { model.PlayStartSample, model.PlayEndSample }), 
        (new[] { startSample, endSample }));
      model.PlayStartSample = startSample;
      model.PlayEndSample = endSample;
    }

    /// <summary>
    /// Flattens the envelope of each model that has any value other than 1.0 to WaveWidth values of
    /// 1.0. The old envelope is copied into a fresh array so the step does not share the model's
    /// live data.
    /// </summary>
    public void ResetEnvelope(IList models)
    {
      if (models.Count == 0)
      {
        return;
      }

      var addModels = new List<SourceDataModel>();
      var oldValues = new List<float[]>();
      var newValues = new List<float[]>();

      foreach (var model in models)
      {
        if (((SourceDataModel)model).EnvelopeData.Where(x => (x != 1.0f)).Any())
        {
          // The copy target has WaveWidth elements, so CopyTo needs EnvelopeData to be no longer
          // than that.
          var oldValue = new float[UserControls.WaveControl.Config.WaveWidth];
          var newValue = (from num in Enumerable.Repeat<float>(1.0f, UserControls.WaveControl.Config.WaveWidth) select num).ToArray<float>();
          ((SourceDataModel)model).EnvelopeData.CopyTo(oldValue, 0);
          ((SourceDataModel)model).SetEnvelopeValue(newValue);
          ((SourceDataModel)model).UpdateEnvelopeData();
          if ((SourceDataModel)model == _playingModel)
          {
            BassEngine.SubGain = _playingModel.GainRatio;
          }
          addModels.Add((SourceDataModel)model);
          oldValues.Add(oldValue);
          newValues.Add(newValue);
          ((SourceDataModel)model).IsEdited = true;
        }
      }
      if (addModels.Count != 0)
      {
        AddBackupData(ActionType.ENVELOPE_CHANGE, addModels, oldValues, newValues);
      }
    }

    /// <summary>
    /// Passes the flag to every model's Reload; no undo step is recorded.
    /// </summary>
    public void Reload(bool onlyUpdateFile)
    {
      foreach (SourceDataModel model in _models)
      {
        model.Reload(onlyUpdateFile);
      }
    }

    /// <summary>
    /// Loads a list saved by SaveList. Any exception returns false and leaves already added models
    /// in place. On success the history is cleared and IsEdited set false, so a freshly loaded list
    /// has nothing to undo and reads as unedited.
    /// </summary>
    public bool LoadList(string filename)
    {
      _loadingList = true;
      try
      {
        XDocument document;
        // DTDs are prohibited and no resolver is set, so the reader does not fetch external
        // entities.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using (var reader = XmlReader.Create(filename, settings))
        {
          document = XDocument.Load(reader);
        }
        
        var sources = from item in document.Descendants("Source") select item;
        // The number of Source elements is reported before decoding and lowered by one for each
        // file that cannot be added. Example: 4 sources with one duplicate reports 4 and then 3. A
        // Source without Filename is skipped without lowering the count.
        int count = sources.Count();
        if (count != 0)
        {
          if (_DecodingCountChanged != null)
          {
            _DecodingCountChanged(count);
          }
          foreach (var source in sources)
          {
            if (source.Element("Filename") == null)
            {
              continue;
            }
            // The abort check runs once per source that has a Filename, so ClearModels stops the
            // load between files, not during one.
            if (!_loadingList)
            {
              _loadingList = false;
              return false;
            }
            var model = AddSource(source.Element("Filename").Value);
            if (model != null)
            {
              // A missing PlayEndSample becomes -1, while a missing start or gain keeps the
              // model's current value. IsEdited is reset after these sets so loaded values do not
              // mark the model as edited.
              model.PlayStartSample = source.ParseLongElement("PlayStartSample", model.PlayStartSample);
              model.PlayEndSample = source.ParseLongElement("PlayEndSample", -1);
              model.Gain = source.ParseFloatElement("Gain", model.Gain);
              model.IsEdited = false;
              var envelopeValues = source.ParseStringElement("Envelope", string.Empty);
              if (envelopeValues != string.Empty)
              {
                // SaveList writes a space after every value, so N values split into N + 1 parts
                // with an empty last one. TryParse fails on that part and it is skipped. A string
                // with fewer parts than WaveWidth is ignored and the envelope stays flat. Values
                // past WaveWidth are dropped.
                var values = envelopeValues.Split(' ');
                if (values.Length >= UserControls.WaveControl.Config.WaveWidth)
                {
                  var envelope = 0.0f;
                  var setEnvelope = (from num in Enumerable.Repeat<float>(1.0f, UserControls.WaveControl.Config.WaveWidth) select num).ToArray<float>();
                  for (int i = 0; i < values.Length && i < setEnvelope.Length; i++)
                  {
                    if (float.TryParse(values[i], out envelope))
                    {
                      setEnvelope[i] = envelope;
                    }
                  }
                  model.SetEnvelopeValue(setEnvelope);
                }
              }
            }
            else
            {
              count--;
              if (_DecodingCountChanged != null)
              {
                _DecodingCountChanged(count);
              }
            }
          }
          // The reference is applied after all sources are added, since SetReference can only flag
          // models already in the list.
          var referenceSources = from item in document.Descendants("Reference") select item;
          foreach (var source in referenceSources)
          {
            if (source.Element("Filename") != null)
            {
              SetReference(source.Element("Filename").Value);
            }
          }
        }
      }
      catch
      {
        _loadingList = false;
        return false;
      }
      _backupDatas.Clear();
      _backupIndex = -1;
      IsEdited = false;
      _loadingList = false;
      return true;
    }

    /// <summary>
    /// Writes a VoltList root with one Reference element, holding an empty Filename when there is
    /// none, followed by one Source per model in collection order. Models are marked unedited only
    /// after the file is written; a failed save shows the error and returns false with the history
    /// kept.
    /// </summary>
    public bool SaveList(string filename)
    {
      var document = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
      document.Add(new XElement("VoltList"));

      var envelopeValues = new StringBuilder();
      var reference = new XElement("Reference");
      if (_referenceModel != null)
      {
        reference.Add(new XElement("Filename", _referenceModel.Filename));
      }
      else
      {
        reference.Add(new XElement("Filename", string.Empty));
      }
      document.Root.Add(reference);

      foreach (var model in _models)
      {
        var source = new XElement("Source");
        source.Add(new XElement("Filename", model.Filename));
        source.Add(new XElement("PlayStartSample", model.PlayStartSample));
        source.Add(new XElement("PlayEndSample", model.PlayEndSample));
        source.Add(new XElement("Gain", model.Gain));
        // The builder is reused for every model, so it is emptied before each envelope is written.
        envelopeValues.Length = 0;
        foreach (var envelope in model.EnvelopeData)
        {
          envelopeValues.Append(envelope);
          // A space follows every value, including the last, which LoadList relies on when
          // splitting.
          envelopeValues.Append(' ');
        }
        source.Add(new XElement("Envelope", envelopeValues.ToString()));
        document.Root.Add(source);
      }

      try
      {
        document.Save(filename);
        foreach (var model in _models)
        {
          model.IsEdited = false;
        }
      }
      catch (Exception e)
      {
        System.Windows.MessageBox.Show(e.Message);
        return false;
      }      
      _backupDatas.Clear();
      _backupIndex = -1;
      IsEdited = false;
      return true;
    }

    /// <summary>
    /// Writes one tab-separated line per model with its filename and GainText, overwriting the
    /// file. With no models, the file is not created or touched.
    /// </summary>
    public void OutputList(string filename)
    {
      if (_models.Count == 0)
      {
        return;
      }
      var stream = new StreamWriter(filename, false);
      foreach (var model in _models)
      {
        stream.WriteLine(model.Filename + "\t" + model.GainText);
      }
      stream.Close();
    }

    /// <summary>
    /// Choosing the current key again switches to its descending form; choosing it while
    /// descending, or choosing another key, sets it ascending. Example: Gain, Gain, Gain gives
    /// Gain, GainDescending, Gain. Keys not listed leave the sort unchanged.
    /// </summary>
    public void SortModels(SourceDataModelCollection.SortKey sortKey)
    {
      switch (sortKey)
      {
        case SourceDataModelCollection.SortKey.IsEdited:
          if (_models.SortType == SourceDataModelCollection.SortKey.IsEdited)
          {
            _models.SortType = SourceDataModelCollection.SortKey.IsEditedDescending;
          }
          else
          {
            _models.SortType = SourceDataModelCollection.SortKey.IsEdited;
          }
          break;
        case SourceDataModelCollection.SortKey.Filename:
          if (_models.SortType == SourceDataModelCollection.SortKey.Filename)
          {
            _models.SortType = SourceDataModelCollection.SortKey.FilenameDescending;
          }
          else
          {
            _models.SortType = SourceDataModelCollection.SortKey.Filename;
          }
          break;
        case SourceDataModelCollection.SortKey.Length:
          if (_models.SortType == SourceDataModelCollection.SortKey.Length)
          {
            _models.SortType = SourceDataModelCollection.SortKey.LengthDescending;
          }
          else
          {
            _models.SortType = SourceDataModelCollection.SortKey.Length;
          }
          break;
        case SourceDataModelCollection.SortKey.ChannelCount:
          if (_models.SortType == SourceDataModelCollection.SortKey.ChannelCount)
          {
            _models.SortType = SourceDataModelCollection.SortKey.ChannelCountDescending;
          }
          else
          {
            _models.SortType = SourceDataModelCollection.SortKey.ChannelCount;
          }
          break;
        case SourceDataModelCollection.SortKey.Bit:
          if (_models.SortType == SourceDataModelCollection.SortKey.Bit)
          {
            _models.SortType = SourceDataModelCollection.SortKey.BitDescending;
          }
          else
          {
            _models.SortType = SourceDataModelCollection.SortKey.Bit;
          }
          break;
        case SourceDataModelCollection.SortKey.Rate:
          if (_models.SortType == SourceDataModelCollection.SortKey.Rate)
          {
            _models.SortType = SourceDataModelCollection.SortKey.RateDescending;
          }
          else
          {
            _models.SortType = SourceDataModelCollection.SortKey.Rate;
          }
          break;
        case SourceDataModelCollection.SortKey.PlayStart:
          if (_models.SortType == SourceDataModelCollection.SortKey.PlayStart)
          {
            _models.SortType = SourceDataModelCollection.SortKey.PlayStartDescending;
          }
          else
          {
            _models.SortType = SourceDataModelCollection.SortKey.PlayStart;
          }
          break;
        case SourceDataModelCollection.SortKey.PlayEnd:
          if (_models.SortType == SourceDataModelCollection.SortKey.PlayEnd)
          {
            _models.SortType = SourceDataModelCollection.SortKey.PlayEndDescending;
          }
          else
          {
            _models.SortType = SourceDataModelCollection.SortKey.PlayEnd;
          }
          break;
        case SourceDataModelCollection.SortKey.RMS:
          if (_models.SortType == SourceDataModelCollection.SortKey.RMS)
          {
            _models.SortType = SourceDataModelCollection.SortKey.RMSDescending;
          }
          else
          {
            _models.SortType = SourceDataModelCollection.SortKey.RMS;
          }
          break;
        case SourceDataModelCollection.SortKey.Gain:
          if (_models.SortType == SourceDataModelCollection.SortKey.Gain)
          {
            _models.SortType = SourceDataModelCollection.SortKey.GainDescending;
          }
          else
          {
            _models.SortType = SourceDataModelCollection.SortKey.Gain;
          }
          break;
      }
    }

    /// <summary>
    /// Reverts the entry at _backupIndex with its OldValue, then moves the index back. When it
    /// drops below 0, IsEdited becomes false.
    /// </summary>
    public void Undo()
    {
      if (_backupIndex >= 0)
      {
        switch (_backupDatas[_backupIndex].Action)
        {
          // An undone add removes the models, stopping playback first if one of them is being
          // heard.
          case ActionType.ADD:
            foreach (var addModel in _backupDatas[_backupIndex].Models)
            {
              var model = addModel;
              if (model == _playingModel && _playingModel.IsPlaying)
              {
                BassEngine.Stop();
                ClearPlayingModel();
              }
              _models.Remove(model);
            }
            break;
          case ActionType.DELETE:
            foreach (var deleteModel in _backupDatas[_backupIndex].Models)
            {
              var model = deleteModel;
              _models.Add(model);
              var isEdited = false;
              // A model counts as still edited if any earlier step mentions it. Example: entries 0
              // ADD {A} and 1 DELETE {A, B} with _backupIndex 1; undoing re-adds A as edited and B
              // as unedited.
              for (int i = 0; i < _backupIndex; i++)
              {
                if (_backupDatas[i].Models != null && _backupDatas[i].Models.Contains(model))
                {
                  isEdited = true;
                  break;
                }
              }
              model.IsEdited = isEdited;
            }
            break;
          case ActionType.GAIN_CHANGE:
            var oldGainValues = (List<float>)_backupDatas[_backupIndex].OldValue;
            // Gains are restored only when the stored list is still parallel to Models; otherwise
            // the step is skipped, but the index still moves back.
            if (oldGainValues != null && oldGainValues.Count == _backupDatas[_backupIndex].Models.Count)
            {
              var i = 0;
              foreach (var addModel in _backupDatas[_backupIndex].Models)
              {
                var model = addModel;
                model.Gain = oldGainValues[i];
                i++;
                if (model == _playingModel)
                {
                  BassEngine.SubGain = _playingModel.GainRatio;
                }
                var isEdited = false;
                for (int j = 0; j < _backupIndex; j++)
                {
                  if (_backupDatas[j].Models != null && _backupDatas[j].Models.Contains(model))
                  {
                    isEdited = true;
                    break;
                  }
                }
                model.IsEdited = isEdited;
              }
            }
            break;
          case ActionType.SET_REFERENCE:
            // OldValue may be null, meaning there was no reference before this step.
            var oldRef= (SourceDataModel)_backupDatas[_backupIndex].OldValue;
            if (_referenceModel != null)
            {
              _referenceModel.IsReference = false;
            }
            _referenceModel = oldRef;
            if (_referenceModel != null)
            {
              _referenceModel.IsReference = true;
            }
            break;
          case ActionType.ENVELOPE_CHANGE:
            var oldEnvelopes = (List<float[]>)_backupDatas[_backupIndex].OldValue;
            if (oldEnvelopes != null)
            {
              var i = 0;
              foreach (var addModel in _backupDatas[_backupIndex].Models)
              {
                var model = addModel;
                model.SetEnvelopeValue(oldEnvelopes[i]);
                model.UpdateEnvelopeData();
                var isEdited = false;
                for (int j = 0; j < _backupIndex; j++)
                {
                  if (_backupDatas[j].Models != null && _backupDatas[j].Models.Contains(model))
                  {
                    isEdited = true;
                    break;
                  }
                }
                model.IsEdited = isEdited;
                i++;
              }
            }
            break;
          case ActionType.REGION_CHANGE:
            var old = (long[])_backupDatas[_backupIndex].OldValue;
            // A region step always has one model and a two-element {start, end} array.
            if (old != null && old.Length == 2)
            {
              _backupDatas[_backupIndex].Models[0].PlayStartSample = old[0];
              _backupDatas[_backupIndex].Models[0].PlayEndSample = old[1];
              var isEdited = false;
              for (int i = 0; i < _backupIndex; i++)
              {
                if (_backupDatas[i].Models != null && _backupDatas[i].Models.Contains(_backupDatas[_backupIndex].Models[0]))
                {
                  isEdited = true;
                  break;
                }
              }
              _backupDatas[_backupIndex].Models[0].IsEdited = isEdited;
            }
            break;
        }
        _backupIndex--;
        if (_backupIndex < 0)
        {
          IsEdited = false;
        }
      }
    }

    /// <summary>
    /// Advances _backupIndex first and then applies that entry's NewValue, so Redo replays steps in
    /// the order they were made. Every redone model is marked edited, and so is the list.
    /// </summary>
    public void Redo()
    {
      if (_backupDatas.Count > (_backupIndex + 1))
      {
        _backupIndex++;
        switch (_backupDatas[_backupIndex].Action)
        {
          case ActionType.ADD:
            foreach (var addModel in _backupDatas[_backupIndex].Models)
            {
              var model = addModel;
              model.IsEdited = true;
              _models.Add(model);
            }
            break;
          case ActionType.DELETE:
            foreach (var deleteModel in _backupDatas[_backupIndex].Models)
            {
              var model = deleteModel;
              // A redone delete stops playback before removing a model that is being heard.
              if (model == _playingModel && _playingModel.IsPlaying)
              {
                BassEngine.Stop();
                ClearPlayingModel();
              }
              _models.Remove(model);
            }
            break;
          case ActionType.GAIN_CHANGE:
            var newGainValues = (List<float>)_backupDatas[_backupIndex].NewValue;
            if (newGainValues != null && newGainValues.Count == _backupDatas[_backupIndex].Models.Count)
            {
              var i = 0;
              foreach (var addModel in _backupDatas[_backupIndex].Models)
              {
                var model = addModel;
                model.Gain = newGainValues[i];
                model.IsEdited = true;
                i++;
                if (model == _playingModel)
                {
                  BassEngine.SubGain = _playingModel.GainRatio;
                }
              }
            }
            break;
          case ActionType.SET_REFERENCE:
            var newRef = (SourceDataModel)_backupDatas[_backupIndex].NewValue;
            if (_referenceModel != null)
            {
              _referenceModel.IsReference = false;
            }
            _referenceModel = newRef;
            if (_referenceModel != null)
            {
              _referenceModel.IsReference = true;
            }
            break;
          case ActionType.ENVELOPE_CHANGE:
            var newEnvelopes = (List<float[]>)_backupDatas[_backupIndex].NewValue;
            if (newEnvelopes != null)
            {
              var i = 0;
              foreach (var addModel in _backupDatas[_backupIndex].Models)
              {
                var model = addModel;
                model.SetEnvelopeValue(newEnvelopes[i]);
                model.UpdateEnvelopeData();
                model.IsEdited = true;
                i++;
              }
            }
            break;
          case ActionType.REGION_CHANGE:
            var new_ = (long[])_backupDatas[_backupIndex].NewValue;
            if (new_ != null && new_.Length == 2)
            {
              _backupDatas[_backupIndex].Models[0].PlayStartSample = new_[0];
              _backupDatas[_backupIndex].Models[0].PlayEndSample = new_[1];
              _backupDatas[_backupIndex].Models[0].IsEdited = true;
            }
            break;
        }
        IsEdited = true;
      }
    }

    /// <summary>
    /// Passes a model's file-open completion on to this view model's own FileOpenComplete
    /// subscribers.
    /// </summary>
    private void model_FileOpenComplete(SourceDataModel sender)
    {
      if (_FileOpenComplete != null)
      {
        _FileOpenComplete(sender);
      }
    }

    /// <summary>
    /// Turns an envelope edit made inside a model into a one-model ENVELOPE_CHANGE step, so edits
    /// from the waveform view can be undone like list edits.
    /// </summary>
    private void model_EnvelopeChanged(SourceDataModel model, float[] oldEnvelopeData, float[] newEnvelopeData)
    {
      model.IsEdited = true;
      var targetModels = new List<SourceDataModel>();
      targetModels.Add(model);
      var oldEnvelopeValues = new List<float[]>();
      var newEnvelopeValues = new List<float[]>();
      oldEnvelopeValues.Add(oldEnvelopeData);
      newEnvelopeValues.Add(newEnvelopeData);
      AddBackupData(ActionType.ENVELOPE_CHANGE, targetModels, oldEnvelopeValues, newEnvelopeValues);
    }

    /// <summary>
    /// Records a region edit made inside a model. The new range is read from the model's current
    /// PlayStartSample and PlayEndSample rather than from the new arguments.
    /// </summary>
    private void model_RegionChanged(SourceDataModel model, long oldStartSample, long oldEndSample, long newStartSample, long newEndSample)
    {
      model.IsEdited = true;
      var targetModels = new List<SourceDataModel>();
      targetModels.Add(model);
      AddBackupData(
        ActionType.REGION_CHANGE,
        targetModels,
        (new[] { oldStartSample, oldEndSample }),
        (new[] { model.PlayStartSample, model.PlayEndSample }));
    }

    /// <summary>
    /// Kind of edit held by a BackupData entry; Undo and Redo switch on it to choose how OldValue
    /// and NewValue are applied.
    /// </summary>
    public enum ActionType
    {
      ADD,
      DELETE,
      GAIN_CHANGE,
      SET_REFERENCE,
      ENVELOPE_CHANGE,
      REGION_CHANGE,
    }

    /// <summary>
    /// Raised with the number of files expected to decode, both when files are added and while a
    /// list loads.
    /// </summary>
    public delegate void DecodingCountChangedHander(int count);
    private DecodingCountChangedHander _DecodingCountChanged;
    /// <summary>
    /// Synchronized accessors lock on the instance, so handlers can be added or removed from
    /// several threads without losing updates.
    /// </summary>
    public event DecodingCountChangedHander DecodingCountChanged
    {
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      add
      {
        _DecodingCountChanged += value;
      }
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      remove
      {
        _DecodingCountChanged -= value;
      }
    }

    public delegate void FileOpenCompleteHander(SourceDataModel sender);
    private FileOpenCompleteHander _FileOpenComplete;
    public event FileOpenCompleteHander FileOpenComplete
    {
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      add
      {
        _FileOpenComplete += value;
      }
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      remove
      {
        _FileOpenComplete -= value;
      }
    }

    private EventHandler _IsEditedChanged;
    /// <summary>
    /// Raised when IsEdited changes value, with null sender and arguments.
    /// </summary>
    public event EventHandler IsEditedChanged
    {
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      add
      {
        _IsEditedChanged += value;
      }
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      remove
      {
        _IsEditedChanged -= value;
      }
    }
  }
}
