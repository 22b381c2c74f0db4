// Stand-in for the maker's NTDLS.Helpers library (not served by any registry): the one helper called.
namespace NTDLS.Helpers
{
    public static class Extensions
    {
        /// <summary>The value, or an exception when it is null.</summary>
        public static T EnsureNotNull<T>(this T? value) where T : class
            => value ?? throw new InvalidOperationException($"The {typeof(T).Name} is not set.");
    }
}
