/*
 * Lets an object report pending changes and reset that state.
 */
namespace IndoorPositioningSystem
{
    public interface IHasChanged
    {
        bool HasChanged { get; }

        void ClearHasChanged();
    }
}
