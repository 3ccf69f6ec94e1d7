using UnityEngine;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// One drop of sprayed oil. It falls as a body until it reaches the floor, then lies still.
    /// </summary>
    public class OilParticle : MonoBehaviour {

        public static float FloorReference;

        [SerializeField] protected Rigidbody2D body;

        public bool InPlayer { get; set; }

        void Awake() {
            body = GetComponent<Rigidbody2D>();
        }

        void Update() {
            if( body.isKinematic || transform.position.y > FloorReference ) {
                return;
            }
            var position = transform.position;
            position.y = FloorReference;
            transform.position = position;
            body.velocity = Vector2.zero;
            body.isKinematic = true;
        }

        public void HideParticle( bool hide ) {
            gameObject.SetActive( !hide );
        }
    }
}
