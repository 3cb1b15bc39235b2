/*
 * Turns a member name into an enum value by scanning the enum type's public static fields. One
 * overload throws when no name matches and the other returns a default the caller supplies.
 */
namespace MelbeMex.Transport.CE.Core
{
    using System.Security;
    using System.Security.Permissions;
    using System;
    using System.Reflection;

    /*
     * Provides access to enumeration meta-data
     *
     */
    public class EnumHelper
    {
        public static object Parse(Type enumType, string text, bool ignoreCase)
        {
            // Only types whose direct base type is System.Enum are accepted; any other type throws
            // before any lookup is made.
            if (enumType.BaseType != typeof(Enum))
                throw new InvalidCastException(string.Format("Expected type of Enum {0}", enumType.FullName));
            
            FieldInfo[] fieldInfos = enumType.GetFields(BindingFlags.Static | BindingFlags.Public);
            
            foreach (FieldInfo fieldInfo in fieldInfos)
            {
                // The first field whose name matches under the chosen case rule is returned as a
                // boxed value of the enum type.
                if (string.Compare(fieldInfo.Name, text, ignoreCase) == 0)
                    return fieldInfo.GetValue(null);
            }
            throw new InvalidCastException(string.Format("Unable to Parse Enum {0} into {1}", text, enumType.FullName));
        }

        public static object Parse(Type enumType, string text, bool ignoreCase, object defaultOnError)
        {
            if (enumType.BaseType != typeof(Enum))
                throw new InvalidCastException(string.Format("Expected type of Enum {0}", enumType.FullName));

            FieldInfo[] fieldInfos = enumType.GetFields(BindingFlags.Static | BindingFlags.Public);

            foreach (FieldInfo fieldInfo in fieldInfos)
            {
                if (string.Compare(fieldInfo.Name, text, ignoreCase) == 0)
                    return fieldInfo.GetValue(null);
            }
            // Unlike the three-argument overload, a failed match gives defaultOnError instead of
            // throwing, but a non-enum type still throws.
            return defaultOnError;
        }
     }
}
