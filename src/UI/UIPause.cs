using UnityEngine;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// The pause panel; it shows only when the game took the pause.
    /// </summary>
    public class UIPause : UIPanel {

        [SerializeField] protected GameManagerBase game;

        public void Pause() {
            game.SetGamePaused( true );
            ShowPanel( game.GamePaused.Value );
        }

        public void Resume() {
            game.SetGamePaused( false );
            ShowPanel( false );
        }

        /// <summary>Resumes first, so the menu runs at the kept time scale.</summary>
        public void Quit() {
            Resume();
            game.StopGame();
        }
    }
}
