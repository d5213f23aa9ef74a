namespace WorldOfObmerex
{
    /// <summary>One line of the event feed (GameManager.notes).</summary>
    public class Note
    {
        public string text;
        public int kind;      // 0 обычное, 1 хорошее, 2 плохое
        public float time;    // Time.unscaledTime, когда появилось
        public int month;
    }
}
