/*
 * Builds a .nex5 file from in-memory variables: WriteDataToNex5File writes a 356-byte file header,
 * then one 244-byte header per variable, then each variable's data block, and finally the metadata
 * as compact UTF-8 JSON. The metadata offset and every data offset depend on later stream
 * positions. They are first written as zero and patched by seeking back once everything else is
 * out. Every timestamp is rescaled to TimestampFrequency as it is written, and RecordingEnd
 * computes the header's end time with the same scaling.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NexFileCsharp
{
  /// <summary>
  /// The contents of one .nex5 file: its variables, the file's timestamp frequency and the JSON
  /// metadata that is written after the data.
  /// </summary>
  public class FileData
  {
    /// <summary>
    /// Serialized with Formatting.None as the last bytes of the file with no length field, so a
    /// reader takes everything from the metadata offset to the end of the file.
    /// </summary>
    public JObject Meta { get; set; } = new JObject();
    /// <summary>
    /// Every written timestamp is converted to ticks of this frequency; the default of 1 MHz makes
    /// them microseconds.
    /// </summary>
    public double TimestampFrequency { get; set; } = 1000000.0;
    public List<Continuous> ContinuousVariables { get; } = new List<Continuous>();
    public List<Neuron> NeuronVariables { get; } = new List<Neuron>();
    public List<Waveform> WaveformVariables { get; } = new List<Waveform>();
    public List<Marker> MarkerVariables { get; } = new List<Marker>();

    const int _Magic = 894977358;
    const int _FileVersion = 502;
    const int _VariableVersion = 500;
    /// <summary>
    /// Both sizes must equal what the write code emits: 4+4+256+8+8+4+8+8+56 = 356 for the file
    /// header, and the WriteHeader fields sum to 244. The patch positions below rely on both
    /// values.
    /// </summary>
    const int _FileHeaderSize = 356;
    const int _VariableHeaderSize = 244;
    const int _NameLength = 64;
    /// <summary>
    /// Written as the first int of each variable header; headers appear in the order neuron,
    /// waveform, continuous, marker.
    /// </summary>
    const int _NeuronType = 0;
    const int _WaveformType = 3;
    const int _ContinuousType = 5;
    const int _MarkerType = 6;

    /// <summary>
    /// Writes all variables and the metadata to a .nex5 file, with every timestamp in ticks of
    /// TimestampFrequency.
    /// </summary>
    public void WriteDataToNex5File(string path)
    {
      int varCount = NeuronVariables.Count + WaveformVariables.Count + ContinuousVariables.Count + MarkerVariables.Count;
      using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
      using (var writer = new BinaryWriter(stream))
      {
        // File header offsets: magic at 0, version at 4, 256-byte comment at 8, timestamp
        // frequency at 264, a zero long at 272, variable count at 280, metadata offset at 284
        // (patched later), recording end at 292, and 56 zero bytes padding to 356.
        writer.Write(_Magic);
        writer.Write(_FileVersion);
        WriteString(writer, "", 256);
        writer.Write(TimestampFrequency);
        writer.Write(0L);
        writer.Write(varCount);
        writer.Write(0UL);
        writer.Write(RecordingEnd());
        writer.Write(new byte[56]);

        // The headers are written first with a zero data offset; each offset is filled in once
        // that variable's data has been written.
        foreach (var nr in NeuronVariables)
          WriteHeader(writer, _NeuronType, nr.Name, nr.Timestamps.Count, 0, 1, 0, 0);
        // For waveforms the count is the number of waves and the points field holds NPointsWave.
        foreach (var wf in WaveformVariables)
          WriteHeader(writer, _WaveformType, wf.Name, wf.Timestamps.Count, wf.SamplingFrequency, wf.ADtoUnitsCoefficient, wf.NPointsWave, 0);
        // For continuous variables the count is the number of fragments, while the points field
        // holds the total number of values across all fragments.
        foreach (var cont in ContinuousVariables)
          WriteHeader(writer, _ContinuousType, cont.Name, cont.FragmentStartsTimestamps.Count, cont.SamplingFrequency, cont.ADtoUnitsCoefficient, (ulong)cont.Values.Count, 0);
        // Markers write their field count; each field's value list is written in full later, one
        // value per entry.
        foreach (var marker in MarkerVariables)
          WriteHeader(writer, _MarkerType, marker.Name, marker.Timestamps.Count, 0, 1, 0, marker.MarkerFields.Count);

        // Offsets are collected in the same type order as the headers were written, so entry i
        // belongs to header i. Reordering one group of loops without the other breaks the
        // patching.
        var dataOffsets = new List<long>();
        foreach (var nr in NeuronVariables)
        {
          dataOffsets.Add(stream.Position);
          WriteTimestamps(writer, nr.Timestamps, nr.TimestampFrequency);
        }
        foreach (var wf in WaveformVariables)
        {
          dataOffsets.Add(stream.Position);
          WriteTimestamps(writer, wf.Timestamps, wf.TimestampFrequency);
          // All wave values follow all of the waveform's timestamps as one flat run, wave after
          // wave.
          foreach (float val in wf.Values)
            writer.Write(val);
        }
        foreach (var cont in ContinuousVariables)
        {
          dataOffsets.Add(stream.Position);
          WriteTimestamps(writer, cont.FragmentStartsTimestamps, cont.FragmentTimestampsFrequency);
          // Layout per continuous variable: fragment timestamps, then one uint64 start index per
          // fragment, then every value.
          foreach (long index in cont.FragmentStartsIndexes)
            writer.Write((ulong)index);
          foreach (float val in cont.Values)
            writer.Write(val);
        }
        foreach (var marker in MarkerVariables)
        {
          dataOffsets.Add(stream.Position);
          WriteTimestamps(writer, marker.Timestamps, marker.TimestampFrequency);
          foreach (var field in marker.MarkerFields)
          {
            // Each field is a 64-byte zero-padded name followed by its uint32 values.
            WriteString(writer, field.Item1, _NameLength);
            foreach (uint val in field.Item2)
              writer.Write(val);
          }
        }

        long metaOffset = stream.Position;
        writer.Write(Encoding.UTF8.GetBytes(Meta.ToString(Formatting.None)));

        // 284 is the metadata-offset slot in the file header.
        stream.Position = 284;
        writer.Write((ulong)metaOffset);
        for (int i = 0; i < dataOffsets.Count; i++)
        {
          // Offset 72 inside a variable header is the data-offset slot, after type, version and
          // the 64-byte name.
          stream.Position = _FileHeaderSize + i * _VariableHeaderSize + 72;
          writer.Write((ulong)dataOffsets[i]);
        }
      }
    }

    /// <summary>
    /// The largest timestamp of any variable in file ticks; for a continuous variable, the time of
    /// its last value.
    /// </summary>
    long RecordingEnd()
    {
      // Starting at 0 means a file with no timestamps reports an end of 0.
      long end = 0;
      foreach (var variable in NeuronVariables.Concat<TimestampedVariable>(WaveformVariables).Concat(MarkerVariables))
      {
        if (variable.Timestamps.Count > 0)
          end = Math.Max(end, TimestampScaling.Rescale(variable.Timestamps.Max(), variable.TimestampFrequency, TimestampFrequency));
      }
      foreach (var cont in ContinuousVariables)
      {
        int last = cont.FragmentStartsTimestamps.Count - 1;
        // Skips continuous variables with no fragments, and those without a positive sampling
        // frequency, which the division below needs.
        if (last < 0 || cont.SamplingFrequency <= 0)
          continue;
        // Example: 7 values with the last fragment starting at index 4 leaves 3 values. A start of
        // 160 ticks, 1000 Hz sampling and a 1 MHz file frequency give 160 + round(2 / 1000 * 1e6)
        // = 2160, the time of the last value.
        long lastValues = cont.Values.Count - cont.FragmentStartsIndexes[last];
        long start = TimestampScaling.Rescale(cont.FragmentStartsTimestamps[last], cont.FragmentTimestampsFrequency, TimestampFrequency);
        end = Math.Max(end, start + (long)Math.Round((lastValues - 1) / cont.SamplingFrequency * TimestampFrequency));
      }
      return end;
    }

    /// <summary>
    /// Each stamp is converted from the variable's own frequency, for example 3 at 40 kHz becomes
    /// 75 at 1 MHz; equal frequencies pass the value through unchanged.
    /// </summary>
    void WriteTimestamps(BinaryWriter writer, List<long> timestamps, double frequency)
    {
      foreach (long ts in timestamps)
        writer.Write(TimestampScaling.Rescale(ts, frequency, TimestampFrequency));
    }

    /// <summary>
    /// Field offsets within the 244 bytes: name at 8, data offset at 72 (zero here), count at 80,
    /// sampling frequency at 96, AD-to-units coefficient at 136, points at 152, marker field count
    /// at 172.
    /// </summary>
    static void WriteHeader(BinaryWriter writer, int type, string name, long count, double samplingFrequency,
      double adToUnits, ulong pointsOrValues, int markerFieldCount)
    {
      writer.Write(type);
      writer.Write(_VariableVersion);
      WriteString(writer, name, _NameLength);
      writer.Write(0UL);
      writer.Write((ulong)count);
      writer.Write(1); // int64 timestamps
      writer.Write(1); // float32 values
      writer.Write(samplingFrequency);
      WriteString(writer, "", 32);
      writer.Write(adToUnits);
      writer.Write(0.0);
      writer.Write(pointsOrValues);
      writer.Write(0.0);
      writer.Write(1); // uint32 marker values
      writer.Write(markerFieldCount);
      writer.Write(0);
      writer.Write(1); // uint64 fragment start indexes
      writer.Write(new byte[60]);
    }

    /// <summary>
    /// Writes text zero-padded to width bytes, cut to leave at least one terminating zero.
    /// </summary>
    static void WriteString(BinaryWriter writer, string text, int width)
    {
      byte[] bytes = new byte[width];
      byte[] textBytes = Encoding.UTF8.GetBytes(text ?? "");
      // Copying at most width-1 bytes keeps the last byte zero. The zero-initialized array pads
      // shorter text, and null is written as all zeros.
      Array.Copy(textBytes, bytes, Math.Min(textBytes.Length, width - 1));
      writer.Write(bytes);
    }
  }
}
