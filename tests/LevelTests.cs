/*
 * These xUnit facts play a level through the World harness and check what the game reports. Each
 * fact starts the game scene, or stands the player over the first cave. It then feeds scripted
 * input strings, runs until a condition holds or a cap is reached, and checks the phase, energy,
 * oil caught, screen text and log lines. Logged analytics lines name the level as world and id,
 * such as "World1:1-1" for the default level.
 */
using System;
using System.Reflection;
using Brinonor.OilHunt2;
using UnityEngine;
using Xunit;
using GamePhase = Brinonor.OilHunt2.GameManagerBase.GamePhase;

namespace Tests {

    public class LevelTests {

        [Fact]
        public void DigOverACaveSpraysOilThatIsCaughtUntilTheLevelIsWon() {
            World.StandOverFirstCave();
            float energyAtCave = World.Game.PlayerEnergy.Value;
            // Walking to the cave has already cost energy, so the later rise above this value can
            // only come from caught oil.
            Assert.True( energyAtCave < 100f );

            // A 90-step dig lets the pipe reach the oil. The 20-step dig in the miss test stops
            // above it.
            World.Run( "press CaveRun 90" );
            Assert.True( World.RunUntil( () => World.Game.Phase == GamePhase.OilCatch, 200 ) );
            World.CatchUntilDone();

            Assert.True( World.Game.PlayerOilCollected.Value > 0f );
            Assert.True( World.Game.PlayerEnergy.Value > energyAtCave );
            Assert.Equal( GamePhase.GameComplete, World.Game.Phase );
            Assert.Contains( "text: Title: Well done!", World.Screen );
            Assert.True( World.Logged( "progression Start World1:1-1" ) );
            Assert.True( World.Logged( "progression Complete World1:1-1" ) );
        }

        [Fact]
        public void AnalyticsNameTheLevelThatTheLoadHandlerGives() {
            // The test works on a copy of the first level, so setting its private id does not
            // change the shared settings asset.
            var level = UnityEngine.Object.Instantiate( OverworldSettings.Instance.worlds[ 0 ].levels[ 0 ] );
            typeof( LevelData ).GetField( "levelId", BindingFlags.Instance | BindingFlags.NonPublic ).SetValue( level, "2-1" );
            Func<LevelData> load = () => level;
            // The handler is static, so it is removed in finally. Otherwise a failing run would
            // leave it attached for later tests.
            GameManagerBase.OnLoadLevel += load;
            try {
                World.Start( StartMenu.GameScene );
                Assert.True( World.RunUntil( () => World.Game.GameRunning, 10 ) );
                // The debug Lose command fails the level at once, which logs the Fail line without
                // any play.
                World.Run( "menu GameManager Debug Lose" );
            }
            finally {
                GameManagerBase.OnLoadLevel -= load;
            }
            // The id "2-1" appears only on the copy returned by the handler, so these lines prove
            // the handler's level was used.
            Assert.True( World.Logged( "progression Start World:2-1" ) );
            Assert.True( World.Logged( "progression Fail World:2-1" ) );
        }

        [Fact]
        public void OnlyBodiesOnTheOilLayerAreCaught() {
            World.Start( StartMenu.GameScene );
            Assert.True( World.RunUntil( () => World.Game.GameRunning, 10 ) );
            var rock = new GameObject( "Rock" );
            rock.AddComponent<BoxCollider2D>();
            // Gravity is off so the rock stays where the player is for the whole wait.
            rock.AddComponent<Rigidbody2D>().gravityScale = 0f;
            rock.transform.position = World.Game.Player.transform.position;
            World.Run( "wait 2" );
            // The rock sits on the default layer and stays active, which the test takes to mean it
            // was not caught.
            Assert.True( rock.activeSelf );
        }

        [Fact]
        public void RunningOutOfEnergyAwayFromACaveLoses() {
            World.Start( StartMenu.GameScene );
            World.RunUntil( () => World.Game.GameRunning, 10 );
            var player = World.Game.Player;
            // Once the braking distance passes what the energy left can carry, away from a cave, the
            // player is exhausted: the legs give way and the speed runs down whatever the input.
            Assert.True( World.HoldUntil( KeyCode.RightArrow, () => player.IsAnimPlaying( 1, "exhausted_forward" ), 700 ) );
            Assert.True( World.Game.PlayerEnergy.Value < 20f );
            float speed = player.MoveSpeed;
            World.Run( "key LEFT 10" );
            // Holding left while exhausted does not turn the player. The speed only runs down,
            // staying above 0.5 and at or below the speed before the key.
            Assert.InRange( player.MoveSpeed, 0.5f, speed );
            Assert.True( World.RunUntil( () => !World.Game.GameRunning, 600 ) );

            Assert.Equal( GamePhase.GameOver, World.Game.Phase );
            Assert.False( World.Game.OverCave );
            Assert.Equal( 0f, World.Game.PlayerEnergy.Value );
            Assert.Contains( "text: Title: Out of energy", World.Screen );
            Assert.True( World.Logged( "progression Fail World1:1-1" ) );
        }

        [Fact]
        public void RunningCostsEnergyPerMetreAndStandingCostsNothing() {
            World.Start( StartMenu.GameScene );
            World.RunUntil( () => World.Game.GameRunning, 10 );
            float startX = World.PlayerX;
            World.HoldUntil( KeyCode.RightArrow, () => World.PlayerX > startX + 3f, 200 );
            World.RunUntil( () => World.Game.Player.MoveSpeed == 0f, 120 );
            // The player is stopped first, so braking distance is included in the metres charged.
            float moved = World.PlayerX - startX;
            float energy = World.Game.PlayerEnergy.Value;

            // energyRate is 3 a metre; the start of a touch costs at most inputStartEnergy more.
            Assert.InRange( 100f - energy, 3f * moved, 3f * moved + 1f );
            // The ratio is energy times 0.5 over 100, so 82 energy gives 0.41.
            Assert.Equal( energy * 0.5f / 100f, World.Game.EnergyRatio.Value, 3 );
            World.Run( "wait 60" );
            // Sixty idle steps leave energy exactly equal, not just close.
            Assert.Equal( energy, World.Game.PlayerEnergy.Value );
        }

        [Fact]
        public void APipeThatStopsAboveTheOilMissesAndEndsTheLevel() {
            World.StandOverFirstCave();
            World.Run( "press CaveRun 20" );
            Assert.True( World.RunUntil( () => !World.Game.GameRunning, 300 ) );

            Assert.Equal( GamePhase.GameOver, World.Game.Phase );
            Assert.True( World.Logged( "play OilMiss" ) );
            Assert.Equal( 0f, World.Game.PlayerOilCollected.Value );
        }

        [Fact]
        public void ExtractOilHitsOnlyBetweenTheSurfaceAndTheFloor() {
            World.StandOverFirstCave();
            var cave = World.Game.CurrentCave;
            var bounds = cave.View.Bounds;
            // The surface is the cave's floor plus OilLevel as a fraction of its height. A floor
            // at 0, height 10 and level 0.6 put it at 6.
            float surface = bounds.min.y + cave.OilLevel * bounds.size.y;
            float level, amount;
            bool bonus;

            Assert.False( cave.ExtractOil( new Vector3( 0, surface + 0.1f ), Vector2.zero, out level, out bonus, out amount ) );
            Assert.False( cave.ExtractOil( new Vector3( 0, bounds.min.y - 0.1f ), Vector2.zero, out level, out bonus, out amount ) );
            // The fudge reaches below the tip, into the oil.
            Assert.True( cave.ExtractOil( new Vector3( 0, surface + 0.1f ), Vector2.down, out level, out bonus, out amount ) );
            Assert.False( bonus );
            // The amount is the drop from 0.8 as a share of 0.8, times 100. A new level of 0.6
            // gives 25, and the cave's Amount falls from 100 to 75.
            Assert.Equal( 100f * (0.8f - level) / 0.8f, amount, 3 );
            Assert.Equal( 100f - amount, cave.Amount, 3 );
            Assert.Equal( level, cave.OilLevel );

            Assert.True( cave.ExtractOil( new Vector3( 0, bounds.min.y + 0.2f ), Vector2.zero, out level, out bonus, out amount ) );
            // A hit 0.2 above the floor counts as a bonus, unlike the hit near the surface.
            Assert.True( bonus );
        }

        [Fact]
        public void LeavingTheCatchZoneRunsAgainWithEnergyUse() {
            World.StandOverFirstCave();
            World.Run( "press CaveRun 90" );
            Assert.True( World.RunUntil( () => World.Game.Phase == GamePhase.OilCatch, 200 ) );
            // Spent adds back 4 energy per unit of oil caught, so energy gained from oil cancels
            // out. For example, 5 oil at 90 energy gives 30.
            float Spent() => 100f + World.Game.PlayerOilCollected.Value * 4f - World.Game.PlayerEnergy.Value;

            float atCatch = Spent();
            World.Run( "key LEFT 20", "wait 30" );
            // Moving 20 steps inside the catch zone leaves Spent unchanged to two places, so
            // running there is free.
            Assert.Equal( atCatch, Spent(), 2 );

            // catchZoneRadius is 4 m either side of the spray.
            World.HoldUntil( KeyCode.LeftArrow, () => World.PlayerX < 1f, 300 );
            Assert.Equal( GamePhase.OilCatch, World.Game.Phase );
            // Beyond the zone, running costs energy again. More than 3 is over one metre at 3 per
            // metre.
            Assert.True( Spent() > atCatch + 3f );
        }
    }
}
