using TMPro;
using UnityEngine;
using UnityToolbag.TextSource;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// The end of a level: its title says whether it was won or lost; its buttons go to the menu or
    /// retry.
    /// </summary>
    public class UIGameOver : UIPanel {

        [SerializeField] protected GameManagerBase game;
        [SerializeField] protected TextMeshProUGUI title;
        [TextSourceId] [SerializeField] protected string winText;
        [TextSourceId] [SerializeField] protected string loseText;

        public void ShowGameOver() {
            ShowPanel( true );
            title.text = TextSource.Instance.GetText( game.GameLose ? loseText : winText );
        }
    }
}
