using DG.Tweening;
using UnityEngine;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// What the player sees of a cave: its area and the oil surface, which drains in step with a spray.
    /// </summary>
    public class OilCaveView : MonoBehaviour {

        float shownLevel;

        public Bounds Bounds { get { return GetComponent<BoxCollider2D>().bounds; } }
        public float OilLevelWorld { get { return Bounds.min.y + shownLevel * Bounds.size.y; } }

        void Start() {
            shownLevel = GetComponent<OilCaveData>().OilLevel;
        }

        public void AnimateOilLevel( Vector3 spawnPos, float level, float time, GameSettings.CaveSettings caves ) {
            DOTween.To( () => shownLevel, l => shownLevel = l, level, time ).SetEase( caves.oilLevelEase );
        }
    }
}
