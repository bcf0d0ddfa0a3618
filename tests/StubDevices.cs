using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

// The tests share STUB_DEVICES and RawDiskAccess's static last-error slot.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SDCardLib.Tests
{
    /// <summary>
    /// A folder of stand-in disks for stubs/, named by STUB_DEVICES while it lives.
    /// </summary>
    internal sealed class StubDevices : IDisposable
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);

        public StubDevices()
        {
            Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("STUB_DEVICES", Folder);
        }

        public string Folder { get; }

        /// <summary>
        /// Adds disk N with a medium of the given size (0: a reader with no card), and the volume
        /// link, such as "E:", when one is given. Returns the disk's file.
        /// </summary>
        public string AddDisk(uint index, long size, string volume = null)
        {
            var path = Path.Combine(Folder, "PhysicalDrive" + index);
            using (var file = File.Create(path))
                file.SetLength(size);
            if (volume != null && symlink(Path.GetFileName(path), Path.Combine(Folder, volume)) != 0)
                throw new IOException("symlink failed: " + Marshal.GetLastWin32Error());
            return path;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STUB_DEVICES", null);
            Directory.Delete(Folder, true);
        }
    }
}
