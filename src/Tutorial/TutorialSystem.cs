/*
 * Runs a scripted first-play tutorial as a chain of UniRx coroutines that play one after another.
 * StartTutorial runs TutorialSteps, which plays a start-menu intro, then in-game lessons, then a
 * closing start-menu scene; when the save flag shows the tutorial was done before, the closing
 * scene is skipped and the intro only presses Play. Each phase first waits for the scene's menu or
 * game manager to announce itself through a static initialize event. It then gates controls and
 * game flags while dialogue and notifications guide the player through moving, digging and
 * catching oil. Helper coroutines report through an IObserver and finish with OnCompleted, so
 * callers can yield on ToYieldInstruction. While the run lasts, level loading is redirected to
 * HandleLoadLevel, and the end saves the completion flag and raises OnComplete.
 */
using DG.Tweening;
using HedgehogTeam.EasyTouch;
using System;
using System.Collections;
using UniRx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityToolbag.TextSource;

namespace Brinonor.OilHunt2.Tutorial {

    public class TutorialSystem : MonoBehaviour {

        /// <summary>
        /// Save key for a bool that becomes true once the tutorial is finished; it is read when
        /// TutorialSteps begins and written both at the end of the game phase and in StopTutorial.
        /// </summary>
        public const string DATA_KEY = "TutorialComplete";

        /// <summary>
        /// Raised by StopTutorial after the flag is saved, with this instance as the argument.
        /// </summary>
        public event Action<TutorialSystem> OnComplete;

        [SerializeField] protected UIDialogue uiDialogue;
        [SerializeField] protected UIPanel uiForward;
        [SerializeField] protected UIPanel uiBackward;
        [SerializeField] protected UITutorialNotification uiNotify;

        [Header("Tap Continue")]
        [SerializeField] protected RectTransform tapContinue;
        [SerializeField] protected CanvasGroup tapGroup;

        /// <summary>
        /// Must be assigned before StartTutorial, because TutorialSteps reads SaveManager from it
        /// before any phase runs, and StopTutorial saves and sends analytics through it.
        /// </summary>
        public AppManager App { get; set; }

        /// <summary>
        /// Loaded from TutorialSettings.Instance when TutorialSteps begins; every phase and helper
        /// reads timings, distances and text keys from it, so none of them can run before that.
        /// </summary>
        private TutorialSettings settings;
        /// <summary>
        /// Index into settings.dialogue for the next GetDialog call; it is shared by the first and
        /// third phases, so the third phase continues from where the first stopped.
        /// </summary>
        private int dialogIndex;

        /// <summary>
        /// Copy of the saved completion flag, taken at start; phases one and three branch on it.
        /// </summary>
        private bool alreadyDoneTutorial;
        /// <summary>
        /// Looping pulse started by ShowTapToContinue(true) and killed by ShowTapToContinue(false).
        /// </summary>
        private Sequence tapSequence;

        /// <summary>
        /// Static, so other code can check it without a reference; it is true from the start of
        /// TutorialSteps until StopTutorial.
        /// </summary>
        public static bool IsRunning { get; protected set; }

        public void StartTutorial() {
            // The returned subscription is not kept, so nothing here disposes the run early.
            Observable.FromCoroutine(TutorialSteps).Subscribe();
        }

        /// <summary>
        /// Clears IsRunning, then stores and saves the completion flag before notifying listeners,
        /// so a listener that reads the save sees the tutorial as done.
        /// </summary>
        void StopTutorial() {
            Debug.Log("Stopping tutorial");
            IsRunning = false;
            App.SaveManager.SetValue(DATA_KEY, true);
            App.DataSave();
            if (OnComplete != null) {
                OnComplete(this);
            }
            App.AnalyticsEvent("Tutorial Step 4 (End)");
        }

        /// <summary>
        /// Each step is wrapped as an observable and yielded as a yield instruction, so the next
        /// phase starts only after the previous coroutine completes. A cancellation between steps
        /// stops the loop, but the level-load hook is still removed and StopTutorial still runs.
        /// </summary>
        IEnumerator TutorialSteps(CancellationToken cancel) {

            IsRunning = true;

            // Hooked before any phase, so a level loaded during the tutorial comes from
            // HandleLoadLevel; it is removed after the loop.
            GameManagerBase.OnLoadLevel += HandleLoadLevel;

            settings = TutorialSettings.Instance;
            
            alreadyDoneTutorial = App.SaveManager.GetValue(DATA_KEY, false);

            // With the saved flag set, only two steps run: phase one then just starts the game,
            // and phase three is left out of the array.
            var steps = !alreadyDoneTutorial ? new IObservable<Unit>[3] {
                Observable.FromCoroutine(() => PhaseOneStartMenu(cancel)),
                Observable.FromCoroutine(() => PhaseTwoGame(cancel)),
                Observable.FromCoroutine(() => PhaseThreeStartMenu(cancel))
            } : new IObservable<Unit>[2] {
                Observable.FromCoroutine(() => PhaseOneStartMenu(cancel)),
                Observable.FromCoroutine(() => PhaseTwoGame(cancel))
            };
            foreach (var step in steps) {
                yield return step.ToYieldInstruction();
                if (cancel.IsCancellationRequested) {
                    break;
                }
            }

            GameManagerBase.OnLoadLevel -= HandleLoadLevel;
            StopTutorial();
        }

        /// <summary>
        /// Returns the first level of the first world in the overworld settings. It falls back to
        /// settings.tutorialLevel when the settings are missing or the first world or its level
        /// list is empty; the null check runs first, so worlds is never read from missing settings.
        /// </summary>
        LevelData HandleLoadLevel() {
            var overworldCfg = OverworldSettings.Instance;
            if (overworldCfg == null || overworldCfg.worlds.Length < 1 || overworldCfg.worlds[0].levels.Count < 1) {
                return settings.tutorialLevel;
            }
            return overworldCfg.worlds[0].levels[0];
        }

        string GetDialog() {
            // The clamp keeps the index in range, so past the end every call repeats the last
            // entry: with three entries, successive calls return entries 0, 1, 2, 2 and so on.
            dialogIndex = Mathf.Clamp(dialogIndex, 0, settings.dialogue.Length - 1);
            var dialog = settings.dialogue[dialogIndex];
            dialogIndex++;
            return TextSource.Instance.GetText(dialog);
        }

        /// <summary>
        /// Completes with the StartMenu that next raises StartMenu.OnInitialize after this
        /// subscribes, so a menu initialized earlier is not seen. On cancellation it emits null,
        /// which is why callers check the token before using the result.
        /// </summary>
        IEnumerator WaitStartMenu(IObserver<StartMenu> observer, CancellationToken cancel) {
            bool inStart = false;
            StartMenu start = null;
            Action<StartMenu> startHandler = menu => {
                inStart = true;
                start = menu;
            };
            StartMenu.OnInitialize += startHandler;
            Debug.Log("Waiting for start menu");
            while (!inStart && !cancel.IsCancellationRequested) {
                yield return null;
            }
            Debug.LogFormat("In start menu: {0}", start);
            StartMenu.OnInitialize -= startHandler;
            observer.OnNext(start);
            observer.OnCompleted();
        }

        /// <summary>
        /// Same pattern for the game scene. The handler removes itself on its first call, so only
        /// the first GameManagerBase to initialize is taken; the removal after the loop covers a
        /// cancel where the handler never ran.
        /// </summary>
        IEnumerator WaitGame(IObserver<GameManagerBase> observer, CancellationToken cancel) {
            bool inGame = false;
            GameManagerBase gameMgr = null;
            Action<GameManagerBase> gameInitHandler = null;
            gameInitHandler = game => {
                GameManagerBase.OnInitialize -= gameInitHandler;
                inGame = true;
                gameMgr = game;
            };
            GameManagerBase.OnInitialize += gameInitHandler;
            while (!inGame && !cancel.IsCancellationRequested) {
                yield return null;
            }
            GameManagerBase.OnInitialize -= gameInitHandler;
            observer.OnNext(gameMgr);
            observer.OnCompleted();
        }


        /// <summary>
        /// Both Settings and Store are locked first. A returning player then only gets Play locked
        /// and the game started for them. A new player sees two dialogue lines beside the player's
        /// head and must tap twice: the first tap shows the second line, and the second hides the
        /// dialogue and brings back the buttons and the quest display.
        /// </summary>
        IEnumerator PhaseOneStartMenu(CancellationToken cancel) {

            StartMenu start = null;
            yield return Observable.FromCoroutine<StartMenu>(observer => WaitStartMenu(observer, cancel))
                .Do(menu => {
                    start = menu;
                }).ToYieldInstruction();
            if (cancel.IsCancellationRequested) {
                yield break;
            }

            start.UI.BtnSettings.interactable = false;
            start.UI.BtnStore.interactable = false;

            if (alreadyDoneTutorial) {
                start.UI.BtnPlay.interactable = false;
                start.ButtonStartGame();
                yield break;
            }

            start.UI.QuestDisplay.HidePanel();
            start.UI.ButtonRoot.SetActive(false);

            start.Player.BuildBounds();
            var pos = start.PlayerHeadPos;
            // Converts the head's world position to viewport coordinates, 0 to 1 across the
            // screen, which is the space SetDialogue is given.
            pos = start.Cam.WorldToViewportPoint(pos);
            uiDialogue.ShowPanel(true);
            uiDialogue.SetDialogue(GetDialog(), pos);

            var tapCount = 0;

            // Shows the tap-to-continue hint after tapNotifyWaitTime seconds without a tap; the
            // first tap disposes this timer, so the hint does not appear later.
            IDisposable tapNotify = Observable.Timer(TimeSpan.FromSeconds(settings.tapNotifyWaitTime))
                .TakeUntilDestroy(this)
                .Subscribe(l => {
                    ShowTapToContinue(true);
                });

            // Wraps EasyTouch's On_TouchStart as an observable; subscribing adds the handler and
            // disposing removes it, so the Dispose after the loop stops further taps from
            // counting.
            IDisposable tapHandler = Observable.FromEvent<EasyTouch.TouchStartHandler, Gesture>(
                handler => { return (gesture) => handler(gesture); },
                handler => { EasyTouch.On_TouchStart += handler; },
                handler => { EasyTouch.On_TouchStart -= handler; })
                .Subscribe(gesture => {

                    if (tapNotify != null) {
                        tapNotify.Dispose();
                        tapNotify = null;
                    }
                    // Fades the hint out only while it is active in the hierarchy, that is, only
                    // if the timer already fired.
                    if (tapGroup.gameObject.activeInHierarchy) {
                        ShowTapToContinue(false);
                    }

                    Debug.LogFormat("Tapped: {0}", tapCount);
                    // Taps after the second match neither case but still increase tapCount; the
                    // coroutine stops listening once the count reaches 2.
                    switch (tapCount) {
                        case 0:
                            uiDialogue.SetDialogue(GetDialog(), pos);
                            // Refreshes the Play label's text through its TextSourceField.
                            start.UI.LabelPlay.GetComponent<TextSourceField>().TextSourceUpdate();
                            break;
                        case 1:
                            Debug.LogFormat("Should show buttons");
                            uiDialogue.ShowPanel(false);
                            start.UI.ButtonPopup.gameObject.SetActive(false);
                            start.UI.BtnStore.gameObject.SetActive(false);
                            start.UI.ShowButtons();
                            start.UI.QuestDisplay.gameObject.SetActive(true);
                            start.UI.QuestDisplay.ShowPanel(true);
                            // Keeps the dialogue above the player while it moves: the position is
                            // raised by the top of the player's bounds and converted to viewport
                            // space. The subscription ends when uiDialogue.GO is no longer active
                            // or when the start menu is destroyed.
                            start.Player.ObserveEveryValueChanged(t => t.transform.position)
                                .TakeWhile((_) => uiDialogue.GO.activeSelf)
                                .TakeUntilDestroy(start)
                                .Subscribe(playerPos => {
                                    playerPos.y += start.Player.BoundsMax.y;
                                    playerPos = start.Cam.WorldToViewportPoint(playerPos);
                                    uiDialogue.SetPosition(playerPos);
                                });
                            break;
                    }
                    tapCount++;
                });

            // Polled once per frame; the phase ends only after the second tap.
            while (tapCount < 2) {
                yield return null;
            }

            // Stops listening to touches and cancels the hint timer if it is still pending.
            tapHandler.Dispose();
            if (tapNotify != null) {
                tapNotify.Dispose();
            }
        }

        /// <summary>
        /// With show set, fades the hint in and starts an endless pulse: the scale yo-yos
        /// tapNotifyLoops*2 passes (for example, 2 loops give up, down, up, down), eases back to 1,
        /// pauses tapNotifyPause seconds, then repeats. With show clear, kills the pulse and fades
        /// out over the same fade-in time, deactivating the group when the fade ends.
        /// </summary>
        void ShowTapToContinue(bool show) {
            if (show) {
                tapGroup.gameObject.SetActive(true);
                tapGroup.alpha = 0;
                tapGroup.DOFade(1, settings.tapNotifyFadeIn);
                var scaleUp = new Vector3(settings.tapNotifyScaleUp, settings.tapNotifyScaleUp, settings.tapNotifyScaleUp);
                tapSequence = DOTween.Sequence()
                    .Append(tapContinue.DOScale(scaleUp, settings.tapNotifyScaleTime)
                        .SetEase(settings.tapNotifyEase)
                        .SetLoops(settings.tapNotifyLoops * 2, LoopType.Yoyo))
                    .Append(tapContinue.DOScale(Vector3.one, settings.tapNotifyScaleTime)
                        .SetEase(settings.tapNotifyEase))
                    .AppendInterval(settings.tapNotifyPause)
                    .SetLoops(-1)
                    .Play();
            } else {
                tapSequence.Kill();
                tapGroup.DOFade(0, settings.tapNotifyFadeIn)
                    .OnComplete(() => {
                        tapGroup.gameObject.SetActive(false);
                    });
            }
        }

        /// <summary>
        /// Adds BoundsMax.y to the player's world position and projects it through the game camera;
        /// the viewport x and y are returned, and z is dropped by the Vector2 conversion.
        /// </summary>
        Vector2 GetGameDialoguePos(GameManagerBase gameMgr) {
            var playerPos = gameMgr.Player.transform.position;
            playerPos.y += gameMgr.Player.BoundsMax.y;
            playerPos = gameMgr.GameCamera.WorldToViewportPoint(playerPos);
            return playerPos;
        }

        /// <summary>
        /// Shows the arrow panel and prompt, then waits each frame until the player is at least
        /// tapMoveMinDistance from the start along x, on the side given by direction's sign. For
        /// example, with direction -1, a minimum of 2 and a start x of 10, it exits once x is 8 or
        /// less. It then marks the prompt complete and waits notifyTime so the mark can finish.
        /// </summary>
        IEnumerator DoMove(GameManagerBase gameMgr, float direction, UIPanel display, string text) {

            Debug.LogFormat("Move: {0}", direction);

            display.ShowPanel(true);
            uiNotify.ShowNotification(text);

            var playerT = gameMgr.Player.transform;
            var startPos = playerT.position;

            while (true) {
                var currentDist = playerT.position - startPos;
                // Mathf.Sign returns 1 for zero, so with no movement a positive direction passes
                // this check, and the distance test is what holds the loop.
                var sameDirection = Mathf.Sign(direction) == Mathf.Sign(currentDist.x);
                if (sameDirection && Mathf.Abs(currentDist.x) >= settings.tapMoveMinDistance) {
                    break;
                }
                yield return null;
            }

            display.ShowPanel(false);
            uiNotify.MarkComplete(true, settings.notifyTime);
            yield return new WaitForSeconds(settings.notifyTime);
        }

        /// <summary>
        /// Waits for the game manager, then teaches forward movement, backward movement, digging a
        /// cave and catching oil, repeating dig and catch until a catch succeeds. If the game still
        /// runs, it prompts the player to continue and to fill energy, then waits out each later
        /// dig phase through OilDigPhase until the game stops. The completion flag is also saved
        /// here, once this phase ends.
        /// </summary>
        IEnumerator PhaseTwoGame(CancellationToken cancel) {

            GameManagerBase gameMgr = null;

            Debug.Log("Tutorial Step 1 (Started)");
            App.AnalyticsEvent("Tutorial Step 1 (Started)");

            Debug.Log("Tutorial phase two");
            yield return Observable.FromCoroutine<GameManagerBase>(observer => WaitGame(observer, cancel))
                .Do(game => {
                    gameMgr = game;
                }).ToYieldInstruction();
            if (cancel.IsCancellationRequested) {
                yield break;
            }
            Debug.Log("Tutorial Step 2 (opened level)");
            App.AnalyticsEvent("Tutorial Step 2 (opened level)");

            Debug.Log("In game scene, phase two");

            // The pause button stays hidden for the rest of this level.
            gameMgr.GameUI.PauseButton.gameObject.SetActive(false);

            // The lessons begin only once the game reports that it is running.
            while (!gameMgr.GameRunning) {
                yield return null;
            }

            // Backward movement is locked while forward is taught, then forward is locked while
            // backward is taught, and both are enabled afterwards.
            gameMgr.GameUI.CaveRun.IsReacting = false;
            gameMgr.Player.CanMoveBackward = false;

            // move forward
            var textForward = TextSource.Instance.GetText(settings.text.moveForward);
            yield return Observable.FromCoroutine(() => DoMove(gameMgr, 1, uiForward, textForward)).ToYieldInstruction();

            gameMgr.Player.CanMoveBackward = true;
            gameMgr.Player.CanMoveForward = false;

            var textBackward = TextSource.Instance.GetText(settings.text.moveBackward);
            yield return Observable.FromCoroutine(() => DoMove(gameMgr, -1, uiBackward, textBackward)).ToYieldInstruction();

            gameMgr.Player.CanMoveForward = true;

            OilCaveData oilCave = null;
            var didCatchOil = false;

            // Each pass first disables dig input and the cave UI, so FirstCaveDig decides when
            // they turn on.
            while (!didCatchOil) {

                gameMgr.GameUI.CaveRun.IsReacting = false;
                gameMgr.DigAllowed = false;

                // FirstCaveDig reports null when the dig missed, so this step repeats until a dig
                // hits a cave.
                while(oilCave == null) {
                    // find the cave
                    yield return Observable.FromCoroutine<OilCaveData>(observer => FirstCaveDig(observer, gameMgr))
                        .Do(dataReturn => {
                            oilCave = dataReturn;
                        }).ToYieldInstruction();                
                }

                // while the player runs back/forward until it catches enough oil
                yield return Observable.FromCoroutine<bool>(observer => OilCatchPhase(observer, gameMgr))
                    .Do(didCatch => {
                        didCatchOil = didCatch;
                    }).ToYieldInstruction();

                gameMgr.GameUI.CaveRun.ShowUI(false, false);
                gameMgr.DigAllowed = false;
                gameMgr.GameUI.CaveRun.IsReacting = false;

                // Waits one frame after turning the UI off before retrying or moving on.
                yield return null;

                if (didCatchOil) {
                    break;
                } else {
                    // A failed catch clears the cave, so the next pass starts by finding a cave
                    // again.
                    oilCave = null;
                }
            }

            gameMgr.GameUI.CaveRun.IsReacting = false;
            gameMgr.DigAllowed = false;

            if (gameMgr.GameRunning) {

                // Waits for the run phase and then one more frame before showing the next prompt.
                while (gameMgr.Phase != GameManagerBase.GamePhase.OilRun) {
                    yield return null;
                }
                yield return null;

                var text = TextSource.Instance.GetText(settings.text.catchContinue);
                uiNotify.ShowNotification(text);

                // Without freeze, the player must stop over a cave other than the last one dug.
                yield return Observable.FromCoroutine(() => OilMovePhase(gameMgr, false)).ToYieldInstruction();
                
                gameMgr.DigAllowed = true;
                gameMgr.GameUI.CaveRun.IsReacting = true;
                gameMgr.GameUI.CaveRun.ShowUI(true, true);

                IDisposable oilMonitor = null;
                uiNotify.MarkComplete(true, settings.notifyTime);

                
                // After the completion mark has shown for notifyTime, shows the fill prompt and
                // watches EnergyRatio; the prompt is marked complete when the ratio reaches 1
                // while it is showing and not already set to hide.
                Observable.Timer(TimeSpan.FromSeconds(settings.notifyTime)).Subscribe(_ => {
                    text = TextSource.Instance.GetText(settings.text.catchFill);
                    uiNotify.ShowNotification(text);
                    oilMonitor = gameMgr.EnergyRatio.Subscribe(f => {
                        if(f >= 1 && !uiNotify.WillHide && uiNotify.IsShowing) {
                            uiNotify.MarkComplete(true, settings.notifyTime);
                        }
                    });
                });

                // From here on, every dig phase is waited out through OilDigPhase with no
                // observer, until the game stops running.
                while (gameMgr.GameRunning) {
                    if (gameMgr.Phase == GameManagerBase.GamePhase.OilDig) {
                        yield return Observable.FromCoroutine(() => OilDigPhase(null, gameMgr)).ToYieldInstruction();
                    } else {
                        yield return null;
                    }
                }
                if (oilMonitor != null) {
                    oilMonitor.Dispose();
                }
            }

            App.SaveManager.SetValue(DATA_KEY, true);
            App.DataSave();

            Debug.Log("Tutorial Step 3 (Passed on Level)");
            App.AnalyticsEvent("Tutorial Step 3 (Passed on Level Scene)");

            Debug.Log("Exit game tutorial");
        }

        /// <summary>
        /// If the player is not already inside the current cave's bounds, shows the find-cave
        /// prompt and waits in OilMovePhase with freeze on. It then locks movement, enables
        /// digging, highlights the dig button and waits for the game to leave the run phase.
        /// Finally it emits the cave from OilDigPhase, or null on a miss.
        /// </summary>
        IEnumerator FirstCaveDig(IObserver<OilCaveData> observer, GameManagerBase gameMgr) {

            // the player must stand over a oil well
            var overCave = false;
            if(gameMgr.CurrentCave != null) {
                var playerX = gameMgr.Player.transform.position.x;
                var bounds = gameMgr.CurrentCave.View.Bounds;
                var bump = settings.caveBoundary;
                // For example, bounds from 4 to 10 with a caveBoundary of 1 give an allowed x
                // range of 5 to 9, both ends included.
                var lowerX = bounds.min.x + bump;
                var upperX = bounds.max.x - bump;                
                overCave = (playerX >= lowerX) && (playerX <= upperX);
                // A cave whose name ends in "2" is never counted here, whatever the player's
                // position.
                if (gameMgr.CurrentCave.name.EndsWith("2")) {
                    // N.B. player will not be dig at the second digsite to hit new oil yet
                    overCave = false;
                }
            }

            if (!overCave) {
                var text = TextSource.Instance.GetText(settings.text.findCave);
                uiNotify.ShowNotification(text);
                yield return Observable.FromCoroutine(() => OilMovePhase(gameMgr, true)).ToYieldInstruction();
            }

            gameMgr.Player.CanMove = false;

            gameMgr.DigAllowed = true;
            gameMgr.GameUI.CaveRun.IsReacting = true;
            gameMgr.GameUI.CaveRun.ShowUI(true, true);

            // Lets a prompt that is showing finish its completion mark before it is replaced.
            if (uiNotify.IsShowing) {
                uiNotify.MarkComplete(true, settings.notifyTime);
                yield return new WaitForSeconds(settings.notifyTime);
            }

            var textRelease = TextSource.Instance.GetText(settings.text.pipeRelease);
            uiNotify.ShowNotification(textRelease);

            gameMgr.GameUI.CaveRun.IsReacting = true;
            gameMgr.GameUI.CaveRun.ButtonUpdate(true);
            gameMgr.GameUI.CaveRun.SetButtonAttention(true);
            gameMgr.DigAllowed = true;

            while (gameMgr.Phase == GameManagerBase.GamePhase.OilRun) {
                yield return null;
            }

            gameMgr.GameUI.CaveRun.SetButtonAttention(false);

            OilCaveData cave = null;
            yield return Observable.FromCoroutine<OilCaveData>(obs => OilDigPhase(obs, gameMgr))
                .Do(data => {
                    cave = data;
                    // The prompt is marked as a success only when the dig hit a cave.
                    uiNotify.MarkComplete(cave != null, settings.notifyTime);
                }).ToYieldInstruction();

            observer.OnNext(cave);
            observer.OnCompleted();
        }

        /// <summary>
        /// Returns true only when the player is stopped (speed magnitude under 0.1) and inside the
        /// current cave's bounds. The bounds are inset by caveBoundary, or by firstCaveBoundary
        /// when doFreeze is set. With no current cave, the result is false.
        /// </summary>
        bool TestCaveLock(GameManagerBase gameMgr, bool doFreeze, OilCaveData currentCave) {
            if (gameMgr.CurrentCave == null) {
                return false;
            }
            // the player has stopped
            var playerStopped = Mathf.Abs(gameMgr.Player.MoveSpeed) < 0.1f;

            // the player is on the cave
            var playerX = gameMgr.Player.transform.position.x;
            var bounds = gameMgr.CurrentCave.View.Bounds;

            var bump = settings.caveBoundary;
            if (doFreeze) {
                bump = settings.firstCaveBoundary;
            }
            var lowerX = bounds.min.x + bump;
            var upperX = bounds.max.x - bump;
            var playerOnCave = (playerX >= lowerX) && (playerX <= upperX);

            // A cave with the same name as currentCave never counts, so the player has to reach a
            // different cave.
            if (currentCave != null && playerOnCave) {
                var sameAsCurrentCave = currentCave.name.Equals(gameMgr.CurrentCave.name);
                if (sameAsCurrentCave) {
                    // N.B. Not a fan, but this is a SPECIAL flag.
                    playerOnCave = false;
                }
            }

            if (doFreeze && playerOnCave && !playerStopped) {
                // force the player to stop
                playerStopped = true;
            }

            if (doFreeze && gameMgr.CurrentCave.name.EndsWith("2")) {
                // N.B. player will not be dig at the second digsite to hit new oil yet
                playerOnCave = false;
            }

            return playerStopped && playerOnCave;
        }

        /// <summary>
        /// Waits until TestCaveLock passes. Testing runs every frame only between the game's
        /// OnOverCave(true) and OnOverCave(false) events. If a cave is already current at the
        /// start, testing begins at once without waiting for the event. With doFreeze, the last dug
        /// cave is not excluded.
        /// </summary>
        IEnumerator OilMovePhase(GameManagerBase gameMgr, bool doFreeze) {

            // the player must stop moving. 
            var caveLock = false;
            IDisposable caveLockTester = null;
            var currentCave = gameMgr.LastDigCave;

            if (doFreeze) {
                // N.B. This is meant as a sort of 'force' from one oil cave to the next
                currentCave = null;
            }

            Debug.LogFormat("Starting cave: {0}", currentCave);

            // A true event starts a per-frame tester and a false event disposes it; caveLock keeps
            // the last test result.
            Action<bool> handleCaveEvt = overCave => {
                if (overCave) {
                    // init cave lock
                    caveLockTester = Observable.EveryUpdate()
                        .TakeUntilDestroy(this)
                        .Subscribe(_ => {                            
                            caveLock = TestCaveLock(gameMgr, doFreeze, currentCave);
                        });
                } else {
                    if (caveLockTester != null) {
                        caveLockTester.Dispose();
                    }
                }
            };

            if (gameMgr.CurrentCave != null) {
                handleCaveEvt(true);
            }

            gameMgr.OnOverCave += handleCaveEvt;

            while (!caveLock) {
                yield return null;
            }

            Debug.Log("Cave lock");

            if (caveLockTester != null) {
                caveLockTester.Dispose();
            }
            gameMgr.OnOverCave -= handleCaveEvt;
        }

        /// <summary>
        /// Waits for the dig phase, then for either OnDigHit, which records the cave, or
        /// OnDigMissed, which fades the dig pipe out and returns OilRun to the event's caller. The
        /// result is emitted at once, but OnCompleted waits until the game leaves the dig phase, so
        /// callers resume only after that change. A null observer just waits through the phase.
        /// </summary>
        IEnumerator OilDigPhase(IObserver<OilCaveData> observer, GameManagerBase gameMgr) {

            // the phase should be pre-dig
            while(gameMgr.Phase != GameManagerBase.GamePhase.OilDig) {
                yield return null;
            }

            var digComplete = false;
            OilCaveData oilCave = null;
            Action<OilCaveData> handleDigHit = (data) => {
                digComplete = true;
                oilCave = data;
            };
            Func<GameManagerBase.GamePhase, GameManagerBase.GamePhase> handleDigMiss = (phase) => {
                digComplete = true;
                gameMgr.DigPipe.AnimateAlpha(0, GameSettings.Instance.caves.pipeFadeTime, false);
                return GameManagerBase.GamePhase.OilRun;
            };

            // listen for the player to dig. 
            gameMgr.OnDigHit += handleDigHit;
            gameMgr.OnDigMissed += handleDigMiss;
            while (!digComplete) {
                yield return null;
            }
            gameMgr.OnDigHit -= handleDigHit;
            gameMgr.OnDigMissed -= handleDigMiss;

            if(observer != null) {
                observer.OnNext(oilCave);
            }

            while (gameMgr.Phase == GameManagerBase.GamePhase.OilDig) {
                // the game will transition out of the dig phase
                yield return null;
            }
            if (observer != null) {
                observer.OnCompleted();
            }
        }

        /// <summary>
        /// Waits for the catch phase and for oil to start falling, then slows time and shows the
        /// catch prompt until the player touches, after which normal time returns. For the rest of
        /// the catch phase, success needs more than catchMinAmount oil above the starting amount
        /// and at least catchMoveMinDistance of total movement along x. It emits whether the catch
        /// succeeded.
        /// </summary>
        IEnumerator OilCatchPhase(IObserver<bool> observer, GameManagerBase gameMgr) {

            while (gameMgr.Phase != GameManagerBase.GamePhase.OilCatch) {
                yield return null;
            }

            gameMgr.GameUI.CaveRun.IsReacting = false;
            gameMgr.GameUI.CaveRun.ShowUI(false, false);
            gameMgr.DigAllowed = false;

            while (!gameMgr.OilSpawner.OilFalling) {
                yield return null;
            }

            // slow down time momentarly for the notification. 
            var timeTween = DOTween.To(()=> Time.timeScale, (x) => Time.timeScale = x, settings.pauseTimeScale, settings.pauseTimeDuration)
                .SetUpdate(true);

            var text = TextSource.Instance.GetText(settings.text.oilCatch);
            uiNotify.ShowNotification(text);

            // The baseline is taken before the touch, so oil caught during the slowdown counts.
            var startOil = gameMgr.PlayerOilCollected.Value;
            while (!gameMgr.IsTouching) {
                yield return null;
            }

            timeTween.Kill();
            Time.timeScale = 1;

            var playerT = gameMgr.Player.transform;
            var moveAccumulator = 0.0f;
            var currentPos = playerT.position;

            // now have the user move back and forth to catch a little oil
            var didCatch = false;
            while (gameMgr.Phase == GameManagerBase.GamePhase.OilCatch) {

                // Adds up the absolute x step of each frame, so moving back and forth accumulates:
                // 3 right then 3 left gives 6, not 0.
                moveAccumulator += Mathf.Abs(currentPos.x - playerT.position.x);
                currentPos = playerT.position;

                // Recomputed every frame, so the value at the end of the phase decides. The test
                // is strict: with a start of 10 and a catchMinAmount of 5, 16 passes and 15 fails.
                didCatch = gameMgr.PlayerOilCollected.Value > startOil + settings.catchMinAmount;

                if (moveAccumulator < settings.catchMoveMinDistance) {
                    didCatch = false;
                }

                if (didCatch && uiNotify.IsShowing && !uiNotify.WillHide) {
                    uiNotify.MarkComplete(true, settings.notifyTime);
                    gameMgr.GameUI.CaveRun.IsReacting = false;
                    gameMgr.DigAllowed = false;
                }

                yield return null;
            }

            gameMgr.GameUI.CaveRun.IsReacting = false;
            gameMgr.DigAllowed = false;
            Debug.LogFormat("Move accumulator: {0}", moveAccumulator);

            // On failure, the prompt is marked as failed and shown for notifyTime before the
            // caller retries.
            if (!didCatch) {
                uiNotify.MarkComplete(false, settings.notifyTime);
                yield return new WaitForSeconds(settings.notifyTime);
            }

            observer.OnNext(didCatch);
            observer.OnCompleted();
        }

        /// <summary>
        /// Waits for the menu and plays the quest intro while the main buttons are held hidden.
        /// After the menu animation, it shows two dialogue lines that follow the player. The first
        /// tap shows the next line at the head position; the second hides the dialogue and restores
        /// and rebuilds the menu buttons.
        /// </summary>
        IEnumerator PhaseThreeStartMenu(CancellationToken cancel) {

            if (alreadyDoneTutorial) {
                yield break;
            }

            StartMenu start = null;
            yield return Observable.FromCoroutine<StartMenu>(observer => WaitStartMenu(observer, cancel))
                .Do(menu => {
                    start = menu;
                }).ToYieldInstruction();
            if (cancel.IsCancellationRequested) {
                yield break;
            }

            start.UI.QuestDisplay.IntroAnimation();

            // The flag stays set until the second tap, so the buttons remain hidden while the
            // dialogue is up.
            start.UI.IgnoreShowButton = true;
            start.UI.ButtonRoot.SetActive(false);

            while (start.IsAnimating) {
                yield return null;
            }

            // wait a frame so bounds are updated
            yield return null;

            start.Player.BuildBounds();
            var pos = start.PlayerHeadPos;
            pos = start.Cam.WorldToViewportPoint(pos);
            uiDialogue.ShowPanel(true);
            uiDialogue.SetDialogue(GetDialog(), pos);

            var dialogMover = start.Player.ObserveEveryValueChanged(t => t.transform.position)
                .TakeWhile((_) => uiDialogue.GO.activeSelf)
                .TakeUntilDestroy(start)
                .Subscribe(playerPos => {
                    playerPos.y += start.Player.BoundsMax.y;
                    playerPos = start.Cam.WorldToViewportPoint(playerPos);
                    uiDialogue.SetPosition(playerPos);
                });

            var tapCount = 0;
            IDisposable tapNotify = Observable.Timer(TimeSpan.FromSeconds(settings.tapNotifyWaitTime))
                .TakeUntilDestroy(this)
                .Subscribe(l => {
                    ShowTapToContinue(true);
                });

            IDisposable tapHandle = Observable.FromEvent<EasyTouch.TouchStartHandler, Gesture>(
                handler => { return (gesture) => handler(gesture); },
                handler => { EasyTouch.On_TouchStart += handler; },
                handler => { EasyTouch.On_TouchStart -= handler; })
                .Subscribe(gesture => {
                    if (tapNotify != null) {
                        tapNotify.Dispose();
                        tapNotify = null;
                    }
                    if (tapGroup.gameObject.activeInHierarchy) {
                        ShowTapToContinue(false);
                    }

                    if (tapCount == 0) {
                        // The head position is read again at the moment of the tap instead of
                        // reusing the earlier value.
                        pos = start.Cam.WorldToViewportPoint(start.PlayerHeadPos);
                        uiDialogue.SetDialogue(GetDialog(), pos);

                    } else if (tapCount == 1) {
                        
                        uiDialogue.ShowPanel(false);
                        start.UI.IgnoreShowButton = false;
                        start.UI.Init(start);
                        start.UI.ShowButtons();
                    }
                    tapCount++;
                });

            while (tapCount < 2) {
                yield return null;
            }
            // Disposes the dialogue follower, the touch hook and any hint timer still pending.
            dialogMover.Dispose();
            tapHandle.Dispose();
            if (tapNotify != null) {
                tapNotify.Dispose();
            }
        }

    }
}
