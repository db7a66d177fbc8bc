/*
 * A CPU entry whose identity is its name alone. Load and temperature are runtime readings that
 * LiteDB.BsonIgnore keeps out of the stored document. GetHashCode and nameLower require name to be
 * non-null.
 */
using LiteDB;
using System;

namespace ObvaZa
{
  public class Cpu
  {
    public override bool Equals(object obj)
    {
      var value = obj as Cpu;
      if (value == null)
        return false;

      return (this.name == value.name);
    }

    public override int GetHashCode()
    {
      return this.name.GetHashCode();
    }

    [LiteDB.BsonIgnore]
    public string nameLower => this.name.ToLowerInvariant();

    public string name { get; set; }

    [LiteDB.BsonIgnore]
    public float temperature { get; set; }

    [LiteDB.BsonIgnore]
    public float usage { get; set; }

    public override string ToString() => name;
  }
}
