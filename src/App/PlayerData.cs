/*
 * Holds two reactive options: sounds, on by default, and forceTouch, off by default.
 */
using UniRx;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// The player's options.
    /// </summary>
    public class PlayerData {

        public readonly BoolReactiveProperty sounds = new BoolReactiveProperty( true );
        public readonly BoolReactiveProperty forceTouch = new BoolReactiveProperty( false );
    }
}
