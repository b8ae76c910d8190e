/*
 * Checks how StandardFactory builds objects from its Builder registrations: a child scope over a
 * parent's builder, constructor choice and parameter filling, tags, singletons, and arguments
 * given per registration. Each test registers small types declared here, calls Create and asserts
 * on the result or the ArmatureException. The last test checks a sequential queue over the thread
 * pool.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Armature;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.Common.Util.Tasks;
using JetBrains.Common.Util.Tasks.Impl;
using JetBrains.dotMemory.Assembler;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Xunit;

namespace JetBrains.dotMemory.Tests.Assembler
{
  public sealed class StandardFactoryTests
  {
    public interface IService
    {
    }

    public sealed class ServiceA : IService
    {
    }

    public sealed class ServiceB : IService, IDisposable
    {
      public bool IsDisposed { get; private set; }

      public void Dispose() => IsDisposed = true;
    }

    public interface IOptions
    {
    }

    public sealed class GetOptions : IOptions
    {
    }

    /// <summary>
    /// The one-parameter constructor throws, so Create&lt;Consumer&gt; passes only if the
    /// four-parameter constructor is chosen.
    /// </summary>
    public sealed class Consumer
    {
      public Consumer(IService service)
      {
        throw new InvalidOperationException("the larger constructor should be chosen");
      }

      public Consumer(IService service, GetOptions options, [CanBeNull] ServiceB optional, int count = 3)
      {
        Service = service;
        Options = options;
        Optional = optional;
        Count = count;
      }

      public IService Service { get; }
      public GetOptions Options { get; }
      public ServiceB Optional { get; }
      public int Count { get; }
    }

    public sealed class Holder
    {
      public Holder(bool flag, FileSystemPath folder, string name)
      {
        Flag = flag;
        Folder = folder;
        Name = name;
      }

      public bool Flag { get; }
      public FileSystemPath Folder { get; }
      public string Name { get; }
    }

    [Fact]
    public void ChildScopeResolvesParentRegistrationAndItsOwnWins()
    {
      var parent = new StandardFactory("parent");
      parent.Builder.Treat<IService>().AsCreated<ServiceA>();
      parent.Builder.Treat<string>().AsInstance("parent");
      var child = new StandardFactory("child", parent.Builder);
      // Registered on the child only; its delegate takes IService, which the child gets through
      // the parent's registration.
      child.Builder.Treat<string>().AsCreatedWith(static (IService service) => "child of " + service.GetType().Name);

      Assert.IsType<ServiceA>(child.Create<IService>());
      Assert.Equal("child of ServiceA", child.Create<string>());
      Assert.Equal("parent", parent.Create<string>());
    }

    [Fact]
    public void ConstructorGetsServicesByTypeAndNullForUnprovidedOptional()
    {
      var factory = new StandardFactory("scope");
      factory.Builder.Treat<IService>().AsCreated<ServiceA>();
      // The rule is for inheritors of IOptions, yet the constructor asks for GetOptions, and the
      // request for that concrete type is matched by it.
      factory.Builder.TreatInheritorsOf<IOptions>().AsInstance(new GetOptions());
      factory.Builder.Treat<Consumer>().AsIs();

      var consumer = factory.Create<Consumer>();

      Assert.IsType<ServiceA>(consumer.Service);
      Assert.NotNull(consumer.Options);
      // ServiceB has no registration here, so the CanBeNull parameter gets null and count keeps
      // its default 3.
      Assert.Null(consumer.Optional);
      Assert.Equal(3, consumer.Count);
      factory.Builder.Treat<Holder>().AsIs();
      // Holder's parameters have neither registration nor default, so the message must name the
      // type being built and bool, a type nothing provides.
      var exception = Assert.Throws<ArmatureException>(() => factory.Create<Holder>());
      Assert.Contains(typeof(Holder).FullName, exception.Message);
      Assert.Contains(typeof(bool).FullName, exception.Message);
    }

    [Fact]
    public void UsingTagSelectsTheTaggedRegistration()
    {
      var factory = new StandardFactory("scope");
      factory.Builder.Treat<IService>("a").AsCreated<ServiceA>();
      factory.Builder.Treat<IService>(typeof(ServiceB)).AsCreated<ServiceB>();

      Assert.IsType<ServiceA>(factory.UsingTag("a").Create<IService>());
      Assert.IsType<ServiceB>(factory.UsingTag(typeof(ServiceB)).Create<IService>());
      // Both registrations are tagged, so an untagged request matches neither.
      Assert.Throws<ArmatureException>(() => factory.Create<IService>());
    }

    [Fact]
    public void SingletonIsOnePerScopeAndDisposedWithItsLifetime()
    {
      var definition = new LifetimeDefinition();
      var parent = new StandardFactory("parent");
      parent.Builder.Treat<ServiceB>().AsIs().AsSingleton(definition.Lifetime);
      parent.Builder.Treat<ServiceA>().AsIs();
      var child = new StandardFactory("child", parent.Builder);
      child.Builder.Treat<ServiceA>().AsIs().AsSingleton();

      // Created through the child but registered on the parent; the next line shows both scopes
      // get one shared instance.
      var single = child.Create<ServiceB>();
      Assert.Same(single, parent.Create<ServiceB>());
      // The child's singleton gives one object per scope, while the parent's plain AsIs makes a
      // new one on each call.
      Assert.Same(child.Create<ServiceA>(), child.Create<ServiceA>());
      Assert.NotSame(parent.Create<ServiceA>(), parent.Create<ServiceA>());
      definition.Terminate();
      Assert.True(single.IsDisposed);
    }

    [Fact]
    public void ForParameterValueGoesToItsTypeAndPlainValuesByType()
    {
      var factory = new StandardFactory("scope");
      factory.Builder.Treat<FileSystemPath>().AsInstance(FileSystemPath.Parse(System.IO.Path.GetTempPath()));
      // The arguments come in an order other than the constructor's, so plain values are matched
      // by type; the null given through ForParameter wins over the FileSystemPath instance
      // registered above.
      factory.Builder.Treat<Holder>().AsIs().UsingArguments("name", ForParameter.OfType<FileSystemPath>().UseValue(null), true);

      var holder = factory.Create<Holder>();

      Assert.True(holder.Flag);
      Assert.Null(holder.Folder);
      Assert.Equal("name", holder.Name);
    }

    [Fact]
    public void SequentialSchedulerRunsJobsOneAtATimeInOrder()
    {
      var order = new List<int>();
      var running = 0;
      var overlapped = false;
      using var done = new ManualResetEventSlim();
      using var lifetime = new TransientLifetime("test");
      // Jobs scheduled on the returned queue run one after another until the lifetime ends.
      var queue = ThreadPoolTaskScheduler.Instance.ToSequential(lifetime);

      for (var i = 0; i < 20; i++)
      {
        var index = i;
        queue.Schedule(_ =>
        {
          // A second job entering while one still runs pushes the count above 1, and the overlap
          // is remembered.
          overlapped |= Interlocked.Increment(ref running) > 1;
          Thread.Sleep(1);
          order.Add(index);
          Interlocked.Decrement(ref running);
          // Job 19 is scheduled last, so when jobs run in order it is the last to finish.
          if (index == 19)
            done.Set();
        });
      }

      Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
      Assert.False(overlapped);
      Assert.Equal(20, order.Count);
      for (var i = 0; i < 20; i++)
        Assert.Equal(i, order[i]);
    }
  }
}
