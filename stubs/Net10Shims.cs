// Shims for the few .NET 10 members that the sources call and that neither .NET Framework 4.8
// (as Mono runs it) nor a served package (Polyfill, Microsoft.Bcl.Numerics) provides.
// Each is the smallest working form of the member, written from its callers.
using System.IO;

namespace DirtyRaster
{
    internal static class Net10Shims
    {
        extension(float)
        {
            public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        }

        extension(double)
        {
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>StringSplitOptions.TrimEntries: net48 rejects the flag, so it selects the split below.</summary>
        internal readonly struct TrimEntriesOption;

        extension(StringSplitOptions)
        {
            public static TrimEntriesOption TrimEntries => default;
        }

        extension(string text)
        {
            public string[] Split(char separator, TrimEntriesOption _) =>
                text.Split(separator).Select(part => part.Trim()).ToArray();
        }

        extension(Clipboard)
        {
            /// <summary>Reads clipboard data of the given format when it is present as a T.</summary>
            public static bool TryGetData<T>(string format, out T? data) where T : class
            {
                data = Clipboard.ContainsData(format) ? Clipboard.GetData(format) as T : null;
                return data is not null;
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    internal static class RuntimeHelpers
    {
        /// <summary>Array range slicing (array[a..b]) as the compiler lowers it.</summary>
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
