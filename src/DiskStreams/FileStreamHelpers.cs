/*
 * Opens image files for sequential reading and copies bytes out of streams and arrays. Framework
 * I/O failures are rethrown as ImageException, tagged ImageFileOpen or ImageFileRead, so callers
 * deal with one exception type. The three static methods share no state.
 */
using System;
using HLKTXH9QA4SbjwOMbr;
using SDCardLib.Image;

namespace DiskStreams
{
    internal class FileStreamHelpers
    {
        #region Public Methods

        /// <summary>
        /// Opens read-only and lets other readers share the file. SequentialScan only hints that
        /// the file will be read front to back. Each listed framework exception is rethrown as
        /// ImageException with code ImageFileOpen and the original as inner exception.
        /// </summary>
        internal static System.IO.FileStream OpenFileStream(string path, int bufferSize)
        {
            try
            {
                return new System.IO.FileStream(
                    path
                    , System.IO.FileMode.Open
                    , System.IO.FileAccess.Read
                    , System.IO.FileShare.Read
                    , bufferSize
                    , System.IO.FileOptions.SequentialScan);
            }
            catch (ArgumentException ex)
            {
                throw new ImageException(ImageErrorCode.ImageFileOpen, ex.Message, ex);
            }
            catch (NotSupportedException ex)
            {
                throw new ImageException(ImageErrorCode.ImageFileOpen, ex.Message, ex);
            }
            catch (System.IO.DirectoryNotFoundException ex)
            {
                throw new ImageException(ImageErrorCode.ImageFileOpen, "DirectoryNotFoundException", ex);
            }
            catch (System.IO.PathTooLongException ex)
            {
                throw new ImageException(ImageErrorCode.ImageFileOpen, "PathTooLongException", ex);
            }
            catch (System.IO.IOException ex)
            {
                throw new ImageException(ImageErrorCode.ImageFileOpen, "FileStream", ex);
            }
            catch (System.Security.SecurityException ex)
            {
                throw new ImageException(ImageErrorCode.ImageFileOpen, "SecurityException", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new ImageException(ImageErrorCode.ImageFileOpen, "UnauthorizedAccessException", ex);
            }
        }

        /// <summary>
        /// Fills buffer from index 0 with exactly size bytes. A stream returning 0 before that
        /// counts as end of file and raises ImageException with ImageFileRead.
        /// </summary>
        internal static void ReadExactly(System.IO.Stream stream, byte[] buffer, int size)
        {
            try
            {
                int offset = 0;

                do
                {
                    // size shrinks as data arrives, so each call asks only for what remains: with
                    // size 512 and a first read of 200, the next call reads up to 312 bytes into
                    // buffer starting at 200.
                    int read = stream.Read(buffer, offset, size);

                    if (read == 0) break;

                    offset += read;
                    size -= read;
                }
                while (size > 0);

                if (size != 0)
                {
                    throw new ImageException(ImageErrorCode.ImageFileRead, "bytes not read"
                        , new System.IO.IOException(@"EOF encountered (end of file)."));
                }
            }
            catch (System.IO.IOException ex)
            {
                throw new ImageException(ImageErrorCode.ImageFileRead, "Stream.Read", ex);
            }
        }

        /// <summary>
        /// Copies count bytes from source at index into buffer from position 0 and leaves index
        /// past them: index 10 and count 4 copy source[10..13] and leave index at 14.
        /// </summary>
        internal static void CopyBytes(byte[] source, byte[] buffer, ref int index, int count)
        {
            try
            {
                for (int i = 0; i < count; i++)
                {
                    buffer[i] = source[index];
                    index += 1;
                }
            }
            catch (System.IO.IOException ex)
            {
                throw new ImageException(ImageErrorCode.ImageFileRead, "Buffer.BlockCopy", ex);
            }
        }

        #endregion // Public Methods
    }
}
