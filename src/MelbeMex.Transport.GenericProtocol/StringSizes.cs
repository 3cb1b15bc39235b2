namespace MelbeMex.Transport.GenericProtocol
{
    /// <summary>
    /// Sizes of a length-prefixed string: the value is the width in bytes of its big-endian
    /// length prefix.
    /// </summary>
    public enum StringSizes
    {
        eMediumString = 2
    }
}
