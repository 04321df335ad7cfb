/*
 * Converts a multichannel recording file into a .nex5 file. ConvertMcsFileToNex5 opens the file
 * with Reader and requires exactly one recording header. It then fills the file metadata and reads
 * the analog, spike-timestamp, waveform and event streams, in that order, into one shared
 * FileData, adding a JSON descriptor for each variable to _VariablesMeta. Every stream reader
 * passes estimated byte counts to OnBytes, which throttles progress reports to the optional
 * IReporting. Failures are caught, reported on the console or through the reporter, and the reader
 * is closed in all cases.
 */
using Mcs.DataStream;
using Mcs.RawDataFileIO;
using Newtonsoft.Json.Linq;
using NexFileCsharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace NexMcsReader
{
  public class NexReaderMsrd
  {
    Reader            _Reader;
    FileData          _FileData;
    JArray            _VariablesMeta;
    RecordingHeader   _RecHeader;
    /// <summary>
    /// Measures the time since the last progress report; it is started before reading and restarted
    /// on each report that OnBytes sends.
    /// </summary>
    Stopwatch         _Watch = new Stopwatch();

    public NexReaderMsrd(IReporting reporter, bool isConsole)
    {
      _Reporter = reporter;
      _IsConsole = isConsole;
    }

    IReporting        _Reporter;
    bool              _IsConsole = true;

    /// <summary>
    /// _FileLength is the divisor for the percentage, _BytesImported is the running total of
    /// estimated bytes read, and _PercentDone is the last percentage reported.
    /// </summary>
    long              _FileLength;
    long              _BytesImported;
    long              _PercentDone;
    bool              _VarInfoOnly;

    public bool ConvertMcsFileToNex5(string mcsFilePath, string nex5FilePath)
    {
      try
      {
        if (!File.Exists(mcsFilePath))
          throw new ApplicationException("specified data file does not exist");

        // The file size on disk is used only as the denominator for progress, so the percentage is
        // an estimate measured against the estimated byte counts.
        _FileLength = new FileInfo(mcsFilePath).Length;

        _Watch.Start();

        _Reader = new Reader();
        _Reader.FileOpen(mcsFilePath);

        ReportProgress(0, "opened file");

        // All stream dictionaries read below come from this single header, so any other count
        // stops the conversion through the catch block.
        if (_Reader.RecordingHdr.Count != 1)
          throw new ApplicationException("invalid recording header count");

        _RecHeader = _Reader.RecordingHdr.First().Value;

        _FileData = new FileData();

        FillFileMeta(mcsFilePath);

        ReadAnalogData();

        ReadSpikeTimestamps();

        ReadWaveforms();

        ReadEvents();

        if (_VarInfoOnly)
        {
          Console.WriteLine(_VariablesMeta.ToString());
          return true;
        }

        // Every variable is created with a timestamp frequency of 1,000,000, so the file uses the
        // same value and no timestamps need rescaling.
        _FileData.TimestampFrequency = 1000000.0;

        _FileData.Meta["variables"] = _VariablesMeta;

        WriteNex5File(nex5FilePath);

        if (_IsConsole)
          Console.WriteLine(nex5FilePath);
        // A value of 200 is passed with the output path after a successful write; failures pass
        // 250 with the error text instead.
        ReportProgress(200, nex5FilePath);
        return true;
      }
      catch (Exception ex)
      {
        if (_IsConsole)
          Console.Error.WriteLine("Error: " + ex.Message);
        else
          ReportProgress(250, "Unable to convert file. Error: " + ex.Message);
        return false;
      }
      finally
      {
        // Runs on success and on failure; the null check covers an exception thrown before the
        // reader is created, such as a missing input file.
        _Reader?.FileClose();
      }
    }
   
    /// <summary>
    /// Adds to the running total, then reports only when the integer percentage exceeds the last
    /// reported value by more than 2 and more than 300 ms have passed. Example: a 1,000,000-byte
    /// file with 355,000 bytes counted gives 35; if 32 was last reported, 35 &gt; 34 passes, and
    /// the report is sent once the timer allows it.
    /// </summary>
    void OnBytes(long bytes)
    {
      _BytesImported += bytes;
      long percent = _BytesImported * 100 / _FileLength;

      if (percent > _PercentDone + 2 && _Watch.ElapsedMilliseconds > 300)
      {
        _PercentDone = percent;
        _Watch.Restart();
        ReportProgress(_PercentDone, "percent done");
      }
    }

    void ReportProgress(long percentDone, string text)
    {
      // The reporter may be null, in which case progress is silently dropped.
      _Reporter?.ReportProgress(percentDone, text);
    }

    void FillFileMeta(string filePath)
    {
      // The file header is serialized to a JSON object and then annotated with the source path,
      // the writer name and the build date. The date formats the default DateTime when no build
      // stamp is available.
      _FileData.Meta["file"] = JObject.FromObject(_Reader.FileHdr);
      _FileData.Meta["file"]["DataFromFile"] = filePath;
      _FileData.Meta["file"]["WriterSoftwareName"] = "NexReaderMsrd";
      _FileData.Meta["file"]["WriterSoftwareBuildDate"] = BuildInfo.GetBuildDate().ToString("ddd MM/dd/yyyy HH:mm:ss.fff");

      // Recreated on each conversion, so descriptors from an earlier run on the same instance are
      // not carried over.
      _VariablesMeta = new JArray();
    }

    /// <summary>
    /// Trims the name, and for names of 63 or more characters removes a run of length-61 characters
    /// (at least 3) centred on the midpoint, putting ".." in its place. Example: length 70 gives
    /// cut 9, mid 35, alpha 31 and end 40, so the result is 31 + 2 + 30 = 63 characters. Length 63
    /// gives a 62-character result.
    /// </summary>
    public string FixName(string originalName)
    {
      string orig = originalName.Trim();
      int wordLength = orig.Length;
      const int max = 63;
      if (wordLength < max)
        return orig;

      int cutLength = Math.Max(3, wordLength - max + 2);

      int mid = wordLength / 2;
      int alpha = mid - cutLength / 2;
      int end = alpha + cutLength;

      return orig.Substring(0, alpha) + ".." + orig.Substring(end);
    }

    // -------------------- analog

    void ReadAnalogData()
    {
      foreach (var entry in _RecHeader.AnalogStreams)
      {
        if (entry.Value != null)
          ReadAnalogStream(entry.Key, entry.Value);
      }
    }

    void ReadAnalogStream(Guid guid, InfoStreamAnalog electrodeData)
    {
      foreach (var item in electrodeData.Entities.GetItems())
      {
        InfoChannel chan = item.Value;

        // The channel's Tick is divided into 1,000,000, so a Tick of 50 gives 20,000 samples per
        // second.
        double samplingRate = 1000000.0 / chan.Tick;
        // Raw integer samples are scaled by ConversionFactor/1e9 as they are stored, which is why
        // ADtoUnitsCoefficient stays at 1.
        double fromRawToUvoltage = chan.ConversionFactor / 1000000000.0;

        string variableName = FixName(electrodeData.Label + " (" + chan.Label + ")");
        Continuous cont = new Continuous { Name = variableName };

        cont.ADtoUnitsCoefficient = 1f;
        cont.SamplingFrequency = samplingRate;
        cont.FragmentTimestampsFrequency = 1000000;
        _FileData.ContinuousVariables.Add(cont);

        var meta = new JObject();
        meta["name"] = variableName;
        meta["type"] = "analog";
        meta["sampling frequency"] = cont.SamplingFrequency;

        _VariablesMeta.Add(meta);

        if (_VarInfoOnly)
          return;

        // Rewinds this channel to its start, then reads chunks until ReadNextAnalog returns null.
        _Reader.SetReaderPosition(0, guid, chan.ID);
        while (true)
        {
          DataChunk<int> data = _Reader.ReadNextAnalog<int>(guid, chan.ID, chan.RawDataBytes);
          if (data == null)
            break;

          // Skipping empty chunks avoids recording fragments that contain no values.
          if (data.Data.Length == 0)
            continue;
          // Each chunk becomes one fragment, identified by its start timestamp and the index of
          // its first value in Values. For example, after a first chunk of 1,000 samples, the
          // second fragment starts at index 1000.
          cont.FragmentStartsTimestamps.Add(data.TimeStamp);
          cont.FragmentStartsIndexes.Add(cont.Values.Count);
          foreach (int val in data.Data)
            cont.Values.Add((float)(val * fromRawToUvoltage));

          // The estimate counts 8 bytes for the chunk timestamp and 4 bytes per sample.
          OnBytes(8 + 4 * data.Data.Length);
        }
      }
    }

    void WriteNex5File(string filePath)
    {
      _FileData.WriteDataToNex5File(filePath);
    }

    void SetFileTimestampFrequency()
    {
      double maxFreq = 0;
      foreach (var cont in _FileData.ContinuousVariables)
        maxFreq = Math.Max(maxFreq, cont.SamplingFrequency);
      if (maxFreq == 0)
        maxFreq = 50000;
      else if (maxFreq < 50000)
      {
        int divisor = (int)Math.Round(50000.0 / maxFreq);
        if (divisor > 1)
          maxFreq *= divisor;
      }

      _FileData.TimestampFrequency = maxFreq;

      foreach (var cont in _FileData.ContinuousVariables)
        cont.SetTimestampsToFrequency(_FileData.TimestampFrequency);
      foreach (var nr in _FileData.NeuronVariables)
        nr.SetTimestampsToFrequency(_FileData.TimestampFrequency);
      foreach (var marker in _FileData.MarkerVariables)
        marker.SetTimestampsToFrequency(_FileData.TimestampFrequency);
      foreach (var wf in _FileData.WaveformVariables)
        wf.SetTimestampsToFrequency(_FileData.TimestampFrequency);

    }

    // -------------------- spike times and waveforms

    void ReadSpikeTimestamps()
    {
      foreach (var entry in _RecHeader.TimeStampStreams)
      {
        // Only timestamp streams of the spike subtype are converted; other subtypes are ignored.
        if (entry.Value != null && entry.Value.DataSubType == enTimeStampSubType.kTimeStampSubTypeSpike)
          ReadTimestampStream(entry.Key, entry.Value);
      }
    }

    void ReadTimestampStream(Guid guid, InfoStreamTimeStamp electrodeData)
    {
      foreach (var item in electrodeData.Entities.GetItems())
      {
        InfoTimeStamp electrodeSD = item.Value;

        // Entities without source channels are skipped, while those with several source channels
        // stop the whole conversion.
        if (electrodeSD.SourceChannels == null)
          continue;

        if (electrodeSD.SourceChannels.Count != 1)
          throw new ApplicationException("invalid source channel data for GUID " + guid.ToString());

        InfoChannel srcChan = electrodeSD.SourceChannels.First().Value;

        string variableName = FixName(electrodeData.Label + " (" + electrodeSD.Label + ")");

        Neuron nr = new Neuron { Name = variableName };
        nr.TimestampFrequency = 1000000;
        _FileData.NeuronVariables.Add(nr);

        JObject meta = new JObject();
        meta["name"] = variableName;
        meta["probe"] = new JObject();
        // The wire number is the source channel ID, and the unit number is fixed at 0.
        meta["probe"]["wireNumber"] = srcChan.ID;
        meta["unitNumber"] = 0;
        meta["type"] = "spike timestamps";

        _VariablesMeta.Add(meta);

        if (_VarInfoOnly)
          return;

        _Reader.SetReaderPosition(0, guid, electrodeSD.ID);
        while (true)
        {
          DataTimeStamp data = _Reader.ReadNextTimeStamp(guid, electrodeSD.ID);
          if (data == null)
            break;
          foreach (var ts in data.TimeStamps)
          {
            nr.Timestamps.Add(ts.Timestamp);
          }
          // Counts 8 bytes per timestamp in the chunk.
          OnBytes(8 * data.TimeStamps.Length);
        }
      }
    }

    void ReadWaveforms()
    {
      foreach (var entry in _RecHeader.SegmentStreams)
      {
        if (entry.Value != null)
          ReadWaveformStream(entry.Key, entry.Value);
      }
    }

    /// <summary>
    /// Returns false to end the read loop when the segment is null or has a SegmentID other than
    /// channelID. It throws if the segment holds anything but exactly one entry keyed by hwid. The
    /// first segment fixes NPointsWave, and later ones must match it. Waves are appended one after
    /// another, so wave i occupies Values[i*N] to Values[(i+1)*N-1].
    /// </summary>
    bool ProcessWaveSegment(int channelID, double coeffToMv, DataSegment<int> segment, Waveform wf, int hwid)
    {
      if (segment == null)
        return false;

      if (segment.SegmentID != channelID)
        return false;

      if (segment.Segments.Count != 1)
        throw new ApplicationException("invalid number of waveforms for channel " + channelID.ToString());

      int leadHwid = segment.Segments.First().Key;
      if (leadHwid != hwid)
        throw new ApplicationException("invalid hardware id of waveform segment for channel " + channelID.ToString());

      int[] waveVals = segment.Segments[hwid];

      if (wf.NPointsWave == 0)
      {
        wf.NPointsWave = (ulong)waveVals.Length;
      }
      else
      {
        if (waveVals.Length != (long)wf.NPointsWave)
          throw new ApplicationException("invalid number of waveform values for channel " + channelID.ToString());
      }

      wf.Timestamps.Add(segment.TimeStamp);

      foreach (int val in waveVals)
        wf.Values.Add((float)(val * coeffToMv));

      OnBytes(8 + 4 * waveVals.Length);
      return true;
    }

    void ReadWaveformStream(Guid guid, InfoStreamSegment electrodeData)
    {
      foreach (var item in electrodeData.Entities.GetItems())
      {
        InfoSegment electrodeSD = item.Value;

        if (electrodeSD.SourceChannels == null)
          continue;

        if (electrodeSD.SourceChannels.Count != 1)
          throw new ApplicationException("invalid source channel data for GUID " + guid.ToString());

        InfoChannel srcChan = electrodeSD.SourceChannels.First().Value;
        // Non-positive values are rejected before they are used as a multiplier and as a divisor
        // below.
        if (srcChan.ConversionFactor <= 0 || srcChan.Tick <= 0)
          throw new ApplicationException("invalid source channel data for GUID " + guid.ToString());
        double coeffToMv = srcChan.ConversionFactor / 1000000000.0;
        double samplingRate = 1000000.0 / srcChan.Tick;
        int rawDataBytes = srcChan.RawDataBytes;
        int chanID = srcChan.ID;

        string variableName = FixName(electrodeData.Label + " (" + electrodeSD.Label + ")");

        Waveform wf = new Waveform { Name = variableName };
        wf.TimestampFrequency = 1000000;

        wf.SamplingFrequency = samplingRate;
        wf.ADtoUnitsCoefficient = 1f;
        // Zero marks the point count as unknown until ProcessWaveSegment sees the first segment.
        wf.NPointsWave = 0;
        _FileData.WaveformVariables.Add(wf);

        JObject meta = new JObject();
        meta["name"] = variableName;
        meta["hardware id"] = chanID;
        meta["probe"] = new JObject();
        meta["probe"]["wireNumber"] = chanID;
        meta["unitNumber"] = 0;
        meta["type"] = "waveforms";

        _VariablesMeta.Add(meta);

        if (_VarInfoOnly)
          return;

        _Reader.SetReaderPosition(0, guid, electrodeSD.ID);
        // Reads first and then processes; the segment entity ID acts as the expected SegmentID,
        // and the source channel ID acts as the expected entry key.
        var data = _Reader.ReadNextSegment<int>(guid, electrodeSD.ID, rawDataBytes);
        while (ProcessWaveSegment(electrodeSD.ID, coeffToMv, data, wf, chanID))
          data = _Reader.ReadNextSegment<int>(guid, electrodeSD.ID, rawDataBytes);
      }
    }

    // -------------------- events

    void ReadEvents()
    {
      foreach (var entry in _RecHeader.EventStreams)
      {
        if (entry.Value != null)
          ReadEventStream(entry.Key, entry.Value);
      }
    }

    void ReadEventStream(Guid key, InfoStreamEvent eventData)
    {
      foreach (var item in eventData.Entities.GetItems())
      {
        // An entity whose samples are wider than 4 bytes is skipped; later entities are still read.
        if (item.Value.RawDataBytes > 4)
          continue;

        Marker marker = new Marker();
        string variableName = FixName(eventData.Label + " (" + item.Value.Label + ")");
        marker.Name = variableName;
        marker.TimestampFrequency = 1000000;

        // Four named fields are kept parallel to marker.Timestamps, so every event adds exactly
        // one value to each list.
        var durations = Tuple.Create("Duration", new List<uint>());
        var eventIDs = Tuple.Create("EventID", new List<uint>());
        var infos1 = Tuple.Create("Info1", new List<uint>());
        var infos2 = Tuple.Create("Info2", new List<uint>());
        marker.MarkerFields.Add(durations);
        marker.MarkerFields.Add(eventIDs);
        marker.MarkerFields.Add(infos1);
        marker.MarkerFields.Add(infos2);
        _FileData.MarkerVariables.Add(marker);

        JObject meta = new JObject();
        meta["name"] = variableName;
        meta["type"] = "event";
        _VariablesMeta.Add(meta);

        if (_VarInfoOnly)
          return;

        _Reader.SetReaderPosition(0, key, item.Value.ID);
        while (true)
        {
          DataEvent<int> data = _Reader.ReadNextEvent<int>(key, item.Value.ID, item.Value.RawDataBytes);
          if (data == null)
            break;

          marker.Timestamps.Add(data.TimeStamp);
          durations.Item2.Add((uint)data.Duration);
          eventIDs.Item2.Add((uint)data.EventID);
          // A null or short Info array stores 0 for Info1 or Info2, and any elements beyond the
          // first two are not stored.
          uint info1 = 0, info2 = 0;
          if (data.Info != null)
          {
            if (data.Info.Length > 0)
              info1 = (uint)data.Info[0];
            if (data.Info.Length > 1)
              info2 = (uint)data.Info[1];
          }
          infos1.Item2.Add(info1);
          infos2.Item2.Add(info2);

          // Counts 8 bytes for the timestamp and 4 per Info element, and treats a null Info as
          // empty.
          OnBytes(8 + 4 * (data.Info?.Length ?? 0));
        }
      }
    }
  }
}
