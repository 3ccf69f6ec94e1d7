/*
 * Keeps the app-wide services alive across scenes and holds back scene setup until they exist.
 * Awake creates the ads, player data, save and store objects and subscribes to scene loads. Start
 * marks the app ready, may start the tutorial, then runs each callback queued through Initialize.
 * Every scene load fades the screen cover to transparent over sceneFadeTime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Brinonor.AlnoLin.Store;
using Brinonor.OilHunt2.Tutorial;
using DG.Tweening;
using GameAnalyticsSDK;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// The persistent root of the app: save, player data, store, ads, analytics and the screen fade.
    /// Scenes wait for it through Initialize.
    /// </summary>
    public class AppManager : MonoBehaviour {

        public const string SaveFileName = "save.json";

        [SerializeField] protected TutorialSystem tutorial;
        [SerializeField] protected CanvasGroup fadeGroup;
        [SerializeField] protected float sceneFadeTime = 0.5f;

        /// <summary>
        /// The list is static, so callbacks queued before any AppManager exists are kept. Start
        /// empties it.
        /// </summary>
        static readonly List<Action> waiting = new List<Action>();
        bool isReady;

        public static AppManager Instance { get; protected set; }

        public Ads Ads { get; protected set; }
        public PlayerData PlayerData { get; protected set; }
        public StoreManager Store { get; protected set; }
        public SaveManager SaveManager { get; protected set; }

        /// <summary>Runs onReady at once when the app is ready, else as soon as it is.</summary>
        public static void Initialize( Action onReady ) {
            // Until Start has run, onReady is queued, even when Instance is already set.
            if( Instance != null && Instance.isReady ) {
                onReady();
            }
            else {
                waiting.Add( onReady );
            }
        }

        void Awake() {
            Instance = this;
            DontDestroyOnLoad( gameObject );
            Ads = new Ads();
            PlayerData = new PlayerData();
            SaveManager = new SaveManager( Path.Combine( Application.persistentDataPath, SaveFileName ) );
            Store = new StoreManager();
            Store.Initialize();
            SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        void Start() {
            isReady = true;
            // The tutorial starts before the waiting scenes are set up, so it hears their OnInitialize.
            if( !TutorialSettings.Instance.skipTutorial && !SaveManager.GetValue( TutorialSystem.DATA_KEY, false ) ) {
                tutorial.App = this;
                tutorial.StartTutorial();
            }
            // The list is copied and cleared before the calls, so each callback runs once. Because
            // isReady is already true, a callback that calls Initialize runs at once instead of
            // adding to the list.
            var callbacks = waiting.ToArray();
            waiting.Clear();
            foreach( var callback in callbacks ) {
                callback();
            }
        }

        void OnDestroy() {
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            // Instance is cleared only when it still points here, so a newer instance is kept.
            if( Instance == this ) {
                Instance = null;
            }
        }

        void HandleSceneLoaded( Scene scene, LoadSceneMode mode ) {
            // After every scene load the cover fades to alpha 0 over sceneFadeTime, which is 0.5
            // seconds unless serialized otherwise.
            Fade( 0f, sceneFadeTime, null );
        }

        public void DataSave() {
            SaveManager.Save();
        }

        public void AnalyticsEvent( string eventName ) {
            GameAnalytics.NewDesignEvent( eventName );
        }

        public void AnalyticsProgression( GAProgressionStatus status, string world, string level ) {
            GameAnalytics.NewProgressionEvent( status, world, level );
        }

        public void AnalyticsResource( GAResourceFlowType flow, string currency, float amount, string itemType, string itemId ) {
            GameAnalytics.NewResourceEvent( flow, currency, amount, itemType, itemId );
        }

        /// <summary>Fades the screen cover to alpha in unscaled time, then calls back.</summary>
        public void Fade( float alpha, float duration, Action onComplete ) {
            // SetUpdate(true) runs the tween on unscaled time, so it keeps going when
            // Time.timeScale is 0. onComplete may be null.
            fadeGroup.DOFade( alpha, duration ).SetUpdate( true ).OnComplete( () => {
                if( onComplete != null ) {
                    onComplete();
                }
            } );
        }
    }
}
