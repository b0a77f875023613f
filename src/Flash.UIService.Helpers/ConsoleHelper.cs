/*
 * Writes coloured text to standard output and standard error, and runs an interactive yes/no
 * prompt. Each write helper sets the foreground colour, writes, then resets the colour, so the
 * colour does not carry into later output. The prompt reads lines until ToNullableBool recognises
 * one, using the same helpers for its instructions and its retry message.
 */
using System;

namespace Flash.UIService.Helpers
{
    internal static class ConsoleHelper
    {
        public static bool YesOrNoQuestion(string message)
        {
            // Prints two blank lines and the Answer label, then leaves the colour at cyan so the
            // user's typed reply echoes in cyan until the final ResetColor.
            static void WriteInputAreaPrefix()
            {
                Console.WriteLine();
                Console.WriteLine();
                WriteColor("Answer: ", ConsoleColor.DarkYellow);
                Console.ForegroundColor = ConsoleColor.Cyan;
            }

            if (message == null)
                throw new ArgumentNullException(nameof(message));

            Console.ResetColor();
            WriteColorLn(message, ConsoleColor.Yellow);

            Console.WriteLine();
            WriteColor("Type ", ConsoleColor.DarkGray);
            WriteColor("Y", ConsoleColor.Green);
            WriteColor("es or ", ConsoleColor.DarkGray);
            WriteColor("N", ConsoleColor.Green);
            WriteColor("o to answer.", ConsoleColor.DarkGray);

            WriteInputAreaPrefix();

            bool? answer;
            // A null from ReadLine, as at end of input, is treated as "n", so a closed input
            // answers No instead of looping forever; text such as "maybe" yields null and repeats
            // the prompt.
            while ((answer = ToNullableBool(Console.ReadLine() ?? "n")) == null)
            {
                WriteColor("Unrecognized answer. Please try again.", ConsoleColor.Red);
                WriteInputAreaPrefix();
            }

            Console.ResetColor();

            return answer.Value;
        }

        public static void WriteColor(string text, ConsoleColor color)
        {
            Console.ForegroundColor = color;
            Console.Write(text);
            Console.ResetColor();
        }

        public static void ErrorWriteColor(string text, ConsoleColor color)
        {
            Console.ForegroundColor = color;
            Console.Error.Write(text);
            Console.ResetColor();
        }

        public static void WriteColorLn(string text, ConsoleColor color)
        {
            WriteColor(text + Environment.NewLine, color);
        }

        public static void ErrorWriteColorLn(string text, ConsoleColor color)
        {
            ErrorWriteColor(text + Environment.NewLine, color);
        }

        public static void ErrorWriteLn()
        {
            Console.Error.Write(Environment.NewLine);
        }

        /// <summary>
        /// Writes the header to stderr on a dark red background between arrow markers, e.g. "
        /// &gt;&gt;  Failed  &lt;&lt;  "; ResetColor then clears both colours.
        /// </summary>
        public static void ErrorWriteHeaderLn(string header)
        {
            if (header == null)
                throw new ArgumentNullException(nameof(header));

            Console.BackgroundColor = ConsoleColor.DarkRed;
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.Error.WriteLine($"{"  >>  "}{header}{"  <<  "}");
            Console.ResetColor();
        }

        /// <summary>
        /// ToLower makes the match case-insensitive: "Y" or "YES" gives true, "n" or "No" gives
        /// false, and any other text, including null, gives null.
        /// </summary>
        internal static bool? ToNullableBool(string answer)
            => answer?.ToLower() switch
            {
                "y" => true,
                "yes" => true,
                "n" => false,
                "no" => false,
                _ => null,
            };
    }
}
