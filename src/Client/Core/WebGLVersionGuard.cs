/*
 * Starts a check when the component starts and repeats it every 300 seconds for as long as the
 * component lives.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace VelteDor.Client.Core
{
    public sealed class WebGLVersionGuard : MonoBehaviour
    {
        private const float RecheckIntervalSeconds = 300f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap()
        {
        }

        private IEnumerator Start()
        {
            yield return CheckForStaleBuild();

            while (true)
            {
                // WaitForSecondsRealtime ignores Time.timeScale, so pausing the game does not
                // stretch the interval.
                yield return new WaitForSecondsRealtime(RecheckIntervalSeconds);
                yield return CheckForStaleBuild();
            }
        }

        private void OnApplicationFocus(bool hasFocus)
        {
        }

        private IEnumerator CheckForStaleBuild()
        {
            // Intentionally disabled.
            yield break;
        }
    }
}
