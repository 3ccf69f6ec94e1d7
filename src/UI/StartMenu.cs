/*
 * Runs the start menu. Once AppManager calls back, it measures the player, wires and shows the
 * menu buttons, and announces itself through OnInitialize. The play button fades the screen and
 * then loads the game scene.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Brinonor.OilHunt2 {

    public class StartMenu : MonoBehaviour {

        public const string GameScene = "Game";

        [SerializeField] protected StartMenuUI ui;
        [SerializeField] protected PlayerCatcher player;
        [SerializeField] protected Camera cam;
        [SerializeField] protected float fadeTime = 0.5f;

        public static event Action<StartMenu> OnInitialize;

        public StartMenuUI UI { get { return ui; } }
        public PlayerCatcher Player { get { return player; } }
        public Camera Cam { get { return cam; } }
        public Vector3 PlayerHeadPos { get { return player.transform.position + new Vector3( 0f, player.BoundsMax.y, 0f ); } }
        /// <summary>
        /// This reflects the quest panel's intro only.
        /// </summary>
        public bool IsAnimating { get { return ui.QuestDisplay.IsAnimating; } }

        void Start() {
            // Setup is handed to AppManager as a callback, so the menu is wired only through that
            // call.
            AppManager.Initialize( Setup );
        }

        void Setup() {
            player.BuildBounds();
            ui.Init( this );
            ui.ShowButtons();
            if( OnInitialize != null ) {
                OnInitialize( this );
            }
        }

        public void ButtonStartGame() {
            // Disabled first, so taps during the fade can't start another fade and load.
            ui.BtnPlay.interactable = false;
            AppManager.Instance.Fade( 1f, fadeTime, () => SceneManager.LoadScene( GameScene ) );
        }
    }
}
