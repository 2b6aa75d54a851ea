// Stand-in for the Box .NET SDK (Box.Sdk.Gen), which no registry here serves: only the members
// that CloudMounter.Cloud.Box calls. An error answer of the Box API, whose message holds the answer's text.
using System;

namespace Box.Sdk.Gen
{
    public class BoxApiException : Exception
    {
        public BoxApiException(string message) : base(message) { }

        public BoxApiException(int statusCode, string message) : base(message) => StatusCode = statusCode;

        public int StatusCode { get; }
    }
}
