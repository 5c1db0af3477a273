/*
 * Validation failure that carries a message key and format arguments instead of final text; its
 * Message only embeds the key, and each constructor chains into the last one.
 */
using System;

namespace WELROREL.User.Desktop.Adapters
{
    public class ValidationException : Exception
    {
        public ValidationException() : this(string.Empty)
        {
        }

        public ValidationException(string messageKey) : this(messageKey, null, Array.Empty<object>())
        {
        }

        public ValidationException(string messageKey, Exception innerException) : this(messageKey, innerException, Array.Empty<object>())
        {
        }

        /// <summary>
        /// Calls passing a key followed by strings, such as the name collision checks, bind here,
        /// so those strings become FormatData.
        /// </summary>
        public ValidationException(string messageKey, params object[] formatData) : this (messageKey, null, formatData)
        {
        }

        public ValidationException(string messageKey, Exception innerException, params object[] formatData) : base($"Validation error with key '{messageKey}'.", innerException)
        {
            MessageKey = messageKey;
            FormatData = formatData;
        }

        public string MessageKey { get; }
        public Object[] FormatData { get; }
    }
}
