/*
 * Per-difficulty tuning tables, each indexed by the same level as Names and Hints, from easy at 0
 * to impossible at 3. The economy tick scales income, industry output and science of non-player
 * countries by the matching Income, Industry and Science entries, leaving the player at base
 * rates.
 */
using UnityEngine;

namespace WorldOfObmerex
{
    public static class Difficulty
    {
        public static readonly string[] Names = new string[] { "Легко", "Нормально", "Сложно", "Невозможно" };
        public static readonly string[] Hints = new string[]
        {
            "ИИ развивается медленнее, держит небольшую армию и редко нападает.",
            "ИИ играет по тем же правилам, что и вы.",
            "ИИ богаче, быстрее развивается, держит большую армию и охотнее воюет.",
            "ИИ получает огромные бонусы, его войска сильнее ваших, соседи нападают при первой возможности."
        };
        public static readonly float[] Income = new float[] { 0.8f, 1f, 1.3f, 1.7f };
        public static readonly float[] Industry = new float[] { 0.8f, 1f, 1.25f, 1.6f };
        public static readonly float[] Science = new float[] { 0.8f, 1f, 1.25f, 1.6f };
        public static readonly float[] Army = new float[] { 0.6f, 1f, 1.5f, 2.2f };
        public static readonly float[] Combat = new float[] { 0.8f, 1f, 1.15f, 1.35f };
        public static readonly float[] Aggro = new float[] { 0.3f, 1f, 1.8f, 3f };
    }
}
