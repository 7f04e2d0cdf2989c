/*
 * Links this object to the HangarModuleMoveGizmo in Owner and to the GizmoAxis it stands for.
 */
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    internal sealed class HangarGizmoAxisHandle : MonoBehaviour
    {
        public HangarModuleMoveGizmo Owner;
        public HangarModuleMoveGizmo.GizmoAxis Axis;
    }
}
