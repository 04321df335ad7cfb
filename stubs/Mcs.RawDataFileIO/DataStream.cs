// Stand-in for the Multi Channel Systems data-stream types (namespace Mcs.DataStream): only the
// members the converter calls, filled from a plain JSON recording file by Mcs.RawDataFileIO.Reader.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mcs.DataStream
{
  public enum enTimeStampSubType
  {
    kTimeStampSubTypeUnknown,
    kTimeStampSubTypeSpike,
  }

  /// <summary>
  /// A stream's entities in file order; GetItems pairs each with its position.
  /// </summary>
  public class EntityList<T> : List<T>
  {
    public IEnumerable<KeyValuePair<int, T>> GetItems()
    {
      return this.Select((entity, index) => new KeyValuePair<int, T>(index, entity));
    }
  }

  public class InfoChannel
  {
    public int ID { get; set; }
    public string Label { get; set; } = "";
    // Sample interval in microseconds.
    public long Tick { get; set; }
    // Raw value to volts, times 1e9.
    public long ConversionFactor { get; set; }
    public int RawDataBytes { get; set; }
  }

  public class InfoTimeStamp
  {
    public int ID { get; set; }
    public string Label { get; set; } = "";
    public Dictionary<int, InfoChannel> SourceChannels { get; set; }
  }

  public class InfoSegment : InfoTimeStamp
  {
  }

  public class InfoEvent
  {
    public int ID { get; set; }
    public string Label { get; set; } = "";
    public int RawDataBytes { get; set; }
  }

  public class InfoStream<T>
  {
    public string Label { get; set; } = "";
    public EntityList<T> Entities { get; set; } = new EntityList<T>();
  }

  public class InfoStreamAnalog : InfoStream<InfoChannel>
  {
  }

  public class InfoStreamTimeStamp : InfoStream<InfoTimeStamp>
  {
    public enTimeStampSubType DataSubType { get; set; }
  }

  public class InfoStreamSegment : InfoStream<InfoSegment>
  {
  }

  public class InfoStreamEvent : InfoStream<InfoEvent>
  {
  }

  public class RecordingHeader
  {
    public Dictionary<Guid, InfoStreamAnalog> AnalogStreams { get; set; } = new Dictionary<Guid, InfoStreamAnalog>();
    public Dictionary<Guid, InfoStreamTimeStamp> TimeStampStreams { get; set; } = new Dictionary<Guid, InfoStreamTimeStamp>();
    public Dictionary<Guid, InfoStreamSegment> SegmentStreams { get; set; } = new Dictionary<Guid, InfoStreamSegment>();
    public Dictionary<Guid, InfoStreamEvent> EventStreams { get; set; } = new Dictionary<Guid, InfoStreamEvent>();
  }

  public class FileHeader
  {
    public string Comment { get; set; } = "";
    public string ProgramName { get; set; } = "";
    public string ProgramVersion { get; set; } = "";
    public DateTime RecordingDate { get; set; }
  }

  public class DataChunk<T>
  {
    // Microseconds.
    public long TimeStamp { get; set; }
    public T[] Data { get; set; } = new T[0];
  }

  public class TimeStampEntry
  {
    public long Timestamp { get; set; }
  }

  public class DataTimeStamp
  {
    public TimeStampEntry[] TimeStamps { get; set; } = new TimeStampEntry[0];
  }

  public class DataSegment<T>
  {
    public int SegmentID { get; set; }
    public long TimeStamp { get; set; }
    // Values keyed by hardware (source channel) id.
    public Dictionary<int, T[]> Segments { get; set; } = new Dictionary<int, T[]>();
  }

  public class DataEvent<T>
  {
    public long TimeStamp { get; set; }
    public long Duration { get; set; }
    public int EventID { get; set; }
    public T[] Info { get; set; }
  }
}
