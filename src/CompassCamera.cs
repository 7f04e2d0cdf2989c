/*
 * Same aim-and-scale behaviour as Compass, without edit-mode execution: LookAt toward Target, then
 * each Euler angle is scaled by RotationIntensity, in Start only or in every Update depending on
 * continuous.
 */
using UnityEngine;

public class CompassCamera : MonoBehaviour
{
    public GameObject Target;
    public Vector3 RotationIntensity = new Vector3(1, 1, 1);
    public bool continuous = true;

    void Start()
    {
        if (!continuous)
        {
            gameObject.transform.LookAt(Target.transform.position);

            gameObject.transform.eulerAngles = new Vector3(
                Mathf.DeltaAngle(0f, gameObject.transform.eulerAngles.x) * RotationIntensity.x,
                Mathf.DeltaAngle(0f, gameObject.transform.eulerAngles.y) * RotationIntensity.y,
                Mathf.DeltaAngle(0f, gameObject.transform.eulerAngles.z) * RotationIntensity.z
            );
        }
    }

    void Update()
    {
        if (continuous)
        {
            gameObject.transform.LookAt(Target.transform.position);

            // Wrapping the angles through DeltaAngle keeps them signed, so an intensity of 1 on
            // every axis leaves the object pointing straight at Target.
            gameObject.transform.eulerAngles = new Vector3(
                Mathf.DeltaAngle(0f, gameObject.transform.eulerAngles.x) * RotationIntensity.x,
                Mathf.DeltaAngle(0f, gameObject.transform.eulerAngles.y) * RotationIntensity.y,
                Mathf.DeltaAngle(0f, gameObject.transform.eulerAngles.z) * RotationIntensity.z
            );
        }
    }
}
