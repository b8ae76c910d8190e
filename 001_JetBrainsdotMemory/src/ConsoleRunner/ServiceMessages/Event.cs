/*
 * Wraps a service message with a one-way handled flag: once MarkHandled is called, IsHandled stays
 * true.
 */
using JetBrains.CommandLine.Interop.ServiceMessages;

namespace JetBrains.dotMemory.ConsoleRunner.ServiceMessages
{
	public sealed class Event<T> where T : AbstractServiceMessage
	{
		public Event(T message)
		{
			Message = message;
		}

		public T Message { get; }

		public bool IsHandled { get; private set; }

		public void MarkHandled()
		{
			IsHandled = true;
		}
	}
}
