using System;
using Armature.Core;
using JetBrains.Annotations;

namespace JetBrains.dotMemory.Assembler
{
  /// <summary>
  /// A scope over its own builder; given a parent builder, what this scope does not register is
  /// taken from the parent.
  /// </summary>
  public class StandardFactory : IFactory
  {
    public StandardFactory([NotNull] string name, [CanBeNull] Builder parentBuilder = null)
    {
      if (name == null)
        throw new ArgumentNullException(nameof(name));
      Builder = new Builder(name, parentBuilder);
    }

    [NotNull]
    public Builder Builder { get; }

    public T Create<T>() => Builder.Build<T>();

    public IFactory UsingTag(object tag) => new TaggedFactory(Builder, tag);

    private sealed class TaggedFactory : IFactory
    {
      private readonly Builder myBuilder;
      private readonly object myTag;

      public TaggedFactory(Builder builder, object tag)
      {
        myBuilder = builder;
        myTag = tag;
      }

      public T Create<T>() => myBuilder.UsingTag(myTag).Build<T>();

      public IFactory UsingTag(object tag) => new TaggedFactory(myBuilder, tag);
    }
  }
}
