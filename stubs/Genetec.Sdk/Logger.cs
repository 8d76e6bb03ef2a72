// Stand-in of the platform SDK, written from the project's calls: a class logger that writes lines to the console.
using System;

namespace Genetec.Sdk.Diagnostics.Logging.Core
{
  public class Logger : IDisposable
  {
    private readonly string _name;

    private Logger(string name)
    {
      _name = name;
    }

    public static Logger CreateClassLogger(Type type)
    {
      return new Logger(type.Name);
    }

    public void TraceWarning(string message) => Write("WARN", message);

    public void TraceError(Exception exception, string message) => Write("ERROR", message);

    /// <summary>The logger keeps writing after Dispose.</summary>
    public void Dispose()
    {
    }

    private void Write(string level, string message)
    {
      Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {_name}: {message}");
    }
  }
}
