/*
 * Quotes a string so that it survives being split back into one argument when it is placed between
 * double quotes on a process command line. Backslashes are counted rather than copied straight
 * away, because how many are written depends on what follows them.
 */
using System.Text;

namespace GallaVik.ExternalCommands
{
    internal static class CommandLineArgument
    {
        // Escapes a value for use between double quotes in a process argument string
        public static string Escape(string value)
        {
            if (value == null) return "";
            StringBuilder sb = new StringBuilder();
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                sb.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled because the caller appends a closing quote. For
            // example, a path ending in one backslash ends in two, and the quote after it still
            // closes the argument.
            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }
    }
}
