using System;
using UnityEngine;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// The layout of one level: a row of ground blocks and the oil caves below them.
    /// </summary>
    public class LevelData : ScriptableObject {

        [Serializable] public struct CaveLayout {
            public string name;
            public float x;
            public float width;
            public float top;
            public float depth;
            /// <summary>The share of the cave's height filled with oil, 0..1.</summary>
            public float oilLevel;
            public float amount;
            public OilCaveData.CatchSettings catchData;
        }

        [SerializeField] protected string levelId;

        public float firstBlockX;
        public float blockWidth;
        public int blockCount;
        public CaveLayout[] caves = new CaveLayout[ 0 ];

        public string LevelId { get { return levelId; } }
    }
}
