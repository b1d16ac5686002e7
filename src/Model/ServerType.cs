namespace Alveren.Feanor.Model
{
    /// <summary>
    /// Specifies the kind of server a chamber reports through. Stored by its number.
    /// </summary>
    public enum ServerType
    {
    }
}
