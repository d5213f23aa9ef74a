/*
 * Checks the Rng used by World and a country's MilState. The Rng tests cover ranges, degenerate
 * inputs and repeatability, including that a saved and reloaded world continues the same random
 * sequence. The MilState tests cover how it decides which techs can be researched and how Recalc
 * sums their bonuses. Worlds are built with a no-op onNotify set before Setup.
 */
using System;
using System.Collections.Generic;
using WorldOfObmerex;
using Xunit;

/// <summary>Issue 3: the simulation's random source and a country's military techs.</summary>
public class RngAndMilStateTests
{
    static World NewWorld(int seed)
    {
        var w = new World();
        w.onNotify = (c, m, k) => { };
        w.Setup(seed);
        return w;
    }

    [Fact]
    public void Rng_RangesHoldForMaxMinMaxAndDouble()
    {
        var r = new Rng(7);
        bool low = false, high = false, negative = false;
        // Across 5000 draws, Next(n) must stay in 0..n-1 and Next(lo, hi) in lo..hi-1, which here
        // is -5..4, and both ends must appear.
        for (int k = 0; k < 5000; k++)
        {
            int a = r.Next(10);
            Assert.InRange(a, 0, 9);
            int b = r.Next(-5, 5);
            Assert.InRange(b, -5, 4);
            low |= b == -5; high |= b == 4; negative |= b < 0;
            double d = r.NextDouble();
            Assert.True(d >= 0.0 && d < 1.0, "NextDouble " + d);
        }
        Assert.True(low && high && negative, "Next(-5, 5) should reach both ends");
        // Degenerate inputs: a non-positive bound gives 0, and an empty range gives its lower end.
        Assert.Equal(0, r.Next(0));
        Assert.Equal(0, r.Next(-3));
        Assert.Equal(3, r.Next(3, 3));
        // Seed 0 must still give a nonzero state.
        Assert.NotEqual(0UL, new Rng(0).state);
    }

    [Fact]
    public void Rng_OneSeedOneSequence_AndAReloadedWorldDrawsTheSameNext()
    {
        Rng a = new Rng(42), b = new Rng(42), other = new Rng(43);
        bool differs = false;
        for (int k = 0; k < 200; k++)
        {
            int x = a.Next(-1000, 1000);
            Assert.Equal(x, b.Next(-1000, 1000));
            differs |= x != other.Next(-1000, 1000);
        }
        Assert.True(differs, "seeds 42 and 43 gave the same numbers");

        World w = NewWorld(5);
        // One draw is made before saving, so the round trip is tested mid-sequence and not just at
        // the seeded start.
        w.rnd.Next(100);
        World back = SaveSystem.FromBytes(SaveSystem.ToBytes(w), out string err);
        Assert.Null(err);
        Assert.Equal(w.rnd.state, back.rnd.state);
        for (int k = 0; k < 50; k++)
        {
            // Next and NextDouble are interleaved, so both must advance the restored state the
            // same way as the original.
            Assert.Equal(w.rnd.Next(1000), back.rnd.Next(1000));
            Assert.Equal(w.rnd.NextDouble(), back.rnd.NextDouble());
        }
    }

    [Fact]
    public void MilState_HasNullAndCanResearchNeedsReqsAndCivilTech()
    {
        World w = NewWorld(3);
        Country c = w.countries[0];            // commands come from country 0 by default
        MilState m = c.mil;
        // A null requirement counts as known.
        Assert.True(m.Has(null));
        Assert.True(m.Has("basicinf"));          // given by Military.InitCountry
        Assert.False(m.Has("drill"));

        Assert.False(m.CanResearch(MilTechDB.Get("basicinf"), c));   // known
        Assert.False(m.CanResearch(MilTechDB.Get("rifling"), c));    // drill missing
        Assert.False(m.CanResearch(MilTechDB.Get("earlyart"), c));   // metallurgy missing
        Assert.True(m.CanResearch(MilTechDB.Get("drill"), c));

        // Through the command, as the military tech screen sends it.
        foreach (string id in new[] { "basicinf", "rifling", "earlyart" })
        {
            // Each refused request must leave researching null.
            Commands.Exec(w, Command.Make(Op.MilResearch, s: id));
            Assert.Null(m.researching);
        }
        c.techs.Add("metallurgy");
        Assert.True(m.CanResearch(MilTechDB.Get("earlyart"), c));
        Commands.Exec(w, Command.Make(Op.MilResearch, s: "drill"));
        Assert.Same(MilTechDB.Get("drill"), m.researching);
    }

    [Fact]
    public void MilState_RecalcSumsTheBonusesOfKnownTechs()
    {
        var m = new MilState();
        foreach (string id in new[] { "basicinf", "drill", "rifling", "milorg", "milradio", "c4i", "fortif", "precision", "satrecon", "hitechrecon" })
            m.techs.Add(id);
        m.Recalc();
        // The bonus for all categories is added to each category's own bonus.
        const float all = 0.05f + 0.10f;          // milradio + c4i
        // Infantry gets 0.10 and 0.15 plus the shared 0.15, which is 0.40 in all.
        Assert.Equal(0.10f + 0.15f + all, m.catBonus[(int)UCat.Infantry], 4);
        Assert.Equal(0.30f + all, m.catBonus[(int)UCat.Artillery], 4);
        Assert.Equal(0.10f + all, m.catBonus[(int)UCat.Air], 4);
        Assert.Equal(all, m.catBonus[(int)UCat.Navy], 4);
        Assert.Equal(0.10f, m.prodBonus, 4);
        Assert.Equal(0.10f + 0.15f, m.logisticsBonus, 4);
        Assert.Equal(0.25f, m.fortBonus, 4);
        Assert.Equal(100f, m.intelFloor, 4);    // the larger floor, not the sum
        // TechLevel should equal the ten known techs.
        Assert.Equal(10, m.TechLevel);

        m.techs.Clear();
        m.techs.Add("basicinf");
        m.Recalc();
        // With only basicinf known, every bonus is zero. This shows that Recalc resets the totals
        // rather than adding to the earlier ones.
        Assert.All(m.catBonus, v => Assert.Equal(0f, v));
        Assert.Equal(0f, m.prodBonus + m.logisticsBonus + m.fortBonus + m.intelFloor);
    }
}
