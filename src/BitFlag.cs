namespace MelbeMex.Transport.CE.Core
{
    /// <summary>
    /// A mask of bits for Utility.Bit; any uint value casts to it.
    /// </summary>
    [System.Flags]
    public enum BitFlag : uint
    {
    }
}
