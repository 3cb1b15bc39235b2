namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    /// <summary>
    /// An entry of a list: its id in the list and its text.
    /// </summary>
    public class ListItem
    {
        public int ItemId { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A phone book entry: a name and its number.
    /// </summary>
    public class PhoneItem : ListItem
    {
        public string PhoneNumber { get; set; }
    }

    /// <summary>
    /// An address book entry.
    /// </summary>
    public class AddressItem : ListItem
    {
    }
}
