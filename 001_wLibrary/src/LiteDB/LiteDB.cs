/*
 * Declares two attribute classes with no members.
 */
using System;

namespace LiteDB
{
    public class BsonIgnoreAttribute : Attribute
    {
    }

    public class BsonIgnoreIfDefaultAttribute : Attribute
    {
    }
}
