/*
 * A setting attached to a disk by diskKey. On every access, the Disk is looked up in the attached
 * Store's disk list, so renames and removals show up without copying. copy keeps the store
 * reference, which is not persisted. Settings sort in disk order, with unresolved disks first.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.Serialization.Json;
using System.Security.RightsManagement;
using System.Windows;
using wLibrary;

namespace ObvaZa
{
  public class DiskSetting : IComparable, INotifyPropertyChanged
  {
    public long diskKey { get; set; }
    [BsonIgnoreIfDefault]
    public double ramWritebackSizeGB { get; set; }
    #region calculated

    /// <summary>
    /// This is a linear search on each access, and it gives null when store is null or no disk has
    /// the key.
    /// </summary>
    public Disk disk => this.store?.disks.Find(i => i.key == this.diskKey);
    /// <summary>
    /// Key 255 with no disk found gives "? (000000FF)".
    /// </summary>
    public string diskName => this.disk?.name ?? $"? ({this.diskKey:X8})";
    public System.Windows.Media.Imaging.BitmapImage diskIcon24 => this.disk?.icon24;
    public string diskTypeStr => this.disk?.typeStr;
    #endregion

    #region BsonIgnore
    [BsonIgnore]
    public Store store { get; set; }
    #endregion

    public DiskSetting copy()
    {
      return new DiskSetting()
      {
        diskKey = this.diskKey,
        ramWritebackSizeGB = this.ramWritebackSizeGB,
        store = this.store
      };
    }

    #region IComparable
    /// <summary>
    /// If both disks are unresolved, or both are the same Disk, the result is 0. Otherwise a
    /// missing disk sorts before a present one.
    /// </summary>
    public int CompareTo(object obj)
    {
      var value = (DiskSetting)obj;
      if (this == value)
        return 0;

      var disk = this.disk;
      var valueDisk = value.disk;
      if (disk == valueDisk)
        return 0;

      if (disk == null)
        return -1;

      if (valueDisk == null)
        return 1;

      return disk.CompareTo(valueDisk);
    }
    #endregion

    #region INotifyPropertyChanged
    public event PropertyChangedEventHandler PropertyChanged;

    public void changed(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion
  }
}
