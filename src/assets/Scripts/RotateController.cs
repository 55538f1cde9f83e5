using UnityEngine;

public class RotateController : MonoBehaviour {
	// Rotate speeds
	public float rotateSpeedOnX;
	public float rotateSpeedOnY;
	public float rotateSpeedOnZ;

	// Update is called once per frame
	void Update () {
		// Speeds are in degrees per second. Scaling by deltaTime keeps the rotation independent of
		// frame rate.
		transform.Rotate (rotateSpeedOnX * Time.deltaTime, rotateSpeedOnY * Time.deltaTime, rotateSpeedOnZ * Time.deltaTime);
	}
}
