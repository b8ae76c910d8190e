using System;
using System.Runtime.Serialization;
using JetBrains.CommandLine.Interop.ServiceMessages;
using JetBrains.CommandLine.Interop.ServiceMessages.Impl;

namespace JetBrains.dotMemory.ConsoleRunner.ServiceMessages
{
	/// <summary>
	/// Message from JetBrains.dotMemory.Console.exe to JetBrains.dotMemory.Host.exe
	/// Adds mark to the profiled process and awaits <see cref="MarkedServiceMessage"/>.
	/// </summary>
	[ServiceMessage("add-mark")]
	[DataContract(Namespace = "JetBrains.dotMemory", Name = "AddMarkServiceMessage")]
	public sealed class AddMarkServiceMessage : AbstractServiceMessage
	{
		public AddMarkServiceMessage(int id, string mark)
		{
			Id = id;
			Mark = mark;
		}

		[DataMember(Name = "id")]
		public int Id { get; private set; }

		[DataMember(Name = "mark")]
		public string Mark { get; private set; }

		[DataMember(Name = "pid")]
		public int? ProcessId { get; set; }


		// Helper method to create instant mark.
		public static AddMarkServiceMessage Instant(int id, string mark) => new AddMarkServiceMessage(id, mark.StartsWith("#") ? "#" + mark : mark);

		// Helper method to create interval mark.
		public static AddMarkServiceMessage Begin(int id, string mark) => new AddMarkServiceMessage(id, "#<" + mark);

		public static AddMarkServiceMessage End(int id, string mark) => new AddMarkServiceMessage(id, "#>" + mark);
	}
}
