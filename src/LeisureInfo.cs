/*
 * Describes leisure venues and the upgrades that can be applied to them. LeisureUpgrade is
 * configured by chaining setters that each return the same instance, and Effects turns its nonzero
 * modifiers into a comma-separated Russian summary. LeisureInfo carries a venue's base figures
 * together with its array of upgrades.
 */
using UnityEngine;

namespace WorldOfObmerex
{
    public class LeisureUpgrade
    {
        public string name, desc;
        /// <summary>
        /// Fields left at zero are omitted from Effects; cap, quality, ticket, shop, tourism,
        /// safety, interest and traffic are displayed multiplied by 100, while happy, beds and
        /// commerce are shown as plain numbers.
        /// </summary>
        public float costK, cap, quality, ticket, shop, tourism, safety, interest, happy, beds, traffic, commerce;
        /// <summary>
        /// Stays at 1 unless From is called in the chain.
        /// </summary>
        public int minLevel = 1;
        public LeisureUpgrade Cap(float v) { cap = v; return this; }
        public LeisureUpgrade Quality(float v) { quality = v; return this; }
        public LeisureUpgrade Ticket(float v) { ticket = v; return this; }
        public LeisureUpgrade Shop(float v) { shop = v; return this; }
        public LeisureUpgrade Tourism(float v) { tourism = v; return this; }
        public LeisureUpgrade Safety(float v) { safety = v; return this; }
        public LeisureUpgrade Interest(float v) { interest = v; return this; }
        public LeisureUpgrade Happy(float v) { happy = v; return this; }
        public LeisureUpgrade Beds(float v) { beds = v; return this; }
        public LeisureUpgrade Traffic(float v) { traffic = v; return this; }
        public LeisureUpgrade Commerce(float v) { commerce = v; return this; }
        public LeisureUpgrade From(int level) { minLevel = level; return this; }
        public string Effects()
        {
            var sb = new System.Text.StringBuilder();
            // A adds a separator only after something has been written and shows a fraction as a
            // rounded percentage: cap 0.25 becomes "вместимость +25%", while -0.1 becomes " -10%"
            // because the minus sign comes from the number itself.
            void A(string t, float v) { if (v != 0) sb.Append(sb.Length > 0 ? ", " : "").Append(t).Append(v > 0 ? " +" : " ").Append(Mathf.RoundToInt(v * 100)).Append('%'); }
            A("вместимость", cap); A("качество", quality); A("билет", ticket);
            A("мол", shop); A("туризм", tourism); A("безопасность", safety); A("интерес", interest);
            // Happiness is not scaled to a percentage: 1.5 prints as "+1.5" and 2 as "+2" through
            // the 0.# format.
            if (happy != 0) sb.Append(sb.Length > 0 ? ", " : "").Append("счастье +").Append(happy.ToString("0.#"));
            if (beds != 0) sb.Append(sb.Length > 0 ? ", " : "").Append("места для туристов +").Append(Mathf.RoundToInt(beds));
            // Traffic gets a fixed minus sign, so a value of 0.2 reads as a 20% reduction.
            if (traffic != 0) sb.Append(sb.Length > 0 ? ", " : "").Append("пробки −").Append(Mathf.RoundToInt(traffic * 100)).Append('%');
            if (commerce != 0) sb.Append(sb.Length > 0 ? ", " : "").Append("доход местного бизнеса +").Append(Mathf.RoundToInt(commerce));
            return sb.ToString();
        }
    }

    public class LeisureInfo
    {
        public int capacity, season, minCity;
        public float ticket, shop, interest, tourism, beds;
        public bool hotel, risky;
        public float safety = 0.7f;
        /// <summary>
        /// Starts as an empty array rather than null, so a venue without upgrades can be iterated
        /// directly.
        /// </summary>
        public LeisureUpgrade[] ups = new LeisureUpgrade[0];
    }
}
