using UnityEngine;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// One ground block of a level; the panner's first and last blocks bound where the player can go.
    /// </summary>
    public class LevelBlock : MonoBehaviour {

        public Bounds GetBounds() {
            return GetComponent<BoxCollider2D>().bounds;
        }
    }
}
