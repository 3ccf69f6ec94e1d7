/*
 * Base for panels that are shown and hidden by toggling their own GameObject.
 */
using UnityEngine;

namespace Brinonor.OilHunt2 {

    public class UIPanel : MonoBehaviour {

        public void ShowPanel( bool show ) {
            gameObject.SetActive( show );
        }

        public void HidePanel() {
            ShowPanel( false );
        }
    }
}
