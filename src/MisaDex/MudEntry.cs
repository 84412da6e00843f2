using System;

namespace MisaDex
{
    /// <summary>
    /// A MUD's address; stored as R or M elements with H and P children.
    /// </summary>
    public class MudEntry
    {
        public string Hostname;
        public int Port;
    }
}
