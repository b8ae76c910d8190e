using System;
using System.Runtime.Serialization;
using JetBrains.CommandLine.Interop.ServiceMessages;
using JetBrains.CommandLine.Interop.ServiceMessages.Impl;

namespace JetBrains.dotMemory.ConsoleRunner.ServiceMessages
{
	/// <summary>
	/// Message from JetBrains.dotMemory.Host.exe to JetBrains.dotMemory.Console.exe
	/// Acknowledges that mark <see cref="AddMarkServiceMessage"/> successfully reached target process.
	/// </summary>
	[ServiceMessage("marked")]
	[DataContract(Namespace = "JetBrains.dotMemory", Name = "MarkedServiceMessage")]
	public sealed class MarkedServiceMessage : AbstractServiceMessage
	{
		/// <summary>
		/// Id matches the AddMarkServiceMessage.Id of the mark being acknowledged.
		/// </summary>
		public MarkedServiceMessage(int id, TimeSpan timestamp)
		{
			Id = id;
			Timestamp = timestamp;
		}

		[DataMember(Name = "id")]
		public int Id { get; private set; }

		[DataMember(Name = "timestamp")]
		public TimeSpan Timestamp { get; private set; }
	}
}
