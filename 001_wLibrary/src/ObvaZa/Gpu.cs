/*
 * A GPU entry that is equal to another only when both hardwareId and name match, and that hashes
 * by XOR of the two. Both must be non-null for hashing. LiteDB.BsonIgnore leaves the derived name
 * and the live readings out of storage.
 */
using LiteDB;
using System;

namespace ObvaZa
{
  public class Gpu
  {
    public override bool Equals(object obj)
    {
      var value = obj as Gpu;
      if (value == null)
        return false;

      return (this.hardwareId == value.hardwareId && this.name == value.name);
    }

    public override int GetHashCode()
    {
      return this.hardwareId.GetHashCode() ^ this.name.GetHashCode();
    }

    public string hardwareId { get; set; }
    public string name { get; set; }

    [LiteDB.BsonIgnore]
    public string nameLower => this.name.ToLowerInvariant();

    [LiteDB.BsonIgnore]
    public float temperature { get; set; }

    [LiteDB.BsonIgnore]
    public float usage { get; set; }
    public override string ToString() => name;
  }
}
