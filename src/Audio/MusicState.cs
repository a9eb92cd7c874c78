namespace Melreren.Audio;

/// <summary>The adaptive music's target world. `None` keeps whichever world is playing.</summary>
public enum MusicState
{
    /// <summary>
    /// Zero, so a default-initialised value asks for no change.
    /// </summary>
    None = 0,
    /// <summary>Main menu — soft background melody over the creator surfaces.</summary>
    MainMenu = 1,
    /// <summary>Restful elegy — the explored, uncleared exploration portion of a floor.</summary>
    Exploration = 2,
    Combat = 3,
    /// <summary>Elite combat in the Hollowed Hall.</summary>
    Boss = 4,
    /// <summary>Haunting epilogue for the death, clear, abandon and glyph summaries.</summary>
    Summary = 5,
}
