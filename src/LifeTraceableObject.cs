/*
 * The tracing methods return an empty snapshot and a fixed message naming DEBUG mode, whatever
 * they are passed. A separate comparer orders dictionary entries by their values.
 */
namespace MelbeMex.Transport.CE.Core
{
    using System;
    using System.Collections;

    public class LifeTraceableObject
    {
        public static Hashtable SnapShot()
        {
            return new Hashtable();
        }

        public static string GetDiffCounts(Hashtable previous)
        {
            return "Method Compiled In only in DEBUG mode";
        }

        public static string GetCountsAsString()
        {
            return "Method Compiled In only in DEBUG mode";
        }
    }

    internal class DictionaryEntryValueSorter : IComparer
    {
        public int Compare(object x, object y)
        {
            // Both arguments must be DictionaryEntry, and the first entry's value must implement
            // IComparable; otherwise the cast or the comparison throws.
            System.Collections.DictionaryEntry entryX = (System.Collections.DictionaryEntry)x;
            System.Collections.DictionaryEntry entryY = (System.Collections.DictionaryEntry)y;
            System.IComparable xValue = entryX.Value as System.IComparable;
            return xValue.CompareTo(entryY.Value);
        }
    }

}
