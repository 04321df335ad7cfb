/*
 * Command-line entry point that converts the file named by the first argument into a .nex5 file
 * with a random GUID name in the temp directory. On success the converter prints that output path.
 * An optional second argument of the form "@path" names a progress file, to which a '+' is
 * appended for each percentage point gained.
 */
using NexFileCsharp;
using System;
using System.IO;

namespace NexMcsReader
{
  class Program
  {
    static void Main(string[] args)
    {
      AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionTrapper;
      string progressFileName = "";

      if (args.Length == 0)
      {
        Console.Error.WriteLine("Error: input file is not specified");
        return;
      }
      if (args.Length > 1)
      {
        string arg2 = args[1];
        // The argument must start with "@" and be longer than two characters, so "@p.txt" selects
        // "p.txt"; anything else leaves progress reporting off.
        if (arg2.Length > 2 && arg2.StartsWith("@"))
          progressFileName = arg2.Substring(1);
      }
      try
      {
        var converter = new NexReaderMsrd(new ProgressReporterViaFile(progressFileName), true);
        string tempPath = Path.GetTempPath();
        string tempFileName = Guid.NewGuid().ToString() + ".nex5";
        string nexFilePath = Path.Combine(tempPath, tempFileName);
        converter.ConvertMcsFileToNex5(args[0], nexFilePath);
      }
      catch (Exception e)
      {
        Console.Error.WriteLine(e.Message);
        // The process exits with code 0 here and in the unhandled-exception handler, even though
        // an error occurred.
        Environment.Exit(0);
      }
    }

    private static void UnhandledExceptionTrapper(object sender, UnhandledExceptionEventArgs e)
    {
      Console.Error.WriteLine(e.ExceptionObject.ToString());
      Environment.Exit(0);
    }
  }

  class ProgressReporterViaFile : IReporting
  {
    public int _PrevPercentDone;
    public string _ProgressFilePath = "";

    public ProgressReporterViaFile(string thePath)
    {
      _ProgressFilePath = thePath;
    }

    /// <summary>
    /// Writes only when a path is set and the file already exists. The value 200 sent on success
    /// counts as a percentage too, so the marks reach 200 in total.
    /// </summary>
    public void ReportProgress(long percent, string message)
    {
      // Any exception while reporting is swallowed, so progress output cannot interrupt a
      // conversion.
      try
      {
        if (_ProgressFilePath.Length == 0)
          return;
        if (!File.Exists(_ProgressFilePath))
          return;

        int percentDone = (int)percent;

        // Only increases are written; for example, a previous 10 and a new 35 append 25 '+'
        // characters.
        if (percentDone <= _PrevPercentDone)
          return;

        string marks = new string('+', percentDone - _PrevPercentDone);
        _PrevPercentDone = percentDone;
        using (StreamWriter sw = File.AppendText(_ProgressFilePath))
        {
          sw.Write(marks);
        }
      }
      catch
      { }
    }
  }
}
