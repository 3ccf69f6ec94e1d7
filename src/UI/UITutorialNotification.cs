using System;
using TMPro;
using UniRx;
using UnityEngine;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// The tutorial's prompt. MarkComplete shows a done or failed mark and hides the prompt after a
    /// while; a new prompt cancels a pending hide.
    /// </summary>
    public class UITutorialNotification : UIPanel {

        [SerializeField] protected TextMeshProUGUI label;
        [SerializeField] protected GameObject markDone;
        [SerializeField] protected GameObject markFailed;

        IDisposable pendingHide;

        public bool IsShowing { get; protected set; }
        public bool WillHide { get; protected set; }

        public void ShowNotification( string text ) {
            if( pendingHide != null ) {
                pendingHide.Dispose();
            }
            label.text = text;
            markDone.SetActive( false );
            markFailed.SetActive( false );
            ShowPanel( true );
            IsShowing = true;
            WillHide = false;
        }

        public void MarkComplete( bool success, float hideTime ) {
            (success ? markDone : markFailed).SetActive( true );
            WillHide = true;
            pendingHide = Observable.Timer( TimeSpan.FromSeconds( hideTime ) ).TakeUntilDestroy( this ).Subscribe( _ => {
                IsShowing = false;
                WillHide = false;
                ShowPanel( false );
            } );
        }
    }
}
