/*
 * Wraps a serializable list of RecentFile entries that starts empty, so recent files are stored as
 * one object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;


namespace IndoorPositioningSystem
{
    [Serializable]
    public class List
    {
        public List<RecentFile> Files { get; set; }

        public List()
        {
            Files = new System.Collections.Generic.List<RecentFile>();
        }
    }
}
