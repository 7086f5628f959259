using System;

namespace FlatBuffers
{
    /// <summary>
    /// Provides typed offsets into Byte Buffer where type of the offset
    /// is inferred from struct type.
    /// </summary>
    public struct Offset<T> where T : struct
    {
        /// <summary>
        /// Value is an integer offset as returned by ByteBufferAllocator
        /// </summary>
        public int Value;

        /// <summary>
        /// Create an offset with provided value
        /// </summary>
        public Offset(int value)
        {
            // T carries no data; it only keeps offsets to different table types apart at compile
            // time. A default-constructed offset has Value 0.
            Value = value;
        }
    }

    /// <summary>
    /// Provides an offset into Byte Buffer to the start of a sequence
    /// of flatbuffer vectors
    /// </summary>
    public struct VectorOffset
    {
        /// <summary>
        /// Value is an integer offset as returned by ByteBufferAllocator
        /// </summary>
        public int Value;

        /// <summary>
        /// Create a flatbuffer vector offset with value
        /// </summary>
        public VectorOffset(int value)
        {
            // A separate type from Offset<T> and StringOffset, so a vector position cannot be
            // passed where a table or string is expected.
            Value = value;
        }
    }

    /// <summary>
    /// Provides table offset into Byte Buffer as returned
    /// by ByteBufferAllocator
    /// </summary>
    public struct StringOffset
    {
        /// <summary>
        /// Create a string offset with value
        /// </summary>
        public StringOffset(int value)
        {
            // The value is stored as given, with no range or sign check.
            Value = value;
        }

        /// <summary>
        /// Value is an integer offset as returned by ByteBufferAllocator
        /// </summary>
        public int Value;
    }
}
