namespace System.Runtime.CompilerServices
{
	/// <summary>
	/// The compiler matches this attribute by its full name. Each flag covers one type position: 0
	/// oblivious, 1 not null, 2 nullable.
	/// </summary>
	[AttributeUsage(
        AttributeTargets.Class
        | AttributeTargets.Property
        | AttributeTargets.Field
        | AttributeTargets.Event
        | AttributeTargets.Parameter
        | AttributeTargets.ReturnValue
        | AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false
        )]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// Example: Dictionary&lt;string, string?&gt; gives [1, 1, 2].
        /// </summary>
        public readonly byte[] NullableFlags;

        /// <summary>
        /// Attribute constructor with a single byte argument.
        /// </summary>
        public NullableAttribute(byte a) => NullableFlags = new byte[] { a };
		/// <summary>
		/// Attribute constructor with a byte[] argument.
		/// </summary>
		public NullableAttribute(byte[] a) => NullableFlags = a;
    }

	/// <summary>
	/// Sets the default nullability flag for members inside that carry no NullableAttribute of
	/// their own.
	/// </summary>
	[AttributeUsage(
        AttributeTargets.Class
        | AttributeTargets.Struct
        | AttributeTargets.Interface
        | AttributeTargets.Delegate
        | AttributeTargets.Method,
        AllowMultiple = false,
        Inherited = false
        )]
    internal sealed class NullableContextAttribute : Attribute
    {
		/// <summary> Byte Flag</summary>
        public readonly byte Flag;
		/// <summary> Attribute constructor with byte arg. </summary>
        public NullableContextAttribute(byte a) => Flag = a;
    }
}
