// Stand-in for UniRx, on System's IObservable/IObserver: coroutine observables run on a hidden persistent
// MonoBehaviour, and disposing a subscription cancels its token, which stops the coroutine at its next step.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UniRx {

    public struct Unit {
        public static readonly Unit Default = new Unit();
    }

    public interface ICancelable : IDisposable {
        bool IsDisposed { get; }
    }

    public struct CancellationToken {
        readonly ICancelable source;

        public CancellationToken( ICancelable source ) {
            this.source = source;
        }

        public bool IsCancellationRequested { get { return source != null && source.IsDisposed; } }
    }

    sealed class Disposable : ICancelable {
        Action onDispose;

        public Disposable( Action onDispose = null ) {
            this.onDispose = onDispose;
        }

        public bool IsDisposed { get; private set; }

        public void Dispose() {
            if( IsDisposed ) {
                return;
            }
            IsDisposed = true;
            if( onDispose != null ) {
                onDispose();
                onDispose = null;
            }
        }
    }

    /// <summary>Passes calls on until it is stopped by completion or by disposal of its subscription.</summary>
    sealed class Observer<T> : IObserver<T> {
        readonly Action<T> onNext;
        readonly Action<Exception> onError;
        readonly Action onCompleted;
        internal ICancelable subscription;
        bool stopped;

        public Observer( Action<T> onNext, Action<Exception> onError, Action onCompleted ) {
            this.onNext = onNext;
            this.onError = onError;
            this.onCompleted = onCompleted;
        }

        bool Live { get { return !stopped && (subscription == null || !subscription.IsDisposed); } }

        public void OnNext( T value ) {
            if( Live ) {
                onNext( value );
            }
        }

        public void OnError( Exception error ) {
            if( Live ) {
                stopped = true;
                onError( error );
            }
        }

        public void OnCompleted() {
            if( Live ) {
                stopped = true;
                onCompleted();
            }
        }
    }

    sealed class AnonymousObservable<T> : IObservable<T> {
        readonly Func<IObserver<T>, IDisposable> subscribe;

        public AnonymousObservable( Func<IObserver<T>, IDisposable> subscribe ) {
            this.subscribe = subscribe;
        }

        public IDisposable Subscribe( IObserver<T> observer ) {
            return subscribe( observer );
        }
    }

    sealed class MainThreadDispatcher : MonoBehaviour {
        static MainThreadDispatcher instance;

        internal static Coroutine Run( IEnumerator routine ) {
            if( instance == null ) {
                var go = new GameObject( "MainThreadDispatcher" );
                DontDestroyOnLoad( go );
                instance = go.AddComponent<MainThreadDispatcher>();
            }
            return instance.StartCoroutine( routine );
        }
    }

    public static class Observable {

        public static IObservable<T> Create<T>( Func<IObserver<T>, IDisposable> subscribe ) {
            return new AnonymousObservable<T>( subscribe );
        }

        public static IObservable<Unit> FromCoroutine( Func<IEnumerator> coroutine ) {
            return FromCoroutine<Unit>( ( observer, cancel ) => EmitAtEnd( coroutine(), observer ) );
        }

        public static IObservable<Unit> FromCoroutine( Func<CancellationToken, IEnumerator> coroutine ) {
            return FromCoroutine<Unit>( ( observer, cancel ) => EmitAtEnd( coroutine( cancel ), observer ) );
        }

        public static IObservable<T> FromCoroutine<T>( Func<IObserver<T>, IEnumerator> coroutine ) {
            return FromCoroutine<T>( ( observer, cancel ) => coroutine( observer ) );
        }

        public static IObservable<T> FromCoroutine<T>( Func<IObserver<T>, CancellationToken, IEnumerator> coroutine ) {
            return Create<T>( observer => {
                var cancel = new Disposable();
                var safe = new Observer<T>( observer.OnNext, observer.OnError, observer.OnCompleted ) { subscription = cancel };
                MainThreadDispatcher.Run( Cancellable( coroutine( safe, new CancellationToken( cancel ) ), cancel ) );
                return cancel;
            } );
        }

        static IEnumerator EmitAtEnd( IEnumerator routine, IObserver<Unit> observer ) {
            while( routine.MoveNext() ) {
                yield return routine.Current;
            }
            observer.OnNext( Unit.Default );
            observer.OnCompleted();
        }

        static IEnumerator Cancellable( IEnumerator routine, ICancelable cancel ) {
            while( !cancel.IsDisposed && routine.MoveNext() ) {
                yield return routine.Current;
            }
        }

        /// <summary>Emits 0 once after the due time in scaled time.</summary>
        public static IObservable<long> Timer( TimeSpan dueTime ) {
            return FromCoroutine<long>( observer => Emit( observer, new WaitForSeconds( (float)dueTime.TotalSeconds ) ) );
        }

        public static IObservable<long> TimerFrame( int dueTimeFrameCount ) {
            return FromCoroutine<long>( observer => FramesThenEmit( observer, dueTimeFrameCount ) );
        }

        static IEnumerator Emit( IObserver<long> observer, object wait ) {
            yield return wait;
            observer.OnNext( 0 );
            observer.OnCompleted();
        }

        static IEnumerator FramesThenEmit( IObserver<long> observer, int frames ) {
            for( int i = 0; i < frames; i++ ) {
                yield return null;
            }
            observer.OnNext( 0 );
            observer.OnCompleted();
        }

        public static IObservable<long> EveryUpdate() {
            return FromCoroutine<long>( observer => EveryFrame( observer ) );
        }

        static IEnumerator EveryFrame( IObserver<long> observer ) {
            for( long frame = 0; ; frame++ ) {
                yield return null;
                observer.OnNext( frame );
            }
        }

        public static IObservable<TEventArgs> FromEvent<TDelegate, TEventArgs>(
            Func<Action<TEventArgs>, TDelegate> conversion, Action<TDelegate> addHandler, Action<TDelegate> removeHandler ) {
            return Create<TEventArgs>( observer => {
                var handler = conversion( observer.OnNext );
                addHandler( handler );
                return new Disposable( () => removeHandler( handler ) );
            } );
        }

        /// <summary>
        /// source is held strongly, so a watched object that is not a Unity object keeps the stream
        /// alive until it is disposed. UniRx watches such objects through a weak reference and
        /// completes once they are collected.
        /// </summary>
        internal static IEnumerator WatchValue<TSource, TProperty>( TSource source, Func<TSource, TProperty> selector, IObserver<TProperty> observer ) {
            var last = selector( source );
            observer.OnNext( last );
            while( true ) {
                yield return null;
                if( source is UnityEngine.Object unityObject && unityObject == null ) {
                    observer.OnCompleted();
                    yield break;
                }
                var value = selector( source );
                if( !EqualityComparer<TProperty>.Default.Equals( value, last ) ) {
                    last = value;
                    observer.OnNext( value );
                }
            }
        }
    }

    public static class ObservableExtensions {

        public static IDisposable Subscribe<T>( this IObservable<T> source ) {
            return source.Subscribe( _ => { } );
        }

        public static IDisposable Subscribe<T>( this IObservable<T> source, Action<T> onNext ) {
            // Errors reaching a subscription made this way are only logged, whereas UniRx rethrows
            // them when no onError handler is given.
            return source.Subscribe( new Observer<T>( onNext, Debug.LogException, () => { } ) );
        }

        public static IObservable<T> Do<T>( this IObservable<T> source, Action<T> onNext ) {
            return Observable.Create<T>( observer => source.Subscribe( new Observer<T>( x => {
                onNext( x );
                observer.OnNext( x );
            }, observer.OnError, observer.OnCompleted ) ) );
        }

        public static IObservable<T> TakeWhile<T>( this IObservable<T> source, Func<T, bool> predicate ) {
            return Observable.Create<T>( observer => {
                var stop = new Disposable();
                var inner = new Observer<T>( x => {
                    if( predicate( x ) ) {
                        observer.OnNext( x );
                    }
                    else {
                        observer.OnCompleted();
                        stop.Dispose();
                    }
                }, observer.OnError, observer.OnCompleted ) { subscription = stop };
                var subscription = source.Subscribe( inner );
                return Linked( stop, subscription );
            } );
        }

        /// <summary>Ends the stream when the component's GameObject is destroyed.</summary>
        public static IObservable<T> TakeUntilDestroy<T>( this IObservable<T> source, Component target ) {
            return Observable.Create<T>( observer => {
                var stop = new Disposable();
                var subscription = source.Subscribe( new Observer<T>( observer.OnNext, observer.OnError, observer.OnCompleted ) { subscription = stop } );
                var link = Linked( stop, subscription );
                if( target == null ) {
                    link.Dispose();
                    return link;
                }
                Action onDestroyed = () => {
                    observer.OnCompleted();
                    link.Dispose();
                };
                target.gameObject.destroyedEvent += onDestroyed;
                return Linked( link, new Disposable( () => target.gameObject.destroyedEvent -= onDestroyed ) );
            } );
        }

        static ICancelable Linked( IDisposable first, IDisposable second ) {
            return new Disposable( () => {
                first.Dispose();
                second.Dispose();
            } );
        }

        /// <summary>Checked every frame; the first value comes at once.</summary>
        public static IObservable<TProperty> ObserveEveryValueChanged<TSource, TProperty>( this TSource source, Func<TSource, TProperty> propertySelector ) where TSource : class {
            return Observable.FromCoroutine<TProperty>( observer => Observable.WatchValue( source, propertySelector, observer ) );
        }

        public static ObservableYieldInstruction<T> ToYieldInstruction<T>( this IObservable<T> source ) {
            return new ObservableYieldInstruction<T>( source, new CancellationToken() );
        }

        public static ObservableYieldInstruction<T> ToYieldInstruction<T>( this IObservable<T> source, CancellationToken cancel ) {
            return new ObservableYieldInstruction<T>( source, cancel );
        }

        public static Coroutine StartAsCoroutine<T>( this IObservable<T> source ) {
            return MainThreadDispatcher.Run( source.ToYieldInstruction() );
        }
    }

    /// <summary>A coroutine waits on it until the stream completes or the token is cancelled.</summary>
    public class ObservableYieldInstruction<T> : IEnumerator, IObserver<T> {
        readonly CancellationToken cancel;
        readonly IDisposable subscription;
        bool done;

        public ObservableYieldInstruction( IObservable<T> source, CancellationToken cancel ) {
            this.cancel = cancel;
            subscription = source.Subscribe( this );
        }

        public T Result { get; private set; }
        public object Current { get { return null; } }

        public bool MoveNext() {
            if( !done && cancel.IsCancellationRequested ) {
                done = true;
                subscription.Dispose();
            }
            return !done;
        }

        public void Reset() {
            throw new NotSupportedException();
        }

        public void OnNext( T value ) {
            Result = value;
        }

        /// <summary>
        /// An error is logged and ends the wait, leaving Result at the last value, whereas UniRx's
        /// yield instruction rethrows the error by default.
        /// </summary>
        public void OnError( Exception error ) {
            done = true;
            Debug.LogException( error );
        }

        public void OnCompleted() {
            done = true;
        }
    }

    /// <summary>Subscribers get the current value first, then each change.</summary>
    public class ReactiveProperty<T> : IObservable<T> {
        readonly List<IObserver<T>> observers = new List<IObserver<T>>();
        /// <summary>
        /// This field is not serialized, so the value neither shows in the inspector nor is saved,
        /// whereas UniRx serializes it.
        /// </summary>
        T value;

        public ReactiveProperty() {
        }

        public ReactiveProperty( T initialValue ) {
            value = initialValue;
        }

        public T Value {
            get { return value; }
            set {
                if( EqualityComparer<T>.Default.Equals( this.value, value ) ) {
                    return;
                }
                this.value = value;
                foreach( var observer in observers.ToArray() ) {
                    observer.OnNext( value );
                }
            }
        }

        public IDisposable Subscribe( IObserver<T> observer ) {
            observer.OnNext( value );
            observers.Add( observer );
            return new Disposable( () => observers.Remove( observer ) );
        }
    }

    /// <summary>
    /// Only the parameterless constructor exists here, unlike UniRx, which also takes an initial
    /// value.
    /// </summary>
    public class FloatReactiveProperty : ReactiveProperty<float> {
    }

    public class BoolReactiveProperty : ReactiveProperty<bool> {
        public BoolReactiveProperty() {
        }

        public BoolReactiveProperty( bool initialValue ) : base( initialValue ) {
        }
    }
}
