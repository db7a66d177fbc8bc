/*
 * Wraps virtdisk.dll to attach, detach and list VHDs. Each method opens the VHD through open, with
 * an access mask fitted to its task, makes one or two calls on that handle, and closes the handle
 * in a finally, so an early return or a thrown call still releases it. The native calls take
 * buffer sizes in bytes while the buffers here are UTF-16 char arrays, so each array holds size /
 * 2 chars; 1024 bytes gives 512 chars.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EvriVex
{
    /// <summary>
    /// The virtual-disk API (virtdisk.dll) for the VHDs that VhdDiskCreateThread attaches: attach,
    /// detach, and the disks attached now. Each call returns the Win32 error code, 0 on success.
    /// </summary>
    public static class VhdDiskLib
    {
        /// <summary>
        /// Filled only by getVirtualDisks.
        /// </summary>
        public class VirtualDisk
        {
            /// <summary>
            /// The disk the attached VHD appears as, e.g. \\.\PhysicalDrive3.
            /// </summary>
            public string physicalDiskPath;
        }

        /// <summary>
        /// Sequential layout keeps the native field order: the device id, then the vendor GUID.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct VIRTUAL_STORAGE_TYPE
        {
            public uint deviceId;
            public Guid vendorId;
        }

        /// <summary>
        /// Only version and a zero reserved field are sent; version 1 tells the API which parameter
        /// layout follows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ATTACH_VIRTUAL_DISK_PARAMETERS
        {
            public int version;
            public uint reserved;
        }

        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        private static extern int OpenVirtualDisk(ref VIRTUAL_STORAGE_TYPE virtualStorageType, string path, uint virtualDiskAccessMask, uint flags, IntPtr parameters, out IntPtr handle);

        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        private static extern int AttachVirtualDisk(IntPtr virtualDiskHandle, IntPtr securityDescriptor, uint flags, uint providerSpecificFlags, ref ATTACH_VIRTUAL_DISK_PARAMETERS parameters, IntPtr overlapped);

        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        private static extern int DetachVirtualDisk(IntPtr virtualDiskHandle, uint flags, uint providerSpecificFlags);

        /// <summary>
        /// diskPathSizeInBytes goes in as the buffer size in bytes and may come back changed by the
        /// call.
        /// </summary>
        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        private static extern int GetVirtualDiskPhysicalPath(IntPtr virtualDiskHandle, ref uint diskPathSizeInBytes, [Out] char[] diskPath);

        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        private static extern int GetAllAttachedVirtualDiskPhysicalPaths(ref uint pathsBufferSizeInBytes, [Out] char[] pathsBuffer);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private const uint VIRTUAL_STORAGE_TYPE_DEVICE_VHD = 2;
        private static readonly Guid VIRTUAL_STORAGE_TYPE_VENDOR_MICROSOFT = new Guid("EC984AEC-A0F9-47E9-901F-71415A66345B");
        private const uint VIRTUAL_DISK_ACCESS_ATTACH_RO = 0x00010000, VIRTUAL_DISK_ACCESS_ATTACH_RW = 0x00020000, VIRTUAL_DISK_ACCESS_DETACH = 0x00040000, VIRTUAL_DISK_ACCESS_GET_INFO = 0x00080000;
        private const uint ATTACH_VIRTUAL_DISK_FLAG_READ_ONLY = 1, ATTACH_VIRTUAL_DISK_FLAG_PERMANENT_LIFETIME = 4;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// Flags are 0 and no open parameters are passed. The handle is usable only when the result
        /// is 0, and the caller must close it.
        /// </summary>
        private static int open(string path, uint accessMask, out IntPtr handle)
        {
            var storageType = new VIRTUAL_STORAGE_TYPE { deviceId = VIRTUAL_STORAGE_TYPE_DEVICE_VHD, vendorId = VIRTUAL_STORAGE_TYPE_VENDOR_MICROSOFT };
            return OpenVirtualDisk(ref storageType, path, accessMask, 0, IntPtr.Zero, out handle);
        }

        /// <summary>
        /// The disk stays attached after this process ends (permanent lifetime), until detach.
        /// </summary>
        public static int attach(string path, bool readOnly)
        {
            // Read-only gives 0x00010000 | 0x00080000 | 0x00040000 = 0x000D0000; read-write gives
            // 0x00020000 | 0x00080000 | 0x00040000 = 0x000E0000.
            var error = open(path, (readOnly ? VIRTUAL_DISK_ACCESS_ATTACH_RO : VIRTUAL_DISK_ACCESS_ATTACH_RW) | VIRTUAL_DISK_ACCESS_GET_INFO | VIRTUAL_DISK_ACCESS_DETACH, out var handle);
            if (error != 0)
            {
                return error;
            }
            try
            {
                var parameters = new ATTACH_VIRTUAL_DISK_PARAMETERS { version = 1 };
                // The attach flags are 4 | 1 = 5 for read-only and 4 otherwise.
                return AttachVirtualDisk(handle, IntPtr.Zero, ATTACH_VIRTUAL_DISK_FLAG_PERMANENT_LIFETIME | (readOnly ? ATTACH_VIRTUAL_DISK_FLAG_READ_ONLY : 0), 0, ref parameters, IntPtr.Zero);
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// A VHD that is not attached is left alone and counts as success.
        /// </summary>
        public static int detach(string path)
        {
            var error = open(path, VIRTUAL_DISK_ACCESS_DETACH | VIRTUAL_DISK_ACCESS_GET_INFO, out var handle);
            if (error != 0)
            {
                return error;
            }
            try
            {
                // A 512-char buffer is passed only to test the call; the path it receives is
                // thrown away. Any nonzero result, whatever its cause, ends in a return of 0.
                var size = 1024u;
                // Only an attached disk has a physical path.
                if (GetVirtualDiskPhysicalPath(handle, ref size, new char[size / 2]) != 0)
                {
                    return 0;
                }
                // The handle was opened with detach access, so the same handle detaches the disk.
                return DetachVirtualDisk(handle, 0, 0);
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// Empty when none is attached, or when the list cannot be had (logged). An attached file
        /// that cannot be opened is left out.
        /// </summary>
        public static List<VirtualDisk> getVirtualDisks()
        {
            var virtualDisks = new List<VirtualDisk>();
            // The first try uses 512 chars. On ERROR_INSUFFICIENT_BUFFER the call writes the
            // needed byte count into size, and one retry follows with an array of size / 2 chars.
            // Any other error, or a second failure, is logged and gives the empty list.
            var size = 1024u;
            var buffer = new char[size / 2];
            var error = GetAllAttachedVirtualDiskPhysicalPaths(ref size, buffer);
            if (error == ERROR_INSUFFICIENT_BUFFER)
            {
                buffer = new char[size / 2];
                error = GetAllAttachedVirtualDiskPhysicalPaths(ref size, buffer);
            }
            if (error != 0)
            {
                wLibrary.wLogger.log($"GetAllAttachedVirtualDiskPhysicalPaths failed. ({new Win32Exception(error).Message})");
                return virtualDisks;
            }
            // A list of the attached VHD files, each ending in a null character; each file gives
            // the physical path of its disk.
            foreach (var path in new string(buffer, 0, (int)Math.Min(size / 2, (uint)buffer.Length)).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Get-info access is enough to read the physical path.
                if (open(path, VIRTUAL_DISK_ACCESS_GET_INFO, out var handle) != 0)
                {
                    continue;
                }
                try
                {
                    var diskPathSize = 1024u;
                    var diskPath = new char[diskPathSize / 2];
                    if (GetVirtualDiskPhysicalPath(handle, ref diskPathSize, diskPath) == 0)
                    {
                        // The 512-char buffer ends in unused zero chars after the path; TrimEnd
                        // removes them, e.g. leaving \\.\PhysicalDrive3.
                        virtualDisks.Add(new VirtualDisk { physicalDiskPath = new string(diskPath).TrimEnd('\0') });
                    }
                }
                finally
                {
                    // Each file's handle is closed before the next file is opened, so at most one
                    // handle is held at a time.
                    CloseHandle(handle);
                }
            }
            return virtualDisks;
        }
    }
}
