// Stand-in for DOTween (DG.Tweening): tweens and sequences advanced every frame by a hidden persistent
// MonoBehaviour, in scaled time or, with SetUpdate(true), in unscaled time.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening {

    public delegate T DOGetter<out T>();

    public delegate void DOSetter<in T>( T pNewValue );

    public delegate void TweenCallback();

    /// <summary>
    /// Only three eases exist in this stub, unlike DOTween, which has many more.
    /// </summary>
    public enum Ease {
        Unset,
        Linear,
        InOutQuad
    }

    public enum LoopType {
        Restart,
        Yoyo
    }

    public abstract class Tween {
        internal float duration, elapsed;
        internal int loops = 1;
        internal LoopType loopType;
        internal Ease ease;
        internal AnimationCurve curve;
        internal bool speedBased, unscaled, started, killed, inSequence;
        internal TweenCallback onUpdate, onComplete;

        internal float FullDuration { get { return loops < 0 ? float.PositiveInfinity : duration * loops; } }
        internal bool Finished { get { return elapsed >= FullDuration; } }

        internal abstract void Startup();

        internal abstract void Apply( float progress );

        /// <summary>Puts the tween at time t of its whole run, loops included.</summary>
        internal void Goto( float t ) {
            if( !started ) {
                started = true;
                Startup();
            }
            elapsed = Math.Min( t, FullDuration );
            float p = 1f;
            if( duration > 0f ) {
                int loop = (int)(elapsed / duration);
                float local = elapsed - loop * duration;
                if( loops >= 0 && loop >= loops ) {
                    loop = loops - 1;
                    local = duration;
                }
                p = local / duration;
                if( loopType == LoopType.Yoyo && loop % 2 == 1 ) {
                    p = 1f - p;
                }
            }
            Apply( Evaluate( p ) );
            if( onUpdate != null ) {
                onUpdate();
            }
        }

        float Evaluate( float p ) {
            if( curve != null ) {
                return curve.Evaluate( p );
            }
            switch( ease ) {
                case Ease.Linear: return p;
                case Ease.InOutQuad: return p < 0.5f ? 2f * p * p : 1f - 2f * (1f - p) * (1f - p);
                // Unset eases out, as DOTween's default does.
                default: return 1f - (1f - p) * (1f - p);
            }
        }
    }

    public class Tweener : Tween {
        readonly UnityEngine.Object target;
        readonly Func<Tweener, Action<float>> startup;
        Action<float> apply;

        internal Tweener( UnityEngine.Object target, float duration, Func<Tweener, Action<float>> startup ) {
            this.target = target;
            this.duration = duration;
            this.startup = startup;
            DOTween.Add( this );
        }

        internal bool TargetGone { get { return !ReferenceEquals( target, null ) && target == null; } }

        internal override void Startup() {
            apply = startup( this );
        }

        internal override void Apply( float progress ) {
            apply( progress );
        }
    }

    public class Sequence : Tween {
        readonly List<KeyValuePair<float, Tween>> items = new List<KeyValuePair<float, Tween>>();

        internal Sequence() {
            ease = Ease.Linear;
            DOTween.Add( this );
        }

        internal void Add( Tween tween ) {
            tween.inSequence = true;
            items.Add( new KeyValuePair<float, Tween>( duration, tween ) );
            duration += tween.FullDuration;
        }

        internal void AddInterval( float interval ) {
            duration += interval;
        }

        internal override void Startup() {
        }

        internal override void Apply( float progress ) {
            float time = progress * duration;
            foreach( var item in items ) {
                if( time >= item.Key ) {
                    item.Value.Goto( time - item.Key );
                }
            }
        }
    }

    sealed class TweenRunner : MonoBehaviour {
        internal readonly List<Tween> tweens = new List<Tween>();

        void Update() {
            foreach( var tween in tweens.ToArray() ) {
                if( tween.inSequence || tween.killed || (tween is Tweener t && t.TargetGone) ) {
                    tweens.Remove( tween );
                    continue;
                }
                tween.Goto( tween.elapsed + (tween.unscaled ? Time.unscaledDeltaTime : Time.deltaTime) );
                if( tween.Finished ) {
                    tweens.Remove( tween );
                    if( tween.onComplete != null ) {
                        tween.onComplete();
                    }
                }
            }
        }
    }

    public static class DOTween {
        static TweenRunner runner;

        internal static void Add( Tween tween ) {
            if( runner == null ) {
                var go = new GameObject( "[DOTween]" );
                UnityEngine.Object.DontDestroyOnLoad( go );
                runner = go.AddComponent<TweenRunner>();
            }
            runner.tweens.Add( tween );
        }

        internal static bool IsRunning( Tween tween ) {
            return runner != null && runner.tweens.Contains( tween );
        }

        internal static Tweener Float( UnityEngine.Object target, DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration ) {
            return new Tweener( target, duration, tween => {
                float start = getter();
                if( tween.speedBased ) {
                    tween.duration = Math.Abs( endValue - start ) / tween.duration;
                }
                return p => setter( start + (endValue - start) * p );
            } );
        }

        public static Tweener To( DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration ) {
            return Float( null, getter, setter, endValue, duration );
        }

        public static Sequence Sequence() {
            return new Sequence();
        }
    }

    public static class TweenSettingsExtensions {
        public static T SetEase<T>( this T t, Ease ease ) where T : Tween { t.ease = ease; return t; }
        public static T SetEase<T>( this T t, AnimationCurve animCurve ) where T : Tween { t.curve = animCurve; return t; }
        public static T SetLoops<T>( this T t, int loops ) where T : Tween { t.loops = loops == 0 ? 1 : loops; return t; }
        public static T SetLoops<T>( this T t, int loops, LoopType loopType ) where T : Tween { t.loopType = loopType; return t.SetLoops( loops ); }
        public static T SetSpeedBased<T>( this T t ) where T : Tween { t.speedBased = true; return t; }
        public static T SetUpdate<T>( this T t, bool isIndependentUpdate ) where T : Tween { t.unscaled = isIndependentUpdate; return t; }
        public static T OnUpdate<T>( this T t, TweenCallback action ) where T : Tween { t.onUpdate = action; return t; }
        public static T OnComplete<T>( this T t, TweenCallback action ) where T : Tween { t.onComplete = action; return t; }
        public static Sequence Append( this Sequence s, Tween t ) { s.Add( t ); return s; }
        public static Sequence AppendInterval( this Sequence s, float interval ) { s.AddInterval( interval ); return s; }
    }

    public static class TweenExtensions {
        /// <summary>
        /// Play does nothing in this stub. In DOTween it resumes a paused tween, but this stub has
        /// no pausing, so every tween runs from creation.
        /// </summary>
        public static T Play<T>( this T t ) where T : Tween { return t; }
        public static void Kill( this Tween t ) { t.killed = true; }
        public static bool IsPlaying( this Tween t ) { return !t.killed && DOTween.IsRunning( t ); }
    }

    public static class ShortcutExtensions {

        public static Tweener DOMoveY( this Transform target, float endValue, float duration ) {
            return DOTween.Float( target, () => target.position.y, y => {
                var p = target.position;
                p.y = y;
                target.position = p;
            }, endValue, duration );
        }

        public static Tweener DOLocalRotate( this Transform target, Vector3 endValue, float duration ) {
            // Only z is tweened in this stub, and the x and y of endValue are ignored, unlike
            // DOTween, which rotates all three axes.
            return DOTween.Float( target, () => target.localRotation.eulerAngles.z, z => target.localRotation = Quaternion.Euler( 0, 0, z ), endValue.z, duration );
        }

        public static Tweener DOScale( this Transform target, Vector3 endValue, float duration ) {
            // SetSpeedBased is ignored for scale tweens in this stub, unlike DOTween, where the
            // duration is then read as a speed.
            return new Tweener( target, duration, tween => {
                var start = target.localScale;
                return p => target.localScale = start + (endValue - start) * p;
            } );
        }

        public static Tweener DOFade( this CanvasGroup target, float endValue, float duration ) {
            return DOTween.Float( target, () => target.alpha, a => target.alpha = a, endValue, duration );
        }

        public static Tweener DOFade( this SpriteRenderer target, float endValue, float duration ) {
            return DOTween.Float( target, () => target.color.a, a => target.color = new Color( target.color.r, target.color.g, target.color.b, a ), endValue, duration );
        }
    }
}
