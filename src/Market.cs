/*
 * Keeps one shared price per resource. Buy and Sell charge a country a fee that shrinks with trade
 * agreements, are limited by its trade quota and stock, and move the price with each traded unit.
 * Tick, run between trading rounds, records how far trading moved prices and pulls them back
 * toward base.
 */
using UnityEngine;

namespace WorldOfObmerex
{
    public class Market
    {
        /// <summary>
        /// trend holds the net price change caused by trading since the previous Tick.
        /// </summary>
        public float[] price = new float[ResDB.Count], trend = new float[ResDB.Count];
        public readonly float[] lastPrice = new float[ResDB.Count];
        public Market() { for (int i = 0; i < ResDB.Count; i++) { price[i] = ResDB.BasePrice[i]; lastPrice[i] = price[i]; } }

        public float Fee(World w, Country c)
        {
            float pact = w.un != null && w.un.tradePactUntil > w.month ? 0.03f : 0f;
            // Example: two trade agreements during a pact give 0.12 − 0.04 − 0.03 = 5%; the fee
            // never drops below 1%.
            return Mathf.Max(0.01f, 0.12f - 0.02f * w.diplo.TradeAgreements(c) - pact);
        }
        public float BuyPrice(World w, Country c, Res r) { return price[(int)r] * (1f + Fee(w, c)); }
        public float SellPrice(World w, Country c, Res r) { return price[(int)r] * (1f - Fee(w, c)); }

        // покупает сколько возможно и возвращает купленный объём
        public float Buy(World w, Country c, Res r, float amount)
        {
            if (!ResDB.Tradable(r)) return 0f;
            float p = BuyPrice(w, c, r);
            // The amount is limited by remaining trade quota, affordable quantity and free
            // storage; 0.01 or less counts as no trade.
            amount = Mathf.Min(amount, c.tradeCap - c.tradeUsed);
            amount = Mathf.Min(amount, c.stock[Res.Money] / p);
            amount = Mathf.Min(amount, c.storageCap - c.stock[r]);
            if (amount <= 0.01f) return 0f;
            c.stock[Res.Money] -= amount * p;
            c.stock[r] += amount;
            c.tradeUsed += amount;
            Shift(r, amount);
            return amount;
        }
        public float Sell(World w, Country c, Res r, float amount)
        {
            if (!ResDB.Tradable(r)) return 0f;
            amount = Mathf.Min(amount, c.tradeCap - c.tradeUsed);
            amount = Mathf.Min(amount, c.stock[r]);
            if (amount <= 0.01f) return 0f;
            c.stock[Res.Money] += amount * SellPrice(w, c, r);
            c.stock[r] -= amount;
            c.tradeUsed += amount;
            Shift(r, -amount);
            return amount;
        }
        void Shift(Res r, float signedAmount)
        {
            int i = (int)r;
            float b = ResDB.BasePrice[i];
            // Each unit moves price by 0.06%: buying 100 units raises it 6%. Price stays between
            // 0.3× and 4× base.
            price[i] = Mathf.Clamp(price[i] * (1f + signedAmount * 0.0006f), b * 0.3f, b * 4f);
        }
        public void Tick()
        {
            for (int i = 0; i < ResDB.Count; i++)
            {
                trend[i] = price[i] - lastPrice[i];
                // Closes 3% of the gap to base; lastPrice is saved after this step, so the next
                // trend measures only trading.
                price[i] += (ResDB.BasePrice[i] - price[i]) * 0.03f;
                lastPrice[i] = price[i];
            }
        }
    }
}
