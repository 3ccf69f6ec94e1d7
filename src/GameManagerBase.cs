/*
 * Runs one level of an oil-hunting game in Unity. Touch or arrow keys steer a player across a
 * panned level, the player drops an extending pipe into an oil cave below, and the resulting spray
 * of oil particles is caught to refill energy. Start defers Setup until AppManager is ready; Setup
 * wires input and trigger handlers and starts the UniRx coroutine GameLoop. GameLoop builds the
 * world and then runs the OilRun, OilDig and OilCatch coroutines one after another, each reporting
 * the next phase through its observer. Alongside it, PlayerMoveCR moves the player, drains energy
 * and pans the level every frame, reading the touch state that the EasyTouch handlers write.
 * Subclasses supply the per-phase setup and teardown hooks and may override the continue, win and
 * level-loading steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DarkTonic.MasterAudio;
using DG.Tweening;
using HedgehogTeam.EasyTouch;
using Brinonor.OilHunt2.Tutorial;
using UniRx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Gesture = HedgehogTeam.EasyTouch.Gesture;


namespace Brinonor.OilHunt2 {


    /// <summary>
    /// Abstract scene controller. The static Instance points at the component that last ran Setup,
    /// and Teardown clears it. Phase coroutines pass state to each other through shared fields such
    /// as digResult, PlayerPipe and the reactive energy values.
    /// </summary>
    public abstract class GameManagerBase : MonoBehaviour {

        [SerializeField] protected Camera gameCamera;
        /// <summary>
        /// When this is empty, BuildGameWorld instantiates the player prefab from settings.
        /// </summary>
        [SerializeField] protected PlayerCatcher player;
        [SerializeField] protected OilSpawner spawner;
        /// <summary>
        /// BuildGameWorld replaces this with the OnLoadLevel handler's result when a handler is
        /// subscribed. Otherwise it uses LoadLevelData, which by default returns this same value.
        /// </summary>
        [SerializeField] protected LevelData level;
        [SerializeField] [Space] protected AudioSettings sounds;

        [Header("UI")]
        [SerializeField] protected GameUI UI;

        [Header("Settings Refrences")]
        [SerializeField] protected GameSettings settings;
        /// <summary>
        /// When this is left unassigned, Setup falls back to OverworldSettings.Instance.
        /// </summary>
        [SerializeField] protected OverworldSettings worldSettings;

        [Header("Debug")]
        [SerializeField] protected bool debugMovement = false;



        /// <summary>
        /// Set in Setup and reset to null in Teardown, so it is null before AppManager has
        /// initialized and after this object is destroyed.
        /// </summary>
        public static GameManagerBase Instance { get; protected set; }

        /// <summary>
        /// Each string marked SoundGroup names a MasterAudio sound group passed to PlaySound or
        /// StopAllOfSound. The two playlist controllers carry the music and the world ambience.
        /// </summary>
        [Serializable] public struct AudioSettings {
            public DynamicSoundGroupCreator soundSource;
            public PlaylistController playlistMusic;
            public PlaylistController playlistWorldSounds;
            public float fadeTime;
            public float fadeTimeNoAnim;
            public string musicPlaylist;
            [SoundGroup]
            public string pipeExpand;
            [SoundGroup]
            public string groundHit;
            [SoundGroup]
            public string oilHit;
            [SoundGroup]
            public string oilMiss;
            [SoundGroup]
            public string oilSpraying;
            [SoundGroup]
            public string monsterMouthOpen;
            [SoundGroup]
            public string monsterDrinking;
            /// <summary>
            /// Seconds PlayMonsterDrinkSound lets the drinking sound run before stopping it; each
            /// swallowed particle restarts that countdown.
            /// </summary>
            public float monsterDrinkingLength;
            [SoundGroup]
            public string monsterOilDeposit;
            [SoundGroup]
            public string gameOver;
            [SoundGroup]
            public string gameWin;
            [SoundGroup]
            public string oilFlood;
        }

        /// <summary>
        /// isTouching is true while an accepted touch or arrow key is held and drives movement.
        /// isTouchStart marks a press that has just begun, and ProcessEnergy charges a one-off
        /// start cost while it is set.
        /// </summary>
        protected bool isTouching, isTouchStart;
        protected float touchTimeStart;
        /// <summary>
        /// The last accepted input point. GetInputSpeed compares the world point with the player,
        /// or the screen point with the screen centre, to choose a direction.
        /// </summary>
        protected Vector3 touchWorldPos;
        protected Vector2 touchScreenPos;
        /// <summary>
        /// Scales both movement and the camera's top speed. It stays 1 unless force touch is
        /// enabled and the device reports pressure, in which case ProcessTouch maps pressure
        /// through touch3DCurve.
        /// </summary>
        protected float touchMultiplier = 1f;
        protected bool isForceTouchEnabled;
        /// <summary>
        /// Number of oil particles swallowed in the current catch. It is reset when a catch starts
        /// and ends, and ProcessEnergyRatio turns it into a fraction of spawner.ParticleCeiling.
        /// </summary>
        protected int particleCounter;

        protected Transform camT;
        protected Transform playerT;
        protected Transform worldRoot;

        /// <summary>
        /// Level edges measured from the level centre and inset by sideLimits. For example, left
        /// -10, centre 0, right 10 and sideLimits 2 give (-8, 8).
        /// </summary>
        protected Vector2 refSideLimits;
        /// <summary>
        /// World x of the first panner block's left bound and the last block's right bound. It
        /// clamps the catch zone and, once inset, the player's MoveLimits.
        /// </summary>
        protected Vector2 refPannerLimits;
        protected Vector3 refPipeOffset;

        /// <summary>
        /// Hole sprite of the level's world, applied to every pipe SpawnPipe creates. When no world
        /// matches the level it stays null, and pipes keep the prefab sprite.
        /// </summary>
        protected Sprite pipeHole;

        /// <summary>
        /// Set by BuildGameWorld. Until then, SetGamePaused and StopGame return without doing
        /// anything.
        /// </summary>
        protected bool gameReady;
        /// <summary>
        /// Subscription to GameLoop. Disposing it cancels the loop's token, which StopGame and
        /// DebugEndGame do before ending the game themselves.
        /// </summary>
        protected IDisposable gameCoroutine;

        /// <summary>
        /// One entry per EasyTouch gesture that has started and not yet ended. HandleTouchEnd
        /// clears the touch state only when this list becomes empty.
        /// </summary>
        protected List<GestureData> gestureQueue = new List<GestureData>();

        /// <summary>
        /// Continues paid with tokens or with ads. When they are above zero, analytics reports them
        /// as "life" sinks at level end and on quit.
        /// </summary>
        protected int continueByToken, continueByAds;

        /// <summary>
        /// Limits the game-over sound to one play per GameLoop run. GameLoop sets it, and
        /// PlayGameOverSound clears it once the sound has played.
        /// </summary>
        protected bool playGameOverSound = true;

        /// <summary>
        /// OilDig, OilCatch and OilRun each have a coroutine that GameLoop runs. GameComplete and
        /// GameOver only end the loop.
        /// </summary>
        public enum GamePhase {
            OilDig,
            OilCatch,
            OilRun,
            GameComplete,
            GameOver
        }

        /// <summary>
        /// Seconds left in the current catch, counted down by OilCatch and never shown below 0.
        /// </summary>
        protected readonly FloatReactiveProperty catchTimer = new FloatReactiveProperty();
        /// <summary>
        /// Written every movement frame by ProcessEnergyRatio, starting from
        /// settings.movement.startingRatio.
        /// </summary>
        protected readonly FloatReactiveProperty energyRatio = new FloatReactiveProperty();
        /// <summary>
        /// ProcessEnergy drains this with movement and floors it at 0. PlayerTriggerEnter raises it
        /// for each oil particle swallowed.
        /// </summary>
        protected readonly FloatReactiveProperty playerEnergy = new FloatReactiveProperty();
        protected readonly FloatReactiveProperty playerOilCollected = new FloatReactiveProperty();
        protected readonly BoolReactiveProperty gamePaused = new BoolReactiveProperty();
        /// <summary>
        /// Time scale saved at the moment of pausing, so unpausing restores slow motion or any
        /// other non-1 scale that was active.
        /// </summary>
        protected float pauseTimeScale = 1f;


        public FloatReactiveProperty CatchTimer { get { return catchTimer; } }
        public FloatReactiveProperty EnergyRatio { get { return energyRatio; } }
        public BoolReactiveProperty GamePaused { get { return gamePaused; } }

        /// <summary>
        /// Ignored before the world is built. Also ignored when the state would not change; without
        /// that check, a second pause would save 0 as the scale to restore and unpausing would
        /// leave the game frozen.
        /// </summary>
        public void SetGamePaused( bool isPaused ) {
            if( !gameReady ) {
                return;
            }

            if( isPaused == gamePaused.Value ) {
                return;
            }

            if( isPaused ) {
                pauseTimeScale = Time.timeScale;
            }
            gamePaused.Value = isPaused;
            Time.timeScale = isPaused ? 0 : pauseTimeScale;
        }

        public GameUI GameUI { get { return UI; } }

        public FloatReactiveProperty PlayerEnergy { get { return playerEnergy; } }
        public FloatReactiveProperty PlayerOilCollected { get { return playerOilCollected; } }
        public PlayerCatcher Player { get { return player; } }
        public OilSpawner OilSpawner { get { return spawner; } }

        public GamePhase Phase { get; protected set; }
        public bool GameRunning { get; protected set; }
        public bool GameLose { get; protected set; }
        public bool IsTouching { get { return isTouching; } }
        /// <summary>
        /// True while OilRun finds a cave below the pipe point. DropPipe only arms a dig while it
        /// is set.
        /// </summary>
        public bool OverCave { get; protected set; }
        /// <summary>
        /// Checked by DropPipe. GameLoop sets it to true at start, and outside code may clear it to
        /// stop digs, for example during a tutorial step.
        /// </summary>
        public bool DigAllowed { get; set; }

        /// <summary>
        /// CurrentCave is the cave under the pipe point, refreshed by OilRun. LastDigCave copies
        /// CurrentCave when a catch begins.
        /// </summary>
        public OilCaveData CurrentCave { get; protected set; }
        public OilCaveData LastDigCave { get; protected set; }
        public Camera GameCamera { get { return gameCamera; } }
        public float FloorY { get; protected set; }
        public float ScreenWidth { get; protected set; }
        /// <summary>
        /// Fraction of ScreenWidth by which the camera leads a player moving at full speed. This
        /// class never sets it, so its default of 0 means no lead.
        /// </summary>
        public float CameraForwardRatio { get; protected set; }

        public event Action<bool> OnOverCave;
        public event Action<OilCaveData> OnDigHit;
        /// <summary>
        /// Receives GameOver, the phase a missed dig would lead to, and may return another phase.
        /// With several handlers only the last one's return counts. A different return makes OilDig
        /// wait the tutorial reset time before that phase.
        /// </summary>
        public event Func<GamePhase, GamePhase> OnDigMissed;
        public event Action<bool> OnSprayStart;
        public event Action<bool> OnGameEnd;

        /// <summary>
        /// With several handlers subscribed, only the last handler's returned LevelData is used.
        /// </summary>
        public static event Func<LevelData> OnLoadLevel;
        /// <summary>
        /// Raised at the end of Setup, after Instance is set and GameLoop has been started.
        /// </summary>
        public static event Action<GameManagerBase> OnInitialize;

        /// <summary>
        /// Both playlists stay inactive until AppManager.Initialize runs the Setup callback, so no
        /// music or ambience starts before the app is ready.
        /// </summary>
        void Start() {
            sounds.playlistMusic.gameObject.SetActive(false);
            sounds.playlistWorldSounds.gameObject.SetActive(false);

            AppManager.Initialize( Setup );
        }


        void OnDestroy() {
            Teardown();
        }

        /// <summary>
        /// Order matters here. Handlers are wired and Instance and the settings fallbacks are set
        /// before GameLoop is subscribed, because the loop and the touch handlers read them.
        /// OnInitialize fires last so listeners see a fully wired manager.
        /// </summary>
        protected virtual void Setup() {
            var ads = AppManager.Instance.Ads;
            ads.LoadAdSubscribe( Ads.AdType.Interstitial );
            ads.LoadAdSubscribe( Ads.AdType.Continue );

            // Volume is only forced to 1 when the player's sound option is on; otherwise it is
            // left at whatever it already was.
            if( AppManager.Instance.PlayerData.sounds.Value ) {
                AudioListener.volume = 1;
            }

            sounds.soundSource.CreateItems();
            sounds.playlistMusic.gameObject.SetActive( true );
            sounds.playlistWorldSounds.gameObject.SetActive( true );

            // The stay callback, not an enter callback, feeds PlayerTriggerEnter. A non-kinematic
            // particle is consumed on the first callback because it is hidden then; kinematic ones
            // are marked InPlayer on every callback.
            player.OnTriggerStay += PlayerTriggerEnter;
            player.OnTriggerExit += PlayerTriggerExit;

            isForceTouchEnabled = AppManager.Instance.PlayerData.forceTouch.Value;
            EasyTouch.On_TouchStart += HandleTouchStart;
            EasyTouch.On_TouchDown += HandleTouchDown;
            EasyTouch.On_TouchUp += HandleTouchEnd;

            Instance = this;
            if( settings == null ) {
                settings = GameSettings.Instance;
            }

            if( worldSettings == null ) {
                worldSettings = OverworldSettings.Instance;
            }

            camT = gameCamera.transform;

            UI.CaveRun.Setup( this );
            Phase = GamePhase.OilRun;
            // TakeUntilDestroy ties the loop to this object's lifetime, so destroying the object
            // stops the game flow.
            gameCoroutine = Observable.FromCoroutine( GameLoop ).TakeUntilDestroy( this ).Subscribe();

            if( OnInitialize != null ) {
                OnInitialize( this );
            }
        }


        /// <summary>
        /// Removes exactly the handlers Setup added. EasyTouch's events are static, so without this
        /// they would keep calling into a destroyed manager.
        /// </summary>
        protected virtual void Teardown() {
            player.OnTriggerStay -= PlayerTriggerEnter;
            player.OnTriggerExit -= PlayerTriggerExit;

            EasyTouch.On_TouchStart -= HandleTouchStart;
            EasyTouch.On_TouchDown -= HandleTouchDown;
            EasyTouch.On_TouchUp -= HandleTouchEnd;
            Instance = null;
        }

        public float TouchLastTime { get; protected set; }

        protected void HandleTouchStart( Gesture gesture ) {
            ProcessTouch( gesture, true );
        }


        /// <summary>
        /// Only the most recently started gesture steers. A down event arrives with an empty queue,
        /// it is treated as a fresh start. A down event whose gesture does not Equal the last
        /// queued one is ignored.
        /// </summary>
        protected void HandleTouchDown( Gesture gesture ) { 
            if( gestureQueue.Count == 0 ) {
                ProcessTouch( gesture, true );
                return;
            }

            var checkData = gestureQueue.LastOrDefault();
            if( checkData == null ) {
                return;
            }

            if( !checkData.gesture.Equals( gesture ) ) {
                return;
            }

            ProcessTouch( gesture, false );
        }



        /// <summary>
        /// While nothing is held, a touch is dropped when it comes more than twice minTapTime after
        /// the last accepted one and has lasted less than minTapTime. For example, with minTapTime
        /// 0.1, a touch 0.5s after the last one is ignored until it has been held for 0.1s. This
        /// keeps quick taps from moving the player.
        /// </summary>
        protected void ProcessTouch( Gesture gesture, bool isStart ) {
            if( !isTouching ) {
                float touchElapsed = Time.time - TouchLastTime;
                float minTapTime = settings.movement.minTapTime;
                if( touchElapsed > (minTapTime * 2) && gesture.actionTime < minTapTime ) {
                    return;
                }
            }


            // A start only queues the gesture with its first y position. Movement begins with a
            // later, accepted down event.
            if( isStart ) {
                isTouchStart = true;
                touchTimeStart = Time.time;

                gestureQueue.Add( new GestureData( gesture ) {
                    positions = { gesture.position.y }
                } );
                return;
            }


            // For a known gesture, every change in y is recorded. The direction check below uses
            // the summed deltas, while an unchanged y skips the check and is accepted.
            var match = gestureQueue.Find( d => d.gesture.Equals( gesture ) );
            if( match != null ) {
                // Ignore if Y position doesn't change

                float posDelta = match.LastPosition - gesture.position.y;

                if( Mathf.Abs( posDelta ) > 0 ) {
                    match.positions.Add( gesture.position.y );
                    // The loop telescopes to newest minus oldest y. For example, positions 100,
                    // 90, 95 sum to -5, so the touch is rejected; a finger that ends at or above
                    // where the history starts is accepted.
                    float posTotalDelta = 0;
                    for( int i = match.positions.Count - 1; i > 0; i-- ) {
                        posTotalDelta += match.positions[ i ] - match.positions[ i - 1 ];
                    }

                    // Trimming happens after the sum, so the history holds at most 10 values
                    // between events but a sum can span 11.
                    while( match.positions.Count > 10 ) {
                        match.positions.RemoveAt( 0 );
                    }

                    // SUM of all Delta Y directions, if negative, don't count
                    if( posTotalDelta < 0 ) {
                        return;
                    }
                }
            }


            // The touch is accepted, and the state PlayerMoveCR reads is set. The input time is
            // stamped so the tap filter above can measure the gap to the next touch.
            isTouching = true;
            isTouchStart = false;
            touchMultiplier = 1f;
            touchWorldPos = gesture.GetTouchToWorldPoint( -Camera.main.transform.position.z );
            touchScreenPos = gesture.position;
            TouchLastTime = Time.time;
            // Pressure is read from the first touch, not necessarily this gesture's finger.
            // Pressure 3 of a maximum 6 gives 0.5 before the curve reshapes it.
            if( isForceTouchEnabled && Input.touchPressureSupported ) {
                var touch = Input.GetTouch( 0 );
                touchMultiplier = touch.pressure / touch.maximumPossiblePressure;
                touchMultiplier = settings.movement.touch3DCurve.Evaluate( touchMultiplier );
            }
        }


        /// <summary>
        /// Ending a gesture that was never queued does nothing. Touch state clears only when the
        /// last tracked finger lifts, so lifting one of two fingers keeps the player moving.
        /// </summary>
        protected void HandleTouchEnd( Gesture gesture ) {
            int count = gestureQueue.RemoveAll( ( checkGesture ) => checkGesture.gesture.Equals( gesture ) );
            if( count < 1 ) {
                return;
            }

            if( gestureQueue.Count == 0 ) {
                isTouching = false;
                isTouchStart = false;
                touchMultiplier = 1f;
            }
        }
        #region game

        /// <summary>
        /// Hook called once per GameLoop, right after the world is built and analytics start has
        /// fired.
        /// </summary>
        protected virtual void SetupAdLogic() {
        }



        /// <summary>
        /// Called from GameLoop. It resolves the level, creates its controller, and derives floor
        /// height, screen width, player start and movement limits from the controller's Left,
        /// Center and Right points. It then marks the game ready and starts the audio.
        /// </summary>
        protected void BuildGameWorld() {
            if( OnLoadLevel != null ) {
                level = OnLoadLevel();
            }
            else {
                level = LoadLevelData();
            }

            var levelController = LevelController.CreateLevelController( level, gameCamera );
            worldRoot = levelController.transform;

            Vector3 leftPos = levelController.Left;
            Vector3 centerPos = levelController.Center;
            Vector3 rightPos = levelController.Right;

            FloorY = centerPos.y;
            ScreenWidth = rightPos.x - leftPos.x;

            if( player == null ) {
                player = Instantiate( settings.prefabs.player );
            }
            playerT = player.transform;

            var playerPosition = centerPos;
            // The player is shifted left by the pipe offset so that the pipe point, not the
            // player's origin, starts at the level centre when the player is not flipped.
            playerPosition.x -= player.PipeOffset.x;
            playerT.position = playerPosition;

            refSideLimits = new Vector2( leftPos.x + settings.geometry.sideLimits - centerPos.x,
                                          rightPos.x - settings.geometry.sideLimits - centerPos.x );


            var panner = LevelPanner.MainPanner;

            refPannerLimits = new Vector2( panner.FirstBlock.GetBounds().min.x, panner.LastBlock.GetBounds().max.x );

            // MoveLimits is the panner span inset by sideLimits. Blocks spanning -20..40 with
            // sideLimits 2 hold the player within -18..38.
            player.MoveLimits = refPannerLimits + new Vector2( settings.geometry.sideLimits, -settings.geometry.sideLimits );

            // Particles take the world root's y as their floor.
            OilParticle.FloorReference = worldRoot.position.y;

            SetOilCaveMaterial();

            gameReady = true;

            // Both playlists start silent; nothing in this method raises their volume again.
            sounds.playlistWorldSounds.PlaylistVolume = 0f;
            sounds.playlistMusic.PlaylistVolume = 0f;


            sounds.playlistMusic.StartPlaylist( sounds.musicPlaylist );
            // With no world matching the level, pipeHole keeps its previous value and no world
            // sounds start.
            var worldData = OverworldSettings.Instance.GetWorldForLevelData( level );
            if( worldData != null ) {
                pipeHole = worldData.pipeHole;
                sounds.playlistWorldSounds.StartPlaylist( worldData.worldSounds );
            }

            SetupLevel( levelController );
        }

        /// <summary>
        /// Copies the configured wave frequency into the cave material's _Frequency shader
        /// property. The write is skipped when the value already matches.
        /// </summary>
        protected void SetOilCaveMaterial() {
            var caveMat = settings.caves.oilCaveMaterial;
            if( !caveMat.GetFloat( "_Frequency" ).Equals( settings.caves.waveFrequency ) ) {
                caveMat.SetFloat( "_Frequency", settings.caves.waveFrequency );
            }
        }

        /// <summary>
        /// Default when no OnLoadLevel handler exists: keep the serialized level.
        /// </summary>
        protected virtual LevelData LoadLevelData() {
            return level;
        }

        protected virtual void SetupLevel( LevelController gameLevel ) {
        }


        /// <summary>
        /// Polled every frame at the start of GameLoop, so an override can hold the loop until it
        /// returns true.
        /// </summary>
        protected virtual bool DoStartGameLoop { get { return true; } }

        /// <summary>
        /// Runs once per Setup. It prepares the player, builds the world, resets energy, starts
        /// PlayerMoveCR, then chains phase coroutines. Each phase emits one next phase.
        /// GameComplete, GameOver or a true EvaluateDidWin stops the chain; a loss first offers
        /// PlayerAskContinue, which can resume play.
        /// </summary>
        protected IEnumerator GameLoop( CancellationToken cancel ) {
            GameRunning = false;
            GameLose = false;

            // Subclasses can hold the loop here, for example until an intro finishes.
            while( !DoStartGameLoop ) {
                yield return null;
            }


            // Track 0 and the other tracks blend to empty over 0.5s before the player is set up.
            player.SpineSprite.state.SetEmptyAnimations( 0.5f );

            yield return null;

            player.Setup( this );
            player.SetAnim( 0, player.anims.idleNoPipe, true );

            // Setup UI
            BuildGameWorld();
            // Analytics start names the level that BuildGameWorld has just loaded.
            AnalyticsFireStart();
            SetupAdLogic();

            UI.GameOver.gameObject.SetActive( false );
            UI.CaveRun.gameObject.SetActive( false );
            UI.gameObject.SetActive( true );


            // Resets the per-game values that the UI observes.
            playerEnergy.Value = settings.movement.startingEnergy;
            playerOilCollected.Value = 0f;
            catchTimer.Value = 0;
            energyRatio.Value = settings.movement.startingRatio;

            // Snapshot used by ProcessEnergyRatio. For example, starting energy 100 and starting
            // ratio 0.8 give energyRatio 0.4 once energy falls to 50 outside a catch.
            energyBaseline = playerEnergy.Value;
            energyBaselineRatio = energyRatio.Value;
            energyCatchRatio = 0f;

            while( !gameReady ) {
                yield return null;
            }

            // Clears any input and movement velocity left from before the world existed, so the
            // player starts at rest.
            isTouching = false;
            isTouchStart = false;
            moveUseEnergy = false;

            inputVelocity = 0f;
            camVelocity = 0f;

            GameRunning = true;
            // Movement runs as its own coroutine for the whole loop and shares the loop's cancel
            // token. It is disposed when the loop exits.
            var moveUpdate = Observable.FromCoroutine( () => PlayerMoveCR( cancel ) ).TakeUntilDestroy( this ).Subscribe();


            bool exitLoop = false;
            bool didLose = false;

            DigAllowed = true;
            playGameOverSound = true;
            // Every game starts in OilRun; later phases come from each phase's emitted value.
            GamePhase nextPhase = GamePhase.OilRun;
            while( !exitLoop && !cancel.IsCancellationRequested ) {
                IObservable<GamePhase> digStep = null;
                switch( nextPhase ) {
                    case GamePhase.OilRun:
                        Phase = GamePhase.OilRun;
                        digStep = Observable.FromCoroutine<GamePhase>( OilRun );
                        break;

                    case GamePhase.OilDig:
                        Phase = GamePhase.OilDig;
                        digStep = Observable.FromCoroutine<GamePhase>( OilDig );
                        break;

                    case GamePhase.OilCatch:
                        Phase = GamePhase.OilCatch;
                        digStep = Observable.FromCoroutine<GamePhase>( OilCatch );
                        break;
                }

                // A nextPhase with no coroutine, such as GameComplete coming back from
                // PlayerContinue, breaks the loop. The game then ends as a win unless it was
                // cancelled.
                if( digStep == null ) {
                    break;
                }

                // Win is checked only after phases that neither complete nor fail, so a true
                // EvaluateDidWin ends the loop with didLose still false.
                yield return digStep.Do( phase => {
                    if( phase == GamePhase.GameComplete || phase == GamePhase.GameOver ) {
                        didLose = phase == GamePhase.GameOver;
                        exitLoop = true;
                    }
                    else if( EvaluateDidWin() ) {
                        exitLoop = true;
                    }
                    else {
                        nextPhase = phase;
                    }
                } ).ToYieldInstruction( cancel );

                // A loss plays the lose or exhausted animation, waits missPaddingTime, then asks
                // whether to continue. A cancelled loop skips this and ends at once.
                if( exitLoop && didLose && !cancel.IsCancellationRequested ) {

                    // Player moving until out of energy.
                    // If they exit and are over a cave, take control and show Okay, if
                    // have ad watch, then continue oil run mode, if not die.
                    bool noEnergy = playerEnergy.Value <= float.Epsilon;

                    var loseAnim = noEnergy ? player.anims.exhausted : player.anims.loseStart;
                    var loseLoop = noEnergy ? player.anims.exhaustedLoop : player.anims.loseLoop;

                    player.SetAnim( 0, loseAnim, false );
                    player.AddAnim( 0, loseLoop, true );

                    yield return new WaitForSeconds( settings.caves.missPaddingTime );

                    yield return Observable.FromCoroutine<bool>( PlayerAskContinue ).Do( canRestart => {

                        if( canRestart ) {
                            exitLoop = false;
                            didLose = false;
                            // nextPhase is not updated on a loss, so it still names the phase that
                            // failed. For example, if OilDig misses with GameOver, the default
                            // PlayerContinue reruns OilDig.
                            nextPhase = PlayerContinue( nextPhase );
                            player.SetAnim( 0, player.anims.idleNoPipe, true );
                        }

                    } ).StartAsCoroutine();
                }
            }

            // Cancellation always counts as a loss, even if the last phase had won.
            if( cancel.IsCancellationRequested ) {
                didLose = true;
            }

            moveUpdate.Dispose();
            EndGameLoop( didLose );
        }

        /// <summary>
        /// Shared by the end of GameLoop, StopGame and DebugEndGame. It hides pause controls and
        /// clears animation track 1, records Phase, GameRunning and GameLose, then hands off to
        /// EndLevel.
        /// </summary>
        protected void EndGameLoop( bool didLose ) {
            Debug.LogFormat( "End game, did lose: {0}", didLose );

            UI.PauseUI.ShowPanel( false );
            UI.PauseButton.gameObject.SetActive( false );
            player.SpineSprite.AnimationState.SetEmptyAnimation(1, 0);

            Phase = didLose ? GamePhase.GameOver : GamePhase.GameComplete;
            GameRunning = false;
            GameLose = didLose;

            if( didLose ) {
                bool noEnergy = playerEnergy.Value <= float.Epsilon;

                var loseAnim = noEnergy ? player.anims.exhausted : player.anims.loseStart;
                var loseLoop = noEnergy ? player.anims.exhaustedLoop : player.anims.loseLoop;

                // The lose animation is not restarted when GameLoop's continue flow has already
                // left its loop playing.
                if( !player.IsAnimPlaying( 0, loseLoop ) ) {
                    player.SetAnim( 0, loseAnim, false );
                    player.AddAnim( 0, loseLoop, true );
                }
            }
            else {
                player.SetAnim( 0, player.anims.idleNoPipe, true );
            }

            EndLevel( didLose );
        }

        /// <summary>
        /// Only acts while a built game is running. It cancels GameLoop and ends the game as a loss
        /// itself, stops the oil spawner and the player's effector, hides the game-over panel, and
        /// returns to the menu.
        /// </summary>
        public void StopGame() {
            if( !GameRunning || gameCoroutine == null || !gameReady ) {
                return;
            }
            gameCoroutine.Dispose();

            EndGameLoop( true );

            spawner.StopAndPhysics();

            player.Effector.enabled = false;

            UI.GameOver.ShowPanel( false );

            // MenuReturn is deferred by one frame, so it runs after the game-over work above.
            Observable.TimerFrame( 1 )
                      .Subscribe( l => {
                          MenuReturn();
                      } );
        }

        /// <summary>
        /// Default end of level: notify listeners, play sound and analytics, then show the
        /// game-over panel for either outcome.
        /// </summary>
        protected virtual void EndLevel( bool didLose ) {
            FireGameEndEvent( didLose );
            UI.GameOver.ShowGameOver();
        }

        /// <summary>
        /// Listeners hear the result before the game-over sound and the analytics end event.
        /// </summary>
        protected void FireGameEndEvent( bool didLose ) {
            if( OnGameEnd != null ) {
                OnGameEnd( didLose );
            }
            if( didLose ) {
                PlayGameOverSound();
            }

            AnalyticsFireEnd( didLose );
        }

        /// <summary>
        /// Falls back to "World" when no world in OverworldSettings matches the level.
        /// </summary>
        string AnalyticsGetWorld() {
            string world = "World";
            var worldData = OverworldSettings.Instance.GetWorldForLevelData( level );
            if( worldData != null ) {
                world = worldData.id;
            }

            return world;
        }

        /// <summary>
        /// Reports the start of a GameAnalytics progression for the current world and level id.
        /// </summary>
        void AnalyticsFireStart() {
            AppManager.Instance.AnalyticsProgression(
                              GameAnalyticsSDK.GAProgressionStatus.Start,
                              AnalyticsGetWorld(),
                              level.LevelId );
        }

        /// <summary>
        /// Reports Fail or Complete for the same world and level as the start event, plus any
        /// continues spent as resource sinks.
        /// </summary>
        void AnalyticsFireEnd( bool didLose ) {
            var progression = didLose ? GameAnalyticsSDK.GAProgressionStatus.Fail
                : GameAnalyticsSDK.GAProgressionStatus.Complete;

            var instance = AppManager.Instance;
            instance.AnalyticsProgression(
                progression,
                AnalyticsGetWorld(),
                level.LevelId );


            if( continueByAds > 0 ) {
                instance.AnalyticsResource( GameAnalyticsSDK.GAResourceFlowType.Sink, "life", continueByAds, "Continue", "ContinueAds" );
            }

            if( continueByToken > 0 ) {
                instance.AnalyticsResource( GameAnalyticsSDK.GAResourceFlowType.Sink, "life", continueByToken, "Continue", "ContinueToken" );
            }
        }

        /// <summary>
        /// Reports an Undefined progression when the app quits. It uses "QuitLevel" as the id when
        /// no level is loaded, and adds the continue sinks.
        /// </summary>
        void OnApplicationQuit() {
            string levelId = "QuitLevel";
            if( level != null ) {
                levelId = level.LevelId;
            }

            var instance = AppManager.Instance;
            instance.AnalyticsProgression(
                GameAnalyticsSDK.GAProgressionStatus.Undefined,
                AnalyticsGetWorld(),
                levelId );

            if( continueByAds > 0 ) {
                instance.AnalyticsResource( GameAnalyticsSDK.GAResourceFlowType.Sink, "life", continueByAds, "Continue", "ContinueAds" );
            }

            if( continueByToken > 0 ) {
                instance.AnalyticsResource( GameAnalyticsSDK.GAResourceFlowType.Sink, "life", continueByToken, "Continue", "ContinueToken" );
            }
        }

        /// <summary>
        /// Inspector context-menu entry that forces a win.
        /// </summary>
        [ContextMenu( "Debug Win" )]
        void DebugWin() {
            DebugEndGame( false );
        }

        /// <summary>
        /// Inspector context-menu entry that forces a loss.
        /// </summary>
        [ContextMenu( "Debug Lose" )]
        void DebugLose() {
            DebugEndGame( true );
        }

        /// <summary>
        /// Only acts while GameRunning. It ends immediately with the given result and skips the
        /// continue offer.
        /// </summary>
        public void DebugEndGame( bool doLose ) {
            if( GameRunning ) {
                gameCoroutine.Dispose();
                EndGameLoop( doLose );
            }
        }

        #endregion

        #region phases

        /// <summary>
        /// Subclass hooks around the three phase coroutines. A Setup hook prepares its phase. On a
        /// phase's normal exit, the Teardown hook receives the chosen next phase and returns the
        /// one the coroutine reports to GameLoop.
        /// </summary>
        protected abstract void SetupOilDig();
        protected abstract GamePhase TeardownOilDig( GamePhase nextPhase );
        protected abstract void SetupOilCatch();
        protected abstract GamePhase TeardownOilCatch( GamePhase nextPhase );
        protected abstract void SetupOilRun();
        protected abstract GamePhase TeardownOilRun( GamePhase nextPhase );


        /// <summary>
        /// Default never offers a continue: it emits false once and completes, so every loss ends
        /// the game.
        /// </summary>
        protected virtual IEnumerator PlayerAskContinue(
            IObserver<bool> observer, CancellationToken cancel ) {
            observer.OnNext( false );
            observer.OnCompleted();
            yield break;
        }

        /// <summary>
        /// Default resumes at the phase that just failed.
        /// </summary>
        protected virtual GamePhase PlayerContinue( GamePhase phase ) {
            return phase;
        }


        /// <summary>
        /// Default never wins early; the game completes only when a phase emits GameComplete.
        /// </summary>
        protected virtual bool EvaluateDidWin() {
            return false;
        }

        public OilDigResult DigResult { get { return digResult; } }
        protected OilDigResult digResult;

        /// <summary>
        /// PlayerPipe is the pipe carried during a run. After a dig it becomes DigPipe, parented to
        /// the cave, and PlayerPipe is cleared so the next run creates a new one.
        /// </summary>
        public OilPipe DigPipe { get; protected set; }
        public OilPipe PlayerPipe { get; protected set; }

        /// <summary>
        /// Needs a cave under the pipe point, or it emits GameOver at once. It waits for a press,
        /// grows the pipe while the press is held, then drops it into the cave. A hit stores
        /// digResult and leads to OilCatch; a miss leads to GameOver unless OnDigMissed chooses
        /// otherwise.
        /// </summary>
        protected virtual IEnumerator OilDig(
            IObserver<GamePhase> observer,
            CancellationToken cancel ) {

            SetupOilDig();
            digResult = null;

            var pipePos = GetPipeSpawnPosition();
            Vector2 hitpos;
            var oilCave = RaycastOilCave( pipePos, out hitpos );
            if( oilCave == null ) {
                TeardownOilDig( GamePhase.GameOver );
                observer.OnNext( GamePhase.GameOver );
                observer.OnCompleted();
                yield break;
            }

            yield return null;


            player.AnimTimeScale = 1f;
            player.SpineSprite.state.ClearTrack( 1 );
            player.SetAnim( 0, player.anims.idle, true ).TimeScale = 1f;


            // Either a touch or a press on the cave-run UI button starts the pipe growing.
            while( !isTouching && !UI.CaveRun.IsPressing ) {
                yield return null;
            }

            // OilRun may already have made a hidden PlayerPipe; it is reused and shown.
            if( PlayerPipe == null ) {
                PlayerPipe = SpawnPipe();
            }
            else {
                PlayerPipe.gameObject.SetActive( true );
            }

            pipePos = GetPipeSpawnPosition();
            var pipe = PlayerPipe;
            var pipeT = pipe.transform;
            // The pipe is detached from the player so it stays upright at the drop point while it
            // grows and falls.
            pipeT.SetParent( null );
            pipeT.rotation = Quaternion.identity;
            pipeT.position = pipePos;

            player.SetAnim( 0, player.anims.pipeExpand, true ).TimeScale = 1f;
            MasterAudio.PlaySound( sounds.pipeExpand );

            // The pipe grows each frame at pipeExtendSpeed, capped at pipeMaxHeight, for as long
            // as the press continues.
            while( isTouching || UI.CaveRun.IsPressing ) {
                pipe.ExpandHeight( settings.caves.pipeExtendSpeed, settings.caves.pipeMaxHeight );
                yield return null;
            }
            MasterAudio.StopAllOfSound( sounds.pipeExpand );

            UI.CaveRun.ShowUI( false );

            bool hitComplete = false;
            // Any event on the drop animation's track entry marks the moment of impact. With
            // useAnimEvent off, the wait below is skipped entirely.
            player.SetAnim( 0, player.anims.pipeDrop, false ).Event += ( entry, evt ) => {
                hitComplete = true;
            };
            player.AddAnim( 0, player.anims.idleNoPipe, true, 0 );

            while( settings.caves.useAnimEvent && !hitComplete ) {
                yield return null;

                // While waiting, the pipe follows the player's PipeFollow point vertically but
                // keeps its own x.
                pipePos = player.PipeFollow.position;
                pipePos.x = pipeT.position.x;
                pipeT.position = pipePos;
            }

            // The pipe sinks until all but pipeFloorHeight of it is below the world root. With
            // root y 0, height 5 and floor height 1, the target y is -4.
            var pipeTargetPos = worldRoot.position;
            pipeTargetPos.y -= (pipe.Height - settings.caves.pipeFloorHeight);
            pipeTargetPos.x = player.PipeFollow.position.x;

            pipe.SetHoleSettings( worldRoot.position.y );

            // The cave's oil level and amount are captured before ExtractOil changes them, so
            // OilCatch can compare extracted oil with the starting amount.
            float originalLevel = oilCave.OilLevel;
            float originalAmount = oilCave.Amount;

            var pipeFudge = pipe.GetFudgeVector( settings.caves.pipeFudgeFactor );

            float hitLevel;
            bool hitBonus;
            float oilAmount;
            var didHit = oilCave.ExtractOil( pipeTargetPos, pipeFudge,
                                            out hitLevel, out hitBonus, out oilAmount );


            var raycastTop = GetPipeSpawnPosition();

            // Builds a mask containing only the cave's own layer, so the two raycasts below hit
            // nothing else.
            int oilCaveMask = LayerMask.GetMask( LayerMask.LayerToName( oilCave.gameObject.layer ) );

            var hitTop = Physics2D.Raycast( raycastTop, Vector2.down,
                                           Mathf.Infinity, oilCaveMask );

            // The oil column in the pipe tops out at the lower of the cave's oil surface and the
            // cave's top surface under the pipe.
            float oilHighPoint = Mathf.Min( oilCave.View.OilLevelWorld, hitTop.point.y );
            pipe.OilCeiling = oilHighPoint;
            // On a hit, the oil floor is the pipe's bottom. On a miss, it is the cave's lowest
            // surface, found by casting upward from 1 unit below the cave view's bounds.
            if( didHit ) {
                pipe.OilFloor = pipeTargetPos.y;
            }

            else {
                var floorRayStart = raycastTop;
                floorRayStart.y = oilCave.View.Bounds.min.y - 1f;

                var hitFloor = Physics2D.Raycast( floorRayStart, Vector2.up,
                                               Mathf.Infinity, oilCaveMask );

                pipe.OilFloor = hitFloor.point.y;
            }

            // The fall uses the configured curve and updates the pipe's hole mask every step.
            var fallTween = pipeT.DOMoveY( pipeTargetPos.y, settings.caves.pipeFallTime )
                               .OnUpdate( pipe.HoleUpdate )
                               .SetEase( settings.caves.pipeInsertCurve );

            // The listener removes itself, so the ground-hit sound plays once per drop.
            pipe.OnFloorHit.AddListener( () => {
                MasterAudio.PlaySound( sounds.groundHit );
                pipe.OnFloorHit.RemoveAllListeners();
            } );

            while( fallTween.IsPlaying() && !cancel.IsCancellationRequested ) {
                yield return null;
            }

            // On cancellation the coroutine stops without emitting a phase; GameLoop sees the same
            // token and ends.
            if( cancel.IsCancellationRequested ) {
                yield break;
            }


            string playSound = didHit ? sounds.oilHit : sounds.oilMiss;
            MasterAudio.PlaySound( playSound );


            // The used pipe stays in the cave as DigPipe; clearing PlayerPipe makes the next run
            // spawn a new one.
            pipeT.SetParent( oilCave.transform );
            DigPipe = pipe;
            PlayerPipe = null;

            var nextPhase = GamePhase.GameOver;

            if( didHit ) {
                // successful dig survival trip
                var oilSpawnPos = pipeT.position;
                // Oil sprays from the pipe's top.
                oilSpawnPos.y += pipe.Height;

                digResult = new OilDigResult {
                    cave = oilCave,
                    oilAmount = oilAmount,
                    oilLevel = hitLevel,
                    startAmount = originalAmount,
                    startLevel = originalLevel,
                    spawnPos = oilSpawnPos
                };

                nextPhase = GamePhase.OilCatch;

                if( OnDigHit != null ) {
                    OnDigHit( oilCave );
                }

                // The oil drains for drainTimeStartCatch seconds before the catch phase starts.
                yield return new WaitForSeconds( settings.caves.drainTimeStartCatch );
            }
            else {
                // failed dig mini game trip
                player.SetAnim( 0, player.anims.idleNoPipe, true );

                if( OnDigMissed != null ) {
                    // allow tutorial to re-try

                    var nextMissedPhase = OnDigMissed( nextPhase );
                    // The tutorial wait applies only when a handler changed the phase.
                    if( nextMissedPhase != nextPhase ) {
                        yield return new WaitForSeconds( TutorialSettings.Instance.resetTime );
                    }
                    nextPhase = nextMissedPhase;

                    // dispose of pipe if restarting
                    DigPipe = null;
                }
            }

            nextPhase = TeardownOilDig( nextPhase );

            observer.OnNext( nextPhase );
            observer.OnCompleted();
        }


        /// <summary>
        /// Needs digResult from a hit, or it emits GameOver. It sprays oil for a time that grows
        /// with the amount extracted. If the player leaves the catch zone, it runs a nested OilRun.
        /// Afterwards it leaves a static imposter of the oil in the cave, clears digResult, and
        /// moves on to OilRun or to the phase the nested run chose.
        /// </summary>
        protected virtual IEnumerator OilCatch(
            IObserver<GamePhase> observer,
            CancellationToken cancel ) {

            if( digResult == null ) {
                observer.OnNext( GamePhase.GameOver );
                observer.OnCompleted();
                yield break;
            }

            SetupOilCatch();
            LastDigCave = CurrentCave;

            particleCounter = 0;

            spawner.transform.position = digResult.spawnPos;
            spawner.ResetCounters();

            player.AnimTimeScale = 1f;
            player.SetAnim( 0, player.anims.mouthOpen, false );
            player.AddAnim( 0, player.anims.mouthOpenLoop, true );

            MasterAudio.PlaySound( sounds.monsterMouthOpen );


            // For example, minimumTime 2, oilAmount 30 and oilDurationUnit 10 give 5 seconds of
            // spray.
            float sprayTime = settings.oilCatch.minimumTime + (digResult.oilAmount / settings.oilCatch.oilDurationUnit);
            float oilDigRatio = 0.5f;

            // Falls back to a ratio of 0.5 when the cave started empty, so the division by zero is
            // never made.
            if( digResult.startAmount > 0 ) {
                oilDigRatio = digResult.oilAmount / digResult.startAmount;
            }

            // Spray speed climbs from spraySpeedMin to spraySpeedMax as the share of the cave
            // extracted approaches oilRatioToMaxSpeed. For example, a ratio of 0.25 against 0.5
            // lands halfway between the two.
            float spraySpeedRatio = Mathf.Clamp01( oilDigRatio / settings.oilCatch.oilRatioToMaxSpeed );
            float spraySpeed = Mathf.Lerp( settings.oilCatch.spraySpeedMin, settings.oilCatch.spraySpeedMax, spraySpeedRatio );

            // The cooldown is scaled by how close the spray is to its top speed; a spray at
            // spraySpeedMax waits the full cooldown.
            float sprayCooldown = settings.oilCatch.cooldown * (spraySpeed / settings.oilCatch.spraySpeedMax);
            spawner.SetParticleCeiling( sprayTime );
            // Oil credited per particle, so catching all ParticleCeiling particles yields the
            // whole extracted amount.
            digResult.particleOil = digResult.oilAmount / spawner.ParticleCeiling;

            digResult.cave.View.AnimateOilLevel( digResult.spawnPos, digResult.oilLevel, sprayTime, settings.caves );

            var hoseUpdate = Observable.FromCoroutine<bool>( obs => OilSprayCR( sprayTime, spraySpeed, digResult.cave.catchData, obs, cancel ) )
                            .TakeUntilDestroy( this )
                            .Subscribe();

            // The catch zone spans catchZoneRadius on each side of the spray, clamped to the
            // panner span.
            var zoneLimits = new Vector2( Mathf.Max( digResult.spawnPos.x - settings.oilCatch.catchZoneRadius, refPannerLimits.x ),
                                         Mathf.Min( digResult.spawnPos.x + settings.oilCatch.catchZoneRadius, refPannerLimits.y ) );

            IDisposable run = null;
            GamePhase nextPhase = GamePhase.OilRun;
            float catchTimerCounter = sprayTime;

            // Each frame updates the timer and switches between catching and a nested run as the
            // player leaves or re-enters the zone.
            while( catchTimerCounter >= 0 && !cancel.IsCancellationRequested ) {
                catchTimer.Value = Mathf.Max( 0f, catchTimerCounter );
                catchTimerCounter -= Time.deltaTime;

                float playerX = playerT.position.x;
                bool inZone = !(playerX < zoneLimits.x || playerX > zoneLimits.y);

                // Leaving the zone starts one nested OilRun, which restores normal movement so the
                // player can walk or dig elsewhere.
                if( !inZone && run == null ) {
                    run = Observable.FromCoroutine<GamePhase>( OilRun ).Do( phase => {

                        bool stillInZone = !(playerT.position.x < zoneLimits.x || playerT.position.x > zoneLimits.y);

                        // A dig started from the nested run, or a run that ends away from the zone
                        // (out of energy), ends the catch early, clears the spray and carries the
                        // run's phase forward as the next phase.
                        if( phase == GamePhase.OilDig || !stillInZone ) {
                            catchTimerCounter = 0f;
                            sprayCooldown = 0f;
                            nextPhase = phase;
                            spawner.StopAndClear();
                        }
                    } ).Subscribe();
                }

                // Coming back into the zone cancels the nested run and restores the catch pose.
                // Energy use and exhaustion are switched off while catching.
                if( inZone && run != null ) {
                    moveUseEnergy = false;
                    moveCanExhaust = false;
                    player.IsAnimateUpperBody = false;
                    player.IsFaceDirection = false;
                    player.SetAnim( 0, player.anims.mouthOpen, false );
                    player.AddAnim( 0, player.anims.mouthOpenLoop, true );
                    player.ForceAnimRefresh = true;

                    MasterAudio.PlaySound( sounds.monsterMouthOpen );

                    run.Dispose();
                    run = null;
                }

                yield return null;
            }

            // The cooldown lets remaining particles land; a nested run that ended the catch has
            // set it to 0.
            if( !cancel.IsCancellationRequested ) {
                yield return new WaitForSeconds( sprayCooldown );
            }

            if( run != null ) {
                run.Dispose();
            }

            hoseUpdate.Dispose();

            // Remaining particles are baked into an imposter on oilParticleLayer and parented to
            // the cave, so the oil stays in place.
            if( digResult.cave != null ) {
                var caveT = digResult.cave.transform;
                var imposter = spawner.CleanupToImposter( settings.oilCatch.oilParticleLayer,
                                                         caveT.position );

                imposter.SetParent( caveT );
            }


            digResult = null;

            particleCounter = 0;


            nextPhase = TeardownOilCatch( nextPhase );

            observer.OnNext( nextPhase );
            observer.OnCompleted();
        }


        /// <summary>
        /// Sweeps the spawner between two angle bands on either side of the centre angle, leaving
        /// out a middle band. For example, angles (30,150) with excludeMiddle 0.5 give bands
        /// 120..150 and 30..60. It emits true once the particle system stops playing.
        /// </summary>
        protected IEnumerator OilSprayCR( float sprayTime, float spraySpeed,
                                         OilCaveData.CatchSettings catchSettings,
                                         IObserver<bool> observer,
                                         CancellationToken cancel ) {
            var spawnerT = spawner.transform;
            float half = (catchSettings.angles.x + catchSettings.angles.y) / 2f;

            float maxAngle = Mathf.Max( catchSettings.angles.x, catchSettings.angles.y );
            float minAngle = Mathf.Min( catchSettings.angles.x, catchSettings.angles.y );
            float range = maxAngle - minAngle;

            float exclude = range * catchSettings.excludeMiddle / 2f;

            var left = new Vector2( half + exclude, maxAngle );
            var right = new Vector2( half - exclude, minAngle );

            float initialAngle = UnityEngine.Random.Range( catchSettings.angles.x, catchSettings.angles.y );

            // The spray starts in the band opposite the random angle's side, and the first sweep
            // then crosses to the other band.
            bool toLeft = initialAngle < half;


            var initialSide = toLeft ? right : left;
            var initialEuler = new Vector3( 0, 0, UnityEngine.Random.Range( initialSide.x, initialSide.y ) );
            spawnerT.localRotation = Quaternion.Euler( initialEuler );

            spawner.SpawnOil( sprayTime, spraySpeed );

            if( OnSprayStart != null ) {
                OnSprayStart( true );
            }

            MasterAudio.PlaySound( sounds.oilSpraying );
            // The spraying sound stops as soon as the spawner stops, independent of this
            // coroutine, and the watch ends there.
            spawner.ObserveEveryValueChanged( s => s.Spawning ).Do( b => {
                if( !b ) {
                    MasterAudio.StopAllOfSound( sounds.oilSpraying );
                }
            } ).TakeWhile( b => b ).TakeUntilDestroy( this ).Subscribe();

            // The hose holds its first angle for a random time in startHoldTime before sweeping.
            yield return new WaitForSeconds(
                UnityEngine.Random.Range( catchSettings.startHoldTime.x, catchSettings.startHoldTime.y ) );

            while( spawner.ParticleSystem.isPlaying && !cancel.IsCancellationRequested ) {

                // Each sweep uses a random speed from the speeds range; SetSpeedBased makes the
                // tween's duration argument a rotation speed rather than a time.
                float speed = UnityEngine.Random.Range( catchSettings.speeds.x, catchSettings.speeds.y );

                var angleSide = toLeft ? left : right;
                var newAngle = UnityEngine.Random.Range( angleSide.x, angleSide.y );
                var newEuler = new Vector3( 0, 0, newAngle );

                toLeft = !toLeft;

                var hoseTween = spawnerT.DOLocalRotate( newEuler, speed ).SetSpeedBased();

                while( hoseTween.IsPlaying() ) {
                    yield return null;
                }
            }

            if( OnSprayStart != null ) {
                OnSprayStart( false );
            }


            observer.OnNext( true );
            observer.OnCompleted();
        }


        /// <summary>
        /// Hook called after each particle's oil has been credited.
        /// </summary>
        protected virtual void OnConsumeOil() { 
        }

        /// <summary>
        /// Only colliders on a layer in oilParticleMask count. For example, layer 8 is tested
        /// against mask bit 256.
        /// </summary>
        protected void PlayerTriggerEnter( Collider2D hitCollider ) {
            if( (settings.oilCatch.oilParticleMask.value & (1 << hitCollider.gameObject.layer)) == 0 ) {
                return;
            }

            var oilParticle = hitCollider.GetComponent<OilParticle>();
            if( oilParticle != null ) {
                oilParticle.InPlayer = true;
            }

            // Kinematic particles are only marked InPlayer and are never consumed.
            if( hitCollider.attachedRigidbody.isKinematic ) {
                return;
            }

            // Consumed particles are hidden, or the object is deactivated when it has no
            // OilParticle, even after the game ends. Energy is credited only while GameRunning.
            if( oilParticle != null ) {
                oilParticle.HideParticle( true );
            }
            else {
                hitCollider.gameObject.SetActive( false );
            }

            if( !GameRunning ) {
                return;
            }
            particleCounter++;
            // For example, 0.2 oil per particle with an oilEnergyMultiplier of 5 adds 1 energy.
            float gotValue = digResult.particleOil * settings.oilCatch.oilEnergyMultiplier;

            playerOilCollected.Value += digResult.particleOil;
            playerEnergy.Value += gotValue;

            OnConsumeOil();

            // The drinking sound restarts with each particle, so it runs until
            // monsterDrinkingLength seconds after the last one.
            if( monsterDrinkSound != null ) {
                monsterDrinkSound.Dispose();
            }

            monsterDrinkSound = Observable.FromCoroutine( PlayMonsterDrinkSound ).Subscribe();

        }

        /// <summary>
        /// Plays the drinking sound and stops it after monsterDrinkingLength seconds, unless it was
        /// cancelled first.
        /// </summary>
        protected IEnumerator PlayMonsterDrinkSound( CancellationToken cancel ) {
            MasterAudio.PlaySound( sounds.monsterDrinking );

            float time = sounds.monsterDrinkingLength;
            while( !cancel.IsCancellationRequested && time > 0 ) {
                yield return null;
                time -= Time.deltaTime;
            }

            if( !cancel.IsCancellationRequested ) {
                MasterAudio.StopAllOfSound( sounds.monsterDrinking );
            }

            monsterDrinkSound = null;
        }

        protected IDisposable monsterDrinkSound;

        /// <summary>
        /// Clears InPlayer when an oil-layer particle leaves the player's trigger.
        /// </summary>
        protected void PlayerTriggerExit( Collider2D hitCollider ) {
            if( (settings.oilCatch.oilParticleMask.value & (1 << hitCollider.gameObject.layer)) == 0 ) {
                return;
            }

            var oilParticle = hitCollider.GetComponent<OilParticle>();
            if( oilParticle == null ) {
                return;
            }

            oilParticle.InPlayer = false;
        }

        /// <summary>
        /// Tracks whether a cave is under the pipe point each frame, showing the pipe and raising
        /// OnOverCave on each change. It ends with OilDig when a drop is armed, or GameOver when
        /// energy runs out away from any cave.
        /// </summary>
        protected virtual IEnumerator OilRun(
            IObserver<GamePhase> observer,
            CancellationToken cancel ) {

            // A moving player finishes the current top animation before SetupOilRun runs; the
            // handler then removes itself. A still or immobile player gets the setup at once.
            if( player.CanMove ) {

                Spine.AnimationState.TrackEntryDelegate handleCloseMouth = null;
                handleCloseMouth = entry => {
                    SetupOilRun();

                    player.ForceAnimRefresh = true;
                    entry.Complete -= handleCloseMouth;
                };

                var currentAnim = player.RefreshTopAnim();
                currentAnim.TimeScale = 1f;

                if( Mathf.Abs( player.MoveSpeed ) > 0.1f ) {
                    currentAnim.Complete += handleCloseMouth;
                }
                else {
                    SetupOilRun();
                }
            }
            else {
                SetupOilRun();
            }

            dropPipe = false;
            OverCave = false;

            UI.CaveRun.ShowUI( true );

            // SpawnPipe(false) keeps the DigPipe left in a cave from an earlier dig.
            if( PlayerPipe == null ) {
                PlayerPipe = SpawnPipe( false );
            }

            var pipe = PlayerPipe.gameObject;

            Vector2 hitPos;
            var pipePos = GetPipeSpawnPosition();

            CurrentCave = RaycastOilCave( pipePos, out hitPos );
            OverCave = false;

            // The pipe stays hidden until the player is over a cave.
            pipe.SetActive( false );

            var nextPhase = GamePhase.OilRun;
            while( !dropPipe && !cancel.IsCancellationRequested ) {
                pipePos = GetPipeSpawnPosition();
                var oilCave = RaycastOilCave( pipePos, out hitPos );
                bool prevOverCave = OverCave;
                OverCave = oilCave != null;

                player.IsAiming = OverCave;

                // CurrentCave, the event and the pipe's visibility change only when the over-cave
                // state flips.
                if( prevOverCave != OverCave ) {

                    CurrentCave = oilCave;

                    if( OnOverCave != null ) {
                        OnOverCave( OverCave );
                    }

                    pipe.SetActive( OverCave );
                }


                if( Input.GetKey( KeyCode.DownArrow ) ) {
                    DropPipe();
                }

                // Running out of energy over a cave does not end the run, so the player can still
                // dig there.
                if( !OverCave && playerEnergy.Value <= 0 ) {
                    nextPhase = GamePhase.GameOver;
                    break;
                }

                yield return null;
            }

            if( dropPipe ) {
                nextPhase = GamePhase.OilDig;
            }

            OverCave = false;
            player.MoveSpeed = 0;
            camVelocity = 0;

            // Stops the leg animation and clears track 1 so the next phase starts without legs
            // moving.
            player.SetAnim( 1, player.anims.legsStop, true );
            player.SpineSprite.AnimationState.ClearTrack(1);

            nextPhase = TeardownOilRun( nextPhase );

            observer.OnNext( nextPhase );
            observer.OnCompleted();
        }

        /// <summary>
        /// Arms a dig, which OilRun picks up on its next frame. Requests are ignored unless the
        /// player is over a cave and digs are allowed.
        /// </summary>
        public void DropPipe() {
            if( !OverCave ) {
                return;
            }

            if( !DigAllowed ) {
                return;
            }

            dropPipe = true;
        }
        #endregion


        #region in Oil Run

        /// <summary>
        /// Baseline energy and ratio captured at game start for ProcessEnergyRatio.
        /// energyCatchRatio is the most ratio a full catch can add, and stays 0 unless something
        /// sets it.
        /// </summary>
        protected float energyBaseline, energyBaselineRatio, energyCatchRatio;
        /// <summary>
        /// GameLoop and catches clear both flags. When set, movement drains energy and may lead to
        /// exhaustion.
        /// </summary>
        protected bool moveUseEnergy, moveCanExhaust;
        /// <summary>
        /// Energy spent per unit of horizontal movement.
        /// </summary>
        protected float moveEnergyRate;

        protected float camVelocity;
        protected float inputVelocity;
        bool dropPipe;




        /// <summary>
        /// Runs every frame for the whole game. Each frame it reads keyboard input, picks a target
        /// speed, moves the player, charges energy, updates the energy ratio and pans the level.
        /// Once exhausted while energy is used, input is ignored and the speed eases down.
        /// </summary>
        protected IEnumerator PlayerMoveCR( CancellationToken cancel ) {
            bool isExhausted = false;

            float exhaustionSpeed = 0f;
            float exhaustionDistance = 0f;

            while( !cancel.IsCancellationRequested ) {

                HandleKeyboardInput( playerT.position );

                float inputMultiplier = 1f;
                float inputSpeed;
                bool isStopping;
                if( moveUseEnergy && isExhausted ) {
                    float exhaustOut = GetExhaustedSpeed( exhaustionSpeed, exhaustionDistance );

                    player.MoveSpeed = exhaustOut;
                    inputSpeed = 0f;
                    isStopping = true;
                }
                else {
                    // Input is ignored when the player cannot move, or when energy is used and has
                    // reached 0.
                    bool canInput = player.CanMove && (!moveUseEnergy || playerEnergy.Value > 0f);
                    inputSpeed = GetInputSpeed( !canInput, out isStopping );
                    // inputVelocity ramps from 0 to 1 while input is held, so movement
                    // accelerates; force-touch pressure scales it further.
                    inputMultiplier = inputVelocity * touchMultiplier;
                }

                var playerMove = player.Move( inputSpeed, inputMultiplier, isStopping );


                if( moveUseEnergy ) {
                    ProcessEnergy( playerMove.x, GetPipeSpawnPosition(),
                                  ref isExhausted, ref exhaustionSpeed, ref exhaustionDistance );
                }

                ProcessEnergyRatio();

                HandleCameraUpdate();

                yield return null;
            }
        }


        /// <summary>
        /// The camera itself never moves. The focus point is the pipe-side point plus a lead in the
        /// direction of travel. For example, width 20, full speed, CameraForwardRatio 0.2 and
        /// camForwardMax 0.15 give a lead of 3. The level panners are shifted by the opposite of
        /// the smoothed step.
        /// </summary>
        protected void HandleCameraUpdate() {

            float moveSpeedSigned = player.MoveSpeed;
            float moveSpeed = Mathf.Abs( moveSpeedSigned );
            float ratio = moveSpeed / settings.movement.moveSpeed;
            Vector3 rawPos = GetCameraFocusPoint();
            float offsetX = rawPos.x;

            float forwardOffset = ScreenWidth * Mathf.Min( CameraForwardRatio * ratio, settings.movement.camForwardMax );
            forwardOffset *= Mathf.Sign( player.MoveSpeed );

            offsetX += forwardOffset;

            // Limit camera vector distance:
            float refX = camT.position.x;
            float smoothTime = Mathf.Lerp( settings.movement.camSmoothMin, settings.movement.camSmoothMax, ratio );

            float maxSpeed = settings.movement.camMaxSpeed;
            float moveMultiplier = 0f;
            if( moveSpeed > player.MinMoveSpeed ) {
                moveMultiplier = touchMultiplier;
            }

            // Pressure can raise the camera's top speed above camMaxSpeed but never lower it.
            maxSpeed = Mathf.Max( maxSpeed, maxSpeed * moveMultiplier );

            float nextX = Mathf.SmoothDamp( refX, offsetX, ref camVelocity, smoothTime, maxSpeed );

            float panVelocity = refX - nextX;
            LevelPanner.PanAll( panVelocity, gameCamera );
        }

        /// <summary>
        /// Charges energy for this frame's movement and may start exhaustion. Exhaustion begins
        /// below exhaustionThreshold, when CheckExhaustion finds the player cannot stop over a
        /// cave. It then records the speed and remaining distance and plays the exhausted
        /// animations.
        /// </summary>
        protected void ProcessEnergy( float move, Vector3 raycastPos,
                                    ref bool isExhausted,
                                    ref float exhaustionSpeed, ref float exhaustionDistance ) {

            // For example, moving 0.5 units at a rate of 2 costs 1 energy.
            var change = Mathf.Abs( move ) * moveEnergyRate;

            if( isTouchStart && change > float.Epsilon ) {
                // The start cost is full from rest and falls to zero as inputVelocity reaches 1.
                change += settings.movement.inputStartEnergy * (1 - inputVelocity);
            }
            // The distance left is measured before this frame's drain, so exhaustion starts from
            // the distance available when it triggered.
            float energyDistance = playerEnergy.Value / settings.movement.energyRate;

            playerEnergy.Value = Mathf.Max( playerEnergy.Value - change, 0f );

            bool isExhaustCheck = playerEnergy.Value < settings.movement.exhaustionThreshold;

            if( moveCanExhaust ) {
                if( isExhaustCheck && !isExhausted && CheckExhaustion( raycastPos ) ) {
                    isExhausted = true;

                    exhaustionSpeed = player.MoveSpeed;
                    exhaustionDistance = energyDistance;
                    player.IsAnimateMove = false;

                    var exhaustedAnim = player.MoveSpeed < 0 ? player.anims.exhaustedBackward : player.anims.exhaustedForward;
                    player.SetAnim( 0, player.anims.exhaustedUpper, false );
                    player.SetAnim( 1, exhaustedAnim, true );
                }
            }
        }

        /// <summary>
        /// Outside a catch, the ratio is the baseline ratio scaled by energy over baseline energy.
        /// During a catch, oil energy already gained is removed and replaced by energyCatchRatio
        /// times the caught fraction. For example, 50 of 100 particles with a catch ratio of 0.4
        /// adds 0.2.
        /// </summary>
        protected virtual void ProcessEnergyRatio() {

            float energyToGain = 0f;
            float energyToDrain = 0f;

            if( digResult != null && energyCatchRatio > 0 && spawner.ParticleCeiling > 0 ) {
                float ratio = particleCounter / (float)spawner.ParticleCeiling;

                energyToDrain = particleCounter * digResult.particleOil * settings.oilCatch.oilEnergyMultiplier;

                energyToGain = energyCatchRatio * ratio;
            }

            float newEnergy = playerEnergy.Value - energyToDrain;

            var ratioPart = newEnergy / energyBaseline;

            energyRatio.Value = energyToGain + energyBaselineRatio * ratioPart;

        }
        /// <summary>
        /// The first arrow key in the list that is released or held wins the frame. Release clears
        /// touch state. Down counts only during OilDig.
        /// </summary>
        protected void HandleKeyboardInput( Vector3 playerPos ) {
            var codes = new[] { KeyCode.LeftArrow, KeyCode.RightArrow, KeyCode.DownArrow };
            foreach( var code in codes ) {
                if( (code == KeyCode.DownArrow) && Phase != GamePhase.OilDig ) {
                    continue;
                }

                if( Input.GetKeyUp( code ) ) {
                    isTouching = false;
                    isTouchStart = false;
                    break;
                }

                if( Input.GetKey( code ) ) {
                    isTouching = true;
                    isTouchStart = Input.GetKeyDown( code );

                    bool isLeft = (code == KeyCode.LeftArrow);
                    if( isLeft || (code == KeyCode.RightArrow) ) {
                        var mod = isLeft ? Vector3.left : Vector3.right;
                        // A held arrow key becomes a virtual touch just beyond the movement dead
                        // zone on that side of the player.
                        mod *= settings.movement.movementDeadZone * 1.1f;

                        var checkPos = playerPos + mod;
                        var touchScreen = gameCamera.WorldToScreenPoint( checkPos );

                        if( settings.movement.refScreenCenter ) {
                            // In screen-centre mode the virtual touch sits at the screen's edge,
                            // so the side test in GetInputSpeed works.
                            touchScreen = new Vector3( isLeft ? 0 : Screen.width, 0, 0 );
                            checkPos = gameCamera.ScreenToWorldPoint( touchScreen );
                        }

                        touchWorldPos = checkPos;
                        touchScreenPos = touchScreen;

                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Returns a signed target speed. Input toward the current direction, or from standstill,
        /// drives at moveSpeed; input against it brakes. With no input, a player moving at 0.1 or
        /// more brakes against its motion. Also ramps inputVelocity up with input and down without
        /// it.
        /// </summary>
        protected float GetInputSpeed( bool ignoreInput, out bool isStopping ) {
            float inputDirection = 0;
            bool hasInput = isTouching && !ignoreInput;
            if( hasInput ) {

                if( settings.movement.refScreenCenter ) {
                    float pivot = Screen.width / 2f;

                    inputDirection = touchScreenPos.x < pivot ? -1 : 1;
                }
                else {
                    inputDirection = touchWorldPos.x < playerT.position.x ? -1 : 1;
                }
            }

            float newTargetSpeed = 0f;
            isStopping = Mathf.Abs( player.MoveSpeed ) >= 0.1f && !hasInput;

            if( hasInput ) {
                // Input in the current direction of travel, or from a standstill, drives at
                // moveSpeed. Input against it only brakes.
                bool isFlipAround = player.MoveSpeed == 0 || (player.MoveSpeed > 0) == (inputDirection > 0);
                newTargetSpeed = isFlipAround ? settings.movement.moveSpeed : settings.movement.brakeSpeed;
            }
            else if( isStopping ) {
                inputDirection = player.MoveSpeed < 0 ? 1 : -1;
                newTargetSpeed = settings.movement.brakeSpeed;
            }

            var moveOutput = inputDirection * newTargetSpeed;

            // For example, an accelerateSpeed of 2 takes inputVelocity from 0 to 1 in half a
            // second of held input.
            var velChange = hasInput ? settings.movement.accelerateSpeed : -settings.movement.decelerateSpeed;
            velChange *= Time.deltaTime;

            inputVelocity += velChange;

            inputVelocity = Mathf.Clamp01( inputVelocity );

            return moveOutput;
        }


        /// <summary>
        /// True when a held input has energy at or below the threshold and stopping would take at
        /// least the remaining distance, estimated as exhaustionBrakeForce times speed squared. It
        /// also needs no cave below the point where energy runs out. For example, brake force 0.5
        /// at speed 4 needs 8 units.
        /// </summary>
        protected bool CheckExhaustion( Vector3 raycastPos ) {
            if( !isTouching ) {
                return false;
            }
            if( playerEnergy.Value > settings.movement.exhaustionThreshold ) {
                return false;
            }

            float desiredStop = settings.movement.exhaustionBrakeForce * player.MoveSpeed * player.MoveSpeed;
            float energyDistance = playerEnergy.Value / settings.movement.energyRate;

            if( desiredStop < energyDistance ) {
                return false;
            }

            var dir = player.MoveSpeed < 0 ? Vector3.left : Vector3.right;
            dir *= energyDistance;


            Vector2 outPos;
            var caveHit = RaycastOilCave( raycastPos + dir, out outPos );
            if( caveHit == null ) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Eases from exhaustSpeed toward exhaustionSpeed, signed like the travel, as the remaining
        /// distance falls from exhaustDistance to zero.
        /// </summary>
        float GetExhaustedSpeed( float exhaustSpeed, float exhaustDistance ) {

            float distance = playerEnergy.Value / settings.movement.energyRate;
            float totalRatio = distance / exhaustDistance;
            totalRatio = Mathf.Clamp01( totalRatio );

            float stopSpeed = settings.movement.exhaustionSpeed;
            if( exhaustSpeed < 0 ) {
                stopSpeed = -stopSpeed;
            }

            return Mathf.Lerp( stopSpeed, exhaustSpeed, totalRatio );
        }


        /// <summary>
        /// By default destroys the pipe left in a cave before creating a new one. The new pipe is
        /// placed at the player's PipeSpawn with zero local offset and rotation.
        /// </summary>
        protected OilPipe SpawnPipe( bool destroy = true ) {
            if( destroy && DigPipe != null ) {
                Destroy( DigPipe.gameObject );
            }

            var newPipe = Instantiate( settings.prefabs.pipe );
            var pipeT = newPipe.transform;
            pipeT.SetParent( player.PipeSpawn, false );
            pipeT.localPosition = Vector3.zero;
            pipeT.localRotation = Quaternion.identity;

            if( pipeHole != null ) {
                newPipe.HoleSprite.sprite = pipeHole;
            }

            return newPipe;
        }


        /// <summary>
        /// The pipe offset is mirrored in x when the player is flipped.
        /// </summary>
        protected Vector3 GetPipeSpawnPosition() {
            var offset = player.PipeOffset;
            if( player.FlipX ) {
                offset.x *= -1;
            }

            return playerT.position + offset;
        }

        /// <summary>
        /// A near-still player is framed by the side it faces; a moving one by the side it moves
        /// toward.
        /// </summary>
        protected Vector3 GetCameraFocusPoint() {
            var offset = player.PipeOffset;

            if( Mathf.Abs( player.MoveSpeed ) < player.MinMoveSpeed ) {
                offset.x *= player.FlipX ? -1 : 1;
            }
            else {
                offset.x *= Mathf.Sign( player.MoveSpeed );
            }

            return playerT.position + offset;
        }

        /// <summary>
        /// Casts down from the point for at most pipeMaxHeight against the oil mask. It returns the
        /// OilCaveData on the hit collider or a parent, or null; hitpos is zero when nothing is
        /// hit.
        /// </summary>
        protected virtual OilCaveData RaycastOilCave( Vector3 position, out Vector2 hitpos ) {
            OilCaveData oilCave = null;

#pragma warning disable 0618
            var hit = Physics2D.Raycast( position, Vector2.down, settings.caves.pipeMaxHeight, settings.caves.OilMask );
#pragma warning restore 0618

            hitpos = Vector2.zero;
            if( hit.collider != null ) {
                oilCave = hit.collider.gameObject.GetComponentInParent<OilCaveData>();
                hitpos = hit.point;
            }

            return oilCave;

        }


        #endregion


        #region common


        /// <summary>
        /// Fades music and world sounds to silence and the screen over one second, then reloads the
        /// current scene.
        /// </summary>
        public virtual void GameReset() {
            FadeMusicWorldSounds( 0, 1f );

            AppManager.Instance.Fade( 1f, 1f, () => {
                SceneManager.LoadScene( SceneManager.GetActiveScene().name );
            } );
        }

        public virtual void MenuReturn() {
            SceneManager.LoadScene( "StartMenu" );
        }

        protected void PlayGameOverSound() {
            if( !playGameOverSound ) {
                return;
            }

            MasterAudio.PlaySound( sounds.gameOver );
            playGameOverSound = false;
        }

        /// <summary>
        /// Each playlist is faded only if it is assigned.
        /// </summary>
        protected void FadeMusicWorldSounds( float volume, float fadeDuration ) {
            if( sounds.playlistMusic != null ) {
                sounds.playlistMusic.FadeToVolume( volume, fadeDuration );
            }

            if( sounds.playlistWorldSounds != null ) {
                sounds.playlistWorldSounds.FadeToVolume( volume, fadeDuration );
            }
        }




        #endregion

        #region structs

        /// <summary>
        /// LastPosition reads the newest recorded y; ProcessTouch creates every entry with one
        /// position, so the list is not empty there.
        /// </summary>
        protected class GestureData {
            public readonly Gesture gesture;
            public readonly List<float> positions = new List<float>();

            public GestureData( Gesture g ) {
                gesture = g;
            }

            public float LastPosition {
                get { return positions[ positions.Count - 1 ]; }
            }
        }

        /// <summary>
        /// oilAmount and oilLevel are what ExtractOil returned for this hit. The start values are
        /// the cave's state before it, particleOil is oil per particle, and spawnPos is the pipe
        /// top the spray starts from.
        /// </summary>
        public class OilDigResult {
            public float oilAmount;
            public float oilLevel;

            public float startAmount;
            public float startLevel;

            public float particleOil;

            public Vector3 spawnPos;
            public OilCaveData cave;
        }
        #endregion
    }
}
