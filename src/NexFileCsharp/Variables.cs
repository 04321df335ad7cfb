using System;
using System.Collections.Generic;

namespace NexFileCsharp
{
  /// <summary>
  /// Receives progress reports from a conversion.
  /// </summary>
  public interface IReporting
  {
    void ReportProgress(long percent, string message);
  }

  /// <summary>
  /// Rescales timestamps from one timestamp frequency to another.
  /// </summary>
  public static class Timestamps
  {
    public static long Rescale(long timestamp, double fromFrequency, double toFrequency)
    {
      if (fromFrequency == toFrequency)
        return timestamp;
      return (long)Math.Round(timestamp * (toFrequency / fromFrequency));
    }

    public static void Rescale(List<long> timestamps, double fromFrequency, double toFrequency)
    {
      for (int i = 0; i < timestamps.Count; i++)
        timestamps[i] = Rescale(timestamps[i], fromFrequency, toFrequency);
    }
  }

  /// <summary>
  /// A neuron: a list of spike timestamps in ticks of TimestampFrequency.
  /// </summary>
  public class Neuron
  {
    public string Name { get; set; } = "";
    public double TimestampFrequency { get; set; }
    public List<long> Timestamps { get; } = new List<long>();

    public void SetTimestampsToFrequency(double frequency)
    {
      NexFileCsharp.Timestamps.Rescale(Timestamps, TimestampFrequency, frequency);
      TimestampFrequency = frequency;
    }
  }

  /// <summary>
  /// Waveforms: one timestamp per wave and NPointsWave values per wave, wave after wave.
  /// </summary>
  public class Waveform
  {
    public string Name { get; set; } = "";
    public double TimestampFrequency { get; set; }
    public double SamplingFrequency { get; set; }
    public double ADtoUnitsCoefficient { get; set; } = 1;
    public ulong NPointsWave { get; set; }
    public List<long> Timestamps { get; } = new List<long>();
    public List<float> Values { get; } = new List<float>();

    public void SetTimestampsToFrequency(double frequency)
    {
      NexFileCsharp.Timestamps.Rescale(Timestamps, TimestampFrequency, frequency);
      TimestampFrequency = frequency;
    }
  }

  /// <summary>
  /// A continuous variable: fragments of values, each with its start timestamp and the index of
  /// its first value in Values.
  /// </summary>
  public class Continuous
  {
    public string Name { get; set; } = "";
    public double ADtoUnitsCoefficient { get; set; } = 1;
    public double SamplingFrequency { get; set; }
    public double FragmentTimestampsFrequency { get; set; }
    public List<long> FragmentStartsTimestamps { get; } = new List<long>();
    public List<long> FragmentStartsIndexes { get; } = new List<long>();
    public List<float> Values { get; } = new List<float>();

    public void SetTimestampsToFrequency(double frequency)
    {
      Timestamps.Rescale(FragmentStartsTimestamps, FragmentTimestampsFrequency, frequency);
      FragmentTimestampsFrequency = frequency;
    }
  }

  /// <summary>
  /// A marker: timestamps with one uint value per timestamp in each named field.
  /// </summary>
  public class Marker
  {
    public string Name { get; set; } = "";
    public double TimestampFrequency { get; set; }
    public List<long> Timestamps { get; } = new List<long>();
    public List<Tuple<string, List<uint>>> MarkerFields { get; } = new List<Tuple<string, List<uint>>>();

    public void SetTimestampsToFrequency(double frequency)
    {
      NexFileCsharp.Timestamps.Rescale(Timestamps, TimestampFrequency, frequency);
      TimestampFrequency = frequency;
    }
  }
}
