namespace Brimerel.Prometheus.FileIO.DataHeader
{
    #region Item Descriptor
    /// <summary>
    /// This is the abstract base class for all item descriptors.
    /// </summary>
    abstract internal class ItemDescriptor
    {
        #region Construction
        /// <summary>
        /// Creates an instance of this descriptor.
        /// </summary>
        /// <param name="name">The item name.</param>
        internal ItemDescriptor(string name)
        {
            Name = name;
        }
        #endregion

        #region Interface
        /// <summary>
        /// This returns the item name.
        /// </summary>
        internal string Name { private set; get; }
        #endregion
    }
    #endregion

    #region Const Descriptor
    /// <summary>
    /// This is the abstract base class for descriptors of constant items, which need no data provider.
    /// </summary>
    abstract internal class ConstDescriptor : ItemDescriptor
    {
        #region Construction
        /// <summary>
        /// Creates an instance of this descriptor.
        /// </summary>
        /// <param name="name">The item name.</param>
        internal ConstDescriptor(string name) : base(name)
        {
        }
        #endregion

        #region Interface
        /// <summary>
        /// This method gets the item data.
        /// </summary>
        /// <returns>The item data, may be null if operation failed.</returns>
        abstract internal object GetData();

        /// <summary>
        /// This method gets the item text.
        /// </summary>
        /// <returns>The item text, may be null if operation failed.</returns>
        abstract internal string GetText();
        #endregion
    }
    #endregion

    #region OnOff Item Descriptor
    /// <summary>
    /// This item descriptor class describes on/off items.
    /// </summary>
    internal class OnOffItemDescriptor : TrueFalseItemDescriptor
    {
        /// <summary>
        /// Creates an instance of this descriptor.
        /// </summary>
        /// <param name="name">The item name.</param>
        /// <param name="byteOffset">The byte offset of this item in a data provider.</param>
        internal OnOffItemDescriptor(string name, int byteOffset) : base(name, byteOffset)
        {
        }

        /// <summary>
        /// This method gets the item text from the specified data provider.
        /// </summary>
        /// <param name="provider">The data provider.</param>
        /// <returns>The item text, may be null if operation failed.</returns>
        internal override string GetText(DataProvider provider)
        {
            byte       value;
            if (Get(provider.Buffer, provider.Size, out value))
                return (value == 0) ? "Off" : "On";
            return null;
        }
    }
    #endregion

    #region YesNo Item Descriptor
    /// <summary>
    /// This item descriptor class describes yes/no items.
    /// </summary>
    internal class YesNoItemDescriptor : TrueFalseItemDescriptor
    {
        /// <summary>
        /// Creates an instance of this descriptor.
        /// </summary>
        /// <param name="name">The item name.</param>
        /// <param name="byteOffset">The byte offset of this item in a data provider.</param>
        internal YesNoItemDescriptor(string name, int byteOffset) : base(name, byteOffset)
        {
        }

        /// <summary>
        /// This method gets the item text from the specified data provider.
        /// </summary>
        /// <param name="provider">The data provider.</param>
        /// <returns>The item text, may be null if operation failed.</returns>
        internal override string GetText(DataProvider provider)
        {
            byte       value;
            if (Get(provider.Buffer, provider.Size, out value))
                return (value == 0) ? "No" : "Yes";
            return null;
        }
    }
    #endregion
}
