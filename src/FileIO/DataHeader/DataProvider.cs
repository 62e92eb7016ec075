using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace Brimerel.Prometheus.FileIO.DataHeader
{
    #region Data Provider
    /// <summary>
    /// This special data provider is used to navigate in the data bunches and extract the received data.
    /// </summary>
    public sealed class DataProvider : IDisposable 
    {
        #region Protected/Private
        /// <summary>
        /// Managed copy owned by this instance. It is set only by the copy constructor and kept
        /// pinned until disposal.
        /// </summary>
        private byte[]          m_backup;
        private GCHandle        m_gcHandle;
        /// <summary>
        /// 0 while alive and 1 once disposed by either path; Dispose exchanges it atomically.
        /// </summary>
        private int             m_disposed = 0;
        #endregion Protected/Private

        #region Dispose
        /// <summary>
        /// Releases all resources used by this class.
        /// </summary>
        ~DataProvider()
        { 
            // The finalizer reaches here only if Dispose never ran, and it releases only the
            // pinned handle.
            m_disposed = 1;
            Dispose(false);
        }

        /// <summary>
        /// Releases even the managed resources when disposeEvenManagedStuff is true; a pinned copy is always freed.
        /// </summary>
        /// <param name="disposeEvenManagedStuff">This indicates whether to free the managed resources
        /// or not.</param>
        private void Dispose(bool disposeEvenManagedStuff)
        {
            // An allocated handle is freed on both paths. Buffer is cleared whenever this branch
            // runs, so a disposed copy no longer exposes the address of the released array, while
            // Size keeps its value. For a provider built on an external pointer nothing is freed;
            // only Buffer is cleared.
            if (disposeEvenManagedStuff || m_gcHandle.IsAllocated)
            {
                try
                {
                    // Free the GCHandle
                    if (m_gcHandle.IsAllocated)
                    {
                        m_gcHandle.Free(); 
                    }
                }
                catch
                {
                }
                Buffer = IntPtr.Zero;
            }
        }

        /// <summary>
        /// This indicates whether we have been disposed or not.
        /// </summary>
        public bool Disposed
        {
            get
            {
                return m_disposed != 0;
            }
        }
        
        /// <summary>
        /// This method can be called by the consumer when they are done with the connection and want to
        /// manually dispose of any held resources.
        /// </summary>
        public void Dispose()
        {
            // Interlocked.Exchange lets only the first caller, from any thread, run the cleanup;
            // later calls return at once.
            if (Interlocked.Exchange(ref m_disposed, 1) != 0)
                return;     // Someone has call dispose before
            Dispose(true);  // Dispose everything
            // Cleanup is complete, so the finalizer would have nothing left to do.
            GC.SuppressFinalize(this);  // Make sure we don't call the finalizer
        }  
        #endregion Dispose

        #region Construction
        /// <summary>
        /// Creates an instance of this class.
        /// </summary>
        /// <param name="buffer">Pointer to the header buffer.</param>
        /// <param name="size">The buffer size in bytes.</param>
        public DataProvider(IntPtr buffer, int size)
        {
            // The pointer is only borrowed: no handle is allocated and Dispose never frees it. The
            // caller must keep the memory valid while it is read through this instance.
            Buffer = buffer;
            Size = size;
        }

        /// <summary>
        /// Initialize as a (deep) copy of the given <paramref name="source"/> DataProvider.
        /// </summary>
        /// <param name="source"></param>
        public DataProvider(DataProvider source)
        {
            // Copies Size bytes out of source.Buffer, so source must still be valid at this point.
            // Afterwards the two instances are independent and can be disposed in any order.
            this.Size = source.Size;
            m_backup = new byte[this.Size];
            Marshal.Copy(source.Buffer, m_backup, 0, this.Size);
            // Pinning keeps the array at a fixed address, so Buffer stays valid for pointer reads
            // until the handle is freed in Dispose or the finalizer.
            m_gcHandle = GCHandle.Alloc(m_backup, GCHandleType.Pinned);
            this.Buffer = m_gcHandle.AddrOfPinnedObject();
        }
        #endregion Construction

        #region Exported Interface
        /// <summary>
        /// This returns the buffer address where the data are provided.
        /// </summary>
        public IntPtr Buffer { private set; get; }
        /// <summary>
        /// This returns the buffer size in bytes.
        /// </summary>
        public int Size { private set; get; }
        #endregion Exported Interface
    }
    #endregion

    #region String Descriptor
    /// <summary>
    /// This description is used to describe a constant string
    /// </summary>
    internal class StringDescriptor : ConstDescriptor
    {
        #region Private Data
        private string m_text;
        #endregion 
        #region Construction
        /// <summary>
        /// Creates an instance of this descriptor.
        /// </summary>
        /// <param name="name">The item name.</param>
        /// <param name="content">The item content.</param>
        internal StringDescriptor(string name, string content) : base(name)
        {
            // The text is constant and does not depend on any provider.
            m_text = content;
        }
        #endregion

        #region Interface
        /// <summary>
        /// This method gets the item data from the specified bunch.
        /// </summary>
        /// <returns>The item data, may be null if operation failed.</returns>
        internal override object GetData()
        {
            return m_text;
        }

        /// <summary>
        /// This method gets the item text from the specified bunch.
        /// </summary>
        /// <returns>The item text, may be null if operation failed.</returns>
        internal override string GetText()
        {
             return m_text;
        }
        #endregion
    }
    #endregion

    #region String Item Descriptor
    /// <summary>
    /// This item descriptor class describes textual items of types Ansi.
    /// </summary>
    internal class StringItemDescriptor : DataItemDescriptor
    {
        #region Construction
        /// <summary>
        /// Creates an instance of this descriptor.
        /// </summary>
        /// <param name="name">The item name.</param>
        /// <param name="byteOffset">The byte offset of this item in a data provider.</param>
        /// <param name="stringLength">The string length.</param>
        internal StringItemDescriptor(string name, int byteOffset, int stringLength) : 
            base(name, byteOffset, stringLength)
        {
        }
        #endregion

        #region Exported Interface
        /// <summary>
        /// This method gets the item data from the specified bunch.
        /// </summary>
        /// <param name="provider">The data provider.</param>
        /// <returns>The item data, may be null if operation failed.</returns>
        internal override object GetData(DataProvider provider)
        {
            // An item that extends past the end of the provider yields null instead of being read.
            if (ByteOffset + ByteSize > provider.Size) return null;
            byte[]      copy = new byte[ByteSize];
            // Pointer arithmetic goes through Int64 so it works for both 32- and 64-bit addresses.
            Marshal.Copy((IntPtr) ((Int64) provider.Buffer + ByteOffset), copy, 0, ByteSize);
            // Encoding.Default depends on the runtime and system settings, so non-ASCII bytes can
            // decode differently on another machine. Trailing NUL padding is trimmed, then the
            // text is cut at the first remaining NUL: bytes "AB\0C\0\0" give "AB".
            string      text = Encoding.Default.GetString(copy).TrimEnd('\0');
            int         index = text.IndexOf('\0');
            if (index >= 0)
                return text.Substring(0, index);
            return text;
        }

        /// <summary>
        /// This method gets the item text from the specified bunch.
        /// </summary>
        /// <param name="provider">The data provider.</param>
        /// <returns>The item text, may be null if operation failed.</returns>
        internal override string GetText(DataProvider provider)
        {
            object      result = GetData(provider);
            // A null from GetData passes through as null.
            return (result == null) ? null : result.ToString();
        }
        #endregion
    }
    #endregion

    #region Data Bunch
    /// <summary>
    /// This class represents a data bunch.
    /// </summary>
    public class DataItemBunch : Bunch
    {
        #region Interface
        /// <summary>
        /// This returns the bunch size.
        /// </summary>
        public int Size { private set; get; }
        /// <summary>
        /// This returns the item desriptors table.
        /// </summary>
        private Dictionary<string, DataItemDescriptor> Items { set; get; }
        #endregion Interface

        #region Construction
        /// <summary>
        /// Creates an instance of this class.
        /// </summary>
        public DataItemBunch()
        {
            // Size is the running byte total and doubles as the offset of the next item added.
            Size = 0;
            Items = new Dictionary<string, DataItemDescriptor>(101);
        }
        #endregion Construction

        #region Operations
        /// <summary>
        /// This method adds an item descriptor into the internal dictionary and augments the size.
        /// </summary>
        /// <param name="did">The data item descriptor.</param>
        private void Add(DataItemDescriptor did)
        {
            Size += did.ByteSize;
            // A repeated name replaces the dictionary entry, but Size still grows, so the earlier
            // bytes stay in the layout as an unnamed gap.
            Items[did.Name] = did;
        }
        #endregion Operations

        #region Bunch
        /// <summary>
        /// This returns a collection of item names supported by the bunch.
        /// </summary>
        public override System.Collections.Generic.ICollection<string> ItemNames
        {
            get { return Items.Keys; }
        }

        /// <summary>
        /// This method tries to get the raw value for the item with the specified name.
        /// </summary>
        /// <param name="name">The item name.</param>
        /// <param name="provider">The data provider.</param>
        /// <param name="value">The receiver for the item raw value.</param>
        /// <returns>True if the value is retrieved, false otherwise.</returns>
        public override bool TryGetRawValue(string name, object provider, out object value)
        {
            DataProvider    dp = provider as DataProvider;
            DataItemDescriptor   did;

            // The provider must be exactly as large as the bunch layout, not merely large enough.
            // Any mismatch returns false with a null value.
            if (dp != null && dp.Size == Size && Items.TryGetValue(name, out did))
            {
                // Returns true even if the descriptor itself yields null.
                value = did.GetData(dp);
                return true;
            }
            value = null;
            return false;
        }

        /// <summary>
        /// This method tries to get the text value for the item with the specified name.
        /// </summary>
        /// <param name="name">The item name.</param>
        /// <param name="provider">The data provider.</param>
        /// <param name="value">The receiver for the item content.</param>
        /// <returns>True if the value is retrieved, false otherwise.</returns>
        public override bool TryGetValue(string name, object provider, out string value)
        {
            DataProvider    dp = provider as DataProvider;
            DataItemDescriptor   did;

            if (dp != null && dp.Size == Size && Items.TryGetValue(name, out did))
            {
                value = did.GetText(dp);
                return true;
            }
            value = null;
            return false;
        }
        #endregion Bunch

        #region Construction Helpers
        /// <summary>
        /// This method adds a double items descriptor.
        /// </summary>
        /// <param name="name">The item name.</param>
        /// <param name="fractionalDigits">The number of fractional digits.</param>
        /// <param name="scientific">True for e format, false otherwise.</param>
        internal void AddDouble(string name, int fractionalDigits, bool scientific)
        {
            // Every Add helper places its item at the current Size, so the call order defines the
            // binary layout. AddDouble("a", 2, false) followed by AddInt32("b") puts a at offset 0
            // with 8 bytes and b at offset 8 with 4 bytes, leaving Size at 12.
            Add(new DoubleItemDescriptor(name, Size, fractionalDigits, scientific));
        }

	    /// <summary>
	    /// This method adds an Int32 items descriptor.
	    /// </summary>
	    /// <param name="name">The item name.</param>     
	    internal void AddInt32(string name)
	    {
	        Add(new Int32ItemDescriptor(name, Size));
	    }

        /// <summary>
        /// This method adds an OnOff items descriptor.
        /// </summary>
        /// <param name="name">The item name.</param>     
        internal void AddOnOff(string name)
        {
            Add(new OnOffItemDescriptor(name, Size));
        }

        /// <summary>
        /// This method adds a string items descriptor.
        /// </summary>
        /// <param name="name">The item name.</param>     
        /// <param name="length">The item length in bytes.</param>     
        internal void AddAnsiString(string name, int length)
        {
            // Here length counts bytes, unlike AddUnicodeString, whose length counts two-byte
            // characters.
            Add(new StringItemDescriptor(name, Size, length));
        }

        /// <summary>
        /// This method adds a TrueFalse items descriptor.
        /// </summary>
        /// <param name="name">The item name.</param>     
        internal void AddTrueFalse(string name)
	    {
	        Add(new TrueFalseItemDescriptor(name, Size));
	    }

        /// <summary>
        /// This method adds a unicode items descriptor.
        /// </summary>
        /// <param name="name">The item name.</param>     
        /// <param name="length">The item length in symbols.</param>     
        internal void AddUnicodeString(string name, int length)
	    {
	        // Reserves length * 2 bytes, so 16 characters take 32 bytes.
	        Add(new UnicodeItemDescriptor(name, Size, length));
	    }

        /// <summary>
        /// This method adds an YesNo items descriptor.
        /// </summary>
        /// <param name="name">The item name.</param>     
        internal void AddYesNo(string name)
        {
            Add(new YesNoItemDescriptor(name, Size));
        }
        #endregion Construction Helpers
    }
    #endregion

    #region Data Item Descriptor
    /// <summary>
    /// This is the abstract base class for all data item descriptors.
    /// </summary>
    abstract internal class DataItemDescriptor : ItemDescriptor
    {
        #region Construction
        /// <summary>
        /// Creates an instance of this descriptor.
        /// </summary>
        /// <param name="name">The item name.</param>
        /// <param name="byteOffset">The byte offset of this item in a data provider.</param>
        /// <param name="byteSize">The item size.</param>
        internal DataItemDescriptor(string name, int byteOffset, int byteSize) : base(name)
        {
            // The offset is relative to the start of the provider's buffer.
            ByteOffset = byteOffset;
            ByteSize = byteSize;
        }
        #endregion

        #region Interface
        /// <summary>
        /// This returns the byte size of the item.
        /// </summary>
        protected internal int ByteSize { private set; get; }
        /// <summary>
        /// This returns the byte offset of the item's start in the original buffer.
        /// </summary>
        protected internal int ByteOffset { private set; get; }

        /// <summary>
        /// This method gets the item data from the specified data provider.
        /// </summary>
        /// <param name="provider">The data provider.</param>
        /// <returns>The item data, may be null if operation failed.</returns>
        abstract internal object GetData(DataProvider provider);

        /// <summary>
        /// This method gets the item text from the specified data provider.
        /// </summary>
        /// <param name="provider">The data provider.</param>
        /// <returns>The item text, may be null if operation failed.</returns>
        abstract internal string GetText(DataProvider provider);
        #endregion
    }
    #endregion

    #region Double Item Descriptor
    /// <summary>
    /// This item descriptor class describes double items.
    /// </summary>
    internal class DoubleItemDescriptor : DataItemDescriptor
    {
        #region Construction
        /// <summary>
        /// Creates an instance of this descriptor.
        /// </summary>
        /// <param name="name">The item name.</param>
        /// <param name="byteOffset">The byte offset of this item in a data provider.</param>
        /// <param name="fractionalDigits">The number of fractional digits.</param>
        /// <param name="scientific">True for e format, false otherwise.</param>
        internal DoubleItemDescriptor(string name, int byteOffset, int fractionalDigits, 
            bool scientific) : base(name, byteOffset, 8)
        {
            // With fractionalDigits 3 the format is "e3" or "F3": 1234.56 prints as "1.235e+003"
            // or "1234.560", always in invariant culture.
            if (scientific)
                Format = string.Format(NumberFormatInfo.InvariantInfo, "e{0}", fractionalDigits);
            else
                Format = string.Format(NumberFormatInfo.InvariantInfo, "F{0}", fractionalDigits);
        }

        private string Format { set; get; }
        #endregion

        #region Operations
        /// <summary>
        /// This method gets the item value from the specified buffer.
        /// </summary>
        /// <param name="buffer">The data buffer pointer.</param>
        /// <param name="bufferSize">The buffer size in bytes.</param>
        /// <param name="value">The receiver for the item value.</param>
        /// <returns>True for success, false on failure.</returns>
        protected bool Get(IntPtr buffer, int bufferSize, out double value)
        {
            // An item that would end past bufferSize fails with value 0 rather than being read.
            if (ByteOffset + ByteSize > bufferSize)
            {
                value = 0;
                return false;
            }
            byte[]      copy = new byte[ByteSize];
            buffer = (IntPtr) ((Int64) buffer + ByteOffset);
            Marshal.Copy(buffer, copy, 0, ByteSize);
            // The eight bytes are interpreted in the machine's byte order without any swapping.
            value = BitConverter.ToDouble(copy, 0);
            return true;
        }
        #endregion 

        #region Exported Interface
        /// <summary>
        /// This method gets the item data from the specified data provider.
        /// </summary>
        /// <param name="provider">The data provider.</param>
        /// <returns>The item data, may be null if operation failed.</returns>
        internal override object GetData(DataProvider provider)
        {
            double      value;
            if (Get(provider.Buffer, provider.Size, out value))
                return value;
            return null;
        }

        /// <summary>
        /// This method gets the item text from the specified data provider.
        /// </summary>
        /// <param name="provider">The data provider.</param>
        /// <returns>The item text, may be null if operation failed.</returns>
        internal override string GetText(DataProvider provider)
        {
            double      value;
            if (Get(provider.Buffer, provider.Size, out value))
                return value.ToString(Format, NumberFormatInfo.InvariantInfo);
            return null;
        }
        #endregion
    }
    #endregion

    #region Int32 Item Descriptor
    /// <summary>
    /// This item descriptor class describes integer items.
    /// </summary>
    internal class Int32ItemDescriptor : DataItemDescriptor
    {
        #region Construction
        /// <summary>
        /// Creates an instance of this descriptor.
        /// </summary>
        /// <param name="name">The item name.</param>
        /// <param name="byteOffset">The byte offset of this item in a data provider.</param>
        internal Int32ItemDescriptor(string name, int byteOffset) : 
            base(name, byteOffset, 4)
        {
        }

        #endregion

        #region Operations
        /// <summary>
        /// This method gets the item value from the specified buffer.
        /// </summary>
        /// <param name="buffer">The data buffer pointer.</param>
        /// <param name="bufferSize">The buffer size in bytes.</param>
        /// <param name="value">The receiver for the item value.</param>
        /// <returns>True for success, false on failure.</returns>
        protected bool Get(IntPtr buffer, int bufferSize, out int value)
        {
            if (ByteOffset + ByteSize > bufferSize)
            {
                value = 0;
                return false;
            }
            // Reads at Buffer plus ByteOffset; the bounds check above is the only guard.
            value = Marshal.ReadInt32(buffer, ByteOffset);
            return true;
        }
        #endregion 

        #region Interface
        /// <summary>
        /// This method gets the item data from the specified data provider.
        /// </summary>
        /// <param name="provider">The data provider.</param>
        /// <returns>The item data, may be null if operation failed.</returns>
        internal override object GetData(DataProvider provider)
        {
            int      value;
            if (Get(provider.Buffer, provider.Size, out value))
                return value;
            return null;
        }

        /// <summary>
        /// This method gets the item text from the specified data provider.
        /// </summary>
        /// <param name="provider">The data provider.</param>
        /// <returns>The item text, may be null if operation failed.</returns>
        internal override string GetText(DataProvider provider)
        {
            int      value;
            if (Get(provider.Buffer, provider.Size, out value))
                return value.ToString(NumberFormatInfo.InvariantInfo);
            return null;
        }
        #endregion
    }
    #endregion

    #region TrueFalse Item Descriptor
    /// <summary>
    /// This item descriptor class describes true/false items.
    /// </summary>
    internal class TrueFalseItemDescriptor : DataItemDescriptor
    {
        #region Construction
        /// <summary>
        /// Creates an instance of this descriptor.
        /// </summary>
        /// <param name="name">The item name.</param>
        /// <param name="byteOffset">The byte offset of this item in a data provider.</param>
        internal TrueFalseItemDescriptor(string name, int byteOffset) : 
            base(name, byteOffset, 1)
        {
        }
        #endregion

        #region Operations
        /// <summary>
        /// This method gets the item value from the specified buffer.
        /// </summary>
        /// <param name="buffer">The data buffer pointer.</param>
        /// <param name="bufferSize">The buffer size in bytes.</param>
        /// <param name="value">The receiver for the item value.</param>
        /// <returns>True for success, false on failure.</returns>
        protected bool Get(IntPtr buffer, int bufferSize, out byte value)
        {
            if (ByteOffset + ByteSize > bufferSize)
            {
                value = 0;
                return false;
            }
            value = Marshal.ReadByte(buffer, ByteOffset);
            return true;
        }
        #endregion 

        #region Exported Interface
        /// <summary>
        /// This method gets the item data from the specified data provider.
        /// </summary>
        /// <param name="provider">The data provider.</param>
        /// <returns>The item data, may be null if operation failed.</returns>
        internal override object GetData(DataProvider provider)
        {
            byte       value;
            if (Get(provider.Buffer, provider.Size, out value))
                return value;
            return null;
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
                return (value == 0) ? "False" : "True";
            return null;
        }
        #endregion
    }
    #endregion

    #region Unicode Item Descriptor
    /// <summary>
    /// This item descriptor class describes textual items of type Unicode.
    /// </summary>
    internal class UnicodeItemDescriptor : DataItemDescriptor
    {
        #region Construction
        /// <summary>
        /// Creates an instance of this descriptor.
        /// </summary>
        /// <param name="name">The item name.</param>
        /// <param name="byteOffset">The byte offset of this item in a data provider.</param>
        /// <param name="stringLength">The string length.</param>
        internal UnicodeItemDescriptor(string name, int byteOffset, int stringLength) : 
            base(name, byteOffset, stringLength * 2)
        {
        }
        #endregion

        #region Exported Interface
        /// <summary>
        /// This method gets the item data from the specified bunch.
        /// </summary>
        /// <param name="provider">The data provider.</param>
        /// <returns>The item data, may be null if operation failed.</returns>
        internal override object GetData(DataProvider provider)
        {
            // Same bounds rule as the ANSI descriptor: an item past the provider's end yields
            // null.
            if (ByteOffset + ByteSize > provider.Size) return null;
            byte[]      copy = new byte[ByteSize];
            Marshal.Copy((IntPtr) ((Int64) provider.Buffer + ByteOffset), copy, 0, ByteSize);
            // Decoded as UTF-16 little-endian, with the same NUL trimming as the ANSI descriptor.
            string      text = Encoding.Unicode.GetString(copy).TrimEnd('\0');
            int         index = text.IndexOf('\0');
            if (index >= 0)
                return text.Substring(0, index);
            return text;
        }

        /// <summary>
        /// This method gets the item text from the specified bunch.
        /// </summary>
        /// <param name="provider">The data provider.</param>
        /// <returns>The item text, may be null if operation failed.</returns>
        internal override string GetText(DataProvider provider)
        {
            object      result = GetData(provider);
            return (result == null) ? null : result.ToString();
        }
        #endregion
    }
    #endregion
}
