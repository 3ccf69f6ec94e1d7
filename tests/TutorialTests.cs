/*
 * Plays a first launch through the start menu dialogue and the whole tutorial level, then checks
 * that completion is saved and that the next launch skips the tutorial. Other tests call private
 * TutorialSystem methods through reflection to check which level loads, how dialogue past its end
 * behaves and when a cave locks the player. Shows searches the screen dump for a substring.
 * StandStill waits up to 120 frames for the speed to be exactly 0. Tutorial takes the first
 * TutorialSystem found and puts TutorialSettings.Instance into its private settings field before
 * any private method is called.
 */
using Brinonor.OilHunt2;
using System.IO;
using System.Reflection;
using Brinonor.OilHunt2.Tutorial;
using UnityEngine;
using Xunit;
using GamePhase = Brinonor.OilHunt2.GameManagerBase.GamePhase;

namespace Tests {

    public class TutorialTests {

        static bool Shows( string text ) {
            return World.Screen.Contains( text );
        }

        static void StandStill() {
            Assert.True( World.RunUntil( () => World.Game.Player.MoveSpeed == 0f, 120 ) );
        }

        [Fact]
        public void AFirstLaunchPlaysTheWholeTutorialAndTheNextLaunchGoesStraightToTheMenu() {
            // Passing false writes no save file, so the app sees a first launch.
            World.Start( "StartMenu", false );
            World.Run( "wait 2" );
            Assert.True( Shows( "text: Dialogue: Hello! I am a very thirsty oil monster." ) );
            World.Run( "tap" );
            Assert.True( Shows( "text: Dialogue: Help me find oil, and I will grow strong." ) );
            World.Run( "tap", "wait 1" );
            Assert.False( Shows( "Dialogue" ) );
            // While the tutorial runs, the store button is not shown and the settings button
            // cannot be clicked.
            Assert.False( Shows( "BtnStore" ) );
            Assert.False( Example.Host.Click( "BtnSettings" ) );
            World.Run( "click BtnPlay" );

            Assert.True( World.RunUntil( () => World.Game != null && World.Game.GameRunning, 120 ) );
            World.Run( "wait 1" );
            Assert.True( Shows( "text: Notification: Hold on the right to walk forward" ) );
            float x = World.PlayerX;
            // Twenty frames of the left key must not move the player at the first lesson, which
            // asks for a walk forward.
            World.Run( "key LEFT 20" );
            Assert.Equal( x, World.PlayerX );
            // Each HoldUntil holds one key until the next lesson text appears and then lets go.
            // The frame limits grow with the distance still to walk.
            Assert.True( World.HoldUntil( KeyCode.RightArrow, () => Shows( "walk back" ), 200 ) );
            Assert.True( World.HoldUntil( KeyCode.LeftArrow, () => Shows( "Find an oil well" ), 300 ) );
            // A well is found only well inside it, and the player is stopped there.
            Assert.True( World.HoldUntil( KeyCode.RightArrow, () => Shows( "Hold the dig button" ), 400 ) );
            StandStill();

            // Holding the dig control for 60 frames starts the oil lesson.
            World.Run( "press CaveRun 60" );
            Assert.True( World.RunUntil( () => Shows( "Move under the oil" ), 300 ) );
            World.Run( "wait 10" );
            // Time runs slowed during the catch lesson and must be back to 1 once the catch ends.
            Assert.True( Time.timeScale < 1f );
            // The lesson asks for some travel under the spray, as well as oil.
            World.Run( "key LEFT 10", "key RIGHT 10" );
            World.CatchUntilDone();
            Assert.Equal( 1f, Time.timeScale );
            Assert.True( World.RunUntil( () => Shows( "Move on to another well" ), 300 ) );

            // Walking past x 24 reaches the next well. The energy prompt is then expected once the
            // player stands still.
            Assert.True( World.HoldUntil( KeyCode.RightArrow, () => World.PlayerX > 24f, 400 ) );
            StandStill();
            Assert.True( World.RunUntil( () => Shows( "Fill the energy bar" ), 120 ) );
            World.Run( "press CaveRun 90" );
            Assert.True( World.RunUntil( () => World.Game.Phase == GamePhase.OilCatch, 200 ) );
            World.CatchUntilDone();
            Assert.True( World.RunUntil( () => !World.Game.GameRunning, 300 ) );
            Assert.Equal( GamePhase.GameComplete, World.Game.Phase );
            // The energy prompt is gone once the level is complete.
            Assert.False( Shows( "Fill the energy bar" ) );

            World.Run( "wait 30", "click BtnMenu" );
            Assert.True( World.RunUntil( () => Shows( "Dialogue: That was delicious! Thank you." ), 200 ) );
            World.Run( "tap" );
            Assert.True( Shows( "Dialogue: There are many more wells to find." ) );
            World.Run( "tap", "wait 1" );
            Assert.False( Shows( "Dialogue" ) );
            Assert.True( Shows( "text: BtnStore: Store" ) );
            // Each of the four tutorial steps must have logged its own design line.
            for( int step = 1; step <= 4; step++ ) {
                Assert.True( World.Logged( "design Tutorial Step " + step ) );
            }
            // Completion is written to the save file in the persistent data folder, in the same
            // JSON form that World.Start writes for tests that skip the tutorial.
            Assert.Contains( "\"TutorialComplete\":\"True\"", File.ReadAllText( Path.Combine( Application.persistentDataPath, AppManager.SaveFileName ) ) );

            // Restart leaves the environment variable unchanged, so the relaunch reads the same
            // save and goes straight to the menu.
            World.Restart( "StartMenu" );
            World.Run( "wait 5" );
            Assert.False( Shows( "Dialogue" ) );
            Assert.True( Shows( "text: BtnStore: Store" ) );
        }

        [Fact]
        public void SkipTutorialLeavesTheTutorialOff() {
            // skipTutorial lives on a shared settings instance, so the finally block turns it off
            // again for the other tests.
            TutorialSettings.Instance.skipTutorial = true;
            try {
                World.Start( "StartMenu", false );
                World.Run( "wait 5" );
                Assert.False( Shows( "Dialogue" ) );
                Assert.True( Shows( "text: BtnStore: Store" ) );
            }
            finally {
                TutorialSettings.Instance.skipTutorial = false;
            }
        }

        static TutorialSystem Tutorial() {
            var tutorial = Object.FindObjectsOfType<TutorialSystem>()[ 0 ];
            typeof( TutorialSystem ).GetField( "settings", BindingFlags.Instance | BindingFlags.NonPublic ).SetValue( tutorial, TutorialSettings.Instance );
            return tutorial;
        }

        /// <summary>
        /// Looks up a private instance method by name and invokes it with the given arguments,
        /// returning the result boxed as an object.
        /// </summary>
        static object Call( TutorialSystem tutorial, string method, params object[] args ) {
            return typeof( TutorialSystem ).GetMethod( method, BindingFlags.Instance | BindingFlags.NonPublic ).Invoke( tutorial, args );
        }

        [Fact]
        public void LoadedLevelsAreTheFirstWorldsFirstElseTheTutorialLevel() {
            World.Start( "StartMenu" );
            var tutorial = Tutorial();
            var overworld = OverworldSettings.Instance;
            var worlds = overworld.worlds;
            var level = ScriptableObject.CreateInstance<LevelData>();
            try {
                // There are three cases. When the first world holds a level, that level is
                // returned. When the first world has no levels, or there are no worlds at all, the
                // tutorial level is returned. The real worlds array is put back in the finally
                // block.
                overworld.worlds = new[] { new OverworldSettings.WorldData { levels = { level } } };
                Assert.Same( level, Call( tutorial, "HandleLoadLevel" ) );
                overworld.worlds = new[] { new OverworldSettings.WorldData() };
                Assert.Same( TutorialSettings.Instance.tutorialLevel, Call( tutorial, "HandleLoadLevel" ) );
                overworld.worlds = new OverworldSettings.WorldData[ 0 ];
                Assert.Same( TutorialSettings.Instance.tutorialLevel, Call( tutorial, "HandleLoadLevel" ) );
            }
            finally {
                overworld.worlds = worlds;
            }
        }

        [Fact]
        public void DialoguePastTheEndRepeatsTheLastLine() {
            World.Start( "StartMenu" );
            var tutorial = Tutorial();
            // An index of 10 is past the last line. Two calls in a row both return the last line,
            // so reading past the end neither fails nor changes the answer.
            typeof( TutorialSystem ).GetField( "dialogIndex", BindingFlags.Instance | BindingFlags.NonPublic ).SetValue( tutorial, 10 );
            Assert.Equal( "There are many more wells to find. Let's go!", Call( tutorial, "GetDialog" ) );
            Assert.Equal( "There are many more wells to find. Let's go!", Call( tutorial, "GetDialog" ) );
        }

        [Fact]
        public void ACaveLocksWithinItsInsetForAStoppedPlayerAndNotOnTheLastDugCave() {
            World.StandOverFirstCave();
            var tutorial = Tutorial();
            var game = World.Game;
            var player = game.Player;
            var cave = game.CurrentCave;
            var bounds = cave.View.Bounds;
            // Moves the player to x, keeping its y and setting z to 0, then asks the private
            // TestCaveLock whether the cave would lock for the given freeze flag and last dug
            // cave.
            bool Lock( float x, bool doFreeze, OilCaveData lastDug ) {
                player.transform.position = new Vector3( x, player.transform.position.y, 0f );
                return (bool)Call( tutorial, "TestCaveLock", game, doFreeze, lastDug );
            }

            Assert.True( Lock( bounds.center.x, true, null ) );
            // 3 m in: inside caveBoundary (2 m) but not firstCaveBoundary (4 m).
            Assert.False( Lock( bounds.min.x + 3f, true, null ) );
            // Without the freeze flag the same spot does lock, so that case uses the narrower 2 m
            // inset.
            Assert.True( Lock( bounds.min.x + 3f, false, null ) );
            // A cave that was the last one dug never locks, even at its center.
            Assert.False( Lock( bounds.center.x, false, cave ) );

            // A player moving at speed 2 locks only when the freeze flag is set.
            player.MoveSpeed = 2f;
            Assert.False( Lock( bounds.center.x, false, null ) );
            Assert.True( Lock( bounds.center.x, true, null ) );

            // Over the cave whose name ends in "2", the first search never locks.
            player.MoveSpeed = 0f;
            // About 250 frames of walking right carry the player to the second cave, and
            // StandStill waits for it to stop there.
            World.Run( "key RIGHT 250" );
            StandStill();
            Assert.Equal( "Cave2", game.CurrentCave.name );
            Assert.False( Lock( game.CurrentCave.View.Bounds.center.x, true, null ) );
            // Once a last dug cave is given, the second cave locks at its center, so the
            // never-locking rule applies only before any cave is dug.
            Assert.True( Lock( game.CurrentCave.View.Bounds.center.x, false, cave ) );
        }
    }
}
