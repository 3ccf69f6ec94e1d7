/*
 * Holds the start menu's buttons and panels. Init enables the buttons and binds the play and store
 * clicks, and ShowButtons reveals the button group unless IgnoreShowButton suppresses it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Brinonor.OilHunt2 {

    public class StartMenuUI : MonoBehaviour {

        [SerializeField] protected Button btnPlay;
        [SerializeField] protected Button btnStore;
        [SerializeField] protected Button btnSettings;
        [SerializeField] protected QuestDisplay questDisplay;
        [SerializeField] protected GameObject buttonRoot;
        [SerializeField] protected TextMeshProUGUI labelPlay;
        [SerializeField] protected RectTransform buttonPopup;
        [SerializeField] protected UIPanel storePanel;

        public Button BtnPlay { get { return btnPlay; } }
        public Button BtnStore { get { return btnStore; } }
        public Button BtnSettings { get { return btnSettings; } }
        public QuestDisplay QuestDisplay { get { return questDisplay; } }
        public GameObject ButtonRoot { get { return buttonRoot; } }
        public TextMeshProUGUI LabelPlay { get { return labelPlay; } }
        public RectTransform ButtonPopup { get { return buttonPopup; } }

        /// <summary>While set, ShowButtons leaves the buttons hidden.</summary>
        public bool IgnoreShowButton { get; set; }

        /// <summary>Puts the buttons back in their normal state and points them at the menu.</summary>
        public void Init( StartMenu menu ) {
            btnPlay.interactable = true;
            btnStore.interactable = true;
            btnSettings.interactable = true;
            btnStore.gameObject.SetActive( true );
            // Clearing before adding keeps repeated Init calls from stacking handlers.
            // RemoveAllListeners drops only listeners added from code, not those set in the
            // Inspector.
            btnPlay.onClick.RemoveAllListeners();
            btnPlay.onClick.AddListener( menu.ButtonStartGame );
            btnStore.onClick.RemoveAllListeners();
            // The store button opens the store panel directly, without going through StartMenu.
            btnStore.onClick.AddListener( () => storePanel.ShowPanel( true ) );
        }

        public void ShowButtons() {
            // Nothing here hides the root, so a root already shown stays shown even while
            // IgnoreShowButton is set.
            if( !IgnoreShowButton ) {
                buttonRoot.SetActive( true );
            }
        }
    }
}
