namespace Enterprise.URLHandler
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;

    /// <summary>
    /// The client or service was not able to connect to the message channel with which interprocess communication happens.
    /// </summary>
    [Serializable]
    public class MessageChannelException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MessageChannelException"/> class.
        /// </summary>
        public MessageChannelException()
            : this("The application is not in a state to handle URLs.") { }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageChannelException"/> class.
        /// </summary>
        /// <param name="message">A message for the exception.</param>
        public MessageChannelException(string message)
            : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageChannelException"/> class.
        /// </summary>
        /// <param name="info">Serialization information.</param>
        /// <param name="context">The streaming context.</param>
        protected MessageChannelException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
