/*
 * Drives the player character. Setup resets the movement flags and measures the collider. Move
 * uses this frame's delta time, clamps the step to MoveLimits in the parent's frame, and switches
 * the leg and upper-body Spine animations only when motion starts or stops. Facing is shown by
 * mirroring the skeleton's scale and the two pipe anchors. Trigger contacts are passed on to
 * subscribers through two events.
 */
using System;
using Spine;
using Spine.Unity;
using UnityEngine;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// The player: moves along the level, drops the pipe from its mouth and catches oil in it. Track 0
    /// holds the upper body's animation and track 1 the legs'.
    /// </summary>
    public class PlayerCatcher : MonoBehaviour {

        [Serializable] public struct AnimNames {
            public string idle;
            public string idleNoPipe;
            public string run;
            public string legsStop;
            public string pipeExpand;
            public string pipeDrop;
            public string mouthOpen;
            public string mouthOpenLoop;
            public string exhausted;
            public string exhaustedLoop;
            public string exhaustedUpper;
            public string exhaustedForward;
            public string exhaustedBackward;
            public string loseStart;
            public string loseLoop;
        }

        [SerializeField] protected SkeletonAnimation spineSprite;
        [SerializeField] protected BoxCollider2D bodyCollider;
        [SerializeField] protected Effector2D effector;
        [SerializeField] protected Transform pipeSpawn;
        [SerializeField] protected Transform pipeFollow;
        [SerializeField] protected Vector3 pipeOffset;
        /// <summary>
        /// Speeds at or below this in magnitude count as standing for animation and facing, though
        /// the position still moves by them.
        /// </summary>
        [SerializeField] protected float minMoveSpeed = 0.1f;

        public AnimNames anims;

        /// <summary>
        /// wasMoving holds the previous Move call's state, so animations are set only on a change.
        /// </summary>
        bool flipX, isAiming, wasMoving;

        public event Action<Collider2D> OnTriggerStay;
        public event Action<Collider2D> OnTriggerExit;

        public SkeletonAnimation SpineSprite { get { return spineSprite; } }
        public Effector2D Effector { get { return effector; } }
        public Transform PipeSpawn { get { return pipeSpawn; } }
        public Transform PipeFollow { get { return pipeFollow; } }
        public Vector3 PipeOffset { get { return pipeOffset; } }
        public float MinMoveSpeed { get { return minMoveSpeed; } }
        /// <summary>The top right of the collider, relative to the player's position; set by BuildBounds.</summary>
        public Vector3 BoundsMax { get; protected set; }
        /// <summary>The range of x in the level's frame.</summary>
        public Vector2 MoveLimits { get; set; }
        public float MoveSpeed { get; set; }

        public bool CanMove { get; set; }
        public bool CanMoveForward { get; set; }
        public bool CanMoveBackward { get; set; }
        public bool IsFaceDirection { get; set; }
        public bool IsAnimateMove { get; set; }
        public bool IsAnimateUpperBody { get; set; }
        public bool ForceAnimRefresh { get; set; }

        public bool IsAiming {
            get { return isAiming; }
            set {
                if( isAiming != value ) {
                    isAiming = value;
                    // The next Move resets the animations, since the idle pose differs between
                    // aiming and not aiming.
                    ForceAnimRefresh = true;
                }
            }
        }

        public float AnimTimeScale {
            get { return spineSprite.timeScale; }
            set { spineSprite.timeScale = value; }
        }

        /// <summary>Facing left mirrors the skeleton and the pipe anchors.</summary>
        public bool FlipX {
            get { return flipX; }
            set {
                flipX = value;
                // side is -1 when facing left. For example, a pipeOffset of (0.3, 1.2) puts the
                // anchors at (-0.3, 1.2) when flipped; the offset's z is dropped, and pipeFollow
                // is snapped onto pipeSpawn each time.
                float side = value ? -1f : 1f;
                spineSprite.transform.localScale = new Vector3( side, 1f, 1f );
                pipeSpawn.localPosition = new Vector3( pipeOffset.x * side, pipeOffset.y, 0f );
                pipeFollow.localPosition = pipeSpawn.localPosition;
            }
        }

        public void Setup( GameManagerBase game ) {
            MoveSpeed = 0f;
            CanMove = false;
            CanMoveForward = true;
            CanMoveBackward = true;
            // Going through the property rather than the field also repositions the pipe anchors.
            FlipX = false;
            BuildBounds();
        }

        public void BuildBounds() {
            // Taken relative to the position, so it stays valid as the player moves; it needs
            // calling again if the collider changes size.
            BoundsMax = bodyCollider.bounds.max - transform.position;
        }

        /// <summary>
        /// Moves by this frame's speed and returns the step actually made. While stopping, speed brakes
        /// the motion until the player stands; otherwise speed x multiplier is the new speed.
        /// </summary>
        public Vector3 Move( float speed, float multiplier, bool isStopping ) {
            // Braking expects speed opposite in sign to MoveSpeed, and crossing zero gives 0
            // instead of reversing. For example, MoveSpeed 2, speed -10 and delta 0.1 give 1; from
            // 0.5 the result would be -0.5, so it becomes 0. Mathf.Sign(0) is 1, so from standing
            // a positive speed starts the player forward.
            if( isStopping ) {
                float slowed = MoveSpeed + speed * Time.deltaTime;
                MoveSpeed = Mathf.Sign( slowed ) == Mathf.Sign( MoveSpeed ) ? slowed : 0f;
            }
            else {
                MoveSpeed = speed * multiplier;
            }

            float step = MoveSpeed * Time.deltaTime;
            // A blocked direction zeroes both the step and the speed, so the legs animation also
            // stops.
            if( (step > 0f && !CanMoveForward) || (step < 0f && !CanMoveBackward) ) {
                step = 0f;
                MoveSpeed = 0f;
            }

            var local = transform.localPosition;
            // Clamped in local space. moved reports only the step actually taken: for example, at
            // the upper limit a positive step gives 0.
            float x = Mathf.Clamp( local.x + step, MoveLimits.x, MoveLimits.y );
            var moved = new Vector3( x - local.x, 0f, 0f );
            local.x = x;
            transform.localPosition = local;

            bool moving = Mathf.Abs( MoveSpeed ) > minMoveSpeed;
            if( IsFaceDirection && moving ) {
                FlipX = MoveSpeed < 0f;
            }
            // Changing animations only on a change or a forced refresh keeps a looping run from
            // restarting every frame.
            if( moving != wasMoving || ForceAnimRefresh ) {
                if( IsAnimateMove ) {
                    SetAnim( 1, moving ? anims.run : anims.legsStop, true );
                }
                if( IsAnimateUpperBody ) {
                    RefreshTopAnim();
                }
            }
            wasMoving = moving;
            // Cleared after use, so a forced refresh applies to one Move call.
            ForceAnimRefresh = false;
            return moved;
        }

        /// <summary>
        /// Puts the upper body back to its idle pose when it is animated with the movement; otherwise
        /// the entry playing is left alone. Either way the top entry is returned.
        /// </summary>
        public TrackEntry RefreshTopAnim() {
            var current = spineSprite.state.GetCurrent( 0 );
            // With nothing on track 0, the idle is set even when the upper body isn't animated
            // with the movement.
            if( current != null && !IsAnimateUpperBody ) {
                return current;
            }
            return SetAnim( 0, isAiming ? anims.idle : anims.idleNoPipe, true );
        }

        public TrackEntry SetAnim( int track, string animName, bool loop ) {
            return spineSprite.state.SetAnimation( track, animName, loop );
        }

        public TrackEntry AddAnim( int track, string animName, bool loop, float delay = 0f ) {
            return spineSprite.state.AddAnimation( track, animName, loop, delay );
        }

        public bool IsAnimPlaying( int track, string animName ) {
            var current = spineSprite.state.GetCurrent( track );
            // Only the current entry of the track counts; entries queued by AddAnim don't.
            return current != null && current.Animation.Name == animName;
        }

        void OnTriggerStay2D( Collider2D other ) {
            // An event with no subscribers is null, hence the check.
            if( OnTriggerStay != null ) {
                OnTriggerStay( other );
            }
        }

        void OnTriggerExit2D( Collider2D other ) {
            if( OnTriggerExit != null ) {
                OnTriggerExit( other );
            }
        }
    }
}
