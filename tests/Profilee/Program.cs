using System;
using System.Collections.Generic;
using System.Threading;

// A program to profile: allocates about 10 MB, prints its pid, and stays alive for the seconds given
// as its first argument, or, given none, until its stdin closes.
var blocks = new List<byte[]>();
for (var i = 0; i < 100; i++)
  blocks.Add(new byte[100_000]);

Console.WriteLine(Environment.ProcessId);
if (args.Length > 0)
  Thread.Sleep(TimeSpan.FromSeconds(int.Parse(args[0])));
else
  Console.In.ReadToEnd();
GC.KeepAlive(blocks);
