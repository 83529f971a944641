/*
 * Converts text to and from Base64 over its UTF-8 bytes, so non-ASCII characters survive an Encode
 * and Decode round trip.
 */
using System.Text;

namespace ClassroomCrossApp.Helpers
{
    public static class Base64Helper
    {
        public static string Encode(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Invalid Base64 throws FormatException.
        /// </summary>
        public static string Decode(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));
    }
}
