/*
 * Drives a running level through pause, resume, quit, retry, the debug win and lose items and an
 * application quit. Each test checks what the player would see and what the game does: time scale,
 * on-screen text, player position and the progression lines written to the shared log. Every test
 * begins with World.Start, so each one gets an emptied world and a save that marks the tutorial
 * done.
 */
using Brinonor.OilHunt2;
using UnityEngine;
using Xunit;
using GamePhase = Brinonor.OilHunt2.GameManagerBase.GamePhase;

namespace Tests {

    public class SessionTests {

        /// <summary>
        /// Fails the test unless the game scene reports GameRunning within 10 frames of loading.
        /// </summary>
        static void StartLevel() {
            World.Start( StartMenu.GameScene );
            Assert.True( World.RunUntil( () => World.Game.GameRunning, 10 ) );
        }

        [Fact]
        public void PauseAndResumeKeepTheTimeScale() {
            StartLevel();
            // A scale of 0.5 is set first, so the resume check shows that the earlier value comes
            // back and is not simply reset to 1.
            Time.timeScale = 0.5f;
            World.Run( "click BtnPause" );
            Assert.Equal( 0f, Time.timeScale );
            Assert.Contains( "text: PauseUI: Paused", World.Screen );
            float x = World.PlayerX;
            // Holding right for 30 frames while the scale is 0 must leave the player exactly where
            // it was.
            World.Run( "key RIGHT 30" );
            Assert.Equal( x, World.PlayerX );

            World.Run( "click BtnResume" );
            Assert.Equal( 0.5f, Time.timeScale );
            Assert.False( World.Game.GamePaused.Value );
            Assert.DoesNotContain( "Paused", World.Screen );
        }

        [Fact]
        public void PauseIsIgnoredBeforeTheWorldIsBuilt() {
            World.Start( StartMenu.GameScene );
            Assert.False( World.Game.GameRunning );
            // Click returning true shows the button can be reached. The pause is expected to be
            // ignored only because the level is not running yet.
            Assert.True( Example.Host.Click( "BtnPause" ) );
            Assert.False( World.Game.GamePaused.Value );
            Assert.Equal( 1f, Time.timeScale );
            Assert.DoesNotContain( "Paused", World.Screen );
        }

        [Fact]
        public void QuitFromPauseLoadsTheStartMenu() {
            StartLevel();
            World.Run( "click BtnPause", "click BtnQuit" );
            Assert.True( World.RunUntil( () => World.Scene == "StartMenu", 5 ) );
            // One more second in the new scene before checking that the time scale, which was 0
            // during the pause, is back to 1.
            World.Run( "wait 1" );
            Assert.Equal( 1f, Time.timeScale );
            Assert.True( World.Logged( "progression Fail World1:1-1" ) );
            Assert.Contains( "text: BtnPlay: Play", World.Screen );
        }

        [Fact]
        public void RetryFadesAndReloadsTheLevel() {
            StartLevel();
            World.Run( "menu GameManager Debug Lose", "click BtnRetry" );
            // The losing manager is kept so that the wait below can tell when a new
            // GameManagerBase instance takes its place. The 200-frame limit leaves room for the
            // fade.
            var lost = World.Game;
            Assert.Equal( "Game", World.Scene );
            Assert.True( World.RunUntil( () => World.Game != lost && World.Game != null && World.Game.GameRunning, 200 ) );
            Assert.Equal( 100f, World.Game.PlayerEnergy.Value );
            // Retry reloads the level without calling Restart, so the log keeps both Start lines:
            // one from the first start and one from the reload.
            Assert.Equal( 2, World.Log.FindAll( line => line.Contains( "progression Start" ) ).Count );
        }

        [Theory]
        [InlineData( "Debug Win", GamePhase.GameComplete, "Well done!" )]
        [InlineData( "Debug Lose", GamePhase.GameOver, "Out of energy" )]
        public void DebugMenuEndsTheLevel( string item, GamePhase phase, string title ) {
            // Each data row gives a debug menu item, the phase the level must end in and the title
            // text shown for it.
            StartLevel();
            World.Run( "menu GameManager " + item );
            Assert.Equal( phase, World.Game.Phase );
            Assert.False( World.Game.GameRunning );
            Assert.Contains( "text: Title: " + title, World.Screen );
        }

        [Fact]
        public void QuittingMidLevelLogsAnUndefinedProgression() {
            StartLevel();
            Engine.Quit();
            Assert.True( World.Logged( "progression Undefined World1:1-1" ) );
        }
    }
}
