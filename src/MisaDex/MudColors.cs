using System;

namespace MisaDex
{
    /// <summary>
    /// Indexes Settings.ColorPrefs; each name is also the colour's element name in
    /// MisaDexSettings.xml.
    /// </summary>
    public enum MudColors
    {
        Background,
        Text,
        Input,
        SystemMessage
    }
}
