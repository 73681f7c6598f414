/*
 * Finds the single attribute of the requested type on an enum member's field, giving null when
 * none is present and throwing when several match.
 */
using System;
using System.Linq;

namespace IndoorPositioningSystem
{
  internal static class ExtensionMethods
  {
    internal static TAttribute GetAttribute<TAttribute>(this Enum value) where TAttribute : Attribute
    {
      var type = value.GetType();
      var memberInfo = type.GetField(Enum.GetName(type, value));
      return memberInfo.GetCustomAttributes(false).OfType<TAttribute>().SingleOrDefault();
    }
  }
}
