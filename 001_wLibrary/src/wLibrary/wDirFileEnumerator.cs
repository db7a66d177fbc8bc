using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace wLibrary
{
  /// <summary>
  /// Implements IEnumerable of WIN32_FIND_DATA.
  /// The little sister of https://referencesource.microsoft.com/#System.IO.FileSystem/System/IO/FileSystemEnumerable.cs
  /// </summary>
  /// <remarks>Inspired by https://www.pinvoke.net/default.aspx/kernel32.findfirstfile</remarks>
  public class wDirFileEnumerator: IEnumerable<wDirFileEnumerator.WIN32_FIND_DATA>, IEnumerator<wDirFileEnumerator.WIN32_FIND_DATA>
  {
    /// <summary>
    /// https://docs.microsoft.com/en-us/windows/win32/api/fileapi/ns-fileapi-win32_find_dataa
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class WIN32_FIND_DATA
    {
      /// <summary>
      /// File attributes are metadata values stored by the file system on disk and are used by the system and are available to developers via various file I/O APIs.
      /// </summary>
      public FileAttributes dwFileAttributes;

      /// <summary>
      /// The low-order DWORD of the FILETIME structure of the time when the file was created.
      /// </summary>
      public uint ftCreationTime_dwLowDateTime;

      /// <summary>
      /// The high-order DWORD of the FILETIME structure of the time when the file was created.
      /// </summary>
      public uint ftCreationTime_dwHighDateTime;

      /// <summary>
      /// The low-order DWORD of the FILETIME structure of the last access time. For a file, the last access time is the last time the file was read from or written to.
      /// </summary>
      public uint ftLastAccessTime_dwLowDateTime;

      /// <summary>
      /// The high-order DWORD of the FILETIME structure of the last access time. For a file, the last access time is the last time the file was read from or written to.
      /// </summary>
      public uint ftLastAccessTime_dwHighDateTime;

      /// <summary>
      /// The low-order DWORD of the FILETIME structure of the last write time. For a file, the last write time is the time the file was last written to.
      /// </summary>
      public uint ftLastWriteTime_dwLowDateTime;

      /// <summary>
      /// The high-order DWORD of the FILETIME structure of the last write time. For a file, the last write time is the time the file was last written to.
      /// </summary>
      public uint ftLastWriteTime_dwHighDateTime;

      /// <summary>
      /// The high-order DWORD value of the file size, in bytes.
      /// </summary>
      public uint nFileSizeHigh;

      /// <summary>
      /// The low-order DWORD value of the file size, in bytes.
      /// </summary>
      public uint nFileSizeLow;

      /// <summary>
      /// Reserved for future use.
      /// </summary>
      public uint dwReserved0;

      /// <summary>
      /// Reserved for future use.
      /// </summary>
      public uint dwReserved1;

      /// <summary>
      /// The name of the file.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
      public string cFileName;

      /// <summary>
      /// An alternative name for the file.
      /// This name is in the classic 8.3 file name format.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
      public string cAlternateFileName;

      /// <summary>
      /// The time when the file was originally written to the file system.
      /// </summary>
      public DateTime creationTime
      {
        get
        {
          return this.creationTimeUtc.ToLocalTime();
        }
      }

      /// <summary>
      /// The time when the file was originally written to the file system.
      /// </summary>
      public DateTime creationTimeUtc
      {
        get
        {
          // The two 32-bit halves form one 64-bit FILETIME count of 100 ns ticks. The cast to long
          // must come before the shift, because in C# a uint shifted by 32 comes back unchanged.
          // Example: high 1, low 0 gives 4294967296 ticks.
          return DateTime.FromFileTimeUtc((((long)this.ftCreationTime_dwHighDateTime) << 32) | this.ftCreationTime_dwLowDateTime);
        }
      }

      /// <summary>
      /// The time the file was last accessed. For a file, the last access time is the last time the file was read from or written to.
      /// </summary>
      public DateTime lastAccessTime
      {
        get
        {
          return this.lastAccessTimeUtc.ToLocalTime();
        }
      }

      /// <summary>
      /// The time the file was last accessed. For a file, the last access time is the last time the file was read from or written to.
      /// </summary>
      public DateTime lastAccessTimeUtc
      {
        get
        {
          return DateTime.FromFileTimeUtc((((long)this.ftLastAccessTime_dwHighDateTime) << 32) | this.ftLastAccessTime_dwLowDateTime);
        }
      }

      /// <summary>
      /// The last time the file was written to. For a file, the last write time is the time the file was last written to.
      /// </summary>
      public DateTime lastWriteTime
      {
        get
        {
          return this.lastWriteTimeUtc.ToLocalTime();
        }
      }

      /// <summary>
      /// The last time the file was written to. For a file, the last write time is the time the file was last written to.
      /// </summary>
      public DateTime lastWriteTimeUtc
      {
        get
        {
          return DateTime.FromFileTimeUtc((((long)this.ftLastWriteTime_dwHighDateTime) << 32) | this.ftLastWriteTime_dwLowDateTime);
        }
      }

      /// <summary>
      /// The size of the file, in bytes.
      /// </summary>
      public long length
      {
        get
        {
          // The size is built the same way: high 1 and low 5 give 4294967301 bytes.
          return (((long)this.nFileSizeHigh) << 32) | this.nFileSizeLow;
        }
      }

      /// <summary>
      /// Test if path is directory.
      /// </summary>
      public bool isDirectory
      {
        get
        {
          return this.dwFileAttributes.HasFlag(FileAttributes.Directory);
        }
      }

      /// <summary>
      /// Test if path is file.
      /// </summary>
      public bool isFile
      {
        get
        {
          // Anything without the directory attribute counts as a file.
          return !this.dwFileAttributes.HasFlag(FileAttributes.Directory);
        }
      }

      /// <summary>
      /// Returns file or directory name.
      /// </summary>
      public override string ToString()
      {
        return this.cFileName;
      }
    }

    [DllImport("kernel32.dll", EntryPoint = "FindClose")]
    private static extern bool FindClose(IntPtr handle);

    /// <summary>
    /// [In, Out] makes the marshaller copy the filled fields back into the passed object.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "FindFirstFile", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindFirstFile(string path, [In, Out] WIN32_FIND_DATA data);

    [DllImport("kernel32.dll", EntryPoint = "FindNextFile", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindNextFile(IntPtr handle, [In, Out, MarshalAs(UnmanagedType.LPStruct)] WIN32_FIND_DATA data);

    [DllImport("kernel32.dll", EntryPoint = "GetFullPathName", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFullPathName(string lpFileName, int nBufferLength, [Out] StringBuilder lpBuffer, IntPtr lpFilePart);

    /// <summary>
    /// Creates an enumerator of the directory content.
    /// The little sister of https://referencesource.microsoft.com/#System.IO.FileSystem/System/IO/FileSystemEnumerable.cs
    /// </summary>
    /// <param name="path">The path of the directory to enumerate.</param>
    /// <param name="pattern">The search string, optionally containing wildcard chars (*, ?).</param>
    /// <param name="throwException">If true, exception is raised in case of failure.</param>
    public static IEnumerable<WIN32_FIND_DATA> get(string path, string pattern = null, bool throwException = true)
    {
      // Ensures the directory ends with a backslash so the pattern can be appended directly. For
      // example, "C:\temp" with "*" becomes "C:\temp\*".
      if ( !path.EndsWith("\\") )
        path += "\\";
      // The returned object is both the enumerable and its enumerator, so each result of get can
      // be walked only once. A second foreach resumes from the same find handle, and Reset throws.
      return new wDirFileEnumerator()
      {
        path = path,
        pattern = pattern ?? "*",
        throwException = throwException
      };
    }

    private string path;

    private string pattern;

    private bool throwException;

    private IntPtr handle = IntPtr.Zero;

    private WIN32_FIND_DATA current;

    public IEnumerator<WIN32_FIND_DATA> GetEnumerator()
    {
      return this;
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return this;
    }

    public WIN32_FIND_DATA Current
    {
      get
      {
        return this.current;
      }
    }

    object System.Collections.IEnumerator.Current
    {
      get
      {
        return this.current;
      }
    }

    public void Dispose()
    {
      wDirFileEnumerator.FindClose(this.handle);
      this.handle = IntPtr.Zero;
    }

    public bool MoveNext()
    {
      // A fresh WIN32_FIND_DATA is allocated on every pass so that items already handed out are
      // not overwritten by the next native call.
      do
      {
        // Create new current.
        this.current = new WIN32_FIND_DATA();

        // Iterate directory.
        if ( this.handle == IntPtr.Zero )
        {
          // First iteration.

          // Get full path for path.
          StringBuilder fullPathBuilder = new StringBuilder(32768);
          // Relative paths and "." or ".." segments are resolved here because the \\?\ prefix
          // added below turns that normalization off in the file APIs. 32768 characters covers the
          // longest extended-length path plus its terminator.
          GetFullPathName(this.path, fullPathBuilder.Capacity, fullPathBuilder, IntPtr.Zero);

          // Unless the full path already starts with \\ (UNC or \\?\), prefix \\?\ for long paths.
          string fullPath = fullPathBuilder.ToString();
          // Paths starting with \\ are UNC or already prefixed and pass unchanged. For example,
          // "C:\temp\" becomes "\\?\C:\temp\".
          string prefixedPath = fullPath.StartsWith(@"\\") ? fullPath : (@"\\?\" + fullPath);

          // Open first
          this.handle = wDirFileEnumerator.FindFirstFile(prefixedPath + this.pattern, this.current);
          if ( this.handle == wImport.INVALID_HANDLE_VALUE )
          {
            int error = Marshal.GetLastWin32Error();
            // No match for the pattern counts as an empty result, not a failure, even when
            // throwException is true.
            if ( error == 0x0002 )
            {
              // The system cannot find the file specified.
              return false;
            }
            else
            {
              // Without throwException, any other failure looks the same as an empty enumeration.
              if ( this.throwException )
              {
                throw new Win32Exception(error);
              }
              else
              {
                return false;
              }
            }
          }
        }
        else
        {
          // Next iteration
          if ( !wDirFileEnumerator.FindNextFile(this.handle, this.current) )
          {
            // The error is read right after the failed call, before another native call can
            // replace it.
            int error = Marshal.GetLastWin32Error();
            // No more files (0x12) ends the enumeration.
            if ( error != 0x0012 && this.throwException )
              throw new Win32Exception(error);
            return false;
          }
        }
      }
      while ( this.current.isDirectory && ((this.current.cFileName == @".") || (this.current.cFileName == @"..")) );
      return true;
    }

    public void Reset()
    {
      throw new NotSupportedException();
    }
  }
}
