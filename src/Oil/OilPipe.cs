using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// The pipe the player drops into a cave. Its position is the tip; it grows upwards by Height.
    /// </summary>
    public class OilPipe : MonoBehaviour {

        [SerializeField] protected SpriteRenderer body;
        [SerializeField] protected SpriteRenderer holeSprite;
        [SerializeField] protected UnityEvent onFloorHit = new UnityEvent();

        float holeFloor;

        public SpriteRenderer HoleSprite { get { return holeSprite; } }
        public UnityEvent OnFloorHit { get { return onFloorHit; } }
        public float Height { get; protected set; }
        public float OilCeiling { get; set; }
        public float OilFloor { get; set; }

        public void ExpandHeight( float speed, float maxHeight ) {
            Height = Mathf.Min( Height + speed * Time.deltaTime, maxHeight );
            body.transform.localScale = new Vector3( 1f, Height, 1f );
        }

        public void SetHoleSettings( float floorY ) {
            holeFloor = floorY;
            holeSprite.gameObject.SetActive( false );
        }

        /// <summary>
        /// Keeps the hole at the ground once the tip has passed it; the first time raises OnFloorHit.
        /// </summary>
        public void HoleUpdate() {
            if( transform.position.y > holeFloor ) {
                return;
            }
            holeSprite.transform.position = new Vector3( transform.position.x, holeFloor, 0f );
            if( !holeSprite.gameObject.activeSelf ) {
                holeSprite.gameObject.SetActive( true );
                onFloorHit.Invoke();
            }
        }

        /// <summary>
        /// The extra reach allowed below the tip, a share of the pipe's length.
        /// </summary>
        public Vector2 GetFudgeVector( float fudgeFactor ) {
            return Vector2.down * (Height * fudgeFactor);
        }

        public void AnimateAlpha( float alpha, float duration, bool destroyOnComplete ) {
            holeSprite.DOFade( alpha, duration );
            body.DOFade( alpha, duration ).OnComplete( () => {
                if( destroyOnComplete ) {
                    Destroy( gameObject );
                }
            } );
        }
    }
}
