namespace Eldelin.Msg.Music.Dump
{
    /// <summary>
    /// The collection dump message; nothing here reads a member of it.
    /// </summary>
    public class Collection
    {
    }
}
