using UnityEngine;
using UnityEngine.EventSystems;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// The on-screen dig control of the oil run: pressing it over a cave drops the pipe, and holding it
    /// extends the pipe. While not reacting, presses are ignored.
    /// </summary>
    public class UICaveRun : MonoBehaviour, IPointerDownHandler, IPointerUpHandler {

        [SerializeField] protected CanvasGroup buttonGroup;
        [SerializeField] protected GameObject attention;

        GameManagerBase game;
        bool pressed;

        public bool IsReacting { get; set; }
        public bool IsPressing { get { return pressed && gameObject.activeInHierarchy; } }

        public void Setup( GameManagerBase gameManager ) {
            game = gameManager;
            IsReacting = true;
            game.OnOverCave += ButtonUpdate;
        }

        public void ShowUI( bool show ) {
            ShowUI( show, false );
        }

        /// <summary>Force refreshes the control even when it is already in that state.</summary>
        public void ShowUI( bool show, bool force ) {
            if( !force && show == gameObject.activeSelf ) {
                return;
            }
            gameObject.SetActive( show );
            if( show ) {
                ButtonUpdate( game.OverCave );
            }
        }

        /// <summary>The control is lit while a cave is below.</summary>
        public void ButtonUpdate( bool active ) {
            buttonGroup.alpha = active ? 1f : 0.5f;
        }

        public void SetButtonAttention( bool on ) {
            attention.SetActive( on );
        }

        public void OnPointerDown( PointerEventData eventData ) {
            if( !IsReacting ) {
                return;
            }
            pressed = true;
            game.DropPipe();
        }

        public void OnPointerUp( PointerEventData eventData ) {
            pressed = false;
        }
    }
}
