namespace IndoorPositioningSystem
{
    /// <summary>
    /// Tells the view to clear its serial port selection.
    /// </summary>
    public struct ClearComPortSelectionMessageParam
    {
    }
}
