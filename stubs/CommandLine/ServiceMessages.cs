// Replaces the command-line tools' service messages (JetBrains.CommandLine.Interop.ServiceMessages): one-line `##prefix["name", {payload}]` messages on text streams.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.CommandLine.Interop.ServiceMessages.Impl;

namespace JetBrains.CommandLine.Interop.ServiceMessages
{
  /// <summary>
  /// The name a message is written and read under.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ServiceMessageAttribute : Attribute
  {
    public ServiceMessageAttribute(string name)
    {
      Name = name;
    }

    public string Name { get; }
  }

  /// <summary>
  /// A message whose payload is its [DataMember] properties.
  /// </summary>
  public abstract class AbstractServiceMessage
  {
    /// <summary>
    /// `["name", {payload}]`, or `["name"]` when no member has a value.
    /// </summary>
    public override string ToString() => ServiceMessageSerializer.Serialize(this);
  }

  /// <summary>
  /// Writes and reads the messages of the given types, each a line starting with the prefix.
  /// </summary>
  public sealed class ServiceMessaging
  {
    private static readonly TimeSpan ourWaitForLine = TimeSpan.FromMilliseconds(100);

    private readonly string myPrefix;
    private readonly IReadOnlyDictionary<string, Type> myTypes;
    private readonly ConditionalWeakTable<TextReader, LineQueue> myQueues = new ConditionalWeakTable<TextReader, LineQueue>();

    public ServiceMessaging(string prefix, params Type[] messageTypes)
    {
      myPrefix = prefix ?? throw new ArgumentNullException(nameof(prefix));
      myTypes = messageTypes.ToDictionary(ServiceMessageSerializer.GetName);
    }

    public void Write(AbstractServiceMessage message, TextWriter writer)
    {
      writer.WriteLine(myPrefix + message);
      writer.Flush();
    }

    /// <summary>
    /// The next message among the lines the reader has given; each line before it that is no message
    /// goes to onNonParsed. Null when no whole message has come (yet). Lines are read on a background
    /// thread, so a reader that blocks (stdin) holds up no caller: cancellation throws
    /// OperationCanceledException.
    /// </summary>
    public AbstractServiceMessage Read(TextReader reader, CancellationToken cancellationToken, Action<string> onNonParsed)
    {
      cancellationToken.ThrowIfCancellationRequested();
      var lines = myQueues.GetValue(reader, x => new LineQueue(x));
      var wait = ourWaitForLine;
      while (lines.TryTake(out var line, wait, cancellationToken))
      {
        var message = Parse(line);
        if (message != null)
          return message;
        onNonParsed?.Invoke(line);
        wait = TimeSpan.Zero;
      }

      return null;
    }

    private AbstractServiceMessage Parse(string line)
    {
      var text = line.Trim();
      return text.StartsWith(myPrefix, StringComparison.Ordinal)
        ? ServiceMessageSerializer.TryDeserialize(text.Substring(myPrefix.Length), myTypes)
        : null;
    }

    /// <summary>
    /// The reader's lines, read by a background thread until it ends or fails.
    /// </summary>
    private sealed class LineQueue
    {
      private readonly BlockingCollection<string> myLines = new BlockingCollection<string>();

      public LineQueue(TextReader reader)
      {
        Task.Factory.StartNew(() =>
        {
          try
          {
            for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
              myLines.Add(line);
          }
          catch (Exception e) when (e is IOException || e is ObjectDisposedException)
          {
          }
          finally
          {
            myLines.CompleteAdding();
          }
        }, TaskCreationOptions.LongRunning);
      }

      public bool TryTake(out string line, TimeSpan wait, CancellationToken cancellationToken)
      {
        return myLines.TryTake(out line, (int) wait.TotalMilliseconds, cancellationToken);
      }
    }
  }
}

namespace JetBrains.CommandLine.Interop.ServiceMessages.Impl
{
  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;

  /// <summary>
  /// The JSON of a message: an array of its name and, when it has one, its payload object. Read
  /// leniently: keys may be unquoted and strings single-quoted.
  /// </summary>
  public static class ServiceMessageSerializer
  {
    private static readonly JsonSerializer ourSerializer = JsonSerializer.Create(new JsonSerializerSettings
    {
      NullValueHandling = NullValueHandling.Ignore,
      ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor
    });

    public static string GetName(Type messageType)
    {
      return messageType.GetCustomAttribute<ServiceMessageAttribute>()?.Name ??
             throw new ArgumentException($"{messageType.Name} has no [ServiceMessage] name", nameof(messageType));
    }

    public static string Serialize(AbstractServiceMessage message)
    {
      var name = JsonConvert.ToString(GetName(message.GetType()));
      var payload = JObject.FromObject(message, ourSerializer);
      return payload.Count == 0 ? $"[{name}]" : $"[{name}, {payload.ToString(Formatting.None)}]";
    }

    /// <summary>
    /// The message the text holds, or null when it is no such array, names no known message or its
    /// payload does not fit the message.
    /// </summary>
    public static AbstractServiceMessage TryDeserialize(string text, IReadOnlyDictionary<string, Type> types)
    {
      try
      {
        var array = JArray.Parse(text);
        if (array.Count == 0 || array.Count > 2 || array[0].Type != JTokenType.String ||
            !types.TryGetValue((string) array[0], out var type))
          return null;
        var payload = array.Count == 2 ? array[1] as JObject : new JObject();
        return (AbstractServiceMessage) payload?.ToObject(type, ourSerializer);
      }
      catch (Exception e) when (e is JsonException || e is ArgumentException)
      {
        return null;
      }
    }
  }
}
