using System;
using Brimerel.Prometheus.Cmd.Net;



namespace Brimerel.Prometheus.Cmd.Net.InstrumentControl
{
    /// <summary>
    /// For use in the members of the Structure struct to indicate what else the Ici can do with an item (visible in tree view) at this node.
    /// </summary>
    [Flags]
    [Serializable]
    public enum StructureInfo //HACK: exactly the same as Ici.BrowseResult!
    {
        /// <summary>
        /// Bits combine: a leaf that has a context menu is 5.
        /// </summary>
        IsLeaf = 1,
        IsEditable = 2,
        HasContextMenu = 4
    }
}
