/*
 * Holds the data of diplomatic proposals, peace terms and running payment or goods treaties, and
 * turns them into display text. The text is written from the recipient's or a given country's
 * viewpoint, and color tags in the strings show which side pays or supplies.
 */
using UnityEngine;

namespace WorldOfObmerex {
    public class Offer {
        public Country from;
        [Since(8)] public Country to;
        /// <summary>
        /// kind selects the wording in Text; expires is stored as a plain integer.
        /// </summary>
        public int kind, expires;
        [Since(6)] public float monthly;
        /// <summary>
        /// When true, the proposer pays monthly, and in a goods offer the recipient is the one
        /// supplying the goods.
        /// </summary>
        [Since(6)] public bool fromPays;
        [Since(6)] public int months;
        [Since(7)] public Res goods;
        [Since(7)] public float goodsAmount;
        [Since(10)] public PeaceTerms terms;   // условия мира, предложенные игроку-человеку
        /// <summary>
        /// Kind 0 is trade and 1 is alliance; every kind other than 3 is shown as peace, with its
        /// terms when a player proposed them. Kind 3 is a paid goods deal when goodsAmount is
        /// positive, else a cash-only trade deal.
        /// </summary>
        public string Text => kind == 0 ? "предлагает торговый договор" :
            kind == 1 ? "предлагает союз" :
            kind != 3 ? (terms == null ? "предлагает мир на текущих рубежах" : "предлагает " + PeaceTerms.KindNames[terms.kind].ToLower()
                + (terms.dmz ? ", демилитаризованная зона" : "") + (terms.reparations ? ", репарации" : "")
                + (terms.tradeLimit ? ", экономические ограничения" : "") + (terms.alliance ? ", союз" : "")) :
            goodsAmount > 0 ? $"предлагает поставки на {Diplomacy.TermName(months)}: " +
                (fromPays ? $"<color=#7d7>вы поставляете ей {ResDB.Name(goods).ToLower()} {Mathf.RoundToInt(goodsAmount)} в мес., она платит {Mathf.RoundToInt(monthly)} в мес.</color>"
                          : $"<color=#8cf>она поставляет вам {ResDB.Name(goods).ToLower()} {Mathf.RoundToInt(goodsAmount)} в мес., вы платите {Mathf.RoundToInt(monthly)} в мес.</color>") :
            $"предлагает торговый договор на {Diplomacy.TermName(months)}: " +
                (fromPays ? $"<color=#7d7>она будет платить вам {Mathf.RoundToInt(monthly)} в месяц</color>"
                          : $"<color=#fc6>вы будете платить ей {Mathf.RoundToInt(monthly)} в месяц</color>"); }

    /// <summary>
    /// kind indexes KindNames, so it must be 0, 1 or 2.
    /// </summary>
    public class PeaceTerms {
        public int kind; public bool dmz, reparations, tradeLimit, alliance;
        public static readonly string[] KindNames = { "Перемирие", "Мир: вернуть занятые земли", "Мир: сохранить занятое" };
    }

    /// <summary>
    /// payer sends monthly money to receiver; in a goods deal the receiver is the side supplying
    /// the goods.
    /// </summary>
    public class Treaty {
        public Country payer, receiver; public float monthly; public int months; public bool tradeLimit;
        [Since(6)] public bool deal;
        [Since(7)] public Res goods;
        [Since(7)] public float goodsAmount;
        [Since(7)] public int shortMonths;
        /// <summary>
        /// A deal with goodsAmount of zero or less is described as a pure money transfer.
        /// </summary>
        public bool IsGoods => deal && goodsAmount > 0;
        /// <summary>
        /// A country that is neither party gets the wording of the side receiving goods or money,
        /// because only equality with receiver or payer is tested.
        /// </summary>
        public string Describe(Country c) => IsGoods ? (receiver != c ? $"вам поставляют {ResDB.Name(goods).ToLower()} {Mathf.RoundToInt(goodsAmount)}/мес за {Mathf.RoundToInt(monthly)}/мес"
                                                                   : $"вы поставляете {ResDB.Name(goods).ToLower()} {Mathf.RoundToInt(goodsAmount)}/мес за {Mathf.RoundToInt(monthly)}/мес")
            : (payer != c ? $"вам платят {Mathf.RoundToInt(monthly)}/мес" : $"вы платите {Mathf.RoundToInt(monthly)}/мес");
    }
}
