using System;
using System.Collections.Generic;
using System.Reflection;

namespace BriviRa.Quamelix.AddinFramework.Classes
{
    public class AddinLibraryList : List<AddinLibrary>
    {
        #region Constructors

        /// <summary>
        /// Initializes a new AddinLibraryList
        /// </summary>
        public AddinLibraryList() : base() { }

        #endregion

        #region Misc

        /// <summary>
        /// Converts the AddinLibraryList to its JSON representation
        /// </summary>
        public string ToJson()
        {
            return Utils.ToJson(this);
        }

        #endregion

        #region List

        /// <summary>
        /// Adds a assembly to the list
        /// </summary>
        public new void Add(Assembly assembly, string serviceName)
        {
            // This Add hides the base Add, and it adds duplicates without the version check that
            // AddOrUpdate makes.
            AddinLibrary alib = new AddinLibrary(assembly) { ServiceName = serviceName };
            base.Add(alib);
        }

        /// <summary>
        /// Adds the item to the list, or if it exists already, updates it
        /// </summary>
        public void AddOrUpdate(AddinLibrary item)
        {
            // If library of this name already exists, then only add to the list
            // if the version of this one is higher than the one already in there
            int index = FindIndex(m => m.Name == item.Name);
            if (index < 0) base.Add(item);
            else if (new Version(this[index].Version) < new Version(item.Version)) this[index] = item;
        }

        /// <summary>
        /// Sorts the list by name of descriptive name of the addin library (not the file name).
        /// </summary>
        public new void Sort()
        {
            Sort(CompareByMenuName);
        }

        /// <summary>
        /// Compares an AddinLibraryList object by their menu name (if exists, else uses filenane
        /// as fallback). Used for sorting.
        /// </summary>
        /// <param name="al1">An AddinLibraryList to compare</param>
        /// <param name="al2">An AddinLibraryList with which to compare the first.</param>
        /// <returns>
        /// Restult of comparison of two AddinLibraryList object menu names where:
        /// Less than zero: al1 is less than al2.
        /// Zero: al1 equals al2.
        /// Greater than zero: al1 is greater than al2.
        /// </returns>
        private static int CompareByMenuName(AddinLibrary al1, AddinLibrary al2)
        {
            // Nulls sort before any library; String.Compare uses the current culture and also
            // places a null DescriptiveName first.
            if (al1 == null)
            {
                if (al2 == null) return 0;
                else return -1;
            }
            else
            {
                if (al2 == null) return 1;
                else return String.Compare(al1.DescriptiveName, al2.DescriptiveName);
            }
        }

        #endregion
    }
}
