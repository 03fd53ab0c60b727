using System;

namespace Fenbeno.Connectors.SelriTo
{
    public static class ReflectionUtils
    {
        /// <summary>
        /// True when type is baseType, derives from it or implements it.
        /// </summary>
        public static bool IsSubClass(Type type, Type baseType)
        {
            return baseType.IsAssignableFrom(type);
        }
    }
}
