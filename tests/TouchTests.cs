/*
 * Feeds touches at screen points to a running level and checks the player's movement, its energy
 * use and the IsTouching flag. Right (x 1100) and Left (x 100) share y 360 and sit on either side
 * of the screen. Hold sets a finger's position and runs frames without lifting the finger, so a
 * later Hold on another finger stacks on top of it.
 */
using Brinonor.OilHunt2;
using UnityEngine;
using Xunit;

namespace Tests {

    public class TouchTests {

        static readonly Vector2 Right = new Vector2( 1100, 360 ), Left = new Vector2( 100, 360 );

        static void StartLevel() {
            World.Start( StartMenu.GameScene );
            // The result of the wait is not asserted here; a level that fails to start shows up in
            // the checks that follow.
            World.RunUntil( () => World.Game.GameRunning, 10 );
        }

        static void Hold( int finger, Vector2 at, int frames ) {
            Input.SetTouch( finger, at );
            Engine.Frames( frames );
        }

        [Fact]
        public void AHeldTouchMovesTowardsItsSideAndAShortTapAfterIdleIsDropped() {
            StartLevel();
            float startX = World.PlayerX;
            // A 3-frame touch after 30 idle frames must change neither the position nor the
            // energy, which stays at its full value of 100.
            World.Run( "wait 30", "touch 1100 360 3", "wait 30" );
            Assert.Equal( startX, World.PlayerX );
            Assert.Equal( 100f, World.Game.PlayerEnergy.Value );

            // Forty frames held on the right must move the player more than 0.5 forward and use
            // some energy.
            World.Run( "touch 1100 360 40" );
            Assert.True( World.PlayerX > startX + 0.5f );
            Assert.True( World.Game.PlayerEnergy.Value < 100f );
        }

        [Fact]
        public void TheNewestFingerDrives() {
            StartLevel();
            Hold( 0, Right, 40 );
            float x = World.PlayerX;
            Assert.True( World.Game.Player.MoveSpeed > 0f );
            // Finger 0 is still down on the right while finger 1 goes down on the left, and the
            // speed turns negative.
            Hold( 1, Left, 60 );
            Assert.True( World.Game.Player.MoveSpeed < 0f );
            Assert.True( World.PlayerX < x );

            // Lifting the newest finger leaves the older one queued, so the player keeps touching.
            Input.ReleaseTouch( 1 );
            Engine.Frames( 2 );
            Assert.True( World.Game.IsTouching );
        }

        [Fact]
        public void AFingerMovingBackDoesNotCount() {
            StartLevel();
            float startX = World.PlayerX;
            // The finger stays at x 1100 while its y falls 5 pixels a frame, from 600 down to 405.
            // A touch moving this way is expected never to register.
            for( int i = 0; i < 40; i++ ) {
                Hold( 0, new Vector2( Right.x, 600 - i * 5 ), 1 );
            }
            Assert.False( World.Game.IsTouching );
            Assert.Equal( startX, World.PlayerX );
        }
    }
}
