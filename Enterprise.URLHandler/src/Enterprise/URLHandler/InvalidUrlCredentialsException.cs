/*
 * URL handler exception for rejected link credentials; it adds no data, so it serializes exactly
 * like its base type.
 */
using System;
using System.Runtime.Serialization;

namespace Enterprise.URLHandler
{
	[Serializable]
	public class InvalidUrlCredentialsException
		: EnterpriseUrlHandlerException
	{
		public InvalidUrlCredentialsException(string message)
			: base(message)
		{
		}

		protected InvalidUrlCredentialsException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
