namespace CoSAclass
{
    /// <summary>
    /// GetData's return codes that the pages tell apart: 6 for SM/SB event lines, 1 for a line that
    /// carries nothing. Live "&lt;S&gt;" frames return 0 and refresh the page.
    /// </summary>
    public enum retOut
    {
        retOkNone = 1,
        retOkEvent = 6
    }
}
