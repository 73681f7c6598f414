using System;

namespace IndoorPositioningSystem
{
    /// <summary>
    /// Asks whether unsaved changes may be lost; the callback receives the file name only when the
    /// user goes on.
    /// </summary>
    public struct CheckConfigurationNotModifiedMessageParam
    {
        public string FileName;
        public Action<string> OnContinue;

        public CheckConfigurationNotModifiedMessageParam(string fileName, Action<string> onContinue)
        {
            FileName = fileName;
            OnContinue = onContinue;
        }
    }
}
