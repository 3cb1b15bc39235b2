using System;

using Microsoft.Win32;

//
// The classes in these files manage Registry keys and values
// in a manner that is similar to the way they are handled in 
// .NET Compact Framework.
//
// They are necessary because .NET Compact Framework does not
// directly support the Micosoft.Win32 Registry classes 
// (RegistryKey and RegistryValueKind) and .NET Compact Framework
// DOES NOT cater properly for values that cannot be written as
// strings.
//


namespace MelbeMex.Transport.CE.Core
{
    /// <summary>
    /// Micosoft.Win32.RegistryValueKind Enumeration
    /// Supplies information about the data type of a registry value.
    /// </summary>
    public enum RegistryValueKind
    {
        /// <summary>
        /// An unsupported registry data type.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// A null-terminated string.
        /// </summary>
        String = 1,
        /// <summary>
        /// A null-terminated string that contains unexpanded references to 
        /// environment variables (for example, "%PATH%").
        /// </summary>
        ExpandString = 2,
        /// <summary>
        /// Binary data in any form.
        /// </summary>
        Binary = 3,
        /// <summary>
        /// A 32-bit binary number.
        /// </summary>
        DWord = 4,
        /// <summary>
        /// An array of null-terminated strings, terminated by two null characters.
        /// </summary>
        MultiString = 7
    }

    /// <summary>
    /// Handles of the predefined registry root keys.
    /// </summary>
    internal enum RootKeys : uint
    {
        ClassesRoot = 0x80000000,
        CurrentUser = 0x80000001,
        LocalMachine = 0x80000002,
        Users = 0x80000003
    }

}
