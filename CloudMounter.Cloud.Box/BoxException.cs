/*
 * Wraps Box API failures in an exception that carries a status code, taking a readable message
 * from the JSON error body and marking expired refresh tokens.
 */
using Box.Sdk.Gen;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace CloudMounter.Cloud.Box
{
    internal class BoxException : Error
    {
        /// <summary>
        /// Constructors that take no code leave this at Unknown.
        /// </summary>
        public BoxStatusCode ErrorCode { get; protected set; } = BoxStatusCode.Unknown;

        public BoxException()
            : base()
        {
        }

        public BoxException(string message)
            : base(message)
        {
        }

        public BoxException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public BoxException(BoxStatusCode errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public static BoxException TryGetException(BoxApiException exception)
        {
            var message = exception.Message;
            try
            {
                // If the raw message is not a JSON object, deserializing throws and the catch
                // keeps the raw text with Unknown, so RefreshExpired can only come from a valid
                // JSON body.
                if (JsonSerializer.Deserialize<Dictionary<string, object>>(exception.Message)!.TryGetValue("message", out var messageValue)
                    && messageValue != null)
                {
                    message = messageValue.ToString();
                }
                
                if (!string.IsNullOrEmpty(message))
                {
                    // Searches the raw body, not the extracted message, so the phrase matches in
                    // any field.
                    if (exception.Message.Contains("Refresh token has expired"))
                    {
                        message = "Refresh token has expired";
                        return new(BoxStatusCode.RefreshExpired, message);
                    }
                }
            }
            catch
            {
                // ignored
            }

            return new(BoxStatusCode.Unknown, message);
        }
    }
}
