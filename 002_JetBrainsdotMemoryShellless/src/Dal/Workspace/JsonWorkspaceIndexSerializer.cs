/*
 * Writes any workspace index as JSON to a stream and reads it back as a JsonWorkspaceIndex. Both
 * directions share one options object, so property names written in camel case match on read.
 */
using System;
using System.IO;
using System.Text.Json;
using JetBrains.Annotations;
using JetBrains.dotMemory.Dal.Interface.Workspace;

namespace JetBrains.dotMemory.Dal.Workspace
{
  /// <summary>
  /// Reads and writes the workspace index as indented camel-case JSON.
  /// </summary>
  public sealed class JsonWorkspaceIndexSerializer
  {
    private static readonly JsonSerializerOptions ourOptions = new JsonSerializerOptions
    {
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
      WriteIndented = true
    };

    public void Serialize([NotNull] IWorkspaceIndex index, [NotNull] Stream stream)
    {
      if (index == null)
        throw new ArgumentNullException(nameof(index));
      // Passing the runtime type writes every public property of the concrete index, not only the
      // members IWorkspaceIndex declares.
      JsonSerializer.Serialize(stream, index, index.GetType(), ourOptions);
    }

    [NotNull]
    public IWorkspaceIndex DeserializeIndex([NotNull] Stream stream)
    {
      // A stream holding the JSON literal null deserializes to null and is turned into
      // InvalidDataException; invalid JSON throws from the serializer itself.
      return JsonSerializer.Deserialize<JsonWorkspaceIndex>(stream, ourOptions) ?? throw new InvalidDataException("The workspace index is empty.");
    }
  }
}
