using UnityEngine;

public class LumberCollider : MonoBehaviour {

	public Lumberjack lumberjack;

	private int branchLayer = 1; //Take Layer "1" as default

	void Start () {
		//Get actual layers from IDs
		branchLayer = LayerMask.NameToLayer("branch");

		// Making the body kinematic stops physics from moving the woodcutter while trigger
		// contacts still reach OnTriggerEnter; velocities are cleared first, while the body is
		// still dynamic.
		Rigidbody rb = gameObject.GetComponent<Rigidbody>();
		if (rb != null) {
			if (!rb.isKinematic) {
				rb.velocity = Vector3.zero;
				rb.angularVelocity = Vector3.zero;
				
				rb.isKinematic = true;
			}

			rb.useGravity = false;
			rb.collisionDetectionMode = CollisionDetectionMode.Discrete; //Already discrete, but to make sure we've done it!
		}

	}

	void OnTriggerEnter(Collider collid) {
		// Compared against the layer looked up in Start; if no "branch" layer exists, NameToLayer
		// gives -1 and nothing matches.
		if (collid.gameObject.layer == branchLayer) {

			if (Platform.Current.AllowDebug) {
				Debug.LogWarning (collid.name, collid);
			}

			lumberjack.handleDie (collid.gameObject, TimbermanDeadType.ByBranch);
		}

	}

}
