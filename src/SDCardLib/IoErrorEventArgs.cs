/*
 * Carries an I/O error message to event handlers; only the constructor sets it.
 */
using System;

namespace SDCardLib
{
    public class IoErrorEventArgs : EventArgs
    {
        public string ErrorMessage
        {
            get;
            private set;
        }



        public IoErrorEventArgs(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }
    }
}
