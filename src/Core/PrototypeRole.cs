namespace RoundsP2P.Core
{
    /// <summary>Disabled leaves stock networking alone; Host runs the room server and creates the room; Client joins it.</summary>
    public enum PrototypeRole { Disabled, Host, Client }
}
