/*
 * Tests the converter end to end. Some tests run the built NexMcsReader.dll as a child process and
 * others call NexReaderMsrd in process, both on JSON recording files. Each test then decodes the
 * resulting .nex5 with ReadNex5 at the offsets FileData writes. Each test instance gets its own
 * temporary folder, which is also the child process's temp folder so its output lands there, and
 * Dispose deletes it. The checks cover written values, error text and progress reports on failure,
 * name shortening, and which streams become variables.
 */
using NexFileCsharp;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace NexMcsReader.Tests
{
  public class ConverterTests : IDisposable
  {
    /// <summary>
    /// xUnit creates a new instance for each test, so every test works in a fresh folder.
    /// </summary>
    string _Dir = Directory.CreateTempSubdirectory("nexmcs").FullName;

    public void Dispose()
    {
      Directory.Delete(_Dir, true);
    }

    class Reporter : IReporting
    {
      public List<(long, string)> _Reports = new List<(long, string)>();

      public void ReportProgress(long percent, string message)
      {
        _Reports.Add((percent, message));
      }
    }

    /// <summary>
    /// The header fields ReadNex5 extracts for one variable.
    /// </summary>
    class Variable
    {
      public int Type;
      public string Name;
      public long DataOffset;
      public long Count;
      public long Points;
      public int FieldCount;
    }

    /// <summary>
    /// Starts the built converter with its temp folder set to this test's folder.
    /// </summary>
    (string Out, string Err) RunProgram(params string[] args)
    {
      var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
      start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "NexMcsReader.dll"));
      foreach (string arg in args)
        start.ArgumentList.Add(arg);
      // On Unix, .NET's temp path comes from TMPDIR, so the converter writes its output into this
      // test's folder, as the StartsWith check on the printed path relies on.
      start.Environment["TMPDIR"] = _Dir + "/";
      using (Process process = Process.Start(start))
      {
        string output = process.StandardOutput.ReadToEnd();
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (output.Trim(), error.Trim());
      }
    }

    string WriteRecording(string streams)
    {
      string path = Path.Combine(_Dir, Guid.NewGuid() + ".json");
      // Wraps the given stream JSON in one recording with an empty file header.
      File.WriteAllText(path, "{ \"FileHeader\": {}, \"Recordings\": [ { " + streams + " } ] }");
      return path;
    }

    (bool Ok, Reporter Reporter, string Path) ConvertInProcess(string recordingPath)
    {
      var reporter = new Reporter();
      string nexPath = Path.Combine(_Dir, Guid.NewGuid() + ".nex5");
      bool ok = new NexReaderMsrd(reporter, false).ConvertMcsFileToNex5(recordingPath, nexPath);
      return (ok, reporter, nexPath);
    }

    /// <summary>
    /// Reads the variable count at 280 and the metadata offset right after it at 284. Header i
    /// starts at 356 + i * 244, with its name at +8, data offset at +72, count at +80, points at
    /// +152 and field count at +172; the metadata is the rest of the file.
    /// </summary>
    static (BinaryReader Reader, List<Variable> Variables, JObject Meta) ReadNex5(string path)
    {
      var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(path)));
      Assert.Equal(894977358, reader.ReadInt32());
      Assert.Equal(502, reader.ReadInt32());
      reader.BaseStream.Position = 280;
      int count = reader.ReadInt32();
      long metaOffset = (long)reader.ReadUInt64();
      var variables = new List<Variable>();
      for (int i = 0; i < count; i++)
      {
        reader.BaseStream.Position = 356 + i * 244;
        var v = new Variable { Type = reader.ReadInt32() };
        reader.ReadInt32();
        v.Name = Encoding.UTF8.GetString(reader.ReadBytes(64)).TrimEnd('\0');
        v.DataOffset = (long)reader.ReadUInt64();
        v.Count = (long)reader.ReadUInt64();
        reader.BaseStream.Position = 356 + i * 244 + 152;
        v.Points = (long)reader.ReadUInt64();
        reader.BaseStream.Position = 356 + i * 244 + 172;
        v.FieldCount = reader.ReadInt32();
        variables.Add(v);
      }
      reader.BaseStream.Position = metaOffset;
      var meta = JObject.Parse(Encoding.UTF8.GetString(reader.ReadBytes((int)(reader.BaseStream.Length - metaOffset))));
      return (reader, variables, meta);
    }

    /// <summary>
    /// Reads count values in a row from the reader's current position.
    /// </summary>
    static T[] Read<T>(BinaryReader reader, long count, Func<BinaryReader, T> read)
    {
      return Enumerable.Range(0, (int)count).Select(_ => read(reader)).ToArray();
    }

    [Fact]
    public void ConvertWritesEveryStreamOfTheExample()
    {
      var (output, error) = RunProgram(Path.Combine(AppContext.BaseDirectory, "example-recording.json"));
      Assert.Equal("", error);
      Assert.StartsWith(_Dir, output);
      var (reader, variables, meta) = ReadNex5(output);
      reader.BaseStream.Position = 264;
      Assert.Equal(1000000.0, reader.ReadDouble());
      reader.BaseStream.Position = 292;
      // The recording end stored at 292 in file ticks.
      Assert.Equal(1040, reader.ReadInt64());
      Assert.Equal(new[] { "Spike Timestamps (E1 spikes)", "Spike Cutouts (E1 cutouts)", "Electrode Raw Data (E1)", "Electrode Raw Data (E2)", "Digital Events (Trigger)" },
        variables.Select(v => v.Name));
      Assert.Equal(new[] { 0, 3, 5, 5, 6 }, variables.Select(v => v.Type));

      reader.BaseStream.Position = variables[0].DataOffset;
      Assert.Equal(new long[] { 120, 480, 920 }, Read(reader, variables[0].Count, r => r.ReadInt64()));

      // Raw values are scaled by the channel's ConversionFactor divided by 1e9.
      const double scale = 59605 / 1e9;
      reader.BaseStream.Position = variables[1].DataOffset;
      Assert.Equal(new long[] { 120, 480 }, Read(reader, variables[1].Count, r => r.ReadInt64()));
      Assert.Equal(3, variables[1].Points);
      Assert.Equal(new[] { 5, -80, 12, 7, -90, 10 }.Select(v => (float)(v * scale)), Read(reader, 6, r => r.ReadSingle()));

      reader.BaseStream.Position = variables[2].DataOffset;
      // Two fragments starting at ticks 0 and 160 with start indexes 0 and 4, so the first holds 4
      // of the 7 values and the second holds 3.
      Assert.Equal(new long[] { 0, 160 }, Read(reader, 2, r => r.ReadInt64()));
      Assert.Equal(new ulong[] { 0, 4 }, Read(reader, 2, r => r.ReadUInt64()));
      Assert.Equal(new[] { 10, -20, 30, -40, 50, -60, 70 }.Select(v => (float)(v * scale)), Read(reader, variables[2].Points, r => r.ReadSingle()));

      reader.BaseStream.Position = variables[4].DataOffset;
      Assert.Equal(new long[] { 200, 700 }, Read(reader, 2, r => r.ReadInt64()));
      var fields = new Dictionary<string, uint[]>();
      for (int i = 0; i < variables[4].FieldCount; i++)
        fields[Encoding.UTF8.GetString(reader.ReadBytes(64)).TrimEnd('\0')] = Read(reader, 2, r => r.ReadUInt32());
      Assert.Equal(new uint[] { 50, 60 }, fields["Duration"]);
      Assert.Equal(new uint[] { 1, 2 }, fields["EventID"]);
      Assert.Equal(new uint[] { 7, 9 }, fields["Info1"]);
      Assert.Equal(new uint[] { 8, 0 }, fields["Info2"]);

      Assert.Equal("example recording", (string)meta["file"]["Comment"]);
      // Only checks that the four characters at position 10 of the build date are the current
      // year.
      Assert.Equal(DateTime.Now.Year.ToString(), ((string)meta["file"]["WriterSoftwareBuildDate"]).Substring(10, 4));
      Assert.Equal(5, ((JArray)meta["variables"]).Count);
    }

    [Fact]
    public void ProgressFileGetsTwoHundredMarks()
    {
      string progress = Path.Combine(_Dir, "progress");
      File.WriteAllText(progress, "");
      // An argument starting with @ names a progress file, which the converter fills with '+'
      // marks.
      RunProgram(Path.Combine(AppContext.BaseDirectory, "example-recording.json"), "@" + progress);
      Assert.Equal(new string('+', 200), File.ReadAllText(progress));
    }

    [Theory]
    [InlineData(null, "Error: input file is not specified")]
    [InlineData("missing.json", "Error: specified data file does not exist")]
    [InlineData("{ \"not\": \"a recording\" }", "Error: not a recording file")]
    public void ErrorsArePrintedAndNoFileIsWritten(string content, string expected)
    {
      string path = Path.Combine(_Dir, "input.json");
      if (content != null && content != "missing.json")
        File.WriteAllText(path, content);
      // A null case runs the program with no argument at all.
      var (output, error) = content == null ? RunProgram() : RunProgram(path);
      Assert.StartsWith(expected, error);
      Assert.Equal("", output);
      Assert.Empty(Directory.GetFiles(_Dir, "*.nex5"));
    }

    [Fact]
    public void LibraryCallReportsSuccessAndFailure()
    {
      string example = Path.Combine(AppContext.BaseDirectory, "example-recording.json");
      var (ok, reporter, path) = ConvertInProcess(example);
      Assert.True(ok);
      Assert.Equal((200L, path), reporter._Reports.Last());
      Assert.True(File.Exists(path));
      // The recording is closed again, also after an error.
      File.Open(example, FileMode.Open, FileAccess.Read, FileShare.None).Dispose();
      string twoRecordings = Path.Combine(_Dir, "two.json");
      File.WriteAllText(twoRecordings, "{ \"FileHeader\": {}, \"Recordings\": [ {}, {} ] }");
      (ok, reporter, path) = ConvertInProcess(twoRecordings);
      // A file with two recordings fails, and the last report carries 250 as its percent.
      Assert.Equal((false, 250L), (ok, reporter._Reports.Last().Item1));
      File.Open(twoRecordings, FileMode.Open, FileAccess.Read, FileShare.None).Dispose();

      (ok, reporter, path) = ConvertInProcess(Path.Combine(_Dir, "missing.json"));
      Assert.False(ok);
      Assert.Equal((250L, "Unable to convert file. Error: specified data file does not exist"), reporter._Reports.Last());
    }

    [Theory]
    [InlineData(62, 62)]
    [InlineData(63, 62)]
    [InlineData(70, 63)]
    public void FixNameShortensLongNames(int length, int expectedLength)
    {
      string name = string.Concat(Enumerable.Range(0, length).Select(i => (char)('a' + i % 26)));
      // Surrounding spaces are trimmed before the length counts. A 62-character name is kept as
      // is, while 63 and 70 characters become 62 and 63.
      string fixedName = new NexReaderMsrd(null, false).FixName("  " + name + " ");
      Assert.Equal(expectedLength, fixedName.Length);
      if (length == expectedLength)
        Assert.Equal(name, fixedName);
      else
        Assert.Equal(name.Substring(0, fixedName.IndexOf("..")), fixedName.Substring(0, fixedName.IndexOf("..")));
      // Shortened names keep a prefix, "..", and the last (expectedLength - 2) / 2 characters,
      // which is 30 in both shortened cases.
      Assert.EndsWith(name.Substring(length - (expectedLength - 2) / 2), fixedName);
    }

    const string _Channel = "{ \"5\": { \"ID\": 5, \"Label\": \"E5\", \"Tick\": 50, \"ConversionFactor\": 1000, \"RawDataBytes\": 4 } }";

    [Theory]
    [InlineData("\"5\": [ 1, 2 ] } }, { \"TimeStamp\": 20, \"Segments\": { \"5\": [ 1, 2, 3 ]", "invalid number of waveform values for channel 7")]
    [InlineData("\"6\": [ 1, 2 ] } }, { \"TimeStamp\": 20, \"Segments\": { \"6\": [ 1, 2 ]", "invalid hardware id of waveform segment for channel 7")]
    public void WaveformSegmentsAreChecked(string segments, string expected)
    {
      string path = WriteRecording("\"SegmentStreams\": { \"" + Guid.NewGuid() + "\": { \"Label\": \"Cutouts\", \"Entities\": [ { \"ID\": 7, \"Label\": \"S\", \"SourceChannels\": "
        + _Channel + ", \"Items\": [ { \"TimeStamp\": 10, \"Segments\": { " + segments + " } } ] } ] } }");
      var (ok, reporter, nexPath) = ConvertInProcess(path);
      Assert.False(ok);
      Assert.Equal((250L, "Unable to convert file. Error: " + expected), reporter._Reports.Last());
      // A failed conversion leaves no output file.
      Assert.False(File.Exists(nexPath));
    }

    [Fact]
    public void OnlySpikeTimestampStreamsBecomeNeurons()
    {
      string Stream(string label, string subType) => "\"" + Guid.NewGuid() + "\": { \"Label\": \"" + label + "\", \"DataSubType\": \"" + subType
        + "\", \"Entities\": [ { \"ID\": 1, \"Label\": \"T\", \"SourceChannels\": " + _Channel + ", \"Items\": [ [ 10, 20 ] ] } ] }";
      // Both streams carry identical data, yet only the spike subtype yields a variable, named
      // "stream label (entity label)".
      string path = WriteRecording("\"TimeStampStreams\": { " + Stream("Other", "kTimeStampSubTypeUnknown") + ", " + Stream("Spikes", "kTimeStampSubTypeSpike") + " }");
      var (ok, _, nexPath) = ConvertInProcess(path);
      Assert.True(ok);
      var variables = ReadNex5(nexPath).Variables;
      Assert.Equal("Spikes (T)", Assert.Single(variables).Name);
      Assert.Equal(2, variables[0].Count);
    }

    [Fact]
    public void EventEntityAfterAWideOneBecomesAMarker()
    {
      string Entity(int id, int bytes) => "{ \"ID\": " + id + ", \"Label\": \"Ev" + bytes + "\", \"RawDataBytes\": " + bytes
        + ", \"Items\": [ { \"TimeStamp\": 30, \"Duration\": 1, \"EventID\": 2, \"Info\": [ 3 ] } ] }";
      // The first entity has 8 raw data bytes and the second 4; only the 4-byte one is expected as
      // a marker, so the wider one is skipped without stopping the rest.
      string path = WriteRecording("\"EventStreams\": { \"" + Guid.NewGuid() + "\": { \"Label\": \"Events\", \"Entities\": [ " + Entity(1, 8) + ", " + Entity(2, 4) + " ] } }");
      var (ok, _, nexPath) = ConvertInProcess(path);
      Assert.True(ok);
      var variable = Assert.Single(ReadNex5(nexPath).Variables);
      Assert.Equal((6, "Events (Ev4)", 1L), (variable.Type, variable.Name, variable.Count));
    }
  }
}
