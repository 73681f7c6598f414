/*
 * Wraps one message string, which only the constructor can set.
 */
namespace IndoorPositioningSystem
{
    public struct ShowWarningParam
    {
        public string Message { get; private set; }

        public ShowWarningParam(string message) => Message = message;
    }
}
