/*
 * Serializable exception type that carries only a message and an optional inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace ElnoVel.SourceData.Web.OData
{
    [Serializable]
    public class ODataDisabledException : Exception
    {
        public ODataDisabledException(string message)
            : base(message)
        {
        }

        public ODataDisabledException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        #region Constructors for Serializable

        /// <summary>
        /// Lets the runtime rebuild the exception from serialized data; it adds no fields of its
        /// own.
        /// </summary>
        protected ODataDisabledException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion
    }
}
