using System.Text;

namespace ValheimDiscordRelay
{
    /// <summary>
    /// Text helpers for the JSON sent to Discord webhooks.
    /// </summary>
    internal static class DiscordFormatting
    {
        /// <summary>
        /// Escapes a value for use inside a JSON string literal (without the quotes): quotes,
        /// backslashes and control characters. Null gives "".
        /// </summary>
        internal static string JsonEscape(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            StringBuilder sb = new StringBuilder(value.Length + 16);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        // Other control characters (the ANSI ESC among them) and the two line
                        // separators that break some JSON readers go out as \uXXXX.
                        if (c < 0x20 || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
