/*
 * Faces this object toward Target and scales each resulting Euler angle by RotationIntensity. This
 * happens once in Start when continuous is false, or every frame when it is true, and it also runs
 * in edit mode.
 */
using UnityEngine;

[ExecuteInEditMode]
public class Compass : MonoBehaviour
{
    public GameObject Target;
    public Vector3 RotationIntensity = new Vector3(1, 1, 1);
    public bool continuous = true;

    void Start()
    {
        if (!continuous)
        {
            gameObject.transform.LookAt(Target.transform.position);

            // DeltaAngle maps each angle into -180..180 before scaling, so a y of 350 becomes -10
            // and an intensity of 0.5 gives -5 rather than 175.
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

            gameObject.transform.eulerAngles = new Vector3(
                Mathf.DeltaAngle(0f, gameObject.transform.eulerAngles.x) * RotationIntensity.x,
                Mathf.DeltaAngle(0f, gameObject.transform.eulerAngles.y) * RotationIntensity.y,
                Mathf.DeltaAngle(0f, gameObject.transform.eulerAngles.z) * RotationIntensity.z
            );
        }
    }
}
