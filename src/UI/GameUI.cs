/*
 * Gives game code one place to reach the in-game UI: the dig control, the game-over and pause
 * panels, and the pause button, all assigned in the Inspector.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Brinonor.OilHunt2 {

    public class GameUI : MonoBehaviour {

        [SerializeField] protected UICaveRun caveRun;
        [SerializeField] protected UIGameOver gameOver;
        [SerializeField] protected UIPause pauseUI;
        [SerializeField] protected Button pauseButton;

        public UICaveRun CaveRun { get { return caveRun; } }
        public UIGameOver GameOver { get { return gameOver; } }
        public UIPause PauseUI { get { return pauseUI; } }
        public Button PauseButton { get { return pauseButton; } }
    }
}
