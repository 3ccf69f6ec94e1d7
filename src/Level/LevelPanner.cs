using System.Collections.Generic;
using UnityEngine;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// The camera stays put and the world moves: PanAll shifts every panner, and with it all that
    /// stands under it.
    /// </summary>
    public class LevelPanner : MonoBehaviour {

        static readonly List<LevelPanner> panners = new List<LevelPanner>();

        [SerializeField] protected List<LevelBlock> blocks = new List<LevelBlock>();

        public static LevelPanner MainPanner { get { return panners.Count > 0 ? panners[ 0 ] : null; } }

        public List<LevelBlock> Blocks { get { return blocks; } }
        public LevelBlock FirstBlock { get { return blocks[ 0 ]; } }
        public LevelBlock LastBlock { get { return blocks[ blocks.Count - 1 ]; } }

        void Awake() {
            panners.Add( this );
        }

        void OnDestroy() {
            panners.Remove( this );
        }

        public static void PanAll( float delta, Camera cam ) {
            foreach( var panner in panners ) {
                panner.transform.position += new Vector3( delta, 0f, 0f );
            }
        }
    }
}
