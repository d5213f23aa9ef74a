/*
 * Holds one node of the military technology tree: cost, era, prerequisite ids and bonus values.
 * Chainable setters fill it in, each one returning the same instance.
 */
using UnityEngine;

namespace WorldOfObmerex
{
    // ------------------------------------------------------------------
    //  Описание узла военного дерева технологий.
    // ------------------------------------------------------------------
    public class MilTechDef
    {
        public string id;
        public string name;
        public string desc = "";
        public float cost;
        public int era;
        public string[] req = new string[0];

        /// <summary>
        /// B adds into this array at index (int)c, so repeated B calls for one category sum up.
        /// Only categories whose int value is 0 to 7 fit.
        /// </summary>
        public float[] bonus = new float[8];
        public float prod;
        public float logistics;
        public float fort;
        public float fuelSave;
        public float intelFloor;
        public float all;
        public string civ;

        // порядковый номер в списке
        public int index;
        // строка в дереве
        public int row;

        /// <summary>
        /// Replaces the whole prerequisite array, so a second Req call drops the ids from the
        /// first.
        /// </summary>
        public MilTechDef Req(params string[] r) { req = r; return this; }
        public MilTechDef Civ(string c) { civ = c; return this; }
        public MilTechDef Desc(string d) { desc = d; return this; }
        public MilTechDef B(UCat c, float v) { bonus[(int)c] += v; return this; }
    }
}
