using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace JetBrains.dotMemory.Tests.EndToEnd
{
  /// <summary>
  /// These tests run alone: profile-new-processes and get-snapshot by name see every process on the machine.
  /// </summary>
  [CollectionDefinition(Name, DisableParallelization = true)]
  public sealed class EndToEndCollection
  {
    public const string Name = "EndToEnd";
  }

  /// <summary>
  /// Runs the built program in a fresh folder per test; every process the test starts is killed at its end.
  /// </summary>
  [Collection(EndToEndCollection.Name)]
  public abstract class EndToEndTest : IDisposable
  {
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
    protected static readonly string Profilee = Path.Combine(Folder("ProfileeFolder"), "Profilee");
    protected readonly string WorkFolder = Directory.CreateTempSubdirectory("dotmemory-e2e-").FullName;
    private readonly List<ProgramRun> myRuns = new List<ProgramRun>();
    private readonly List<Process> myProcesses = new List<Process>();
    private readonly List<int> myProfileePids = new List<int>();

    public static string Folder(string key) => typeof(EndToEndTest).Assembly
      .GetCustomAttributes<AssemblyMetadataAttribute>().Single(x => x.Key == key).Value;

    public void Dispose()
    {
      myRuns.ForEach(x => x.Dispose());
      foreach (var process in myProcesses.Concat(myProfileePids.Select(TryGetProfilee)).Where(x => x != null))
        try
        {
          process.Kill(true);
        }
        catch (InvalidOperationException)
        {
          // It has exited.
        }
      try
      {
        Directory.Delete(WorkFolder, true);
      }
      catch (IOException)
      {
      }
    }

    protected ProgramRun Run(params string[] args)
    {
      var run = new ProgramRun(WorkFolder, args);
      myRuns.Add(run);
      return run;
    }

    protected Process Start(string program, string args)
    {
      var process = Process.Start(new ProcessStartInfo(program, args) { RedirectStandardOutput = true });
      myProcesses.Add(process);
      return process;
    }

    /// <summary>
    /// The pid of a new Profilee (apphost, process name "Profilee") that lives a minute.
    /// </summary>
    protected int StartProfilee() => int.Parse(Start(Profilee, "60").StandardOutput.ReadLine());

    /// <summary>
    /// A Profilee the program started, named by its pid in the line; killed at the end if still a Profilee.
    /// </summary>
    protected int TrackProfilee(string line)
    {
      var pid = int.Parse(Regex.Match(line, @"PID:(\d+)").Groups[1].Value);
      myProfileePids.Add(pid);
      return pid;
    }

    private static Process TryGetProfilee(int pid)
    {
      try
      {
        var process = Process.GetProcessById(pid);
        return process.ProcessName == "Profilee" ? process : null;
      }
      catch (ArgumentException)
      {
        return null;
      }
    }

    protected static void WaitUntil(Func<bool> condition)
    {
      var end = DateTime.UtcNow + Wait;
      while (!condition() && DateTime.UtcNow < end)
        Thread.Sleep(100);
      Assert.True(condition());
    }

    protected string[] Workspaces() => Directory.GetFiles(WorkFolder, "*.dmw");

    /// <summary>
    /// The sessions of the .dmw's workspace.json.
    /// </summary>
    protected static JsonElement[] Sessions(string dmw)
    {
      using var zip = ZipFile.OpenRead(dmw);
      using var index = zip.GetEntry("workspace.json").Open();
      return JsonDocument.Parse(index).RootElement.GetProperty("sessions").EnumerateArray().ToArray();
    }

    protected static JsonElement[] Snapshots(JsonElement session) => session.GetProperty("snapshots").EnumerateArray().ToArray();

    protected static JsonElement SessionOf(string dmw, int pid) => Sessions(dmw).Single(x => x.GetProperty("processId").GetInt32() == pid);
  }

  /// <summary>
  /// One run of `dotnet dotmemory.dll args`: stdin a pipe, stdout and stderr gathered as lines.
  /// </summary>
  public sealed class ProgramRun : IDisposable
  {
    private static readonly string ourDll = Path.Combine(EndToEndTest.Folder("DotMemoryFolder"), "dotmemory.dll");
    private readonly Process myProcess;
    private readonly List<string> myLines = new List<string>();

    public ProgramRun(string folder, string[] args)
    {
      var info = new ProcessStartInfo("dotnet")
      {
        WorkingDirectory = folder,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true
      };
      info.ArgumentList.Add(ourDll);
      foreach (var arg in args)
        info.ArgumentList.Add(arg);
      myProcess = new Process { StartInfo = info };
      myProcess.OutputDataReceived += (_, e) => Add(e.Data);
      myProcess.ErrorDataReceived += (_, e) => Add(e.Data);
      myProcess.Start();
      myProcess.BeginOutputReadLine();
      myProcess.BeginErrorReadLine();
    }

    public string Output
    {
      get
      {
        lock (myLines)
          return string.Join("\n", myLines);
      }
    }

    private void Add(string line)
    {
      if (line == null)
        return;
      lock (myLines)
      {
        myLines.Add(line);
        Monitor.PulseAll(myLines);
      }
    }

    /// <summary>
    /// The first line that holds the text, once it is printed.
    /// </summary>
    public string WaitFor(string text)
    {
      for (var end = DateTime.UtcNow + EndToEndTest.Wait;;)
      {
        var exited = myProcess.HasExited;
        if (exited)
          myProcess.WaitForExit();
        lock (myLines)
        {
          var line = myLines.FirstOrDefault(x => x.Contains(text));
          if (line != null)
            return line;
          if (exited || DateTime.UtcNow > end)
            break;
          Monitor.Wait(myLines, 500);
        }
      }

      Assert.Fail($"No '{text}' in:\n{Output}");
      return null;
    }

    public void Send(string message)
    {
      myProcess.StandardInput.WriteLine(message);
      myProcess.StandardInput.Flush();
    }

    public string Ask(string message, string answer)
    {
      Send(message);
      return WaitFor(answer);
    }

    public string ExitsWith(int exitCode)
    {
      Assert.True(myProcess.WaitForExit(EndToEndTest.Wait), "Still running:\n" + Output);
      myProcess.WaitForExit();
      Assert.True(myProcess.ExitCode == exitCode, $"Exit code {myProcess.ExitCode}:\n{Output}");
      return Output;
    }

    /// <summary>
    /// Kills the program alone (not what it started), as a crash would end it.
    /// </summary>
    public void Kill()
    {
      myProcess.Kill();
      while (!myProcess.HasExited)
        Thread.Sleep(50);
    }

    public void Dispose()
    {
      if (!myProcess.HasExited)
        myProcess.Kill(true);
      myProcess.Dispose();
    }
  }
}
