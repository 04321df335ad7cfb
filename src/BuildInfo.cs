/*
 * Reads a build timestamp from the executing assembly's informational version by parsing the text
 * after the "+build" marker as a date. A missing attribute, a missing marker or unparseable text
 * yields default(DateTime).
 */
using System;
using System.Reflection;

public static class BuildInfo
{
  public static DateTime GetBuildDate()
  {
    Assembly executingAssembly    = Assembly.GetExecutingAssembly();
    AssemblyInformationalVersionAttribute versionInfo =
      executingAssembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false) is AssemblyInformationalVersionAttribute[] array && array.Length != 0
      ? array[0]
      : null;

    if (versionInfo?.InformationalVersion == null)
      return new DateTime();

    string info = versionInfo.InformationalVersion;
    int start = info.IndexOf("+build");
    // A marker at index 0 is rejected as well, so some version text must come before it.
    if (start <= 0)
      return new DateTime();
    info = info.Substring(start + "+build".Length);
    return DateTime.TryParse(info, out DateTime result) ? result : new DateTime();
  }
}
