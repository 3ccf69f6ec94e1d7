namespace Brinonor.OilHunt2 {

    /// <summary>
    /// The level driver: running uses energy, digging stands still, catching moves freely, and the
    /// level is won once the energy ratio reaches 1.
    /// </summary>
    public class GameManager : GameManagerBase {

        protected override void SetupOilRun() {
            player.CanMove = true;
            player.IsFaceDirection = true;
            player.IsAnimateMove = true;
            player.IsAnimateUpperBody = true;
            moveUseEnergy = true;
            moveCanExhaust = true;
            moveEnergyRate = settings.movement.energyRate;
        }

        protected override GamePhase TeardownOilRun( GamePhase nextPhase ) {
            return nextPhase;
        }

        protected override void SetupOilDig() {
            player.CanMove = false;
        }

        protected override GamePhase TeardownOilDig( GamePhase nextPhase ) {
            return nextPhase;
        }

        protected override void SetupOilCatch() {
            player.CanMove = true;
            player.IsFaceDirection = false;
            player.IsAnimateUpperBody = false;
            moveUseEnergy = false;
            moveCanExhaust = false;
        }

        protected override GamePhase TeardownOilCatch( GamePhase nextPhase ) {
            return nextPhase;
        }

        protected override bool EvaluateDidWin() {
            return energyRatio.Value >= 1f;
        }

        protected override void SetupLevel( LevelController gameLevel ) {
            // Under the level root, the player and the spray pan with the world.
            playerT.SetParent( gameLevel.transform );
            spawner.transform.SetParent( gameLevel.transform );
        }
    }
}
