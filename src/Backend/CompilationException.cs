/*
 * Exception type with no state of its own, carrying only a message and an optional inner
 * exception.
 */
using System;
using System.Runtime.Serialization;

namespace Jalmenex.STLanguage.Backend
{

    [Serializable]
    public class CompilationException : Exception
    {
        public CompilationException()
        {
        }

        public CompilationException(string message) : base(message)
        {
        }

        public CompilationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Restores an instance from serialized data, working with the Serializable attribute.
        /// </summary>
        protected CompilationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
