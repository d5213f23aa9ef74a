/*
 * Keeps the relations between every pair of countries in n×n matrices indexed by country id, plus
 * per-tile arrays for pre-war ownership and demilitarized zones, and lists of pending offers and
 * running treaties. The matrices hold relation scores, war, trade, alliance, map adjacency, war
 * length and truce. The player-facing Propose*, Gift and PlayerDeclareWar methods check their
 * conditions first and return a refusal string, changing state only when they succeed. Tick treats
 * each call as one month: it rebuilds adjacency, drops expired offers, pays, settles or breaks
 * treaties, counts down zones and truces, ages wars and drifts relations. It also lets AI pairs
 * settle wars through PeaceLogic and ApplyPeace. Pair values are always written for both index
 * orders, so either order reads the same value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex
{
    /// <summary>
    /// Every matrix is sized from the country count at construction, so each country id used here
    /// must be below n.
    /// </summary>
    public class Diplomacy
    {
        public readonly World w;
        public readonly int n;
        /// <summary>
        /// Relation score per pair, kept within -100..100 by AddRel and Tick; it starts random in
        /// -15..25 because the upper bound of Next is exclusive.
        /// </summary>
        public float[,] rel;
        /// <summary>
        /// War, trade and alliance flags are kept symmetric by Set; adj is wiped and rebuilt from
        /// the map on every Tick.
        /// </summary>
        public bool[,] war, trade, ally, adj;
        /// <summary>
        /// warMonths counts months of the current war and is reset to 0 by StartWar; truce holds
        /// the months left, and PlayerDeclareWar refuses while it is above zero.
        /// </summary>
        public int[,] warMonths, truce;
        /// <summary>
        /// Written only by NoteCapture on a tile's first capture, and reset to −2 by ApplyPeace.
        /// </summary>
        public int[] preWar;   // владелец до войны (для разделения территории) или −2
        /// <summary>
        /// ApplyPeace sets a zone tile to 120, which is ten years of Tick calls.
        /// </summary>
        public short[] dmz;  // демилитаризованная зона: убывает на 1 в месяц, >0 — зона действует
        /// <summary>
        /// Number of tiles whose dmz entry is still positive, so Tick can skip the full scan when
        /// no zone is active.
        /// </summary>
        public int dmzTiles;
        /// <summary>
        /// Offers that are waiting for a player's answer; Tick removes them at expiry or when the
        /// sender is dead.
        /// </summary>
        public List<Offer> offers = new List<Offer>();
        /// <summary>
        /// Running treaties: money deals, goods deals, reparations and trade limits, all of which
        /// Tick processes.
        /// </summary>
        public List<Treaty> treaties = new List<Treaty>();

        /// <summary>
        /// Fills only the pairs with a &lt; b and mirrors them, so the diagonal of rel stays 0.
        /// </summary>
        public Diplomacy(World world)
        {
            w = world;
            n = w.countries.Count;
            rel = new float[n,n]; war = new bool[n,n]; trade = new bool[n,n]; ally = new bool[n,n];
            adj = new bool[n,n]; warMonths = new int[n,n]; truce = new int[n,n];
            for (int a = 0; a < n; a++)
                for (int b = a + 1; b < n; b++) rel[a, b] = rel[b, a] = w.rnd.Next(-15, 26);
            // The per-tile arrays use the same flat index as map.owner, which ApplyPeace splits
            // back into coordinates with i % W and i / W.
            int tiles = w.map.W * w.map.H;
            preWar = new int[tiles]; dmz = new short[tiles];
            for (int i = 0; i < tiles; i++) preWar[i] = -2;
        }

        public float Rel(Country a, Country b) { return rel[a.id, b.id]; }
        public bool AtWar(Country a, Country b) { return war[a.id, b.id]; }
        public bool HasTrade(Country a, Country b) { return trade[a.id, b.id]; }
        public bool Allied(Country a, Country b) { return ally[a.id, b.id]; }
        public bool Neighbors(Country a, Country b) { return adj[a.id, b.id]; }
        /// <summary>
        /// Scans a's row of the war matrix and stops at the first war it finds.
        /// </summary>
        public bool AtWarAny(Country a)
        { for (int k = 0; k < n; k++) if (war[a.id, k]) return true; return false; }

        /// <summary>
        /// Counts the partners with which c has its trade flag set.
        /// </summary>
        public int TradeAgreements(Country c)
        {
            int count = 0;
            for (int k = 0; k < n; k++) if (trade[c.id, k]) count++;
            return count;
        }

        // Действует ли у страны договор, ограничивающий торговлю (условие мира).
        public bool TradeLimited(Country c)
        {
            // Linear scan: only treaties in which c is the payer limit c's trade, not those in
            // which it receives.
            foreach (Treaty t in treaties) if (t.tradeLimit && t.payer == c) return true;
            return false;
        }

        /// <summary>
        /// Writes the clamped sum to both orders; for example 95 + 12 gives 100, and -90 - 15 gives
        /// -100.
        /// </summary>
        public void AddRel(Country a, Country b, float d)
        {
            float v = Mathf.Clamp(rel[a.id, b.id] + d, -100, 100);
            rel[a.id, b.id] = rel[b.id, a.id] = v;
        }

        /// <summary>
        /// Writes both orders, which is what keeps war, trade and ally symmetric.
        /// </summary>
        void Set(bool[,] m, Country a, Country b, bool v) { m[a.id, b.id] = v; m[b.id, a.id] = v; }

        /// <summary>
        /// Opens a war between a and b, then pulls b's allies into war against a and sends the
        /// notices.
        /// </summary>
        public void DeclareWar(Country a, Country b)
        {
            // Self-war, an existing war or a dead side makes the call do nothing, so repeated
            // calls are harmless.
            if (a == b || war[a.id, b.id] || !a.alive || !b.alive) return;
            StartWar(a, b);
            if (w.un != null) w.un.NoteAggression(w, a, b);
            // Priority 2 is used when the player is on either side, otherwise 0.
            w.Notify(null, a.name + " объявила войну: " + b.name, a.isPlayer || b.isPlayer ? 2 : 0);
            // союзники b ввязываются
            foreach (Country c in w.countries)
                if (c != a && c != b && c.alive && ally[b.id, c.id] && !war[a.id, c.id])
                {
                    // Only allies of b join. StartWar is called directly here, so the allies of c
                    // are not drawn in and the UN hook is not called for them.
                    StartWar(a, c);
                    w.Notify(null, c.name + " вступает в войну на стороне союзника: " + b.name, a.isPlayer || c.isPlayer ? 2 : 0);
                }
            // Flags the map texture for refresh.
            w.textureDirty = true;
        }

        /// <summary>
        /// Breaks trade and alliance, sets relations to -80 and removes every offer and treaty
        /// between the pair in either direction. It does not notify anyone.
        /// </summary>
        void StartWar(Country a, Country b)
        {
            Set(war, a, b, true);
            Set(trade, a, b, false);
            Set(ally, a, b, false);
            warMonths[a.id, b.id] = warMonths[b.id, a.id] = 0;
            rel[a.id, b.id] = rel[b.id, a.id] = -80;
            // To(o) maps an offer whose target is null to the player, so player-bound offers match
            // as well.
            offers.RemoveAll(o => (o.from == a && To(o) == b) || (o.from == b && To(o) == a));
            treaties.RemoveAll(t => (t.payer == a && t.receiver == b) || (t.payer == b && t.receiver == a));
        }

        // учёт довоенного владельца для условий «раздел»
        public void NoteCapture(int tile, int oldOwner) { if (preWar[tile] == -2) preWar[tile] = oldOwner; }

        /// <summary>
        /// Counts the tiles a holds whose recorded pre-war owner is b. preWar is kept per tile, not
        /// per war, and only ApplyPeace clears it.
        /// </summary>
        public int Occupied(Country a, Country b) // плиток a, отнятых у b в текущую войну
        {
            int count = 0;
            int[] owner = w.map.owner;
            for (int i = 0; i < owner.Length; i++) if (owner[i] == a.id && preWar[i] == b.id) count++;
            return count;
        }

        public float WarScore(Country a, Country b) // >0 выгодно a
        {
            // Example: gains 20, losses 5 and b.tiles 100 give terr 15/120×150 = 18.75. Powers 95
            // and 45 give ln(100/50)×25 ≈ 17.3. Exhaustion of 10 for a and 30 for b gives 16, for
            // a total of about 52.
            float gains = Occupied(a, b), losses = Occupied(b, a);
            // The divisor never drops below 50, so a few tiles taken from a tiny country cannot
            // swing the score to the cap.
            float terr = (gains - losses) / Mathf.Max(50f, b.tiles + gains) * 150f;
            float mil = Mathf.Log((a.militaryPower + 5f) / (b.militaryPower + 5f)) * 25f;
            float exh = (b.warExhaustion - a.warExhaustion) * 0.8f;
            return Mathf.Clamp(terr + mil + exh, -100f, 100f);
        }

        /// <summary>
        /// Base -15 for kind 0 and -20 for kind 1, so the proposer may even be slightly behind. Any
        /// other kind needs 10 plus up to 80 scaled by occupation: with 30 tiles occupied and
        /// b.tiles 70 it needs 10 + 80×30/100 = 34.
        /// </summary>
        public float RequiredScore(Country a, Country b, PeaceTerms t) // сколько нужно, чтобы ИИ принял условия
        {
            float r = t.kind == 0 ? -15f : t.kind == 1 ? -20f
                : 10f + 80f * Occupied(a, b) / Mathf.Max(50f, b.tiles + Occupied(a, b));
            // Each extra term raises the bar: zone 15, reparations 20, trade limit 15, alliance
            // 30.
            if (t.dmz) r += 15;
            if (t.reparations) r += 20;
            if (t.tradeLimit) r += 15;
            if (t.alliance) r += 30;
            // Each point of b's exhaustion above 20 lowers the bar by 0.6, so 40 exhaustion
            // removes 12.
            r -= Mathf.Max(0f, b.warExhaustion - 20f) * 0.6f;
            return r;
        }

        public bool WouldAccept(Country a, Country b, PeaceTerms t)
        {
            // Any war younger than three months is refused, whatever the score.
            if (warMonths[a.id, b.id] < 3) return false;
            return WarScore(a, b) >= RequiredScore(a, b, t);
        }

        // Предложение мира от игрока к ИИ. Возвращает причину отказа (или null, если договор подписан).
        public string ProposePeace(Country p, Country ai, PeaceTerms t)
        {
            // These checks come before WouldAccept so the player gets a specific message; the
            // month check is repeated inside WouldAccept.
            if (!war[p.id, ai.id]) return "Мы не воюем";
            if (warMonths[p.id, ai.id] < 3) return ai.name + " пока не готова к переговорам";
            if (!WouldAccept(p, ai, t))
                return ai.name + " отвергает условия (счёт войны " + Mathf.RoundToInt(WarScore(p, ai))
                     + ", нужно " + Mathf.RoundToInt(RequiredScore(p, ai, t)) + ")";
            ApplyPeace(p, ai, t);
            return "Договор подписан: " + PeaceTerms.KindNames[t.kind];
        }

        /// <summary>
        /// Ends the war between a and b and applies the terms. It returns at once if they are not
        /// at war, so a second call for the same pair does nothing.
        /// </summary>
        public void ApplyPeace(Country a, Country b, PeaceTerms t)
        {
            if (!war[a.id, b.id]) return;
            MapData m = w.map;
            int tiles = m.owner.Length;
            // For kind 1, each tile one side took from the other goes back to its pre-war owner,
            // as long as that owner is alive. For the other kinds the occupied tiles stay where
            // they are.
            if (t.kind == 1) // раздел: каждый оставляет занятое им
                for (int i = 0; i < tiles; i++)
                {
                    int o = m.owner[i];
                    // The flat index is split into coordinates: with W = 200, index 405 is x 5, y
                    // 2.
                    if (o == a.id && preWar[i] == b.id && b.alive) w.TransferTile(i % m.W, i / m.W, b);
                    else if (o == b.id && preWar[i] == a.id && a.alive) w.TransferTile(i % m.W, i / m.W, a);
                }
            // Clears the pre-war marks for tiles taken between this pair and for tiles that are
            // back with their pre-war owner. Captures from other wars keep their marks.
            for (int i = 0; i < tiles; i++)
            {
                int o = m.owner[i];
                // && binds tighter than ||, so this reads as three separate alternatives.
                if (o == a.id && preWar[i] == b.id || o == b.id && preWar[i] == a.id || preWar[i] == o)
                    preWar[i] = -2;
            }
            Set(war, a, b, false);
            // Kind 0 gives a 24-month truce and every other kind 60.
            truce[a.id, b.id] = truce[b.id, a.id] = t.kind == 0 ? 24 : 60;
            rel[a.id, b.id] = rel[b.id, a.id] = t.kind == 0 ? -40 : -25;
            // Only kind 2 offers are dropped here; these are the peace requests that PeaceLogic
            // sends through AddOffer.
            offers.RemoveAll(o => o.kind == 2 && ((o.from == a && To(o) == b) || (o.from == b && To(o) == a)));
            // Marks every land tile of b that lies within four tiles in both x and y of a tile a
            // owns. This is a 9×9 window scan over the whole map.
            if (t.dmz && a.alive && b.alive) // демилитаризованная зона: граница b с a, 10 лет
                for (int y = 0; y < m.H; y++)
                    for (int x = 0; x < m.W; x++)
                    {
                        int i = m.Idx(x, y);
                        if (m.owner[i] != b.id || m.IsWater(x, y)) continue;
                        bool bord = false;
                        for (int dy = -4; dy <= 4 && !bord; dy++)
                            for (int dx = -4; dx <= 4; dx++)
                                if (m.In(x + dx, y + dy) && m.owner[m.Idx(x + dx, y + dy)] == a.id) { bord = true; break; }
                        if (bord)
                        {
                            // Increments the counter only for tiles that were not already in a
                            // zone, so dmzTiles stays equal to the number of positive entries.
                            if (dmz[i] == 0) dmzTiles++;
                            dmz[i] = 120;
                        }
                    }
            if (t.reparations && b.alive)
                treaties.Add(new Treaty { payer = b, receiver = a, monthly = Mathf.Max(20, b.taxIncome * 0.15f), months = 120 });
            if (t.tradeLimit && b.alive)
                treaties.Add(new Treaty { payer = b, receiver = a, monthly = 0, months = 120, tradeLimit = true });
            // The alliance replaces the -25 or -40 set above with +30.
            if (t.alliance && a.alive && b.alive) { Set(ally, a, b, true); rel[a.id, b.id] = rel[b.id, a.id] = 30; }
            string terms = a.name + " и " + b.name + ": " + PeaceTerms.KindNames[t.kind].ToLower();
            if (t.dmz) terms += ", демилитаризованная зона";
            if (t.reparations) terms += ", репарации";
            if (t.tradeLimit) terms += ", экономические ограничения";
            if (t.alliance) terms += ", союз";
            w.Notify(null, terms, a.isPlayer || b.isPlayer ? 1 : 0);
            w.textureDirty = true;
        }

        /// <summary>
        /// Peace of kind 2 with no extras. It skips the month and score checks of WouldAccept.
        /// </summary>
        public void MakePeace(Country a, Country b) { ApplyPeace(a, b, new PeaceTerms { kind = 2 }); }

        /// <summary>
        /// Ends the war with a 36-month truce but leaves territory, preWar marks and relations
        /// untouched.
        /// </summary>
        public void ForcePeace(Country a, Country b) // принуждение к миру
        {
            Set(war, a, b, false);
            truce[a.id, b.id] = truce[b.id, a.id] = 36;
            offers.RemoveAll(o => o.kind == 2 && ((o.from == a && To(o) == b) || (o.from == b && To(o) == a)));
        }

        /// <summary>
        /// Opens trade when relations are at least 5 and adds +5. It does not check or create any
        /// treaty.
        /// </summary>
        public string ProposeTrade(Country p, Country ai)
        {
            if (war[p.id, ai.id]) return "Мы воюем";
            if (trade[p.id, ai.id]) return "Договор уже действует";
            if (rel[p.id, ai.id] < 5) return ai.name + " отклоняет предложение (нужны отношения от +5)";
            Set(trade, p, ai, true);
            AddRel(p, ai, 5);
            return "Торговый договор заключён: " + ai.name;
        }

        /// <summary>
        /// Whole years get the Russian year word by count: 12 gives "1 год", 24 gives "2 года", 60
        /// gives "5 лет", 132 gives "11 лет". Any other count, such as 18, gives "18 мес.".
        /// </summary>
        public static string TermName(int months)
        {
            return months % 12 == 0
                ? (months / 12).ToString() + (months / 12 % 10 == 1 && months / 12 != 11 ? " год" :
                    months / 12 % 10 >= 2 && months / 12 % 10 <= 4 && (months / 12 < 10 || months / 12 > 20) ? " года" : " лет")
                : months.ToString() + " мес.";
        }

        // Активный платный (денежный) торговый договор между a и b (с любой стороны).
        public Treaty Deal(Country a, Country b)
        {
            // Returns the first money deal between the pair in either direction; goods deals are
            // skipped.
            foreach (Treaty t in treaties) if (t.deal && !t.IsGoods) if ((t.payer == a && t.receiver == b) || (t.payer == b && t.receiver == a)) return t;
            return null;
        }

        /// <summary>
        /// Unlike Deal, this includes goods deals and returns all of them.
        /// </summary>
        public List<Treaty> Deals(Country a, Country b)
        {
            List<Treaty> l = new List<Treaty>();
            foreach (Treaty t in treaties) if (t.deal && ((t.payer == a && t.receiver == b) || (t.payer == b && t.receiver == a))) l.Add(t);
            return l;
        }

        /// <summary>
        /// Tells callers whether the trade flag should survive after one deal of a pair ends.
        /// </summary>
        bool AnyDeal(Country a, Country b)
        { foreach (Treaty t in treaties) if (t.deal && ((t.payer == a && t.receiver == b) || (t.payer == b && t.receiver == a))) return true; return false; }

        /// <summary>
        /// Current market price of the good times the amount.
        /// </summary>
        public float MarketValue(Res r, float amount) { return w.market.price[(int)r] * amount; }

        // сколько страна может продать на рынок, избыток × 0.9 + запас/36
        public static float Spare(Country c, Res r) { return Mathf.Max(0f, c.prod[(int)r] - c.cons[(int)r]) * 0.9f + Mathf.Max(0f, c.stock[r]) / 36f; }

        /// <summary>
        /// A country needs r when consumption beats production by more than 0.01, or when its stock
        /// is below 15% of storage capacity.
        /// </summary>
        public static bool Needs(Country c, Res r) { return c.cons[(int)r] > c.prod[(int)r] + 0.01f || c.stock[r] < c.storageCap * 0.15f; }

        // Причина, по которой ИИ не сделает запрошенного (null — сделает).
        // aiBuys: ИИ платит monthly за amount товара r; иначе ИИ поставляет amount товара за monthly.
        public string GoodsRefusal(Country ai, Country other, Res r, float amount, float monthly, bool aiBuys)
        {
            // The general checks come first; the branch below then tests the buying or the selling
            // side.
            if (war[ai.id, other.id]) return "Мы воюем";
            if (amount <= 0) return "Укажите количество товара";
            if (monthly < 0) return "Цена не может быть отрицательной";
            if (Rel(ai, other) < -40) return ai.name + " не желает иметь с вами дел (отношения ниже −40)";
            int dup = 0;
            // Any goods treaty for the same good between the pair, in either direction, blocks a
            // second one.
            foreach (Treaty t in treaties) if (t.IsGoods && t.goods == r && ((t.payer == ai && t.receiver == other) || (t.payer == other && t.receiver == ai))) dup++;
            if (dup > 0) return "Договор на поставки этого товара уже действует";
            float val = MarketValue(r, amount);
            // Relations are clamped to -40..100 and scaled to -0.4..1; the price formulas use only
            // the positive part.
            float rf = Mathf.Clamp(Rel(ai, other), -40, 100) / 100f;
            if (aiBuys)
            {
                if (ai.stock[r] > ai.storageCap * 0.7f) return ai.name + " отказывается: её склады этим товаром и так полны";
                // Example: market value 100, relations 50 and the AI needing the good give 100 ×
                // (1.05 + 0.075 + 0.2) = 132.5.
                float maxPrice = val * (1.05f + 0.15f * Mathf.Max(0, rf) + (Needs(ai, r) ? 0.2f : 0f));
                if (monthly > maxPrice) return ai.name + " отказывается: готова платить не больше ~" + Mathf.FloorToInt(maxPrice).ToString()
                    + " в месяц (рыночная цена " + Mathf.RoundToInt(val).ToString() + ")";
                // The buyer can afford half its income plus 1/40 of its cash, and must also hold
                // cash for three payments.
                float afford = Income(ai) * 0.5f + ai.stock[Res.Money] / 40f;
                if (monthly > afford || ai.stock[Res.Money] < monthly * 3)
                    return ai.name + " отказывается: ей не по карману больше ~" + Mathf.FloorToInt(Mathf.Min(afford, ai.stock[Res.Money] / 3)).ToString() + " в месяц";
                return null;
            }
            // The AI will not promise more than Spare reports for the good.
            float spare = Spare(ai, r);
            if (amount > spare) return ai.name + " отказывается: может поставлять не больше ~" + Mathf.FloorToInt(spare).ToString() + " в месяц";
            // Example: value 100, relations 50 and no own need give 100 × (0.95 - 0.05) = 90. The
            // AI needing the good itself adds 25%.
            float minPrice = val * (0.95f - 0.1f * Mathf.Max(0, rf) + (Needs(ai, r) ? 0.25f : 0f));
            if (monthly < minPrice) return ai.name + " отказывается: хочет не меньше ~" + Mathf.CeilToInt(minPrice).ToString()
                + " в месяц (рыночная цена " + Mathf.RoundToInt(val).ToString() + ")";
            return null;
        }

        /// <summary>
        /// The player selling means the AI buys, which is why playerSells is passed as aiBuys.
        /// Buyer and seller are assigned to match.
        /// </summary>
        public string ProposeGoods(Country p, Country ai, Res r, float amount, float monthly, bool playerSells, int months)
        {
            string refusal = GoodsRefusal(ai, p, r, amount, monthly, playerSells);
            if (refusal != null) return refusal;
            // The player must hold at least half a month's amount when selling, or cash for the
            // first payment when buying.
            if (playerSells && p.stock[r] < amount * 0.5f) return "У вас нет столько товара: " + ResDB.Name(r).ToLower();
            if (!playerSells && p.stock[Res.Money] < monthly) return "Не хватает денег даже на первый платёж";
            StartGoods(playerSells ? ai : p, playerSells ? p : ai, r, amount, monthly, months);
            return ai.name + " соглашается: " + (playerSells ? "вы поставляете " : "вам поставляют ") + ResDB.Name(r).ToLower()
                 + " " + Mathf.RoundToInt(amount).ToString() + " в месяц за " + Mathf.RoundToInt(monthly).ToString()
                 + " в месяц, срок " + TermName(months);
        }

        /// <summary>
        /// The buyer is the payer and the seller the receiver; Tick later moves goods from receiver
        /// to payer.
        /// </summary>
        public void StartGoods(Country buyer, Country seller, Res r, float amount, float monthly, int months)
        {
            treaties.Add(new Treaty { payer = buyer, receiver = seller, monthly = monthly, months = months, deal = true, goods = r, goodsAmount = amount });
            Set(trade, buyer, seller, true);
            AddRel(buyer, seller, 5);
            if (buyer.isPlayer || seller.isPlayer)
                NotifyPair(buyer, seller, "Договор о поставках: " + seller.name + " поставляет " + buyer.name + " " + ResDB.Name(r).ToLower()
                    + " " + Mathf.RoundToInt(amount).ToString() + " в месяц за " + Mathf.RoundToInt(monthly).ToString() + " в месяц (" + TermName(months) + ")", 1);
        }

        // Досрочное расторжение платного договора (p — одна из сторон).
        public string CancelTreaty(Country p, Treaty t)
        {
            // Returns a message and never throws, even for a null or already removed treaty.
            if (t == null || !treaties.Contains(t)) return "Договора нет";
            Country other = t.payer == p ? t.receiver : t.payer;
            treaties.Remove(t);
            if (!AnyDeal(p, other)) Set(trade, p, other, false);
            // The supplier of a goods treaty, or the payer of any other treaty, takes -15; the
            // other side takes -3.
            bool bad = t.IsGoods ? t.receiver == p : t.payer == p; // расторгает поставщик товара или плательщик
            AddRel(p, other, bad ? -15 : -3);
            return "Договор с " + other.name + " расторгнут" + (bad ? " (−15 к отношениям)" : "");
        }

        /// <summary>
        /// Income never counts below 50, which keeps the affordability formulas positive.
        /// </summary>
        public static float Income(Country c) { return Mathf.Max(50f, c.taxIncome + c.commerceIncome + c.tourismIncome); }

        // Максимум ежемесячно, который ai согласится платить контрагенту. 0 — не согласится никогда.
        public float MaxPay(Country ai, Country other)
        {
            float r = Rel(ai, other);
            if (r < -10) return 0;
            // The share grows from 3% at relations -10 to 20% at relations 100. At relations 45 it
            // is 0.03 + 0.5×0.17 = 0.115, and it is multiplied by 1.3 for a much larger partner
            // and again by 1.3 for an ally.
            float share = 0.03f + Mathf.Clamp01((r + 10) / 110f) * 0.17f;
            if (other.population > ai.population * 1.3f) share *= 1.3f;
            if (Allied(ai, other)) share *= 1.3f;
            float limit = Income(ai) * share;
            // Also capped by 60% of last month's positive balance plus 1/120 of cash, so an AI
            // running a deficit offers little.
            limit = Mathf.Min(limit, Mathf.Max(0f, ai.lastBalance) * 0.6f + ai.stock[Res.Money] / 120f);
            return Mathf.Max(0f, limit);
        }


        // Причина отказа ИИ принять договор (null — примет).
        public string DealRefusal(Country ai, Country other, float monthly, bool aiPays)
        {
            if (war[ai.id, other.id]) return "Мы воюем";
            // Only one money deal per pair can run at a time.
            if (Deal(ai, other) != null) return "Платный договор уже действует";
            float r = Rel(ai, other);
            // When the AI is the one receiving money, only the relation floor of -40 applies.
            if (!aiPays)
            {
                if (r < -40) return ai.name + " не желает иметь с вами дел (отношения ниже −40)";
                return null;
            }
            float maxPay = MaxPay(ai, other);
            if (monthly > maxPay) return ai.name + " отказывается: готова платить не больше ~" + Mathf.FloorToInt(maxPay).ToString() + " в месяц";
            return null;
        }

        public string ProposeDeal(Country p, Country ai, float monthly, bool playerPays, int months)
        {
            // The player paying means the AI does not pay, hence the negation.
            string refusal = DealRefusal(ai, p, monthly, !playerPays);
            if (refusal != null) return refusal;
            if (playerPays && p.stock[Res.Money] < monthly) return "Не хватает денег даже на первый платёж";
            StartDeal(playerPays ? p : ai, playerPays ? ai : p, monthly, months);
            return ai.name + " соглашается: " + (playerPays ? "вы платите " : "она платит вам ") + Mathf.RoundToInt(monthly).ToString()
                 + " в месяц, срок " + TermName(months);
        }

        /// <summary>
        /// Gives +8 relations, more than a goods deal.
        /// </summary>
        public void StartDeal(Country payer, Country receiver, float monthly, int months)
        {
            treaties.Add(new Treaty { payer = payer, receiver = receiver, monthly = monthly, months = months, deal = true });
            Set(trade, payer, receiver, true);
            AddRel(payer, receiver, 8);
            // Removes pending plain deal offers from either party to anyone. Goods offers are
            // kept.
            offers.RemoveAll(o => o.kind == 3 && o.goodsAmount <= 0 && (o.from == payer || o.from == receiver)); // обычное предложение договора
            if (payer.isPlayer || receiver.isPlayer)
                NotifyPair(payer, receiver, "Заключён платный торговый договор: " + payer.name + " платит " + receiver.name + " "
                    + Mathf.RoundToInt(monthly).ToString() + " в месяц (" + TermName(months) + ")", 1);
        }

        /// <summary>
        /// Cancels the money deal between p and other. The payer walking away costs -15 relations
        /// and the receiver -3.
        /// </summary>
        public string CancelDeal(Country p, Country other)
        {
            Treaty t = Deal(p, other);
            if (t == null) return "Платного договора нет";
            treaties.Remove(t);
            if (!AnyDeal(p, other)) Set(trade, p, other, false);
            if (t.payer == p)
            {
                AddRel(p, other, -15);
                return "Договор расторгнут. " + other.name + " недовольна (−15 к отношениям)";
            }
            AddRel(p, other, -3);
            return "Договор расторгнут: " + other.name + " больше не платит вам";
        }

        /// <summary>
        /// Adds the full monthly amount of every paying treaty; goods treaties count at full value
        /// even when Tick pays only part of it.
        /// </summary>
        public float TreatyNet(Country c) // денежный баланс договоров c (положительно — получает)
        {
            float s = 0;
            foreach (Treaty t in treaties)
            {
                if (t.monthly <= 0) continue; // договоры без платежа не учитываются
                if (t.receiver == c) s += t.monthly;
                if (t.payer == c) s -= t.monthly;
            }
            return s;
        }

        // ИИ пробует предложить игроку договор о поставках товара (true — предложение сделано)
        bool AIGoodsOffer(Country ai, Country p, int months)
        {
            // Goods are scanned from a random start so the offers do not always favour the same
            // good; ResDB.Count is the number of goods checked.
            int off = w.rnd.Next(ResDB.Count);
            // Starting at off and wrapping around: with ResDB.Count 10 and off 7 the order is 7,
            // 8, 9, 0 … 6.
            for (int k = 0; k < ResDB.Count; k++)
            {
                Res r = (Res)((off + k) % ResDB.Count);
                if (!ResDB.Tradable(r) || w.market.price[(int)r] <= 0) continue;
                bool busy = false;
                // Skips any good already covered by a goods treaty between ai and p in either
                // direction.
                foreach (Treaty t in treaties) if (t.IsGoods && t.goods == r && (t.payer == ai || t.receiver == ai) && (t.payer == p || t.receiver == p)) busy = true;
                if (busy) continue;
                float netAI = ai.prod[(int)r] - ai.cons[(int)r], toP = Spare(p, r), toAI = Spare(ai, r);
                // The AI buys when it needs the good, produces less than it uses and the player
                // can spare more than 1. Otherwise it sells when it can spare more than 2 and the
                // player needs the good.
                bool aiBuys = Needs(ai, r) && netAI < 0 && toP > 1f;
                bool aiSells = !aiBuys && toAI > 2f && Needs(p, r);
                if (!aiBuys && !aiSells) continue;
                // A purchase covers the deficit × 1.2 + 1, capped by the player's spare. A sale
                // offers 70% of the AI's spare, capped by the player's deficit plus 2.
                float amount = aiBuys ? Mathf.Min(-netAI * 1.2f + 1f, toP) : Mathf.Min(toAI * 0.7f, p.cons[(int)r] - p.prod[(int)r] + 2f);
                // Rounds to a multiple of 5, at least 5: 12.4 becomes 10 and 1.2 becomes 5. The
                // two checks below drop the good if this rounding exceeds what is available.
                amount = Mathf.Max(5f, Mathf.Round(amount / 5f) * 5f);
                if (aiBuys && amount > toP) continue;
                if (!aiBuys && amount > toAI) continue;
                // Market value with a 5% premium when the AI buys, rounded to 5, at least 5: a
                // value of 123 gives 129.15, which becomes 130.
                float monthly = Mathf.Max(5f, Mathf.Round(MarketValue(r, amount) * (aiBuys ? 1.05f : 1f) / 5f) * 5f);
                // Only purchases are tested against the AI's own refusal rules.
                if (aiBuys && GoodsRefusal(ai, p, r, amount, monthly, true) != null) continue;
                // Goods offers expire after six months.
                Offer of = new Offer
                {
                    from = ai, to = p, kind = 3, expires = w.month + 6,
                    monthly = monthly, fromPays = aiBuys, months = months, goods = r, goodsAmount = amount
                };
                offers.Add(of);
                w.Notify(p, ai.name + " " + of.Text + " (см. «Дипломатия»)", 0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Offers the player a goods deal or a money deal, at most one pending deal offer at a time
        /// and only in peace with non-negative relations.
        /// </summary>
        public void AIDealOffer(Country ai, Country p)
        {
            if (war[ai.id, p.id]) return;
            foreach (Offer o in offers) if (o.from == ai && o.kind == 3 && To(o) == p) return; // не спамить
            float r = Rel(ai, p);
            if (r < 0) return;
            // The term is picked from DealTerms: 5, 10 or 20 years.
            int months = DealTerms[w.rnd.Next(DealTerms.Length)];
            // A goods offer is tried first with 60% probability. If none fits, the money deal path
            // runs only when no money deal exists yet.
            if (w.rnd.NextDouble() < 0.6 && AIGoodsOffer(ai, p, months)) return;
            if (Deal(ai, p) != null) return;
            // The AI offers to pay a partner that is over 20% more populous or allied, or, with
            // relations above 40, in half the cases.
            bool aiPays = p.population > ai.population * 1.2f || Allied(ai, p) || (r > 40 && w.rnd.NextDouble() < 0.5);
            float monthly;
            if (aiPays)
            {
                // Offers 60–90% of MaxPay and gives up if that is below 5.
                monthly = MaxPay(ai, p) * (0.6f + (float)w.rnd.NextDouble() * 0.3f);
                if (monthly < 5) return;
            }
            else
            {
                // Otherwise it asks 2–5% of the larger of the player's income and cash/60, raised
                // by half when the AI's military is over 1.5 times the player's.
                monthly = Mathf.Max(Income(p), p.stock[Res.Money] / 60f) * (0.02f + (float)w.rnd.NextDouble() * 0.03f)
                    * (ai.militaryPower > p.militaryPower * 1.5f ? 1.5f : 1f); // слабый выдержит больше
            }
            // Rounded to a multiple of 5, at least 10: 37.2 becomes 35.
            monthly = Mathf.Max(10f, Mathf.Round(monthly / 5f) * 5f);
            Offer offer = new Offer { from = ai, to = p, kind = 3, expires = w.month + 6, monthly = monthly, fromPays = aiPays, months = months };
            offers.Add(offer);
            w.Notify(p, ai.name + " " + offer.Text + " (см. «Дипломатия»)", 0);
        }

        /// <summary>
        /// Needs relations of at least 55 and leaves relations unchanged.
        /// </summary>
        public string ProposeAlliance(Country p, Country ai)
        {
            if (war[p.id, ai.id]) return "Мы воюем";
            if (ally[p.id, ai.id]) return "Союз уже заключён";
            if (rel[p.id, ai.id] < 55) return ai.name + " не готова к союзу (нужны отношения от +55)";
            Set(ally, p, ai, true);
            return "Заключён союз: " + ai.name;
        }

        /// <summary>
        /// Moves the money directly and gives +12 relations whatever the amount.
        /// </summary>
        public string Gift(Country p, Country ai, float amount)
        {
            if (war[p.id, ai.id]) return "Мы воюем";
            if (p.stock[Res.Money] < amount) return "Не хватает денег";
            p.stock[Res.Money] -= amount;
            ai.stock[Res.Money] += amount;
            AddRel(p, ai, 12);
            return "Подарок принят, отношения улучшились";
        }

        /// <summary>
        /// An active truce blocks the declaration. Afterwards every other living country's relation
        /// with the player drops by 8.
        /// </summary>
        public string PlayerDeclareWar(Country p, Country ai)
        {
            if (war[p.id, ai.id]) return "Война уже идёт";
            if (truce[p.id, ai.id] > 0) return "Действует перемирие (ещё " + truce[p.id, ai.id] + " мес.)";
            DeclareWar(p, ai);
            foreach (Country c in w.countries)
                if (c != p && c != ai && c.alive) AddRel(p, c, -8);
            return "Война объявлена";
        }

        /// <summary>
        /// A null target stands for the player.
        /// </summary>
        public Country To(Offer o) { return o.to ?? w.player; }

        /// <summary>
        /// Notifies each player side once, even when both arguments are the same country.
        /// </summary>
        void NotifyPair(Country a, Country b, string msg, int kind)
        {
            if (a.isPlayer) w.Notify(a, msg, kind);
            if (b.isPlayer && b != a) w.Notify(b, msg, kind);
        }

        /// <summary>
        /// Only players receive offers, with one pending offer per sender, kind and target. These
        /// offers last 12 months.
        /// </summary>
        public void AddOffer(Country from, int kind, Country to, PeaceTerms terms = null)
        {
            if (to == null || !to.isPlayer) return; // ИИ между собой не договариваются
            foreach (Offer o in offers) if (o.from == from && o.kind == kind && To(o) == to) return;
            Offer offer = new Offer { from = from, kind = kind, expires = w.month + 12, to = to, terms = terms };
            offers.Add(offer);
            w.Notify(to, from.name + " " + offer.Text + " (см. «Дипломатия»)", 0);
        }

        /// <summary>
        /// The offer is removed before the validity checks, so an offer that fails them (war,
        /// existing deal) is dropped without effect. Kind 0 opens trade and kind 1 an alliance.
        /// Kind 3 with goods starts a goods deal and kind 3 without goods a money deal. Any other
        /// kind applies its terms or plain peace.
        /// </summary>
        public void AcceptOffer(Offer o)
        {
            Country to = To(o);
            if (to == null) return;
            offers.Remove(o);
            if (o.kind == 0) { Set(trade, to, o.from, true); AddRel(to, o.from, 5); w.Notify(to, "Торговый договор заключён: " + o.from.name, 1); }
            else if (o.kind == 1) { Set(ally, to, o.from, true); w.Notify(to, "Заключён союз: " + o.from.name, 1); }
            else if (o.kind == 3 && o.goodsAmount > 0)
            {
                if (war[to.id, o.from.id]) return;
                // fromPays means the sender is the buyer.
                if (o.fromPays) StartGoods(o.from, to, o.goods, o.goodsAmount, o.monthly, o.months);
                else StartGoods(to, o.from, o.goods, o.goodsAmount, o.monthly, o.months);
            }
            else if (o.kind == 3)
            {
                if (Deal(to, o.from) != null || war[to.id, o.from.id]) return;
                if (o.fromPays) StartDeal(o.from, to, o.monthly, o.months);
                else StartDeal(to, o.from, o.monthly, o.months);
            }
            else if (o.terms != null) ApplyPeace(o.from, to, o.terms);
            else MakePeace(to, o.from);
        }

        /// <summary>
        /// Compares each tile only with its right and lower neighbour, which covers every
        /// side-by-side pair once. Negative owners are unowned and never adjacent.
        /// </summary>
        public void RecomputeAdjacency()
        {
            Array.Clear(adj, 0, adj.Length);
            MapData m = w.map;
            for (int y = 0; y < m.H; y++)
                for (int x = 0; x < m.W; x++)
                {
                    int a = m.owner[m.Idx(x, y)];
                    if (a < 0) continue;
                    if (x + 1 < m.W) { int b = m.owner[m.Idx(x + 1, y)]; if (b >= 0 && b != a) { adj[a, b] = adj[b, a] = true; } }
                    if (y + 1 < m.H) { int b = m.owner[m.Idx(x, y + 1)]; if (b >= 0 && b != a) { adj[a, b] = adj[b, a] = true; } }
                }
        }

        public void Tick()
        {
            RecomputeAdjacency();
            // Offers are removed at expiry or when their sender is dead.
            offers.RemoveAll(o => o.expires <= w.month || !o.from.alive);
            // Runs backwards so RemoveAt does not skip the next treaty.
            for (int i = treaties.Count - 1; i >= 0; i--)
            {
                Treaty t = treaties[i];
                // The count is lowered before the test, so a 120-month treaty pays on 119 ticks
                // and is removed on the 120th.
                t.months--;
                if (t.months <= 0 || !t.payer.alive || !t.receiver.alive)
                {
                    treaties.RemoveAt(i);
                    if (t.deal)
                    {
                        // The trade flag survives while another deal between the pair remains.
                        if (!AnyDeal(t.payer, t.receiver)) Set(trade, t.payer, t.receiver, false);
                        if (t.payer.isPlayer || t.receiver.isPlayer)
                            NotifyPair(t.payer, t.receiver, "Срок платного торгового договора " + t.payer.name + " — " + t.receiver.name + " истёк. Можно заключить новый.", 0);
                    }
                }
                else if (t.IsGoods)
                {
                    Country r = t.receiver, pay = t.payer;
                    // Delivery is limited by the seller's stock and the price scales with it. With
                    // 20 ordered, 8 in stock and a monthly price of 100, frac is 0.4 and the cost
                    // is 40.
                    float can = Mathf.Min(t.goodsAmount, Mathf.Max(0f, r.stock[t.goods]));
                    float frac = can / t.goodsAmount;  // доля выполненной поставки
                    float cost = t.monthly * frac;
                    if (pay.stock[Res.Money] < cost)
                    {
                        treaties.RemoveAt(i);
                        if (!AnyDeal(pay, r)) Set(trade, pay, r, false);
                        AddRel(pay, r, -15);
                        if (pay.isPlayer || r.isPlayer) NotifyPair(pay, r, pay.name + " не смогла заплатить за поставки (" + ResDB.Name(t.goods).ToLower() + "): договор разорван", 2);
                    }
                    else
                    {
                        // Goods are also booked into the seller's consumption and the buyer's
                        // production, which Spare and Needs read.
                        r.stock[t.goods] -= can; r.cons[(int)t.goods] += can;
                        pay.stock[t.goods] += can; pay.prod[(int)t.goods] += can;
                        pay.stock[Res.Money] -= cost; r.stock[Res.Money] += cost;
                        // The short-month count grows while under half is delivered and resets
                        // otherwise. A notice goes out on the first short month, and three in a
                        // row break the deal.
                        t.shortMonths = frac < 0.5f ? t.shortMonths + 1 : 0;
                        if (t.shortMonths == 1 && (pay.isPlayer || r.isPlayer))
                            NotifyPair(pay, r, r.name + " не может поставить " + ResDB.Name(t.goods).ToLower()
                                + " полностью: поставлено " + Mathf.RoundToInt(can).ToString() + " из " + Mathf.RoundToInt(t.goodsAmount).ToString(), 2);
                        if (t.shortMonths >= 3)
                        {
                            treaties.RemoveAt(i);
                            if (!AnyDeal(pay, r)) Set(trade, pay, r, false);
                            AddRel(pay, r, -12);
                            if (pay.isPlayer || r.isPlayer) NotifyPair(pay, r, "Договор о поставках (" + ResDB.Name(t.goods).ToLower() + ") разорван: " + r.name + " три месяца не поставляет товар", 2);
                        }
                    }
                }
                else if (t.deal && t.payer.stock[Res.Money] < t.monthly)
                {
                    // A money deal the payer cannot cover is removed and its trade flag cleared
                    // without checking for other deals.
                    treaties.RemoveAt(i);
                    Set(trade, t.payer, t.receiver, false);
                    AddRel(t.payer, t.receiver, -15);
                    if (t.payer.isPlayer || t.receiver.isPlayer)
                        NotifyPair(t.payer, t.receiver, t.payer.name + " не смогла заплатить по торговому договору с " + t.receiver.name + ": договор разорван", 2);
                }
                else if (t.monthly > 0)
                {
                    // Pays money deals and reparations; trade-limit treaties never get here
                    // because their monthly amount is 0.
                    t.payer.stock[Res.Money] -= t.monthly;
                    t.receiver.stock[Res.Money] += t.monthly;
                }
            }
            if (dmzTiles > 0)
            {
                dmzTiles = 0;
                bool changed = false;
                // Recounts the zones still active, and flags a redraw only when at least one zone
                // reached zero.
                for (int i = 0; i < dmz.Length; i++) if (dmz[i] > 0) { dmz[i]--; if (dmz[i] > 0) dmzTiles++; else changed = true; }
                if (changed) w.textureDirty = true;
            }
            // Visits each living pair once, with a < b, and mirrors every write.
            for (int a = 0; a < n; a++)
                for (int b = a + 1; b < n; b++)
                {
                    Country ca = w.countries[a], cb = w.countries[b];
                    if (!ca.alive || !cb.alive) continue;
                    if (truce[a, b] > 0) { truce[a, b]--; truce[b, a] = truce[a, b]; }
                    if (war[a, b])
                    {
                        warMonths[a, b]++; warMonths[b, a] = warMonths[a, b];
                        // Exhaustion rises by 0.35 per war per month, up to 60, so a country
                        // fighting several wars tires faster.
                        ca.warExhaustion = Mathf.Min(60f, ca.warExhaustion + 0.35f);
                        cb.warExhaustion = Mathf.Min(60f, cb.warExhaustion + 0.35f);
                        PeaceLogic(ca, cb);
                    }
                    else
                    {
                        // In peace, relations move 0.15 per month toward 25 with trade, 40 with an
                        // alliance, 65 with both, or else 0.
                        float target = (trade[a, b] ? 25 : 0) + (ally[a, b] ? 40 : 0);
                        float r = Mathf.MoveTowards(rel[a, b], target, 0.15f);
                        if (adj[a, b] && !ally[a, b])
                        {
                            // Neighbours that are not allied lose 0.25 per month when one side's
                            // power (+20) is over twice the other's; powers 100 and 30 give 120
                            // against 50.
                            float ma = ca.militaryPower + 20, mb = cb.militaryPower + 20;
                            if (ma > mb * 2 || mb > ma * 2) r -= 0.25f;
                        }
                        rel[a, b] = rel[b, a] = Mathf.Clamp(r, -100, 100);
                    }
                }
            // A country with no war recovers 1 exhaustion per month.
            foreach (Country c in w.countries) if (c.alive && !AtWarAny(c))
                    c.warExhaustion = Mathf.Max(0f, c.warExhaustion - 1f);
        }

        void PeaceLogic(Country a, Country b)
        {
            // Nothing happens before six months of war.
            int wm = warMonths[a.id, b.id];
            if (wm < 6) return;
            if (a.isPlayer || b.isPlayer)
            {
                Country ai = a.isPlayer ? b : a, p = a.isPlayer ? a : b;
                // The AI asks the player for peace when it is losing by more than 30, the war
                // passes 60 months or the AI's exhaustion tops 35; AddOffer keeps it to one
                // request.
                if (WarScore(ai, p) < -30 || wm > 60 || ai.warExhaustion > 35)
                    AddOffer(ai, 2, p); // ИИ просит мира
                return;
            }
            float score = WarScore(a, b);
            // AI pairs continue fighting while both are at 25 exhaustion or less, the war is 36
            // months or shorter and the score is under 50 either way. Past that, each month has a
            // 12% chance of peace.
            if (a.warExhaustion <= 25 && b.warExhaustion <= 25 && wm <= 36 && Mathf.Abs(score) < 50) return;
            if (w.rnd.NextDouble() > 0.12) return;
            Country winner = score >= 0 ? a : b, loser = score >= 0 ? b : a;
            // A score of 0 counts as a win for a. Peace is kind 2, with a zone when the score is
            // above 60 and reparations when it is above 45.
            PeaceTerms t = new PeaceTerms { kind = 2, dmz = Mathf.Abs(score) > 60, reparations = Mathf.Abs(score) > 45 };
            ApplyPeace(winner, loser, t);
        }
        public static readonly int[] DealAmounts = { 10, 25, 50, 100, 200, 500, 1000, 2500 };
        /// <summary>
        /// Deal lengths in months: 5, 10 and 20 years.
        /// </summary>
        public static readonly int[] DealTerms = { 60, 120, 240 };
    }
}
