/*
 * Reads one step of a Newick-style tree descriptor: the text from a cursor up to and including the
 * next parenthesis, comma or semicolon.
 */
using System;
using System.Text;

namespace MMLib3
{
    public struct TreeBuildInstruction
    {
        public static char NULL = '\0';
        static char[] tokens = new char[] { '(', ')', ',', ';' };
        public char Token;
        public string Name;
        public static TreeBuildInstruction NextCommand(StringBuilder descriptor, int cursorPosition)
        {
            TreeBuildInstruction command = new TreeBuildInstruction();
            int nextToken = descriptor.ToString().IndexOfAny(tokens, cursorPosition);
            if (nextToken < 0)
            {
                // When no token remains, Name is set to the whole descriptor, not to the text
                // after the cursor.
                command.Token = TreeBuildInstruction.NULL;
                command.Name = descriptor.ToString();
                return command;
            }
            command.Name = descriptor.ToString().Substring(cursorPosition, nextToken + 1 - cursorPosition);
            // Token is the character at the cursor, not the token found: at cursor 1 in "(A,B);",
            // Name is "A," and Token is 'A'.
            command.Token = descriptor.ToString().Substring(cursorPosition, 1)[0];
            return command;
        }
    }
}
