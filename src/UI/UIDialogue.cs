using TMPro;
using UnityEngine;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// A speech bubble placed at a viewport point, such as the player's head.
    /// </summary>
    public class UIDialogue : UIPanel {

        [SerializeField] protected TextMeshProUGUI label;

        public GameObject GO { get { return gameObject; } }

        public void SetDialogue( string text, Vector2 viewportPos ) {
            label.text = text;
            SetPosition( viewportPos );
        }

        public void SetPosition( Vector2 viewportPos ) {
            transform.position = new Vector3( viewportPos.x * Screen.width, viewportPos.y * Screen.height, 0f );
        }
    }
}
