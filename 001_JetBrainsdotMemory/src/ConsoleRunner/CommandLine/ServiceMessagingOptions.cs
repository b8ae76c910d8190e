using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.dotMemory.Profiling.CommandLine
{
  /// <summary>
  /// Whether service messages are written to stdout, and where they are read from.
  /// </summary>
  public sealed class ServiceMessagingOptions
  {
    [BoolOption("service-output", HelpText = "Write service messages (##dotMemory[...]) to stdout")]
    public readonly bool IsServiceOutput;

    [Option("service-input", "stdin|null|<path>", HelpText = "Read service messages from stdin (default), a file or pipe, or nowhere")]
    public readonly ServiceInput ServiceInput = ServiceInput.Stdin;

    public ServiceMessagingOptions()
    {
    }

    public ServiceMessagingOptions(bool isServiceOutput, [NotNull] ServiceInput serviceInput)
    {
      IsServiceOutput = isServiceOutput;
      ServiceInput = serviceInput ?? throw new ArgumentNullException(nameof(serviceInput));
    }
  }

  /// <summary>
  /// Where service messages come from: stdin, a file (or named pipe), or nowhere (Null).
  /// </summary>
  public sealed class ServiceInput
  {
    [NotNull] public static readonly ServiceInput Stdin = new ServiceInput("stdin", null);
    [NotNull] public static readonly ServiceInput Null = new ServiceInput("null", null);

    private readonly string myName;
    private readonly FileSystemPath myFile;

    private ServiceInput(string name, FileSystemPath file)
    {
      myName = name;
      myFile = file;
    }

    [NotNull]
    public static ServiceInput Parse([NotNull] string text)
    {
      if (text == Stdin.myName)
        return Stdin;
      if (text == Null.myName)
        return Null;
      return new ServiceInput(null, FileSystemPath.Parse(text));
    }

    /// <summary>
    /// A reader of the input; nothing to read for Null. A missing file throws an IOException.
    /// </summary>
    [NotNull]
    public TextReader Open()
    {
      if (this == Null)
        return TextReader.Null;
      return new StreamReader(this == Stdin ? Console.OpenStandardInput() : myFile.OpenFileForReading());
    }

    public override string ToString() => myName ?? myFile.FullPath;
  }
}
