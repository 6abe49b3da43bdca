/*
 * Base exception for URL handler errors; the protected constructor lets the runtime rebuild an
 * instance when it is deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace Enterprise.URLHandler
{
	[Serializable]
	public class EnterpriseUrlHandlerException : Exception
	{
		public EnterpriseUrlHandlerException(string message)
			: base(message)
		{
		}

		protected EnterpriseUrlHandlerException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
