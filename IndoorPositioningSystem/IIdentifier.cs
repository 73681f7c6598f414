/*
 * Exposes a readable and writable unsigned identifier on an object.
 */
namespace IndoorPositioningSystem
{
    public interface IIdentifier
    {
        uint Identifier { get; set; }
    }
}
