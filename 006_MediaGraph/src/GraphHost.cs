/*
 * Keeps process-wide VHMediaCOMLib COM objects: one unlock object and two graph slots, where slot
 * 0 holds the primary graph and slot 1 the secondary. Unlock creates the unlock object and calls
 * special_unlock on it, and ReleaseUnlocker frees it. OpenGraph creates a graph, stores it in its
 * slot, initialises it and sets property 629. CloseGraph sets that property to another value,
 * releases the graph and empties its slot.
 */
using System.Runtime.InteropServices;
using VHMediaCOMLib;

namespace MediaGraph
{
    internal static class GraphHost
    {
        internal static void Unlock()
        {
            unlocker = new VHCOMMediaLibUnlockClass();
            unlocker.special_unlock(
                EncryptedStrings.Get(1),
                EncryptedStrings.Get(26));
        }

        internal static void ReleaseUnlocker()
        {
            if (unlocker != null)
            {
                var count = Marshal.ReleaseComObject(unlocker);
            }

            unlocker = null;
        }

        internal static void OpenGraph(int graphId)
        {
            OpenGraph(graphId, false);
        }

        /// <summary>
        /// The int overload reaches here boxed, and graphId is formatted into the string from entry
        /// 61 to build the Init argument.
        /// </summary>
        internal static void OpenGraph(object graphId,
            bool secondary)
        {
            var VHCOMGraphClass = new VHCOMGraphClass();
            graphs[secondary ? 1 : 0] = VHCOMGraphClass;
            var text = EncryptedStrings.Get(61);

            VHCOMGraphClass.Init(string.Format(text, graphId));
            VHCOMGraphClass.set_PropertyStr(
                EncryptedStrings.Get(629),
                EncryptedStrings.Get(652));
        }

        internal static void CloseGraph()
        {
            CloseGraph(false);
        }

        internal static void CloseGraph(bool secondary)
        {
            var vhcomgraphClass = graphs[secondary ? 1 : 0];

            if (vhcomgraphClass != null)
            {
                vhcomgraphClass.set_PropertyStr(
                    EncryptedStrings.Get(629),
                    EncryptedStrings.Get(667));
                var count = Marshal.ReleaseComObject(vhcomgraphClass);
            }

            // The slot is cleared even when it was already null, so a second CloseGraph on the
            // same slot does nothing.
            graphs[secondary ? 1 : 0] = null;
        }

        private static VHCOMMediaLibUnlockClass unlocker;

        private static VHCOMGraphClass[] graphs = new VHCOMGraphClass[2];
    }
}
