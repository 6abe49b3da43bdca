/*
 * Wraps a reply value of type T, alongside two shared sentinel instances that mark a timed-out
 * wait and a reply with no payload.
 */
using System;
using System.Collections.Generic;

namespace Enterprise.RemoteDesktopServices
{
	public class FeedbackMessage<T>
	{
		private readonly T value;

		private FeedbackMessage()
		{
		}

		internal static readonly FeedbackMessage<T> Timeout = new FeedbackMessage<T>();
		internal static readonly FeedbackMessage<T> Empty = new FeedbackMessage<T>();

		public FeedbackMessage(T value)
		{
			this.value = value;
		}

		/// <summary>
		/// This is an identity check against the sentinel, so only the static instances count; a
		/// message built from any value, even default(T), is never a timeout.
		/// </summary>
		public bool IsTimeout => this == Timeout;

		public bool IsEmpty => this == Empty;

		public T Value
		{
			get
			{
				if (IsTimeout)
					throw new NotSupportedException("Timeout");
				if (IsEmpty)
					throw new NotSupportedException("No feedback is retrieved");

				return value;
			}
		}

		public override bool Equals(object obj)
		{
			if (!(obj is FeedbackMessage<T> other))
				return false;

			// Example: Timeout and Empty differ on IsTimeout, so they compare unequal even though
			// both hold default(T).
			return IsTimeout == other.IsTimeout && IsEmpty == other.IsEmpty && EqualityComparer<T>.Default.Equals(value, other.value);
		}

		public override int GetHashCode()
		{
			var hashCode = -1512293104;
			hashCode = hashCode * -1521134295 + IsTimeout.GetHashCode();
			hashCode = hashCode * -1521134295 + IsEmpty.GetHashCode();
			hashCode = hashCode * -1521134295 + EqualityComparer<T>.Default.GetHashCode(value);
			return hashCode;
		}
	}
}
