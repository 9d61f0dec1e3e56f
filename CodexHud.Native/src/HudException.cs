using System;

namespace CodexHud.Native
{
    public sealed class HudException : Exception
    {
        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public int StatusCode { get; }
        /// <summary>
        /// Callers that omit a status code get 400.
        /// </summary>
        public HudException(string message, int statusCode = 400) : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
