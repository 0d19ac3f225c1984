/*
 * Declares attribute types under their framework namespaces, which C# tooling recognizes by full
 * name. They cover LibraryImport settings for generated native calls, the async-iterator
 * cancellation marker, and nullable-analysis hints. Each type only stores its constructor or
 * property values and has no behaviour of its own; every type except
 * EnumeratorCancellationAttribute is internal to this assembly.
 */
namespace System.Runtime.InteropServices
{
    /// <summary>Bir yöntemin bağlandığı yerel kütüphaneyi tanımlar.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal sealed class LibraryImportAttribute : Attribute
    {
        public LibraryImportAttribute(string libraryName)
        {
            LibraryName = libraryName;
        }

        /// <summary>Yerel kütüphanenin adı.</summary>
        public string LibraryName { get; }
        /// <summary>Kütüphanedeki dışa aktarımın adı.</summary>
        public string EntryPoint { get; set; }
        /// <summary>Dizgeler için kullanılan dönüştürme biçimi.</summary>
        public StringMarshalling StringMarshalling { get; set; }
        /// <summary>Özel dönüştürme biçiminde kullanılacak tür.</summary>
        public Type StringMarshallingCustomType { get; set; }
        /// <summary>Yerel çağrının son hata kodunu saklayıp saklamadığı.</summary>
        public bool SetLastError { get; set; }
    }

    /// <summary>Yerel çağrılarda dizgelerin dönüştürme biçimi.</summary>
    internal enum StringMarshalling
    {
        /// <summary>
        /// Custom uses the marshaller type named in StringMarshallingCustomType; Utf8 and Utf16
        /// select those encodings for string arguments.
        /// </summary>
        Custom = 0,
        Utf8 = 1,
        Utf16 = 2
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Marks an async iterator's CancellationToken parameter, so that a token supplied through
    /// WithCancellation reaches it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    public sealed class EnumeratorCancellationAttribute : Attribute
    {
        public EnumeratorCancellationAttribute()
        {
        }
    }
}

namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal sealed class NotNullWhenAttribute : Attribute
    {
        /// <summary>
        /// NotNullWhen(true) on an out parameter tells callers the parameter is non-null whenever
        /// the method returns true, as in a TryGet pattern.
        /// </summary>
        public NotNullWhenAttribute(bool returnValue)
        {
            ReturnValue = returnValue;
        }

        public bool ReturnValue { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal sealed class MaybeNullWhenAttribute : Attribute
    {
        /// <summary>
        /// MaybeNullWhen(false) means the argument may be null when the method returns false, even
        /// if its type is non-nullable.
        /// </summary>
        public MaybeNullWhenAttribute(bool returnValue)
        {
            ReturnValue = returnValue;
        }

        public bool ReturnValue { get; }
    }

    [AttributeUsage(
        AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue,
        AllowMultiple = true, Inherited = false)]
    internal sealed class NotNullIfNotNullAttribute : Attribute
    {
        /// <summary>
        /// The marked value is non-null whenever the argument of the named parameter is non-null.
        /// Several of these may be applied to the same target.
        /// </summary>
        public NotNullIfNotNullAttribute(string parameterName)
        {
            ParameterName = parameterName;
        }

        public string ParameterName { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal sealed class DoesNotReturnIfAttribute : Attribute
    {
        /// <summary>
        /// The method does not return when the marked bool argument equals ParameterValue; an
        /// assert-style parameter would use false.
        /// </summary>
        public DoesNotReturnIfAttribute(bool parameterValue)
        {
            ParameterValue = parameterValue;
        }

        public bool ParameterValue { get; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
    internal sealed class MemberNotNullAttribute : Attribute
    {
        /// <summary>
        /// Both constructors fill Members. After the marked method or property returns, every
        /// listed member is non-null.
        /// </summary>
        public MemberNotNullAttribute(string member)
        {
            Members = new string[] { member };
        }

        public MemberNotNullAttribute(params string[] members)
        {
            Members = members;
        }

        public string[] Members { get; }
    }
}
