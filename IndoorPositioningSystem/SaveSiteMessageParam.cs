/*
 * Bundles a save-as flag with a callback taking a string, so one value carries both through a
 * message.
 */
using System;

namespace IndoorPositioningSystem
{

    public struct SaveSiteMessageParam
    {
        public bool SaveAs;
        public Action<string> OnFileSaved;

        public SaveSiteMessageParam(bool isSaveAs, Action<string> onFileSaved)
        {
            SaveAs = isSaveAs;
            OnFileSaved = onFileSaved;
        }
    }

}
