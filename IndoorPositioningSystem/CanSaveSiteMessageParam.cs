/*
 * Bundles a save-as flag with a callback taking a bool, so one value carries both through a
 * message.
 */
using System;

namespace IndoorPositioningSystem
{
    public struct CanSaveSiteMessageParam
    {
        public Action<bool> OnCanSaveSite;
        public bool IsSaveAs;

        public CanSaveSiteMessageParam(bool isSaveAs, Action<bool> onCanSaveSite)
        {
            OnCanSaveSite = onCanSaveSite;
            IsSaveAs = isSaveAs;
        }
    }
}
