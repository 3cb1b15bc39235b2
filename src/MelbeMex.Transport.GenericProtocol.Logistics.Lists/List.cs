using System.Collections.Generic;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    /// <summary>
    /// What a list from the MCC holds.
    /// </summary>
    public enum ListTypes
    {
        FleetPhoneBook,
        DriverPhoneBook,
        Messages,
        PreTrip,
        PostTrip
    }

    /// <summary>
    /// A list's id and version.
    /// </summary>
    public class ListId
    {
        public ListId(int id, int version)
        {
            Id = id;
            Version = version;
        }

        public int Id { get; private set; }
        public int Version { get; private set; }
    }

    /// <summary>
    /// A list sent by the MCC: its type, id and items.
    /// </summary>
    public class List
    {
        public List(ListTypes listType)
        {
            ListType = listType;
            ListItems = new List<ListItem>();
        }

        public ListTypes ListType { get; private set; }
        public ListId Id { get; set; }
        public List<ListItem> ListItems { get; private set; }
    }
}
