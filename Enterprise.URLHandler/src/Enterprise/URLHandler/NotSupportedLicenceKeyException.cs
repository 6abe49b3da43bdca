/*
 * URL handler exception for an unsupported licence key; it adds no data, so it serializes exactly
 * like its base type.
 */
using System;
using System.Runtime.Serialization;

namespace Enterprise.URLHandler
{
	[Serializable]
	public class NotSupportedLicenceKeyException
		: EnterpriseUrlHandlerException
	{
		public NotSupportedLicenceKeyException(string message)
			: base(message)
		{
		}

		protected NotSupportedLicenceKeyException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
