/*
 * Models the UN in a monthly game loop. Tick does nothing until the founding year, then schedules
 * the first vote a year later. After that it either waits for the pending resolution's vote month
 * and resolves it, or, once nextVoteMonth arrives, proposes one and opens it. Opening casts every
 * living AI country's vote at once, and manual votes overwrite entries later. Resolve counts the
 * votes of living countries and applies sanctions, a peace call or a trade pact. Only one
 * resolution is pending at a time, and both proposing and automatic scheduling are blocked until
 * it resolves.
 */
using UnityEngine;
using System.Collections.Generic;

namespace WorldOfObmerex {

/// <summary>Резолюции ООН: организация основывается в 1945 году и раз в 1,5–2,5 года выносит резолюцию на голосование.
/// Игрок может сам внести резолюцию.</summary>
public class Resolution {
    public int kind;            // 0 санкции, 1 призыв к миру, 2 торговый пакт
    public Country target;
    public Country targetB;
    public Country author;      // null — резолюция создана самой ООН
    public int voteMonth;
    /// <summary>
    /// Indexed by country id and sized at opening: 1 for, 0 abstain, −1 against.
    /// </summary>
    public int[] votes;
    public bool playerVoted;
    public bool[] voted;        // кто из стран уже проголосовал вручную
    public static readonly string[] KindNames = { "Санкции", "Призыв к миру", "Торговый пакт" };
    /// <summary>
    /// Any kind other than 0 or 1 reads as the trade pact, and kind 1 needs both targets set.
    /// </summary>
    public string Title {
        get {
            if (kind == 0) return "Санкции против страны " + target.name;
            if (kind == 1) return "Призыв к миру: " + target.name + " и " + targetB.name;
            return "Всемирный торговый пакт на 10 лет";
        }
    }
    public string Effect {
        get {
            if (kind == 0) return "На 5 лет: торговля страны падает втрое, отношения с ней у всех ухудшаются.";
            if (kind == 1) return "Только призыв: ООН не может остановить войну. Воюющим странам — недовольство населения (усталость от войны +10), остальной мир хуже относится к обеим сторонам.";
            return "На 10 лет: торговые сборы для всех стран снижаются на 3%.";
        }
    }
}

public class UNState {
    public const int FoundYear = 1945;
    public bool founded;
    public int nextVoteMonth;
    public Resolution pending;
    /// <summary>
    /// Indexed by country id and resized by Ensure whenever the number of countries changes.
    /// </summary>
    public int[] sanctionUntil = new int[0];   // месяц, до которого страна под санкциями
    public int tradePactUntil;
    public List<string> history = new List<string>();
    /// <summary>
    /// Starting at −999 lets the first proposal pass the 36-month spacing check.
    /// </summary>
    public int playerProposeMonth = -999;
    public Country lastAggressor;              // недавний агрессор — повод для резолюции
    public Country lastVictim;
    /// <summary>
    /// Starting at −999 keeps the 30-month freshness test in Propose false until the first
    /// NoteAggression, for any month of zero or more.
    /// </summary>
    public int lastAggressionMonth = -999;

    /// <summary>
    /// An id beyond the array counts as unsanctioned, and a sanction ends in the month equal to its
    /// stored value.
    /// </summary>
    public bool Sanctioned(World w, Country c) { return c.id < sanctionUntil.Length && sanctionUntil[c.id] > w.month; }

    public void NoteAggression(World w, Country a, Country b) { lastAggressor = a; lastVictim = b; lastAggressionMonth = w.month; }

    /// <summary>
    /// Resizing keeps every country's sanction end month; a new country starts without sanctions.
    /// </summary>
    void Ensure(World w) { if (sanctionUntil.Length != w.countries.Count) System.Array.Resize(ref sanctionUntil, w.countries.Count); }

    public void Tick(World w) {
        Ensure(w);
        if (!founded) {
            if (w.Year >= FoundYear) {
                founded = true;
                nextVoteMonth = w.month + 12;   // первое голосование через год
                w.Notify(null, "Основана Организация Объединённых Наций: все страны вошли в неё. Резолюции принимаются голосованием (раздел «Дипломатия»).", 1);
            }
            return;
        }
        // While a vote is pending, no new vote is scheduled, so nextVoteMonth can pass unnoticed
        // and the next proposal comes right after resolution.
        if (pending != null) {
            if (w.month >= pending.voteMonth)
                Resolve(w);
            return;
        }
        if (w.month < nextVoteMonth) return;
        // Next(12) gives 0–11, so at month 100 the next vote falls between months 118 and 129.
        nextVoteMonth = w.month + 18 + w.rnd.Next(12);   // 1,5–2,5 года между резолюциями
        var r = Propose(w);
        if (r != null) Open(w, r);
    }

    /// <summary>
    /// The checks run in priority order: sanctions on a fresh aggressor still at war with its
    /// victim, then a peace call for the longest war, then a possible trade pact.
    /// </summary>
    Resolution Propose(World w) {
        // свежая агрессия, жертва которой ещё воюет с агрессором, — санкции агрессору
        if (lastAggressor != null && lastAggressor.alive && w.month - lastAggressionMonth < 30
            && lastVictim != null && w.diplo.AtWar(lastAggressor, lastVictim))
            return new Resolution { kind = 0, target = lastAggressor };
        // самая затяжная война между живыми странами (дольше полутора лет)
        Country a = null, b = null;
        // A war must last more than 18 months to qualify; ties keep the first pair found.
        int best = 18;
        foreach (var x in w.countries)
            foreach (var y in w.countries) {
                // Requiring x.id < y.id visits each pair once, with the lower id first when
                // reading warMonths.
                if (x.id >= y.id || !x.alive || !y.alive) continue;
                if (w.diplo.AtWar(x, y) && w.diplo.warMonths[x.id, y.id] > best) {
                    best = w.diplo.warMonths[x.id, y.id];
                    a = x; b = y;
                }
            }
        if (a != null) return new Resolution { kind = 1, target = a, targetB = b };
        // There is no pact while one is active, and otherwise a 60% chance; a null result skips
        // this cycle, because nextVoteMonth has already moved on.
        if (tradePactUntil <= w.month && w.rnd.NextDouble() < 0.6)
            return new Resolution { kind = 2 };
        return null;
    }

    /// <summary>Игрок вносит резолюцию.</summary>
    public string PlayerPropose(World w, Country p, int kind, Country target, Country targetB) {
        if (!founded) return "ООН ещё не основана (появится в " + FoundYear + " году)";
        if (pending != null) return "Сейчас уже идёт голосование";
        // If a resolution was proposed at month 100, a try at month 120 reports 16 months left;
        // playerProposeMonth is only set on success.
        if (w.month - playerProposeMonth < 36) return "Вносить резолюции можно не чаще раза в три года (ещё " + (36 - (w.month - playerProposeMonth)) + " мес.)";
        playerProposeMonth = w.month;
        Open(w, new Resolution { kind = kind, target = target, targetB = targetB, author = p });
        return "Резолюция внесена. Голосование через 3 месяца.";
    }

    void Open(World w, Resolution r) {
        Ensure(w);
        r.voteMonth = w.month + 3;
        // AI votes are fixed at opening; the player and dead countries stay at 0 (abstain) unless
        // PlayerVote sets them.
        r.votes = new int[w.countries.Count];
        foreach (var c in w.countries)
            if (c.alive && !c.isPlayer)
                r.votes[c.id] = AIVote(w, c, r);
        pending = r;
        w.Notify(null, "ООН: на голосование вынесена резолюция «" + r.Title + "». Проголосуйте в разделе «Дипломатия».", 0);
    }

    /// <summary>1 — за, 0 — воздержался, −1 — против.</summary>
    int AIVote(World w, Country c, Resolution r) {
        var d = w.diplo;
        switch (r.kind) {
            case 0: // санкции против r.target
                if (c == r.target || d.Allied(c, r.target)) return -1;
                if (r.target.nukesUsed > 0) return 1;
                float rel = d.Rel(c, r.target);
                if (lastVictim != null && d.Allied(c, lastVictim)) return 1; // союзники жертвы голосуют за
                if (rel < 0) return 1;
                if (rel > 40) return -1;
                return w.rnd.NextDouble() < 0.5 ? 1 : 0;
            case 1: { // призыв к миру r.target — r.targetB
                if (c == r.target || c == r.targetB) {
                    var opp = c == r.target ? r.targetB : r.target;
                    // A side with a war score of at least 10 is winning and rejects the call.
                    return (d.WarScore(c, opp) >= 10) ? -1 : 1;   // выигрывающая сторона против
                }
                return w.rnd.NextDouble() < 0.8 ? 1 : 0;
            }
            default: // торговый пакт
                // Without agreements the result is 60% for, 20% against and 20% abstain.
                if (d.TradeAgreements(c) > 0 || w.rnd.NextDouble() < 0.6) return 1;
                return w.rnd.NextDouble() < 0.5 ? -1 : 0;
        }
    }

    /// <summary>Ручной голос страны за текущую резолюцию.</summary>
    public void PlayerVote(World w, Country c, int vote) {
        if (pending == null || c == null) return;
        // This overwrites the AI vote, and c.id must be below the array length set at opening.
        pending.votes[c.id] = vote;
        // The array is created lazily; if the country count changed, it is recreated and earlier
        // marks are lost.
        if (pending.voted == null || pending.voted.Length != w.countries.Count)
            pending.voted = new bool[w.countries.Count];
        pending.voted[c.id] = true;
        pending.playerVoted = true;
    }

    public bool Voted(Country c) { return pending != null && pending.voted != null && c.id < pending.voted.Length && pending.voted[c.id]; }

    void Resolve(World w) {
        var r = pending;
        // Clearing pending first lets Tick schedule the next vote on a later call.
        pending = null;
        int yes = 0, no = 0, total = 0;
        foreach (var c in w.countries) if (c.alive) {
            total++;
            // Only living countries are counted, so votes of dead countries are ignored; a country
            // that appeared after the opening has no vote and abstains.
            if (c.id >= r.votes.Length) continue;
            if (r.votes[c.id] > 0) yes++; else if (r.votes[c.id] < 0) no++;
        }
        // Abstentions count in total: with 9 living countries, 3 for and 2 against passes (9 ≥ 9),
        // while 2 for and 0 against fails (6 < 9).
        bool pass = yes > no && yes * 3 >= total; // за — больше, чем против, и минимум треть голосов
        string result = w.Year + ": «" + r.Title + "» — " + (pass ? "принята" : "отклонена") + " (за " + yes + ", против " + no + ")";
        history.Insert(0, result);
        // Only the 12 newest results are kept, newest first.
        if (history.Count > 12) history.RemoveAt(history.Count - 1);
        w.Notify(null, "ООН: " + result, pass ? 1 : 0);
        if (!pass) return;
        switch (r.kind) {
            case 0:
                // 60 months gives the five years stated in Effect.
                Sanction(w, r.target, 60);
                break;
            case 1:
                // A call that passes after the war has ended, or after a side has died, has no
                // effect.
                if (r.target.alive && r.targetB.alive && w.diplo.AtWar(r.target, r.targetB)) {
                    foreach (var c in new[] { r.target, r.targetB }) {
                        // Exhaustion is capped at 60, so the +10 can be smaller.
                        c.warExhaustion = Mathf.Min(60, c.warExhaustion + 10);
                        foreach (var o in w.countries)
                            if (o != r.target && o != r.targetB && o.alive) w.diplo.AddRel(o, c, -5);
                    }
                    w.Notify(null, "ООН призвала " + r.target.name + " и " + r.targetB.name + " к миру. Решать, заканчивать ли войну, будут сами страны.", 0);
                }
                break;
            case 2:
                // 120 months gives the ten-year pact.
                tradePactUntil = w.month + 120;
                break;
        }
    }

    public void Sanction(World w, Country c, int months) {
        Ensure(w);
        // Max keeps a longer existing sanction: with an end at month 200, sanctioning at month 150
        // for 60 months gives 210, but sanctioning at month 100 would keep 200.
        sanctionUntil[c.id] = Mathf.Max(sanctionUntil[c.id], w.month + months);
        foreach (var d in w.countries)
            if (d != c && d.alive) w.diplo.AddRel(d, c, -10);
        // Integer division reports 18 months as 1 year.
        w.Notify(c, "ООН ввела против нас санкции на " + (months / 12) + " лет: торговля резко сократилась.", 2);
    }
}
}
