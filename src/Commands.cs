/*
 * Turns player orders into changes to the world, so that the local world and a server's world can
 * run the same orders. A Command holds an opcode, the sending country and fixed slots of numbers
 * and text, and Write/Read define its byte layout. Exec finds the sender, rejects commands from
 * dead countries except chat and leaving, and looks up buildings, units, formations and countries
 * through bounds-checked helpers that return null. It then passes the command to the world,
 * diplomacy, market, military or event code. Exec returns a message for the sender or null.
 * UnitClick and GroupClick turn a map click into unit orders. Hash folds a summary of the world
 * into one number so that two copies of the world can be compared.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WorldOfObmerex
{
    /// <summary>
    /// Команда — единственный способ изменить мир. Её выполняют и локально, и на сервере.
    /// i/f — числовые аргументы вида, s — строка (id шаблона, текст чата и т.п.).
    /// </summary>
    public class Command
    {
        /// <summary>
        /// Write stores op as a single byte and Read casts that byte back, so only Op values that
        /// fit in a byte survive the round trip.
        /// </summary>
        public Op op;
        public int c;                      // страна-отправитель
        /// <summary>
        /// Write and Read always handle exactly six ints and two floats, so these arrays must keep
        /// those lengths. Make sets only the first four ints and leaves i[4] and i[5] at zero.
        /// </summary>
        public int[] i = new int[6];
        public float[] f = new float[2];
        public string s = "";

        /// <summary>
        /// Make leaves the sender c at 0. The caller stamps the real country before sending, as
        /// NetSelfTest.Send does. A null string becomes empty so that Write never receives null.
        /// </summary>
        public static Command Make(Op op, int a = 0, int b = 0, int d = 0, int e = 0, string s = "",
                                   float f0 = 0, float f1 = 0)
        {
            return new Command { op = op, s = s ?? "", i = new[] { a, b, d, e, 0, 0 }, f = new[] { f0, f1 } };
        }

        /// <summary>
        /// The layout is one op byte, then the int c, six ints and two floats, which makes 37
        /// bytes, followed by the string as written by BinaryWriter with its length prefix. Read
        /// must consume the fields in exactly this order.
        /// </summary>
        public void Write(BinaryWriter w)
        {
            w.Write((byte)op);
            w.Write(c);
            for (int k = 0; k < 6; k++) w.Write(i[k]);
            w.Write(f[0]); w.Write(f[1]);
            w.Write(s ?? "");
        }

        /// <summary>
        /// Read mirrors Write field by field. A truncated stream makes BinaryReader throw instead
        /// of returning a partial command. An unknown op byte still produces a Command, and Exec's
        /// switch ignores it.
        /// </summary>
        public static Command Read(BinaryReader r)
        {
            var cmd = new Command { op = (Op)r.ReadByte(), c = r.ReadInt32() };
            for (int k = 0; k < 6; k++) cmd.i[k] = r.ReadInt32();
            cmd.f[0] = r.ReadSingle();
            cmd.f[1] = r.ReadSingle();
            cmd.s = r.ReadString();
            return cmd;
        }
    }

    public static class Commands
    {
        /// <summary>
        /// Resource indexes arrive as plain ints. This bound is checked before casting them to Res.
        /// </summary>
        private const int ResCount = ResDB.Count;

        // ---------- общие проверки ----------

        private static Building B(World w, Country c, int x, int y)
        {
            // Returns a building only when the tile is on the map and the building there belongs
            // to c. Off-map, empty or foreign tiles give null, and the building commands then do
            // nothing.
            if (!w.map.In(x, y)) return null;
            var b = w.map.building[w.map.Idx(x, y)];
            return b != null && b.owner == c ? b : null;
        }

        private static MilUnit U(Country c, int k)
        {
            // Unit indexes are positions in the country's unit list, and dead units still occupy
            // slots there. Out-of-range and dead entries both give null.
            if (k < 0 || k >= c.mil.units.Count || c.mil.units[k].dead) return null;
            return c.mil.units[k];
        }

        private static Formation Fm(Country c, int k)
        {
            // Any invalid index, including −1, gives null. SetParent and AssignUnit pass that null
            // on, so −1 acts as "root" or "detach".
            if (k < 0 || k >= c.mil.formations.Count) return null;
            return c.mil.formations[k];
        }

        private static Country C(World w, int id)
        {
            // Country ids from commands are bounds-checked here. Every diplomacy case relies on
            // this null to drop bad targets.
            return id < 0 || id >= w.countries.Count ? null : w.countries[id];
        }

        /// <summary>Индекс юнита среди юнитов его страны (для ссылок внутри формаций).</summary>
        public static int UnitIndex(MilUnit u)
        {
            // This is a linear search, and it returns −1 if the unit is not in its owner's list.
            return u.owner.mil.units.IndexOf(u);
        }

        public static int FormationIndex(Formation f, Country c)
        {
            // A null formation maps to −1, which Fm turns back into null when the index returns in
            // a command.
            return f == null ? -1 : c.mil.formations.IndexOf(f);
        }

        // ---------- выполнение одной команды ----------

        /// <returns>Текст сообщения для инициатора команды или null.</returns>
        public static string Exec(World w, Command cmd)
        {
            // The sender comes from the command's c field, which the client stamps.
            var c = C(w, cmd.c);
            // A dead country can still chat or leave. All other ops are dropped silently.
            if (c == null || (!c.alive && cmd.op != Op.Chat && cmd.op != Op.Leave)) return null;
            var dp = w.diplo;

            switch (cmd.op)
            {
                case Op.Build:
                {
                    // Checks run in order: known id, unlocked tech, then placement. The
                    // missing-resources check runs only when CanPlace returns null, because ??
                    // short-circuits.
                    if (!BuildingDB.ById.TryGetValue(cmd.s, out var d)) return null;
                    if (!w.Unlocked(c, d)) return w.LockReason(c, d);
                    string err = w.CanPlace(d, cmd.i[0], cmd.i[1], c) ?? w.MissingFor(c, d);
                    if (err != null) return err;
                    w.PlaceBuilding(d, cmd.i[0], cmd.i[1], c, false);
                    return null;
                }
                case Op.Upgrade:
                {
                    // If the tile holds no building owned by c, the command is dropped without a
                    // message.
                    var b = B(w, c, cmd.i[0], cmd.i[1]);
                    return b != null ? w.Upgrade(c, b) : null;
                }
                case Op.Demolish:
                {
                    var b = B(w, c, cmd.i[0], cmd.i[1]);
                    if (b != null) w.Demolish(b);
                    return null;
                }
                case Op.ToggleActive:
                {
                    var b = B(w, c, cmd.i[0], cmd.i[1]);
                    // This is a toggle, so the same command sent twice restores the original
                    // state.
                    if (b != null) b.active = !b.active;
                    return null;
                }
                case Op.Flatten:
                    return w.Flatten(cmd.i[0], cmd.i[1], c);
                case Op.Claim:
                    return w.Claim(cmd.i[0], cmd.i[1], c);
                case Op.Link:
                {
                    // The two city indexes are bounds-checked here. i[0] is passed to BuildLink
                    // unchanged.
                    if (cmd.i[1] < 0 || cmd.i[1] >= w.cities.Count || cmd.i[2] < 0 || cmd.i[2] >= w.cities.Count) return null;
                    var a = w.cities[cmd.i[1]]; var b = w.cities[cmd.i[2]];
                    if (a.owner != c || b.owner != c) return "Можно соединять только свои города";
                    return w.BuildLink(cmd.i[0], a, b, c);
                }
                case Op.Research:
                {
                    // An unknown tech id is ignored without a message.
                    var def = TechDB.All.Find(t => t.id == cmd.s);
                    if (def != null) w.StartResearch(c, def);
                    return null;
                }
                case Op.MilResearch:
                {
                    var m = MilTechDB.All.Find(t => t.id == cmd.s);
                    if (m != null) Military.StartResearch(w, c, m);
                    return null;
                }
                case Op.Tax:
                    // Example: a requested rate of 0.7 is stored as 0.5, and −0.1 becomes 0.
                    c.taxRate = Mathf.Clamp(cmd.f[0], 0f, 0.5f);
                    return null;
                case Op.MilBudget:
                    // The military budget multiplier is kept within 0.6 to 1.5.
                    c.mil.budget = Mathf.Clamp(cmd.f[0], 0.6f, 1.5f);
                    return null;
                case Op.Mobilization:
                    // Mobilization and the law below are both levels from 0 to 2.
                    c.mil.mobilization = Mathf.Clamp(cmd.i[0], 0, 2);
                    return null;
                case Op.Law:
                    c.mil.law = Mathf.Clamp(cmd.i[0], 0, 2);
                    return null;
                case Op.MarketBuy:
                    // An invalid resource index returns null with no message. Otherwise a positive
                    // amount traded means success (null), and zero or less returns the
                    // explanation.
                    return cmd.i[0] < 0 || cmd.i[0] >= ResCount ? null : w.market.Buy(w, c, (Res)cmd.i[0], cmd.f[0]) > 0
                        ? null : "Покупка невозможна: проверьте деньги, место на складе и лимит торговли";
                case Op.MarketSell:
                    return cmd.i[0] < 0 || cmd.i[0] >= ResCount ? null : w.market.Sell(w, c, (Res)cmd.i[0], cmd.f[0]) > 0
                        ? null : "Продажа невозможна: нет товара или исчерпан лимит торговли";

                // ----- дипломатия -----
                case Op.ProposeTrade:
                {
                    // A human target gets a queued offer to answer later. A computer target is
                    // answered at once by the diplomacy code.
                    var t = C(w, cmd.i[0]);
                    if (t == null || t == c) return null;
                    if (t.isPlayer) return dp.HasTrade(c, t) ? "Договор уже действует" : HumanOffer(w, c, t, 0);
                    return dp.ProposeTrade(c, t);
                }
                case Op.ProposeAlliance:
                {
                    var t = C(w, cmd.i[0]);
                    if (t == null || t == c) return null;
                    if (t.isPlayer) return dp.Allied(c, t) ? "Союз уже заключён" : HumanOffer(w, c, t, 1);
                    return dp.ProposeAlliance(c, t);
                }
                case Op.Gift:
                {
                    var t = C(w, cmd.i[0]);
                    return t != null && t != c ? dp.Gift(c, t, cmd.f[0]) : null;
                }
                case Op.DeclareWar:
                {
                    var t = C(w, cmd.i[0]);
                    return t != null && t != c ? dp.PlayerDeclareWar(c, t) : null;
                }
                case Op.ProposePeace:
                {
                    var t = C(w, cmd.i[0]);
                    if (t == null || t == c) return null;
                    // i[2] is a bit mask: 1 for dmz, 2 for reparations, 4 for trade limit, 8 for
                    // alliance. Example: i[2] = 5 sets dmz and tradeLimit.
                    var terms = new PeaceTerms
                    {
                        kind = cmd.i[1],
                        dmz = (cmd.i[2] & 1) != 0,
                        reparations = (cmd.i[2] & 2) != 0,
                        tradeLimit = (cmd.i[2] & 4) != 0,
                        alliance = (cmd.i[2] & 8) != 0
                    };
                    if (t.isPlayer) return HumanOffer(w, c, t, 2, terms);
                    return dp.ProposePeace(c, t, terms);
                }
                case Op.AcceptOffer:
                {
                    // An offer is identified by the sender id and its kind, and it must be
                    // addressed to c. If several offers match, the first one found is used.
                    var o = dp.offers.Find(x => x.from.id == cmd.i[0] && x.kind == cmd.i[1] && dp.To(x) == c);
                    if (o != null) dp.AcceptOffer(o);
                    return null;
                }
                case Op.DeclineOffer:
                {
                    var o = dp.offers.Find(x => x.from.id == cmd.i[0] && x.kind == cmd.i[1] && dp.To(x) == c);
                    if (o != null)
                    {
                        // Declining only removes the offer. Only a human sender is told.
                        dp.offers.Remove(o);
                        if (o.from.isPlayer) w.Notify(o.from, c.name + " отклоняет ваше предложение");
                    }
                    return null;
                }
                case Op.CancelTreaty:
                {
                    // A treaty is matched by payer id, receiver id and goods index, with −1
                    // meaning a non-goods deal. c must be one of the two parties.
                    var t = dp.treaties.Find(x => x.deal && x.payer.id == cmd.i[0] && x.receiver.id == cmd.i[1]
                        && (x.IsGoods ? (int)x.goods : -1) == cmd.i[2] && (x.payer == c || x.receiver == c));
                    return dp.CancelTreaty(c, t);
                }
                case Op.ProposeDeal:
                {
                    var t = C(w, cmd.i[0]);
                    if (t == null || t == c) return null;
                    // A money deal goes through the same human-offer path with Money as goods and
                    // an amount of 0. A nonzero i[1] means the sender pays.
                    if (t.isPlayer) return DealOffer(w, c, t, cmd.f[0], cmd.i[1] != 0, cmd.i[2], Res.Money, 0f);
                    return dp.ProposeDeal(c, t, cmd.f[0], cmd.i[1] != 0, cmd.i[2]);
                }
                case Op.ProposeGoods:  // i0=страна, i1=ресурс, i2=0 я даю / 1 прошу, i3=месяцев; f0=ежемес., f1=сколько
                {
                    var t = C(w, cmd.i[0]);
                    // The resource index is bounds-checked before either path casts it to Res.
                    if (t == null || t == c || cmd.i[1] < 0 || cmd.i[1] >= ResCount) return null;
                    if (t.isPlayer) return DealOffer(w, c, t, cmd.f[1], cmd.i[2] == 0, cmd.i[3], (Res)cmd.i[1], cmd.f[0]);
                    return dp.ProposeGoods(c, t, (Res)cmd.i[1], cmd.f[0], cmd.f[1], cmd.i[2] != 0, cmd.i[3]);
                }
                case Op.Spy:  // i0=страна, i1=тайный тип
                {
                    var t = C(w, cmd.i[0]);
                    return t != null && t != c ? WorldEvents.Spy(w, c, t, cmd.i[1]) : null;
                }
                case Op.UNPropose:
                    // Both country ids are converted through C, so bad ids arrive as null.
                    return w.un.PlayerPropose(w, c, cmd.i[0], C(w, cmd.i[1]), C(w, cmd.i[2]));
                case Op.UNVote:
                    w.un.PlayerVote(w, c, cmd.i[0]);
                    return null;
                case Op.Nuke:
                {
                    // The nuke is carried out only when CanNuke reports no error.
                    var err = WorldEvents.CanNuke(w, c, cmd.i[0], cmd.i[1]);
                    if (err != null) return err;
                    WorldEvents.Nuke(w, c, cmd.i[0], cmd.i[1]);
                    return null;
                }

                // ----- досуг -----
                case Op.LeisurePrice:
                {
                    var b = B(w, c, cmd.i[0], cmd.i[1]);
                    // Only leisure buildings take a price level. The requested level is kept
                    // within −1 to 2.
                    if (b != null && b.def.leisure != null) b.priceLvl = Mathf.Clamp(cmd.i[2], -1, 2);
                    return null;
                }
                case Op.LeisureAds:
                {
                    var b = B(w, c, cmd.i[0], cmd.i[1]);
                    if (b != null && b.def.leisure != null) b.ads = !b.ads;
                    return null;
                }
                case Op.LeisureBuy:
                {
                    var b = B(w, c, cmd.i[0], cmd.i[1]);
                    if (b == null || b.def.leisure == null) return null;
                    // A null result from Leisure.Buy means success, and the reply then names the
                    // bought upgrade.
                    string err = Leisure.Buy(w, c, b, cmd.i[2]);
                    return err ?? "Куплено: " + b.def.leisure.ups[cmd.i[2]].name;
                }

                // ----- войска -----
                case Op.UnitOrder:  // i0 юнит, i1 Order, i2,i3 цель
                {
                    // Target coordinates are in i[2] and i[3]. A negative i[2] means no target,
                    // and that case returns without a route message.
                    var u = U(c, cmd.i[0]);
                    if (u == null) return null;
                    Military.SetOrder(w, u, (Order)cmd.i[1], cmd.i[2], cmd.i[3]);
                    if (cmd.i[2] < 0) return null;
                    // The path includes the unit's own cell, so Count − 1 is the number of steps.
                    // Example: a path of 4 cells reports 3.
                    return u.path == null ? null
                                          : u.name + ": приказ принят, в пути " + (u.path.Count - 1) + " кл.";
                }
                case Op.UnitClick:
                {
                    var u = U(c, cmd.i[0]);
                    return u != null ? UnitClick(w, u, cmd.i[1], cmd.i[2]) : null;
                }
                case Op.GroupClick:  // s — id через запятую
                    return GroupClick(w, c, cmd.s, cmd.i[0], cmd.i[1]);
                case Op.UnitMission:  // i0 юнит, i1 Mission
                {
                    var u = U(c, cmd.i[0]);
                    // A mission can be set only on air units. Others ignore the command.
                    if (u != null && u.IsAir) u.mission = (Mission)cmd.i[1];
                    return null;
                }
                case Op.FormationOrder:  // i0 форм, i1 Order, i2,i3 цель
                {
                    var f = Fm(c, cmd.i[0]);
                    if (f != null) Military.OrderFormation(w, f, (Order)cmd.i[1], cmd.i[2], cmd.i[3]);
                    return null;
                }
                case Op.LoadNearby:
                {
                    var u = U(c, cmd.i[0]);
                    return u != null ? Military.LoadNearby(w, u) : null;
                }
                case Op.Unload:
                {
                    var u = U(c, cmd.i[0]);
                    return u != null ? Military.Unload(w, u) : null;
                }
                case Op.Disband:
                {
                    var u = U(c, cmd.i[0]);
                    if (u != null) Military.Disband(w, u);
                    return null;
                }
                case Op.Form:
                {
                    var t = TemplateDB.All.Find(x => x.id == cmd.s);
                    if (t == null) return null;
                    string err = Military.CanForm(w, c, t, out _);
                    if (err != null) return err;
                    Military.Form(w, c, t);
                    return null;
                }
                case Op.SetLine:  // i0 x, i1 y, i2 линия
                {
                    var b = B(w, c, cmd.i[0], cmd.i[1]);
                    if (b != null && b.def.lines != null) Military.SetLine(b, cmd.i[2]);
                    return null;
                }
                case Op.AssignCommander:  // i0 индекс командира, i1 индекс формации
                {
                    // A bad commander index is ignored. A bad formation index reaches
                    // AssignCommander as null.
                    var cm = cmd.i[0] >= 0 && cmd.i[0] < c.mil.commanders.Count ? c.mil.commanders[cmd.i[0]] : null;
                    if (cm != null) Military.AssignCommander(cm, Fm(c, cmd.i[1]));
                    return null;
                }
                case Op.SetParent:  // i0 дочерняя формация, i1 родитель (−1 — корневая)
                {
                    var f = Fm(c, cmd.i[0]); var p = Fm(c, cmd.i[1]);
                    if (f != null) Military.SetParent(f, p);
                    return null;
                }
                case Op.RemoveFormation:
                {
                    var f = Fm(c, cmd.i[0]);
                    if (f != null) Military.RemoveFormation(c, f);
                    return null;
                }
                case Op.AssignUnit:  // i0 юнит, i1 формация (−1 — снять)
                {
                    var u = U(c, cmd.i[0]); var f = Fm(c, cmd.i[1]);
                    if (u != null) Military.AssignUnit(u, f);
                    return null;
                }
                case Op.CreateFormation:
                    // The first argument is kept to 1 or 2. The domain is cast without a range
                    // check.
                    Military.CreateFormation(c, Mathf.Clamp(cmd.i[0], 1, 2), (Domain)cmd.i[1]);
                    return null;
                case Op.EventChoice:
                    return WorldEvents.Resolve(w, c, cmd.i[0], cmd.i[1]);
                case Op.Chat:
                {
                    // The text is cut to 200 characters and sent to everyone, because the
                    // recipient is null.
                    string txt = cmd.s.Length > 200 ? cmd.s.Substring(0, 200) : cmd.s;
                    w.Notify(null, "<color=#8cf>" + c.name + ":</color> " + txt);
                    return null;
                }
                case Op.Leave:
                    // Leaving only hands the country to the computer. The country stays alive,
                    // which is why Leave passes the dead-country filter.
                    if (c.isPlayer)
                    {
                        c.isPlayer = false;
                        w.Notify(null, "Игрок за страну " + c.name + " вышел из игры — ею управляет компьютер.");
                    }
                    return null;
            }
            // An op with no case ends here and produces no message.
            return null;
        }

        private static string HumanOffer(World w, Country from, Country to, int kind, PeaceTerms terms = null)
        {
            // Call sites use kind 0 for trade, 1 for alliance and 2 for peace. The offer is
            // queued, not applied.
            w.diplo.AddOffer(from, kind, to, terms);
            return "Предложение отправлено игроку страны " + to.name;
        }

        private static string DealOffer(World w, Country from, Country to, float monthly, bool fromPays, int months,
                                        Res goods, float amount)
        {
            // Deals are refused between countries at war.
            if (w.diplo.AtWar(from, to)) return "Мы воюем";
            // A deal offer uses kind 3 and expires 12 months after the current month. Example:
            // made in month 30, it expires at 42.
            var o = new Offer
            {
                from = from, to = to, kind = 3, expires = w.month + 12, monthly = monthly,
                fromPays = fromPays, months = months, goods = goods, goodsAmount = amount
            };
            w.diplo.offers.Add(o);
            w.Notify(to, from.name + " " + o.Text + " (см. «Дипломатия»)");
            return "Предложение отправлено игроку страны " + to.name;
        }

        // ---------- приказы войскам ----------

        /// <summary>Единый разбор клика: враг — в бой, своё — вперёд, ничьё — марш. Для одного и группы.</summary>
        public static string UnitClick(World w, MilUnit u, int x, int y)
        {
            // Clicks off the map are ignored.
            var m = w.map;
            if (!m.In(x, y)) return null;
            // Unit types are checked in order: sea, air, already carried, then land. Land units
            // alone face the water and territory rules below.
            if (u.IsSea)
            {
                var se = Military.SetSeaOrder(w, u, x, y);
                // An error from SetSeaOrder is returned with the unit's name in front.
                if (se != null) return u.name + ": " + se;
                // When the sea order became an attack on a coast, the reply depends on whether the
                // ship has guns and whether the tile's owner is at war with the unit's country.
                if (u.order == Order.Attack)
                {
                    int sown = m.owner[m.Idx(x, y)];
                    // An owner of −1 means an unowned tile, which is never an enemy.
                    bool sEnemy = sown >= 0 && sown != u.owner.id && w.diplo.AtWar(u.owner, w.countries[sown]);
                    if (u.t.gunRange <= 0 || u.t.naval <= 0f) return u.name + " подходит к берегу (орудий нет).";
                    return sEnemy ? u.name + ": подойти и открыть огонь по берегу."
                                  : u.name + " подходит к берегу. Стрелять можно только по стране, с которой идёт война.";
                }
                return u.name + ": курс проложен" + (u.path != null ? ", " + (u.path.Count - 1) + " кл." : "");
            }
            if (u.IsAir) return Military.SetAirOrder(w, u, x, y);
            // A unit on a ship cannot be ordered directly. It leaves only through the ship's
            // unload.
            if (u.carrier != null) return u.name + " на борту корабля: выберите корабль и нажмите «Высадить»";
            // Сухопутные войска не переплывают воду сами: только посадкой на соседний корабль.
            if (m.IsWater(x, y))
            {
                // Picks the nearest living ship of the same country within distance 1 of the
                // clicked water tile. With the strict < a tie keeps the first ship in the list.
                MilUnit ship = null;
                foreach (var v in u.owner.mil.units)
                    if (!v.dead && v.IsSea && Military.Dist(v.x, v.y, x, y) <= 1)
                        if (ship == null || Military.Dist(v.x, v.y, x, y) < Military.Dist(ship.x, ship.y, x, y)) ship = v;
                if (ship != null) return Military.OrderBoard(w, u, ship);
                return "Сухопутные войска не ходят по воде. Чтобы переправиться, кликните правой кнопкой по своему кораблю.";
            }
            int owner = m.owner[m.Idx(x, y)];
            // A tile counts as enemy only when it belongs to another country at war with this one.
            // Neutral and peaceful tiles get a Move order.
            bool enemy = owner >= 0 && owner != u.owner.id && w.diplo.AtWar(u.owner, w.countries[owner]);
            Military.SetOrder(w, u, enemy ? Order.Attack : Order.Move, x, y);
            if (u.path != null) return u.name + (enemy ? ": наступает, " : ": выдвигается, ") + (u.path.Count - 1) + " кл.";
            // When no path was built there are three outcomes: already on the target cell, an
            // order left at Hold meaning no land route, or no message.
            return u.x == x && u.y == y ? u.name + " уже на месте"
                 : u.order == Order.Hold ? u.name + ": туда нет сухопутного пути (вода или чужая страна, с которой нет войны)"
                 : null;
        }

        /// <summary>Группе — в разные стороны от одной цели, иначе все встанут в одну клетку.</summary>
        private static readonly int[] SpreadX = { 0, 1, 0, -1, 0, 1, -1, 1, -1, 2, 0, -2, 0, 2, -2, 2, -2 };
        /// <summary>
        /// The two arrays are read by the same slot and must stay the same length. They hold 17
        /// offsets: the target itself, four orthogonal cells, four diagonal cells, then eight cells
        /// at distance 2. The first land unit therefore goes to the exact target.
        /// </summary>
        private static readonly int[] SpreadY = { 0, 0, 1, 0, -1, 1, 1, -1, -1, 0, 2, 0, -2, 2, 2, -2, -2 };

        public static string GroupClick(World w, Country c, string list, int x, int y)
        {
            var m = w.map;
            if (!m.In(x, y)) return null;
            // n counts valid units, done counts those whose order took effect, and slot advances
            // only for land units.
            int n = 0, done = 0, slot = 0;
            foreach (var part in list.Split(','))
            {
                if (!int.TryParse(part, out int ui)) continue;
                var u = U(c, ui);
                // Carried units and dead or unknown ids are skipped and are not counted in n.
                if (u == null || u.carrier != null) continue;
                n++;
                if (u.IsAir)  // авиация летит на любую точку, территория ей без разницы
                {
                    // Air success is detected by the error text's prefix, so changing that message
                    // in SetAirOrder changes this count.
                    if (!Military.SetAirOrder(w, u, x, y).StartsWith("Авиации нужна")) done++;
                    continue;
                }
                if (u.IsSea)
                {
                    if (Military.SetSeaOrder(w, u, x, y) == null) done++;
                    continue;
                }
                // Land units are counted in n but never in done when the target is water.
                if (m.IsWater(x, y)) continue;  // сухопутные не ходят по воде
                // Example: slot 5 uses offset (1, 1), and slot 17 wraps back to (0, 0).
                int tx = x + SpreadX[slot % SpreadX.Length], ty = y + SpreadY[slot % SpreadY.Length];
                slot++;
                // Разброс может упасть за край карты или в море — тогда идём в саму цель.
                if (!m.In(tx, ty) || m.IsWater(tx, ty)) { tx = x; ty = y; }
                int owner = m.owner[m.Idx(tx, ty)];
                bool enemy = owner >= 0 && owner != u.owner.id && w.diplo.AtWar(u.owner, w.countries[owner]);
                Military.SetOrder(w, u, enemy ? Order.Attack : Order.Move, tx, ty);
                // A unit also counts as done when it already stands on its assigned cell and needs
                // no path.
                if (u.path != null || (u.x == tx && u.y == ty)) done++;
            }
            return "Приказ выполняют " + done + " из " + n + " подразделений";
        }

        // ---------- контрольная сумма мира ----------

        public static long Hash(World w)
        {
            // Each value is folded in by XOR then multiplication, and overflow wraps. The order of
            // Mix calls and of the countries and units therefore changes the result.
            long h = 1469598103934665603L;
            void Mix(long v) { h = (h ^ v) * 1099511628211L; }
            Mix(w.month);
            // The random state is included so that diverging random draws show up even before they
            // affect other fields.
            Mix((long)w.rnd.state);
            foreach (var c in w.countries)
            {
                Mix(c.alive ? 1 : 0);
                // Money and population are rounded first, so small float drift does not change the
                // hash.
                Mix((long)Mathf.Round(c.stock[Res.Money])); Mix((long)Mathf.Round(c.population));
                Mix(c.buildings.Count); Mix(c.techs.Count); Mix(c.tiles);
                foreach (var u in c.mil.units)
                    if (!u.dead) { Mix(u.x * 1000 + u.y); Mix((long)(u.strength * 100)); }
            }
            return h;
        }
    }
}
