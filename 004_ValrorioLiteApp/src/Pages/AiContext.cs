namespace Valrorio.Lite.App.Pages;

/// <summary>
/// What the AI Troubleshooter was last used for, so a user coming back to an open
/// panel is not asked to pick a symptom again. It is held in memory only.
/// </summary>
public sealed class AiContext
{
    /// <summary>
    /// Empty with an index of -1 means nothing has been picked yet.
    /// </summary>
    public string Gejala = string.Empty;
    public string Kondisi = string.Empty;

    // An index into a picker whose labels change with the table, so the text is what
    // is restored and these only break a tie between duplicate entries.
    public int GejalaIndex = -1;
    public int KondisiIndex = -1;
}
