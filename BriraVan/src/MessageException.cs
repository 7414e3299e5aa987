/*
 * An exception that carries a message type, ERROR unless one is given. Logging and the error
 * handlers that catch it use that type to show its message.
 */
using System;

namespace BriraVan
{
    public class MessageException : Exception
    {
        public PlatformApi.MessageType MessageType { get; protected set; } = PlatformApi.MessageType.ERROR;
        public MessageException() : base() { }
        public MessageException(string message, PlatformApi.MessageType messageType = PlatformApi.MessageType.ERROR) : base(message) { MessageType = messageType; }
        public MessageException(string message, Exception innerException, PlatformApi.MessageType messageType = PlatformApi.MessageType.ERROR) : base(message, innerException) { MessageType = messageType; }
    }
}
