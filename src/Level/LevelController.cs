/*
 * Builds a level's objects from its data and gives floor-level points for the camera view.
 * CreateLevelController makes a root holding a panner, one ground block per blockCount and one
 * cave object per cave layout. FloorPoint maps a viewport x to the world x the camera sees, with y
 * taken from the root.
 */
using UnityEngine;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// The root of a built level. Its y is the floor; Left, Center and Right are the camera's edges and
    /// centre at floor height.
    /// </summary>
    public class LevelController : MonoBehaviour {

        [SerializeField] protected Camera levelCamera;

        public Vector3 Left { get { return FloorPoint( 0f ); } }
        public Vector3 Center { get { return FloorPoint( 0.5f ); } }
        public Vector3 Right { get { return FloorPoint( 1f ); } }

        Vector3 FloorPoint( float viewportX ) {
            // The viewport is sampled at half height and only its x is kept, with y replaced by
            // the root's y. Viewport x 0 and 1 therefore give the view's edges on the floor.
            var point = levelCamera.ViewportToWorldPoint( new Vector3( viewportX, 0.5f, 0f ) );
            return new Vector3( point.x, transform.position.y, 0f );
        }

        public static LevelController CreateLevelController( LevelData level, Camera cam ) {
            var root = new GameObject( "Level " + level.LevelId );
            var controller = root.AddComponent<LevelController>();
            controller.levelCamera = cam;
            var panner = root.AddComponent<LevelPanner>();

            // Ground blocks are one metre thick, their tops at the floor.
            for( int i = 0; i < level.blockCount; i++ ) {
                var block = new GameObject( "Ground " + i );
                block.transform.SetParent( root.transform );
                // Block i is centred at firstBlockX + (i + 0.5) * blockWidth. With firstBlockX -10
                // and width 4, block 0 spans -10 to -6 and block 1 spans -6 to -2. A centre y of
                // -0.5 with height 1 puts each block's top at local y 0.
                block.transform.localPosition = new Vector3( level.firstBlockX + (i + 0.5f) * level.blockWidth, -0.5f, 0f );
                block.AddComponent<BoxCollider2D>().size = new Vector2( level.blockWidth, 1f );
                panner.Blocks.Add( block.AddComponent<LevelBlock>() );
            }

            int caveLayer = GameSettings.Instance.caves.oilCaveLayer;
            foreach( var layout in level.caves ) {
                // Caves go on the oil cave layer, so the OilMask from GameSettings matches them.
                var cave = new GameObject( layout.name ) { layer = caveLayer };
                cave.transform.SetParent( root.transform );
                // The centre sits depth/2 below layout.top, so the box's top edge lies at top;
                // with top 0 and depth 3, the centre is at -1.5.
                cave.transform.localPosition = new Vector3( layout.x, layout.top - layout.depth / 2f, 0f );
                cave.AddComponent<BoxCollider2D>().size = new Vector2( layout.width, layout.depth );
                cave.AddComponent<OilCaveData>().Setup( layout, cave.AddComponent<OilCaveView>() );
            }
            return controller;
        }
    }
}
