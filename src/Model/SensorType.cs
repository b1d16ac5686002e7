namespace Alveren.Feanor.Model
{
    /// <summary>
    /// Specifies the kind of a sensor. Stored by its number.
    /// </summary>
    public enum SensorType
    {
    }
}
