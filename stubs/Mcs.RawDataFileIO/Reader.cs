// Stand-in for the Multi Channel Systems raw data file reader (namespace Mcs.RawDataFileIO). It
// reads a plain JSON recording file, not .msrd; the README describes the layout.
using Mcs.DataStream;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Mcs.RawDataFileIO
{
  public class Reader
  {
    public FileHeader FileHdr { get; private set; }
    public Dictionary<int, RecordingHeader> RecordingHdr { get; } = new Dictionary<int, RecordingHeader>();

    // Each entity's data items, in order, and the index of the next one to hand out.
    Dictionary<(Guid, int), JArray> _Items = new Dictionary<(Guid, int), JArray>();
    Dictionary<(Guid, int), int> _Positions = new Dictionary<(Guid, int), int>();

    // Held open from FileOpen to FileClose, as a reader that reads on demand holds its file.
    FileStream _File;

    static readonly string[] _StreamKinds = { "AnalogStreams", "TimeStampStreams", "SegmentStreams", "EventStreams" };

    public void FileOpen(string path)
    {
      _File = File.OpenRead(path);
      JObject root = JObject.Parse(new StreamReader(_File).ReadToEnd());
      if (!(root["FileHeader"] is JObject fileHeader) || !(root["Recordings"] is JArray recordings))
        throw new InvalidDataException("not a recording file: FileHeader or Recordings is missing");

      FileHdr = fileHeader.ToObject<FileHeader>();
      foreach (JObject recording in recordings)
      {
        RecordingHdr[RecordingHdr.Count] = recording.ToObject<RecordingHeader>();
        foreach (string kind in _StreamKinds)
        {
          foreach (var stream in (recording[kind] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
          {
            foreach (var entity in stream.Value["Entities"] ?? new JArray())
              _Items[(Guid.Parse(stream.Name), (int)entity["ID"])] = entity["Items"] as JArray ?? new JArray();
          }
        }
      }
    }

    /// <summary>
    /// Releases the file and what FileOpen loaded.
    /// </summary>
    public void FileClose()
    {
      _File?.Dispose();
      _File = null;
      _Items.Clear();
      _Positions.Clear();
    }

    public void SetReaderPosition(long position, Guid streamGuid, int entityId)
    {
      _Positions[(streamGuid, entityId)] = (int)position;
    }

    /// <summary>
    /// Hands out the entity's next data item, or null past its last one.
    /// </summary>
    JToken Next(Guid streamGuid, int entityId)
    {
      JArray items = _Items[(streamGuid, entityId)];
      _Positions.TryGetValue((streamGuid, entityId), out int position);
      if (position >= items.Count)
        return null;
      _Positions[(streamGuid, entityId)] = position + 1;
      return items[position];
    }

    // rawDataBytes tells the real reader how wide the stored samples are; JSON values carry their
    // own width, so the stand-in does not need it.
    public DataChunk<T> ReadNextAnalog<T>(Guid streamGuid, int entityId, int rawDataBytes)
    {
      return Next(streamGuid, entityId)?.ToObject<DataChunk<T>>();
    }

    public DataTimeStamp ReadNextTimeStamp(Guid streamGuid, int entityId)
    {
      JToken item = Next(streamGuid, entityId);
      if (item == null)
        return null;
      return new DataTimeStamp { TimeStamps = item.Select(ts => new TimeStampEntry { Timestamp = (long)ts }).ToArray() };
    }

    public DataSegment<T> ReadNextSegment<T>(Guid streamGuid, int entityId, int rawDataBytes)
    {
      DataSegment<T> segment = Next(streamGuid, entityId)?.ToObject<DataSegment<T>>();
      if (segment != null)
        segment.SegmentID = entityId;
      return segment;
    }

    public DataEvent<T> ReadNextEvent<T>(Guid streamGuid, int entityId, int rawDataBytes)
    {
      return Next(streamGuid, entityId)?.ToObject<DataEvent<T>>();
    }
  }
}
