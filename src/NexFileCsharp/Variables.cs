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
  public static class TimestampScaling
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
  /// A variable with its own timestamps in ticks of TimestampFrequency.
  /// </summary>
  public abstract class TimestampedVariable
  {
    public string Name { get; set; } = "";
    public double TimestampFrequency { get; set; }
    public List<long> Timestamps { get; } = new List<long>();

    public void SetTimestampsToFrequency(double frequency)
    {
      TimestampScaling.Rescale(Timestamps, TimestampFrequency, frequency);
      TimestampFrequency = frequency;
    }
  }

  /// <summary>
  /// A neuron: a list of spike timestamps.
  /// </summary>
  public class Neuron : TimestampedVariable
  {
  }

  /// <summary>
  /// Waveforms: one timestamp per wave and NPointsWave values per wave, wave after wave.
  /// </summary>
  public class Waveform : TimestampedVariable
  {
    public double SamplingFrequency { get; set; }
    public double ADtoUnitsCoefficient { get; set; } = 1;
    public ulong NPointsWave { get; set; }
    public List<float> Values { get; } = new List<float>();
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
      TimestampScaling.Rescale(FragmentStartsTimestamps, FragmentTimestampsFrequency, frequency);
      FragmentTimestampsFrequency = frequency;
    }
  }

  /// <summary>
  /// A marker: timestamps with one uint value per timestamp in each named field.
  /// </summary>
  public class Marker : TimestampedVariable
  {
    public List<Tuple<string, List<uint>>> MarkerFields { get; } = new List<Tuple<string, List<uint>>>();
  }
}
