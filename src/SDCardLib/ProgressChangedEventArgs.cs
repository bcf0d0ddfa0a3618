using System;

namespace SDCardLib
{
    /// <summary>
    /// Event data for copy progress; both counts are fixed at construction, so a new instance is
    /// raised for each update.
    /// </summary>
    public class ProgressChangedEventArgs : EventArgs
    {
        private readonly long _bytesTransferred;
        private readonly long _bytesTotal;

        public long BytesTotal
        {
            get
            {
                return _bytesTotal;
            }
        }

        public long BytesTransferred
        {
            get
            {
                return _bytesTransferred;
            }
        }

        /// <summary>
        /// Returns a double between 0 and 100, inclusive, reflecting the percentage of bytes transferred 
        /// so far.
        /// </summary>
        public double PercentageTransferred
        {
            get
            {
                // The cast to double makes this a floating-point division; when _bytesTotal is
                // zero it yields NaN or infinity rather than throwing.
                return ((double)_bytesTransferred / _bytesTotal) * 100.0;
            }
        }


        public ProgressChangedEventArgs(long bytesTransferred, long bytesTotal)
        {
            _bytesTransferred = bytesTransferred;
            _bytesTotal = bytesTotal;
        }
    }
}
