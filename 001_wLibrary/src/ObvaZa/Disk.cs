/*
 * Describes one disk source: a physical drive number, a logical drive letter, an image file path,
 * or a personal disk. Display, path and icon strings are derived from the type. Sizes and client
 * counts come from the attached Store by key. Disks order by type, name and then key. Tree links
 * follow parentKey, which is matched against another disk's key. Members marked with the Bson.cs
 * BsonIgnore marker are runtime state, while key, type and the BsonIgnoreIfDefault members
 * describe the disk itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using wLibrary;

namespace ObvaZa
{
  public class Disk : IComparable, INotifyPropertyChanged, wLibrary.wParentChildren
  {
    /// <summary>
    /// The declaration order is the first sort key in CompareTo.
    /// </summary>
    public enum Type
    {
      None, Physical, Logical, File, Personal
    }

    [BsonIgnore]
    public long downloadedSize = 0;
    [BsonIgnore]
    public bool fileInfoExists = false;
    [BsonIgnore]
    public long fileInfoLastWriteTimeUtc = 0;
    [BsonIgnore]
    public long fileInfoSize = 0;
    [BsonIgnore]
    public bool isDownloaded = false;
    /// <summary>
    /// When store is null, diskSizeStr returns null and onlineCountStr returns "0 / 0".
    /// </summary>
    [BsonIgnore]
    public Store store;
    [BsonIgnoreIfDefault]
    public string filePath { get; set; }
    /// <summary>
    /// Disks are looked up by this value in the store, in keyStr, in CompareTo and through
    /// parentKey.
    /// </summary>
    public long key { get; set; }
    [BsonIgnoreIfDefault]
    public int logicalDrive { get; set; }
    [BsonIgnoreIfDefault]
    public string memo { get; set; }
    /// <summary>
    /// 0 means no parent, and isParent then always returns false.
    /// </summary>
    [BsonIgnoreIfDefault]
    public long parentKey { get; set; }
    [BsonIgnoreIfDefault]
    public int physicalDrive { get; set; }
    public Type type { get; set; }

    /// <summary>
    /// Physical and Logical disks show both tuple items joined by " / ", File shows only Item2, and
    /// other types give null.
    /// </summary>
    public string diskSizeStr
    {
      get
      {
        Tuple<long, long> sizes = this.store?.getDiskSize(this.key);
        if (sizes == null)
          return null;

        switch (this.type)
        {
          case Type.Logical:
          case Type.Physical:
            return wLibrary.wCommon.byteSizeToString(sizes.Item1) + " / " + wLibrary.wCommon.byteSizeToString(sizes.Item2);
          case Type.File: return wLibrary.wCommon.byteSizeToString(sizes.Item2);
          default: return null;
        }
      }
    }

    public string fileDirectory
    {
      get
      {
        if (this.type != Type.File)
          return "\\";
        else
          return System.IO.Path.GetDirectoryName(this.path) + "\\";
      }
    }
    public System.Windows.Media.Imaging.BitmapImage icon24
    {
      get
      {
        switch (this.type)
        {
          case Type.Physical: return IconSet.disk24;
          case Type.Logical: return IconSet.disk24;
          case Type.File: return IconSet.vhd24;
          default: return null;
        }
      }
    }
    [BsonIgnore]
    public bool isAdded { get; set; }

    /// <summary>
    /// path is "\\?\" + filePath, so index 4 is the first character of filePath and index 5 must be
    /// ':'. "C:\a.vhd" passes, while "c:\a.vhd" (lowercase) and UNC paths fail.
    /// </summary>
    public bool isValidFilePath
    {
      get
      {
        if (this.type == Type.File)
        {
          if (this.path?.Length > 6)
          {
            if (this.path.StartsWith(@"\\?\"))
            {
              if (this.path[5] == ':')
              {
                if (this.path[4] >= 'A' && this.path[4] <= 'Z')
                {
                  return true;
                }
              }
            }
          }
        }

        return false;
      }
    }
    /// <summary>
    /// Hex with at least 8 digits: key 255 gives "000000FF".
    /// </summary>
    public string keyStr => this.key.ToString("X8");
    public string name
    {
      get
      {
        switch (this.type)
        {
          case Type.Physical: return $"{this.physicalDrive}";
          case Type.Logical: return $"{(char)this.logicalDrive}";
          // If filePath cannot be parsed as a path, the raw filePath is shown.
          case Type.File: try { return System.IO.Path.GetFileNameWithoutExtension(this.filePath); } catch { return this.filePath; }
          case Type.Personal: return "Personal";
          default: return "-";
        }
      }
    }
    public string onlineCountStr
    {
      get
      {
        // The result is online/total client counts, for example "3 / 10"; a missing store or set
        // counts as 0.
        int onlineCount = this.store?.getDiskOnlineClientKeySet(this.key)?.Count ?? 0;
        int count = this.store?.getDiskClientKeySet(this.key)?.Count ?? 0;
        return string.Format("{0} / {1}", onlineCount, count);
      }
    }

    /// <summary>
    /// Builds the \\?\ device form: physical 1 gives "\\?\PhysicalDrive1", and letter D gives
    /// "\\?\D:".
    /// </summary>
    public string path
    {
      get
      {
        switch (this.type)
        {
          case Type.Physical: return $@"\\?\PhysicalDrive{this.physicalDrive}";
          case Type.Logical: return $@"\\?\{(char)this.logicalDrive}:";
          case Type.File: return @"\\?\" + this.filePath;
          default: return "-";
        }
      }
    }
    public string pathForDisplay
    {
      get
      {
        switch (this.type)
        {
          case Type.Physical: return $@"PhysicalDrive{this.physicalDrive}";
          case Type.Logical: return $@"{(char)this.logicalDrive}:";
          case Type.File: return this.filePath;
          default: return "-";
        }
      }
    }
    /// <summary>
    /// Returns short Korean labels; None falls back to the enum name.
    /// </summary>
    public string typeStr
    {
      get
      {
        switch (this.type)
        {
          case Type.Physical: return "물리";
          case Type.Logical: return "논리";
          case Type.File: return "파일";
          case Type.Personal: return "개별";
          default: return this.type.ToString();
        }
      }
    }

    public override string ToString()
    {
      return $"[{typeStr}] {this.name} ({this.memo})";
    }

    #region INotifyPropertyChanged
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The setters do not call this, so callers must call it to refresh bindings.
    /// </summary>
    public void changed(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion

    #region IComparable
    /// <summary>
    /// obj must be a non-null Disk, or the cast or the member access throws. The name comparison is
    /// culture-sensitive.
    /// </summary>
    public int CompareTo(object obj)
    {
      var value = (Disk)obj;
      if (this == value)
        return 0;

      var result = this.type.CompareTo(value.type);
      if (result != 0)
        return result;

      result = this.name.CompareTo(value.name);
      if (result != 0)
        return result;

      return this.key.CompareTo(value.key);
    }
    #endregion


    #region wParentChildren
    /// <summary>
    /// This is null until clearChildren runs, so addChild requires clearChildren first.
    /// </summary>
    [BsonIgnore]
    public List<wLibrary.wParentChildren> children;
    [BsonIgnore]
    public wLibrary.wParentChildren parent;

    public void addChild(wLibrary.wParentChildren child)
    {
      this.children.Add(child);
    }

    public void clearChildren()
    {
      this.children = new List<wLibrary.wParentChildren>();
    }

    public List<wLibrary.wParentChildren> getChildren() => this.children;

    public wLibrary.wParentChildren getParent() => this.parent;

    /// <summary>
    /// Matching is by key, not by the parent reference, and a parent that is not a Disk never
    /// matches.
    /// </summary>
    public bool isParent(wLibrary.wParentChildren parent) => this.parentKey != 0 && this.parentKey == (parent as Disk)?.key;

    /// <summary>
    /// Only the reference is set; parentKey stays unchanged.
    /// </summary>
    public void setParent(wLibrary.wParentChildren parent)
    {
      this.parent = parent;
    }
    #endregion
  }
}
