using IWshRuntimeLibrary;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using File = System.IO.File;

namespace wLibrary
{
    /// <summary>
    /// Returns WPF icon images for files and shortcuts at a fixed pixel size, and wraps
    /// SHGetFileInfo for raw icon handles.
    /// </summary>
    public class wIconExtractor
    {
        // Defining the SHGetFileInfo function to retrieve the file icon using interop calls.
        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo")]
        static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct SHFILEINFO
        {
            // handle to the icon that represents the file
            public IntPtr hIcon;
            // index of the icon image within the system image list
            public IntPtr iIcon;
            // various attributes of the file. These can include file system attributes, and special attributes that
            // are only applicable to certain file types (like whether an executable file has a icon associated with it
            public uint dwAttributes;
            // the name of the file
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            // description of the file type
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }
        private const uint SHGFI_ICON = 0x000000100;            // get icon
        private const uint SHGFI_LARGEICON = 0x000000000;       // get large icon
        private const uint SHGFI_SMALLICON = 0x000000001;       // get small icon
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;   // File does not exist !
        // The system icon index. Thanks to this flag, there is no icon drawn, only a number is returned content the icon list index.
        private const uint SHGFI_SYSICONINDEX = 0x000004000;
        // File attribute: directory
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;

        ////////////////////////////////////////////////////////////////
        public static BitmapSource extract(string fileName, Size size = Size.Large)
        {
            // if the file is a .lnk, get the actual file link is referencing
            BitmapSource icon = null;
            try
            {
                // Only a ".lnk" extension, in any case, sends the path through shortcut
                // resolution; a null extension or any other one keeps the name as given.
                string path = Path.GetExtension(fileName)?.ToLowerInvariant()?.Equals(".lnk", StringComparison.InvariantCultureIgnoreCase) == true ? getIconFileName(fileName) : fileName;
                // A missing file, or a directory target, returns null.
                if (File.Exists(path))
                {
                    // The System.Drawing icon is disposed at the end of this block, so the WPF
                    // image has to be built before the handle is released.
                    using (var icn = Icon.ExtractAssociatedIcon(path))
                    {
                        icon = Imaging.CreateBitmapSourceFromHIcon(
                               icn.Handle,
                               Int32Rect.Empty,
                               getBitmapSizeOptions(size));
                        // Frozen so the image can be passed to other threads and the UI thread.
                        icon.Freeze();
                    }
                }
            }
            catch { }
            return icon;
        }
        ////////////////////////////////////////////////////////////////
        private static string getIconFileName(string linkPath)
        {
            try
            {
                // Creates the Windows Script Host shell object by CLSID so the shortcut can be
                // read.
                IWshShell shell = (IWshShell)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
                IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(linkPath);
                string iconPath = shortcut.IconLocation;
                if (!string.IsNullOrWhiteSpace(iconPath))
                {
                    // IconLocation has the form "path,index"; the text after the last comma is
                    // dropped, so "shell32.dll,4" gives "shell32.dll".
                    int commaIndex = iconPath.LastIndexOf(',');
                    if (commaIndex != -1)
                    {
                        iconPath = iconPath.Substring(0, commaIndex);
                    }
                    // When the shortcut has only an index and no file, its target is tried next.
                    if (!string.IsNullOrWhiteSpace(iconPath))
                    {
                        return Environment.ExpandEnvironmentVariables(iconPath);
                    }
                    var targetPath = shortcut.TargetPath;
                    // The target is returned only when it exists as a file or folder; in every
                    // other case the link path itself is returned.
                    if (targetPath.Length > 0 && (File.Exists(targetPath) || Directory.Exists(targetPath)))
                    {
                        return targetPath;
                    }
                }
            }
            catch { }
            return linkPath;
        }
        ////////////////////////////////////////////////////////////////
        private static BitmapSizeOptions getBitmapSizeOptions(Size size)
        {
            switch (size)
            {
                case Size.Small:
                    return BitmapSizeOptions.FromWidthAndHeight(16, 16);
                case Size.Large:
                    return BitmapSizeOptions.FromWidthAndHeight(32, 32);
                case Size.ExtraLarge:
                    return BitmapSizeOptions.FromWidthAndHeight(48, 48);
                case Size.Jumbo:
                    return BitmapSizeOptions.FromWidthAndHeight(256, 256);
                // None and any unknown value fall back to 16x16.
                default:
                    return BitmapSizeOptions.FromWidthAndHeight(16, 16);
            }
        }
        ////////////////////////////////////////////////////////////////
        private static IntPtr getLargeIconHandle(string fileName, bool isDirectory)
        {
            SHFILEINFO shinfo = new SHFILEINFO();
            // first request large icon (use: SHGFI_LARGEICON)
            _ = SHGetFileInfo(fileName, isDirectory ? FILE_ATTRIBUTE_DIRECTORY : 0, ref shinfo, (uint)Marshal.SizeOf(shinfo), SHGFI_SYSICONINDEX | SHGFI_ICON | SHGFI_USEFILEATTRIBUTES | SHGFI_LARGEICON);

            // The returned HICON is owned by the caller and has to be destroyed after use.
            return shinfo.hIcon;
        }
        ////////////////////////////////////////////////////////////////
        private static IntPtr getSmallIconHandle(string fileName, bool isDirectory)
        {
            SHFILEINFO shinfo = new SHFILEINFO();
            _ = SHGetFileInfo(fileName, isDirectory ? FILE_ATTRIBUTE_DIRECTORY : 0, ref shinfo, (uint)Marshal.SizeOf(shinfo), SHGFI_SYSICONINDEX | SHGFI_ICON | SHGFI_USEFILEATTRIBUTES | SHGFI_SMALLICON);

            return shinfo.hIcon;
        }
        ////////////////////////////////////////////////////////////////
        public enum Size
        {
            None, Small, Large, ExtraLarge, Jumbo
        }
    }
}
