using System;
using System.Security.Permissions;

namespace SDCardLib.Image
{
    /// <summary>
    /// This exception is thrown when a problem is encountered during image creation.
    /// </summary>
    [Serializable()]
    public class ImageException : Exception
    {
        /// <summary>
        /// Records which image error code produced this exception; read back through GetSource.
        /// </summary>
        private readonly ImageErrorCode _source;


        internal ImageException()
        { }


        internal ImageException(string message) : base(message)
        { 
        }

        /// <summary>
        /// Only this constructor sets the error code; the other two leave it at the enum's default
        /// value.
        /// </summary>
        internal ImageException(ImageErrorCode source, string message, Exception innerException) : base(message, innerException)
        {
            _source = source;
        }

        internal ImageErrorCode GetSource()
        {
            return _source;
        }
    }
}
