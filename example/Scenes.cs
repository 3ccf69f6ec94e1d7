/*
 * Builds in code the objects that scene files and prefabs would otherwise supply, then loads the
 * first scene. Start registers a builder for each of the two scenes and hands BuildPersistent to
 * Engine.Build before calling SceneManager.LoadScene. Builders create objects with Node, add
 * components, and fill their serialized fields by name through Set, which reaches private fields
 * by reflection. Buttons get their handlers as listeners added in code.
 */
using Brinonor.OilHunt2;
using System;
using System.Reflection;
using Brinonor.OilHunt2.Store;
using Brinonor.OilHunt2.Tutorial;
using DarkTonic.MasterAudio;
using Spine.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityToolbag.TextSource;

namespace Example {

    /// <summary>
    /// What the editor would hold: the scenes StartMenu and Game with their serialized fields and
    /// button wiring, the prefabs, and the persistent AppManager and TutorialSystem with their UI.
    /// </summary>
    public static class Scenes {

        public const string StartMenuScene = "StartMenu";

        /// <summary>Registers the scenes, makes the persistent objects and loads the first scene.</summary>
        public static void Start( string firstScene ) {
            Engine.RegisterScene( StartMenuScene, BuildStartMenu );
            Engine.RegisterScene( StartMenu.GameScene, BuildGame );
            Engine.Build( BuildPersistent );
            SceneManager.LoadScene( firstScene );
        }

        /// <summary>
        /// Each loop step looks only at fields declared on that one type and then moves to the base
        /// class, because a private field of a base class is not returned when asking the derived
        /// type. The first match wins. A field found nowhere throws ArgumentException with its
        /// name, and FieldInfo.SetValue throws if the value's type does not fit. The target is
        /// returned so calls can be used inline.
        /// </summary>
        static T Set<T>( T target, string field, object value ) {
            for( var t = target.GetType(); t != null; t = t.BaseType ) {
                var f = t.GetField( field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly );
                if( f != null ) {
                    f.SetValue( target, value );
                    return target;
                }
            }
            throw new ArgumentException( "No field " + field + " on " + target.GetType().Name );
        }

        /// <summary>
        /// SetParent with worldPositionStays false leaves the new object at its parent's origin,
        /// and a null parent leaves it at the scene root. Passing active as false makes the object
        /// and everything under it inactive in the hierarchy.
        /// </summary>
        static GameObject Node( string name, Transform parent, bool active = true ) {
            var go = new GameObject( name );
            go.transform.SetParent( parent, false );
            go.SetActive( active );
            return go;
        }

        /// <summary>
        /// A null textId gives a plain label. Any other id also adds a TextSourceField carrying
        /// that id next to the label.
        /// </summary>
        static TextMeshProUGUI Label( GameObject go, string textId ) {
            var label = go.AddComponent<TextMeshProUGUI>();
            if( textId != null ) {
                go.AddComponent<TextSourceField>().textId = textId;
            }
            return label;
        }

        /// <summary>
        /// The label sits on the button's own object, so GetComponent&lt;TextMeshProUGUI&gt; on the
        /// button finds it. A listener is added only when an action is given; otherwise the button
        /// has no handler.
        /// </summary>
        static Button ButtonNode( string name, Transform parent, string textId, Action onClick = null ) {
            var go = Node( name, parent );
            Label( go, textId );
            var button = go.AddComponent<Button>();
            if( onClick != null ) {
                button.onClick.AddListener( () => onClick() );
            }
            return button;
        }

        static Camera MainCamera() {
            var cam = Node( "Main Camera", null ).AddComponent<Camera>();
            // The camera sits 2 units up and 10 units back from the origin, and with default
            // rotation it looks along +z.
            cam.transform.position = new Vector3( 0f, 2f, -10f );
            return cam;
        }

        static PlayerCatcher BuildPlayer( Transform parent ) {
            var go = Node( "Player", parent );
            // A 2 by 2 trigger box offset up by 1 spans local y from 0 to 2, so its bottom sits at
            // the player's pivot.
            var body = go.AddComponent<BoxCollider2D>();
            body.isTrigger = true;
            body.size = new Vector2( 2f, 2f );
            body.offset = new Vector2( 0f, 1f );
            var offset = new Vector3( 0.3f, 0.5f, 0f );
            var pipeSpawn = Node( "PipeSpawn", go.transform ).transform;
            var pipeFollow = Node( "PipeFollow", go.transform ).transform;
            // PipeSpawn, PipeFollow and the pipeOffset field all get the same (0.3, 0.5), so all
            // three start at one point.
            pipeSpawn.localPosition = pipeFollow.localPosition = offset;
            var player = go.AddComponent<PlayerCatcher>();
            Set( player, "spineSprite", Node( "Skeleton", go.transform ).AddComponent<SkeletonAnimation>() );
            Set( player, "bodyCollider", body );
            Set( player, "effector", go.AddComponent<Effector2D>() );
            Set( player, "pipeSpawn", pipeSpawn );
            Set( player, "pipeFollow", pipeFollow );
            Set( player, "pipeOffset", offset );
            player.anims = new PlayerCatcher.AnimNames {
                idle = "idle", idleNoPipe = "idle_no_pipe", run = "run", legsStop = "legs_stop",
                pipeExpand = "pipe_expand", pipeDrop = "pipe_drop", mouthOpen = "mouth_open", mouthOpenLoop = "mouth_open_loop",
                exhausted = "exhausted", exhaustedLoop = "exhausted_loop", exhaustedUpper = "exhausted_upper",
                exhaustedForward = "exhausted_forward", exhaustedBackward = "exhausted_backward",
                loseStart = "lose_start", loseLoop = "lose_loop"
            };
            return player;
        }

        static void BuildPersistent() {
            // Prefabs live under an inactive root, so they never run; their copies do.
            var prefabs = Node( "Prefabs", null, false );
            // DontDestroyOnLoad keeps the prefab root, and everything under it, across scene
            // loads.
            UnityEngine.Object.DontDestroyOnLoad( prefabs );
            var pipe = Node( "OilPipe", prefabs.transform ).AddComponent<OilPipe>();
            Set( pipe, "body", Node( "Body", pipe.transform ).AddComponent<SpriteRenderer>() );
            Set( pipe, "holeSprite", Node( "Hole", pipe.transform, false ).AddComponent<SpriteRenderer>() );
            var settings = GameSettings.Instance;
            // prefabs is a struct field on the settings object, so assigning through it changes
            // the shared asset instance in place, not a copy.
            settings.prefabs.pipe = pipe;
            settings.prefabs.player = BuildPlayer( prefabs.transform );

            // The tutorial and its UI are built before AppManager so they can be assigned to it.
            // Every piece of this UI starts inactive.
            var tutorialGo = Node( "TutorialSystem", null );
            UnityEngine.Object.DontDestroyOnLoad( tutorialGo );
            var tutorial = tutorialGo.AddComponent<TutorialSystem>();
            var dialogue = Node( "Dialogue", tutorialGo.transform, false ).AddComponent<UIDialogue>();
            Set( dialogue, "label", Label( dialogue.gameObject, null ) );
            var notify = Node( "Notification", tutorialGo.transform, false ).AddComponent<UITutorialNotification>();
            Set( notify, "label", Label( notify.gameObject, null ) );
            Set( notify, "markDone", Node( "MarkDone", notify.transform, false ) );
            Set( notify, "markFailed", Node( "MarkFailed", notify.transform, false ) );
            // TapContinue gets a label with text id tap_continue, plus the RectTransform and
            // CanvasGroup handed to the tutorial below.
            var tap = Node( "TapContinue", tutorialGo.transform, false );
            Label( tap, "tap_continue" );
            Set( tutorial, "uiDialogue", dialogue );
            Set( tutorial, "uiForward", Node( "ArrowForward", tutorialGo.transform, false ).AddComponent<UIPanel>() );
            Set( tutorial, "uiBackward", Node( "ArrowBackward", tutorialGo.transform, false ).AddComponent<UIPanel>() );
            Set( tutorial, "uiNotify", notify );
            Set( tutorial, "tapContinue", tap.AddComponent<RectTransform>() );
            Set( tutorial, "tapGroup", tap.AddComponent<CanvasGroup>() );

            var appGo = Node( "AppManager", null );
            UnityEngine.Object.DontDestroyOnLoad( appGo );
            // AddComponent on an active object runs Awake at once, before the two fields below are
            // set. Awake reads neither tutorial nor fadeGroup, so setting them afterwards is
            // enough.
            var app = appGo.AddComponent<AppManager>();
            Set( app, "tutorial", tutorial );
            Set( app, "fadeGroup", Node( "Fade", appGo.transform ).AddComponent<CanvasGroup>() );
        }

        static void BuildStartMenu() {
            var cam = MainCamera();
            var player = BuildPlayer( null );
            var ui = Node( "MenuUI", null ).AddComponent<StartMenuUI>();
            // The menu buttons live under an inactive Buttons root, so GameObject.Find cannot see
            // them until that root is shown.
            var buttons = Node( "Buttons", ui.transform, false );
            var play = ButtonNode( "BtnPlay", buttons.transform, "menu_play" );
            Set( ui, "btnPlay", play );
            // labelPlay is the play button's own label, which ButtonNode created on the same
            // object.
            Set( ui, "labelPlay", play.GetComponent<TextMeshProUGUI>() );
            Set( ui, "btnStore", ButtonNode( "BtnStore", buttons.transform, "menu_store" ) );
            Set( ui, "btnSettings", ButtonNode( "BtnSettings", buttons.transform, "menu_settings" ) );
            Set( ui, "buttonPopup", Node( "ButtonPopup", buttons.transform ).AddComponent<RectTransform>() );
            Set( ui, "buttonRoot", buttons );
            var quests = Node( "QuestDisplay", ui.transform ).AddComponent<QuestDisplay>();
            Label( quests.gameObject, "menu_quests" );
            Set( ui, "questDisplay", quests );

            // The store panel starts inactive. Its purchase button calls the item's
            // HandlePurchase, and its close button calls the panel's HidePanel.
            var store = Node( "StorePanel", ui.transform, false ).AddComponent<UIPanel>();
            Set( ui, "storePanel", store );
            var item = Node( "NoAdsItem", store.transform ).AddComponent<UIStoreNoAdsItem>();
            Set( item, "productId", "no_ads" );
            Set( item, "labelPrice", Label( Node( "Price", item.transform ), null ) );
            Set( item, "buttonPurchase", ButtonNode( "BtnPurchase", item.transform, "store_no_ads", item.HandlePurchase ) );
            ButtonNode( "BtnStoreClose", store.transform, "store_close", store.HidePanel );

            // The StartMenu component is added last, once the UI, player and camera it refers to
            // exist.
            var menu = Node( "StartMenu", null ).AddComponent<StartMenu>();
            Set( menu, "ui", ui );
            Set( menu, "player", player );
            Set( menu, "cam", cam );
        }

        static void BuildGame() {
            var cam = MainCamera();
            // The game scene builds its own player and camera, separate from the prefab player
            // under the persistent root.
            var player = BuildPlayer( null );
            var spawnerGo = Node( "OilSpawner", null );
            var spawner = spawnerGo.AddComponent<OilSpawner>();
            Set( spawner, "particles", spawnerGo.AddComponent<ParticleSystem>() );

            var game = Node( "GameManager", null ).AddComponent<GameManager>();
            var ui = Node( "GameUI", null ).AddComponent<GameUI>();
            var caveRun = Node( "CaveRun", ui.transform ).AddComponent<UICaveRun>();
            Label( caveRun.gameObject, "game_dig" );
            Set( caveRun, "buttonGroup", caveRun.gameObject.AddComponent<CanvasGroup>() );
            Set( caveRun, "attention", Node( "Attention", caveRun.transform, false ) );

            // The game-over and pause panels start inactive. Their buttons call GameManager and
            // UIPause methods directly through listeners.
            var gameOver = Node( "GameOver", ui.transform, false ).AddComponent<UIGameOver>();
            Set( gameOver, "game", game );
            Set( gameOver, "title", Label( Node( "Title", gameOver.transform ), null ) );
            Set( gameOver, "winText", "game_won" );
            Set( gameOver, "loseText", "game_lost" );
            ButtonNode( "BtnMenu", gameOver.transform, "game_menu", game.MenuReturn );
            ButtonNode( "BtnRetry", gameOver.transform, "game_retry", game.GameReset );

            var pause = Node( "PauseUI", ui.transform, false ).AddComponent<UIPause>();
            Set( pause, "game", game );
            Label( pause.gameObject, "game_paused" );
            ButtonNode( "BtnResume", pause.transform, "game_resume", pause.Resume );
            ButtonNode( "BtnQuit", pause.transform, "game_quit", pause.Quit );

            Set( ui, "caveRun", caveRun );
            Set( ui, "gameOver", gameOver );
            Set( ui, "pauseUI", pause );
            // The pause button passes null as its text id, so its label has no TextSourceField.
            Set( ui, "pauseButton", ButtonNode( "BtnPause", ui.transform, null, pause.Pause ) );

            Set( game, "gameCamera", cam );
            Set( game, "player", player );
            Set( game, "spawner", spawner );
            // The level is always the first level of the first world in OverworldSettings.
            Set( game, "level", OverworldSettings.Instance.worlds[ 0 ].levels[ 0 ] );
            Set( game, "UI", ui );
            // Each of the three audio controllers gets a root object of its own. The other
            // settings are sound names, playlist names and times.
            Set( game, "sounds", new GameManagerBase.AudioSettings {
                soundSource = Node( "SoundGroups", null ).AddComponent<DynamicSoundGroupCreator>(),
                playlistMusic = Node( "MusicPlaylist", null ).AddComponent<PlaylistController>(),
                playlistWorldSounds = Node( "WorldPlaylist", null ).AddComponent<PlaylistController>(),
                fadeTime = 1f, fadeTimeNoAnim = 0.5f, musicPlaylist = "GameMusic",
                pipeExpand = "PipeExpand", groundHit = "GroundHit", oilHit = "OilHit", oilMiss = "OilMiss",
                oilSpraying = "OilSpraying", monsterMouthOpen = "MouthOpen", monsterDrinking = "Drinking",
                monsterDrinkingLength = 0.5f, monsterOilDeposit = "OilDeposit", gameOver = "GameOver",
                gameWin = "GameWin", oilFlood = "OilFlood"
            } );
        }
    }
}
