// Stand-in for the web server's handler error type; the web server is not part of this repository.
using System;

namespace GALLANIX.WebServer.Handlers
{
    public enum HandlerError
    {
        MALFORMED_RESPONSE_PAYLOAD
    }

    public class HandlerException : Exception
    {
        public HandlerException(HandlerError error, int code, string message, Exception innerException, string method)
            : base(message, innerException)
        {
        }
    }
}
