using System;

namespace MisaDex
{
    /// <summary>
    /// A command (CmdString) that expands to other text (ActionString); stored as Al elements with
    /// C and A children.
    /// </summary>
    public class Alias
    {
        public string CmdString;
        public string ActionString;

        public override string ToString()
        {
            return "{" + CmdString + "} now aliases {" + ActionString + "}";
        }
    }
}
