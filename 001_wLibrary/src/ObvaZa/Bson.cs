/*
 * Declares two empty marker attributes; they carry no data, so any effect comes from code that
 * looks for them.
 */
using System;

namespace ObvaZa
{
  public class BsonIgnoreAttribute : Attribute
  {
    // 기본 생성자     
    public BsonIgnoreAttribute()
    {
    }
  }

  public class BsonIgnoreIfDefaultAttribute : Attribute
  {
    // Default constructor
    public BsonIgnoreIfDefaultAttribute()
    {
    }
  }
}
