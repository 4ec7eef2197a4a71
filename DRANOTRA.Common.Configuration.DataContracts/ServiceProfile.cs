/*
 * Serializable contracts that describe a service profile: the device types and server capabilities
 * it supports, plus a device policy. ServiceProfile groups one Capability and one DevicePolicy,
 * and Capability lists values of the two enums.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DRANOTRA.Common.Configuration.DataContracts
{
	[DataContract]
	public class Capability
	{
		[DataMember]
		public IEnumerable<DeviceType> DeviceCapabilities { get; set; }

		[DataMember]
		public IEnumerable<ServiceCapability> ServerCapabilities { get; set; }
	}

	[DataContract]
	public class DevicePolicy
	{
		[DataMember]
		public bool AllowDeviceCredentialsPersistence { get; set; }
	}

	[DataContract]
	public class ServiceProfile
	{
		[DataMember]
		public Capability Capability { get; set; }

		[DataMember]
		public DevicePolicy DevicePolicy { get; set; }
	}

	[DataContract]
	public enum DeviceType
	{
		/// <summary>
		/// Serialized by member name, so renaming a member changes the wire format. Numbering
		/// starts at 1, so the default value 0 matches no member.
		/// </summary>
		[EnumMember]
		Phone7 = 1,
		[EnumMember]
		Android = 2,
		[EnumMember]
		IPhone = 3,
		[EnumMember]
		Ipad = 4,
		[EnumMember]
		BlackBerry = 5,
		[EnumMember]
		Symbian = 6,
		[EnumMember]
		Meego = 7
	}

	[DataContract]
	public enum ServiceCapability
	{
		/// <summary>
		/// Numbering also starts at 1 here, so the default value 0 matches no member.
		/// </summary>
		[EnumMember]
		Presence = 1,
		[EnumMember]
		ProfileImage = 2,
		[EnumMember]
		IM = 3,
		[EnumMember]
		Search = 4,
		[EnumMember]
		Calendar = 5
	}
}
