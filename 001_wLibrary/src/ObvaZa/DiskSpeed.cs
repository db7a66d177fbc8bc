/*
 * A read and write speed sample for one disk, resolving the disk name through Store.getById on
 * every access. The speeds are byte counts per second. The Str properties give null for zero so an
 * empty cell shows, while ToString always prints both values. If the store or disk is not found,
 * the name falls back to the 8-digit hex key.
 */
namespace ObvaZa
{
  public class DiskSpeed
  {
    public string _storeId;
    public long diskKey { get; set; }
    public int diskReadSpeed { get; set; }
    public int diskWriteSpeed { get; set; }

    public string diskName => Store.getById(this._storeId)?.disks?.Find(i => i.key == this.diskKey)?.name ?? this.diskKey.ToString("X8");

    public string diskReadSpeedStr
    {
      get
      {
        if (this.diskReadSpeed != 0)
          return $" {wLibrary.wCommon.byteSizeToString(this.diskReadSpeed)}/s";
        return null;
      }
    }
    public string diskWriteSpeedStr
    {
      get
      {
        if (this.diskWriteSpeed != 0)
          return $" {wLibrary.wCommon.byteSizeToString(this.diskWriteSpeed)}/s";
        return null;
      }
    }

    public override string ToString()
    {
      return "[" + this.diskName + "] R(" + wLibrary.wCommon.byteSizeToString(this.diskReadSpeed) + ") W(" + wLibrary.wCommon.byteSizeToString(this.diskWriteSpeed) + ")";
    }
  }
}
