/*
 * Builds the help text that lists the service messages a user can write to stdin for one process.
 * Each Add appends one line holding the command with the process id and a comment aligned in a
 * column, and Add calls chain. WriteTo prints an empty line, a heading and the collected block.
 */
using System;
using System.Text;
using JetBrains.dotMemory.Shellless.ConsoleUtils;

namespace JetBrains.dotMemory.ConsoleRunner.Commands.Internals
{
  internal sealed class ServiceMessageHints
  {
    private readonly int myPid;
    private readonly StringBuilder myBuilder = new StringBuilder(256);

    public ServiceMessageHints(int pid)
    {
      myPid = pid;
    }

    public ServiceMessageHints Add(string command, string comment)
    {
      // Padding counts only this entry's characters; e.g. command "get-snapshot" with pid 1234
      // gives 15+12+8+4+2 = 41 chars, so 15 spaces put the comment at column 56, while a longer
      // entry still gets one space.
      var positionBeforeCommand = myBuilder.Length;

      myBuilder
        .Append("  ##dotMemory[\"")
        .Append(command)
        .Append("\", {pid:")
        .Append(myPid)
        .Append("}]");

      // any command uses up to 56 chars, so adjust initial pos
      myBuilder.Append(' ', Math.Max(1, 56 - myBuilder.Length + positionBeforeCommand)).Append(comment).AppendLine();

      return this;
    }

    public void WriteTo(IConsole console)
    {
      console.Info("");
      console.Info("You can control the profiling session by writing the following service messages to stdin:");
      // Each entry already ends with a line break, so the block prints one hint per line.
      console.Info(myBuilder.ToString());
    }
  }
}
