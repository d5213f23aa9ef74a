/*
 * Declares the shared enumerations and one small struct: resource kinds, message and operation
 * codes, tools, placement and building categories, biomes, and military domains, equipment,
 * missions and orders. Nothing here has behaviour; each type only names values. Msg, Op and Biome
 * are backed by byte, so their values fit in a single byte. Member order sets every numeric value.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace WorldOfObmerex
{
    /// <summary>
    /// Members take consecutive values from zero in declaration order, so Money is 0. Inserting a
    /// member renumbers every later one, while appending keeps existing values.
    /// </summary>
    public enum Res
    {
        Money, Wood, Planks, Stone, IronOre, Coal, Steel, Oil, Gas, Fuel, Plastic,
        Grain, Food, Goods, Machines, Science, Aluminium, Electronics,
        CopperOre, Bauxite, Gold, Silver, Uranium, RareEarth,
        Cotton, Wool, Milk, Meat, Fish, Vegetables, Fruit, SugarCrop, Grapes, Tea, Coffee, Tobacco, Honey, Eggs, Feed, Seeds,
        Copper, MetalParts, Rubber, Glass, Paper, Cardboard, Cloth, Cement, Fertilizer, Chemicals, Flour, Sugar,
        Tools, Furniture, Clothes, Cars, Trucks, Tractors, Locomotives, ConMachines, Appliances, Computers, Phones,
        Bread, Cheese, Butter, Canned, Drinks, Sweets, Wine, Chips,
        Processors, Batteries, Robots, MedEquipment, SatEquipment, Pharma, Supercomputers
    }
    /// <summary>
    /// Pairs a resource with two float quantities and carries no logic of its own.
    /// </summary>
    public struct Booster { public Res res; public float amount, bonus; }
    public enum Msg : byte
    {
        /// <summary>
        /// Hello is pinned to 1 and the rest follow it, so Welcome is 2 and Reject is 13. No member
        /// has the value 0.
        /// </summary>
        Hello = 1, Welcome, Lobby, Pick, Snapshot, Cmd, Tick, Speed, Hash, Resync, Kick, Bye, Reject
    }
    /// <summary>
    /// Values run from Build = 0 to Leave = 50 in declaration order, so inserting a member shifts
    /// every later byte value.
    /// </summary>
    public enum Op : byte
    {
        Build, Upgrade, Demolish, ToggleActive, Flatten, Claim, Link, Research, MilResearch, Tax,
        MilBudget, Mobilization, Law, MarketBuy, MarketSell,
        ProposeTrade, ProposeAlliance, Gift,
        DeclareWar, ProposePeace, AcceptOffer, DeclineOffer, CancelTreaty,
        ProposeDeal, ProposeGoods, Spy, UNPropose, UNVote, Nuke, LeisurePrice, LeisureAds, LeisureBuy,
        UnitOrder, UnitClick, GroupClick, UnitMission, FormationOrder, LoadNearby, Unload, Disband,
        Form, SetLine, AssignCommander, SetParent, RemoveFormation, AssignUnit, CreateFormation,
        EventChoice, Speed, Chat, Leave
    }
    public enum Tool { None, Build, Link, Demolish, Flatten, Claim, Order, Nuke }
    public enum Place { Land, Fertile, Forest, Hills, River, Coast, Deposit }
    public enum UCat { Infantry, Armor, Artillery, Air, Navy, AA, Recon, Support }
    public enum Look { Custom, Crop, Plantation, Orchard, Pasture, Fishery, Hive, Glasshouse, Mine, Plant, Works, Tanks, Clean }
    public enum BCat { Residential, Agriculture, Extraction, Industry, Energy, Commerce, Science, Admin, Infrastructure, Military,
                       Livestock, Food, Forestry, Metallurgy, Machinery, Chemistry, Electronics, Leisure }
    /// <summary>
    /// Byte-backed, with Ocean = 0 through Snow = 9.
    /// </summary>
    public enum Biome : byte { Ocean, Lake, Beach, Plains, Fields, Forest, Desert, Hills, Mountains, Snow }

    public enum Domain { Land, Air, Sea }
    public enum Eq
    {
        Rifles, Ammo, Parts, Meds, Guns,
        Trucks, APC, Tanks, HeavyTanks, EngVehicles, AAGuns,
        Fighters, Bombers, TransportPlanes, ReconPlanes, Helicopters, Drones,
        PatrolBoats, Corvettes, Frigates, Destroyers, Submarines, Carriers, TransportShips
    }
    public enum Mission { Reserve, Superiority, GroundSupport, Bombing, Recon, Transport, Patrol, Blockade, Convoy }
    public enum Order { Hold, Move, Attack, DefendCity, DefendRegion, Patrol, Recon, Retreat, Redeploy, GuardBorder, Train }
}
