using System;
using UnityEngine;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// One oil cave: how full it is, how much oil it holds, and how its spray moves when dug.
    /// </summary>
    public class OilCaveData : MonoBehaviour {

        [Serializable] public struct CatchSettings {
            /// <summary>The spray's angle range in degrees, 90 being straight up.</summary>
            public Vector2 angles;
            public float excludeMiddle;
            public Vector2 startHoldTime;
            /// <summary>Sweep speeds in degrees per second.</summary>
            public Vector2 speeds;
        }

        [SerializeField] protected float oilLevel;
        [SerializeField] protected float amount;
        [SerializeField] protected OilCaveView view;

        public CatchSettings catchData;

        public float OilLevel { get { return oilLevel; } }
        public float Amount { get { return amount; } }
        public OilCaveView View { get { return view; } }

        public void Setup( LevelData.CaveLayout layout, OilCaveView caveView ) {
            oilLevel = layout.oilLevel;
            amount = layout.amount;
            catchData = layout.catchData;
            view = caveView;
        }

        /// <summary>
        /// A hit needs the tip, moved by the fudge, below the oil surface and above the cave floor. The
        /// oil above the tip is drawn out, so the level drops to the tip; reaching within bonusDepth of
        /// the floor is a bonus.
        /// </summary>
        public bool ExtractOil( Vector3 tip, Vector2 fudge, out float hitLevel, out bool hitBonus, out float oilAmount ) {
            var bounds = view.Bounds;
            float reach = tip.y + fudge.y;
            float surface = bounds.min.y + oilLevel * bounds.size.y;

            hitLevel = oilLevel;
            hitBonus = false;
            oilAmount = 0f;
            if( reach >= surface || reach < bounds.min.y || amount <= 0f ) {
                return false;
            }

            hitLevel = (reach - bounds.min.y) / bounds.size.y;
            oilAmount = amount * (oilLevel - hitLevel) / oilLevel;
            hitBonus = reach - bounds.min.y <= GameSettings.Instance.caves.bonusDepth;

            amount -= oilAmount;
            oilLevel = hitLevel;
            return true;
        }
    }
}
