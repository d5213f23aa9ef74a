using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex {
	/// <summary>
	/// Blueprint for a building — part of the shared, read-only game data.
	/// </summary>
	public class BuildingDef {
		public int    index;
		public string id, name, desc = "";
		public BCat   cat;
		public int    cost, workers;
		/// <summary>
		/// These defaults share one BuildingDB.None array across all defs; builders replace the
		/// array rather than writing into it.
		/// </summary>
		public ResAmount[] buildCost = BuildingDB.None;
		public int    buildMonths = 3;
		public ResAmount[] inputs  = BuildingDB.None;
		public ResAmount[] outputs = BuildingDB.None;
		public int    tier = 1;
		public int    maxLevel = 1;                 // number of upgrade stages
		public string[] levelNames;                 // display name of each stage; null = just `name`
		/// <summary>
		/// Levels overwrites this with defaults, so LevelTechs must be called after Levels, Tiers
		/// or LevelCount, not before.
		/// </summary>
		public string[] levelTechs;                 // tech needed to build stage N+2 (index N)
		public ResAmount[] extraOut  = BuildingDB.None;   // extra output added by upgrade stages
		/// <summary>
		/// Parallel to extraOut: entry i gives the stage at which extraOut[i] is added.
		/// </summary>
		public int[]       extraLevel = new int[0];       // the stage each extraOut line came with
		public float  powerUse, powerMake;
		public int    upkeep;
		public string tech;

		public Place  place;
		public Res    deposit;
		public int    housing, storage, eduCap, healthCap, tradeCap;
		public float  science, happiness, commerce, admin;
		public bool   needsCity, foundsCity;
		public bool   warm;
		public Look   look;
		public Color  lookColor = Color.gray;
		public Booster[] boosts = new Booster[0];
		public Eq[]   lines;
		public string milTech;
		public float  milScience;
		public int    trainCap;
		public bool   supplySource;
		public float  fortValue, atValue, aaValue, coastValue;
		public bool   radar;
		public int    unitCap;
		public LeisureInfo leisure;

		// builder helpers
		public BuildingDef Lines(params Eq[] l) { lines = l; return this; }
		public BuildingDef MilTech(string t) { milTech = t; return this; }
		public BuildingDef Cost(params ResAmount[] a) { buildCost = a; return this; }
		public BuildingDef In(params ResAmount[] a) { inputs = a; return this; }
		public BuildingDef Out(params ResAmount[] a) { outputs = a; return this; }
		public BuildingDef Tech(string t) { tech = t; return this; }
		public BuildingDef At(Place p) { place = p; return this; }
		/// <summary>
		/// Setting a deposit also forces Deposit placement, so a later At call would override it.
		/// </summary>
		public BuildingDef AtDeposit(Res r) { place = Place.Deposit; deposit = r; return this; }
		public BuildingDef Power(float use, float make) { powerUse = use; powerMake = make; return this; }
		public BuildingDef Upkeep(int u) { upkeep = u; return this; }
		public BuildingDef Tier(int t) { return this; }
		public BuildingDef Desc(string d) { desc = d; return this; }
		public BuildingDef City() { needsCity = true; return this; }
		public BuildingDef Warm() { warm = true; return this; }
		public BuildingDef Looks(Look l, Color c) { look = l; lookColor = c; return this; }

		/// <summary>Give the building upgrade stages, names taken verbatim — one per stage. The
		/// techs for the further stages come from <c>BuildingDB.DefaultTechs</c> (or whatever
		/// <see cref="LevelTechs"/> says).</summary>
		public BuildingDef Levels(params string[] names) { maxLevel = names.Length; levelNames = names; levelTechs = BuildingDB.DefaultTechs(maxLevel); return this; }
		/// <summary>Suffixes after the base name: <c>"Fort" .Tiers("wall","stronghold")</c> builds
		/// "Fort — wall" and "Fort — stronghold" — one stage per suffix.</summary>
		public BuildingDef Tiers(params string[] suffixes) {
			var names = new string[suffixes.Length];
			// Reads name at call time, so the name must be set before Tiers is called, or the
			// stages get a null prefix.
			for (int i = 0; i < suffixes.Length; i++) names[i] = name + " — " + suffixes[i];
			return Levels(names);
		}

		/// <summary>Named upgrade stages: <c>Name</c>, <c>Name II</c>, <c>Name III</c>…</summary>
		public BuildingDef LevelCount(int n) {
			var names = new string[n];
			// Stage 1 keeps the bare name; later stages take a numeral from BuildingDB.Roman by
			// index, so n must not exceed that table's length.
			for (int i = 0; i < n; i++) names[i] = i == 0 ? name : name + " " + BuildingDB.Roman[i];
			return Levels(names);
		}

		/// <summary>Techs needed to build each stage after the first.</summary>
		public BuildingDef LevelTechs(params string[] techs) { levelTechs = techs; return this; }

		/// <summary>At upgrade stage <paramref name="level"/> the building also makes
		/// <paramref name="amount"/> more of <paramref name="r"/>.</summary>
		public BuildingDef Extra(int level, Res r, float amount) {
			// Copies into a new array rather than appending in place, so the shared
			// BuildingDB.None default is never altered. extraOut and extraLevel grow together and
			// must stay the same length, pairing each output line with its stage.
			var o = new List<ResAmount>(extraOut);      o.Add(new ResAmount(r, amount));
			var l = new List<int>(extraLevel);          l.Add(level);
			extraOut = o.ToArray(); extraLevel = l.ToArray();
			return this;
		}

		/// <summary>Adds a booster for <paramref name="r"/> with the given amount and bonus.</summary>
		public BuildingDef Boost(Res r, float amount, float bonus) {
			var b = new List<Booster>(boosts);          b.Add(new Booster { res = r, amount = amount, bonus = bonus });
			boosts = b.ToArray();
			return this;
		}

		/// <summary>Display name of the given upgrade stage.</summary>
		public string LevelName(int level) => levelNames == null ? name : levelNames[Mathf.Clamp(level, 1, levelNames.Length) - 1];

		/// <summary>Tech needed to build stage <paramref name="level"/>; null for the first stage or when none is set.</summary>
		public string TechFor(int level) => levelTechs != null && level >= 2 && level - 2 < levelTechs.Length ? levelTechs[level - 2] : null;

		/// <summary>Whether this building produces this resource (base output or a stage).</summary>
		public bool Produces(Res r) {
			// Extra stage outputs count here whatever stage the building has reached, so this
			// answers "can ever produce", not "produces now".
			foreach (var o in outputs) if (o.res == r) return true;
			foreach (var o in extraOut) if (o.res == r) return true;
			return false;
		}
	}
}
