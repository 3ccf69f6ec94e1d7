/*
 * Shared harness for all the test classes. Start points PERSISTENT_DATA_PATH at a new temporary
 * folder and can write a save that marks the tutorial complete; Restart then resets the engine,
 * clears the log and starts the scene with one frame. Every Unity log message goes into Log, which
 * Logged searches by substring. Run sends text commands to the host, and RunUntil, HoldUntil and
 * CatchUntilDone step frames until a condition holds or a frame limit runs out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brinonor.OilHunt2;
using Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Tests {

    /// <summary>
    /// Starts the game as the host does, each time in an emptied world with its own save folder.
    /// </summary>
    public static class World {

        public static readonly List<string> Log = new List<string>();

        static World() {
            // Subscribed once for the whole test run, so Log keeps growing until Restart clears
            // it.
            Application.logMessageReceived += ( text, stack, type ) => Log.Add( text );
        }

        public static GameManagerBase Game { get { return GameManagerBase.Instance; } }
        public static float PlayerX { get { return Game.Player.transform.localPosition.x; } }
        public static string Scene { get { return SceneManager.GetActiveScene().name; } }
        public static string Screen { get { return Host.State(); } }

        public static void Start( string scene, bool tutorialDone = true ) {
            // The "N" format gives 32 hex digits with no hyphens, so every Start gets a folder
            // name of its own.
            var dir = Path.Combine( Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString( "N" ) );
            Environment.SetEnvironmentVariable( "PERSISTENT_DATA_PATH", dir );
            if( tutorialDone ) {
                Directory.CreateDirectory( dir );
                File.WriteAllText( Path.Combine( dir, AppManager.SaveFileName ), "{\"TutorialComplete\":\"True\"}" );
            }
            Restart( scene );
        }

        /// <summary>A new launch with the same save.</summary>
        public static void Restart( string scene ) {
            Engine.Reset();
            Log.Clear();
            Scenes.Start( scene );
            // One frame after the scene starts lets its objects run their first update before a
            // test looks at them.
            Engine.Frame();
        }

        public static void Run( params string[] commands ) {
            foreach( var command in commands ) {
                Host.Run( command );
            }
        }

        public static bool RunUntil( Func<bool> condition, int maxFrames ) {
            // The condition is checked before each frame, so one already true runs 0 frames. The
            // result is the condition after the last frame; with a limit of 0 it is checked only
            // once.
            for( int i = 0; i < maxFrames && !condition(); i++ ) {
                Engine.Frame();
            }
            return condition();
        }

        public static bool HoldUntil( KeyCode key, Func<bool> condition, int maxFrames ) {
            Input.SetKey( key, true );
            bool reached = RunUntil( condition, maxFrames );
            Input.SetKey( key, false );
            // One more frame after letting go makes the game see the key released before the
            // caller goes on.
            Engine.Frame();
            return reached;
        }

        /// <summary>Starts a level and walks right until the player is over the first cave, standing.</summary>
        public static void StandOverFirstCave() {
            Start( StartMenu.GameScene );
            Assert.True( RunUntil( () => Game.GameRunning, 10 ) );
            // Walks until x reaches 7.5, waits until the speed is under 0.1, and then requires the
            // game to report the player over a cave.
            Assert.True( HoldUntil( KeyCode.RightArrow, () => PlayerX >= 7.5f, 300 ) );
            Assert.True( RunUntil( () => Math.Abs( Game.Player.MoveSpeed ) < 0.1f, 120 ) );
            Assert.True( Game.OverCave );
        }

        /// <summary>Follows the lowest falling drop until the catch ends, as a player moving under the spray does.</summary>
        public static void CatchUntilDone() {
            // Runs at most 1200 frames, stopping sooner when the phase leaves OilCatch. Each frame
            // it takes the lowest drop that is not kinematic and steers with a 0.3 dead zone. A
            // gap of 0.5 holds right, a gap of -0.1 holds neither key, and no drops gives a gap of
            // 0, which stands still.
            for( int i = 0; i < 1200 && Game.Phase == GameManagerBase.GamePhase.OilCatch; i++ ) {
                var drops = UnityEngine.Object.FindObjectsOfType<OilParticle>().Where( p => !p.GetComponent<Rigidbody2D>().isKinematic ).OrderBy( p => p.transform.position.y ).ToArray();
                float dx = drops.Length > 0 ? drops[ 0 ].transform.position.x - Game.Player.transform.position.x : 0f;
                Input.SetKey( KeyCode.RightArrow, dx > 0.3f );
                Input.SetKey( KeyCode.LeftArrow, dx < -0.3f );
                Engine.Frame();
            }
            // Both keys are released so that no held key carries over into the caller's next
            // steps.
            Input.SetKey( KeyCode.RightArrow, false );
            Input.SetKey( KeyCode.LeftArrow, false );
        }

        public static bool Logged( string text ) {
            return Log.Exists( line => line.Contains( text ) );
        }
    }
}
