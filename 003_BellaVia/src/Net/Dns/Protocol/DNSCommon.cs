using System;
using System.Collections.Generic;

namespace BellaVia.Net.Dns.Protocol {
	/// <summary>
	/// Interface for interfacing with DNSMessage Class
	/// </summary>
	public interface IMessage {
		IList<Question> Questions { get; }
		int Size { get; }
		Byte[] ToArray ();
	}

	/// <summary>
	/// Interface for interfacing with DNSMessageEntry Class
	/// </summary>
	public interface IMessageEntry {
		Domain Name { get; }
		RecordType Type { get; }
		RecordClass Class { get; }
		int Size { get; }
		Byte[] ToArray ();
	}

	/// <summary>
	/// Interface for interfacing with DNSRequest Class
	/// </summary>
	public interface IRequest : IMessage {
		int Id { get; set; }
		OperationCode OperationCode { get; set; }
		bool RecursionDesired { get; set; }
	}
}
