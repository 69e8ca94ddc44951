// Stand-in for the one member of WebGrease (Microsoft.Ajax.Utilities) that the controllers call;
// WebGrease is not served here.
namespace Microsoft.Ajax.Utilities
{
    public static class StringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}
