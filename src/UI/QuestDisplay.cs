using DG.Tweening;
using UnityEngine;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// The start menu's quest panel; its intro grows it into place.
    /// </summary>
    public class QuestDisplay : UIPanel {

        [SerializeField] protected float introTime = 1f;

        public bool IsAnimating { get; protected set; }

        public void IntroAnimation() {
            ShowPanel( true );
            IsAnimating = true;
            transform.localScale = Vector3.zero;
            transform.DOScale( Vector3.one, introTime ).OnComplete( () => IsAnimating = false );
        }
    }
}
