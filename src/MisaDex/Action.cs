/*
 * Holds a command string paired with an action string; Check matches input only when it equals the
 * command exactly and case-sensitively, and ToString describes the pairing for display.
 */
using System;

namespace MisaDex
{
    public class Action
    {
        public string CmdString;
        public string ActionString;

        public Action()
        {
        }

        public Action(string newCmd, string newAction)
        {
            CmdString = newCmd;
            ActionString = newAction;
        }

        public bool Check(string text)
        {
            if (text == CmdString)
            {
                return true;
            }
            return false;
        }

        public override string ToString()
        {
            return "{" + CmdString + "} now triggers {" + ActionString + "}";
        }
    }
}
