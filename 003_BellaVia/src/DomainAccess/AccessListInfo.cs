/*
 * Describes a rule list by ID, display name, enabled flag and version, as a data contract so it
 * can be serialized. AccessList takes its name and ID from it. Unlike AccessList, its setters
 * accept any value, including null.
 */
using System.Runtime.Serialization;

namespace BellaVia.DomainAccess
{
	/// <summary>
	/// The contract namespace is part of the serialized form, so changing it prevents data written
	/// earlier from being read back.
	/// </summary>
	[DataContract(Namespace = "https://www.quavevo.com/ralnoto/v1")]
	public class AccessListInfo
	{
		private string listID;
		private string friendlyName;
		private bool enabled;
		private int version;

		public AccessListInfo(string listID, string friendlyName, bool enabled, int version)
		{
			this.listID = listID;
			this.friendlyName = friendlyName;
			this.enabled = enabled;
			this.version = version;
		}

		[DataMember]
		public string FriendlyName
		{
			get { return this.friendlyName; }
			set { this.friendlyName = value; }
		}

		[DataMember]
		public string ListID
		{
			get { return this.listID; }
			set { this.listID = value; }
		}

		[DataMember]
		public bool Enabled
		{
			get { return this.enabled; }
			set { this.enabled = value; }
		}

		[DataMember]
		public int Version
		{
			get { return this.version; }
			set { this.version = value; }
		}
	}
}
