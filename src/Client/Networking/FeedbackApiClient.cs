/*
 * Sends bug reports to the official server and reads feedback from it over HTTPS with JSON bodies.
 * Every request goes through BuildRequest, which adds the stored bearer token and fixed client
 * headers. Each call then runs as a coroutine on a hidden, persistent runner object. Submit
 * reports back through a Result. ReadRoutine reports a parsed value together with an error string,
 * and the error string is null only on success. Both paths check for an access token first and
 * refuse to call the server without one.
 */
using System;
using System.Collections;
using VelteDor.Client.Auth;
using VelteDor.Client.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// Sends and reads bug reports against the fixed official server.
    /// </summary>
    public static class FeedbackApiClient
    {
        /// <summary>
        /// A public mutable field that is read on every request, so changing it redirects any later
        /// calls.
        /// </summary>
        public static string OfficialBaseUrl = "https://official-server.example";

        private const string SubmitPath = "/api/bug-report";
        private const string FeedbackPath = "/api/feedback";
        private const int RequestTimeoutSeconds = 30;
        private const int ReadTimeoutSeconds = 15;

        /// <summary>
        /// A new Result starts as a failure with an empty Error, so only a successful send sets
        /// Success.
        /// </summary>
        public sealed class Result
        {
            public bool Success;
            public string Error = string.Empty;
            public bool LogStored;
        }

        /// <summary>
        /// The lower-case field names are the JSON keys, because JsonUtility maps fields by name.
        /// </summary>
        [Serializable]
        public sealed class Summary
        {
            public int feedbackId;
            public string topic;
            public string username;
            public long createdAtUnixMs;
            public bool isRead;
            public bool hasLog;
        }

        [Serializable]
        public sealed class Detail
        {
            public int feedbackId;
            public string topic;
            public string username;
            public string message;
            public long createdAtUnixMs;
            public bool isRead;
            public string logFileName;
            public string reportedFromServer;
            public string clientVersion;
        }

        [Serializable]
        private class SubmitPayload
        {
            public string topic;
            public string message;
            public string log;
            public string serverUrl;
            public string clientVersion;
            public string platform;
        }

        [Serializable]
        private class ReadPayload
        {
            public bool isRead;
        }

        /// <summary>
        /// Wraps the array in an object because JsonUtility cannot parse a top-level JSON array.
        /// </summary>
        [Serializable]
        private class ListResponse
        {
            public Summary[] items;
        }

        [Serializable]
        private class UnreadResponse
        {
            public int unreadCount;
        }

        // ----- Submit -----

        /// <summary>
        /// Submits a report, optionally with the captured client log.
        /// </summary>
        public static void Submit(string topic, string message, bool includeLog, Action<Result> onComplete)
        {
            // Without a token the callback runs immediately and synchronously, and no coroutine is
            // started.
            if (!TokenStorage.HasAccessToken)
            {
                onComplete?.Invoke(new Result
                {
                    Error = "You must be signed in to send a report."
                });
                return;
            }

            FeedbackApiRunner.Run(SubmitRoutine(topic, message, includeLog, onComplete));
        }

        private static IEnumerator SubmitRoutine(string topic, string message, bool includeLog, Action<Result> onComplete)
        {
            // The log is captured once, before sending, so the same text is both sent and checked
            // for LogStored.
            string log = includeLog ? ClientLogBuffer.Capture() : string.Empty;
            var payload = new SubmitPayload
            {
                topic = topic ?? string.Empty,
                message = message ?? string.Empty,
                log = log,
                serverUrl = DescribeCurrentServer(),
                clientVersion = Application.version,
                platform = Application.platform.ToString()
            };

            using (UnityWebRequest request = BuildRequest(SubmitPath, "POST",
                JsonUtility.ToJson(payload), RequestTimeoutSeconds))
            {
                yield return request.SendWebRequest();

                var result = new Result();
                if (request.result == UnityWebRequest.Result.Success)
                {
                    result.Success = true;
                    // LogStored is true only if a log was asked for and the captured text was
                    // non-empty.
                    result.LogStored = includeLog && !string.IsNullOrEmpty(log);
                }
                else
                {
                    // Only a 401 gets its own message; every other failure, including network
                    // errors, gets the generic connection text.
                    result.Error = request.responseCode == 401
                        ? "Your session has expired — sign in again and resend."
                        : "Could not reach the report server. Check your connection and try again.";
                    Debug.LogWarning($"[FeedbackApi] Submit failed ({request.responseCode}): {request.error}");
                }

                onComplete?.Invoke(result);
            }
        }

        // ----- Read -----

        private static IEnumerator ReadRoutine<T>(string path, string verb, string body,
            Func<string, T> parse, Action<T, string> onComplete)
        {
            // This token check is inside the coroutine, so even a refusal is delivered after the
            // coroutine starts, not synchronously.
            if (!TokenStorage.HasAccessToken)
            {
                onComplete?.Invoke(default, "You must be signed in.");
                yield break;
            }

            using (UnityWebRequest request = BuildRequest(path, verb, body, ReadTimeoutSeconds))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    string reason = DescribeReadFailure(request.responseCode);
                    Debug.LogWarning($"[FeedbackApi] {verb} {path} failed ({request.responseCode}): {request.error}");
                    // Failures pass default(T), for example null for a class type, together with a
                    // readable reason.
                    onComplete?.Invoke(default, reason);
                    yield break;
                }

                T value;
                try
                {
                    // Parsing is wrapped in try/catch because a reply with an unexpected shape
                    // must become an error message rather than an exception.
                    value = parse(request.downloadHandler.text);
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[FeedbackApi] Could not parse the reply to {path}: {e.Message}");
                    onComplete?.Invoke(default, "The server sent a reply this build could not read.");
                    yield break;
                }

                // A null error string is how callers know the value is valid.
                onComplete?.Invoke(value, null);
            }
        }

        private static string DescribeReadFailure(long responseCode)
        {
            // UnityWebRequest reports code 0 when no response arrived at all, and that falls to
            // the default "could not reach" text.
            switch (responseCode)
            {
                case 401: return "Your session has expired — sign in again.";
                case 403: return "Feedback is reviewed on the official server, and this account is not a Game Master there.";
                case 404: return "That report no longer exists.";
                case 503: return "The feedback service is not available on this server.";
                default:  return "Could not reach the official server.";
            }
        }

        // ----- Shared -----

        private static UnityWebRequest BuildRequest(string path, string verb, string body, int timeoutSeconds)
        {
            string baseUrl = OfficialBaseUrl.TrimEnd('/');
            var request = new UnityWebRequest(baseUrl + path, verb)
            {
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = timeoutSeconds
            };

            // A null body means no upload handler and no Content-Type header, as for a bodiless
            // request.
            if (body != null)
            {
                request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body));
                request.SetRequestHeader("Content-Type", "application/json");
            }

            // The token is read when the request is built, so a token refreshed between calls is
            // picked up by the next call.
            request.SetRequestHeader("Authorization", $"Bearer {TokenStorage.AccessToken}");
            request.SetRequestHeader("X-BradaZo-Client", "desktop");
            request.SetRequestHeader("X-BradaZo-Client-Key", "YOUR_DESKTOP_CLIENT_KEY");
            return request;
        }

        private static string DescribeCurrentServer()
        {
            NetClient net = NetClient.Instance;
            // A missing client or an empty URL is reported as "(not connected)" rather than
            // sending an empty string.
            return net == null || string.IsNullOrEmpty(net.ServerUrl) ? "(not connected)" : net.ServerUrl;
        }

        /// <summary>Throwaway coroutine host. Unity cannot start a coroutine on a
        /// non-MonoBehaviour.</summary>
        private sealed class FeedbackApiRunner : MonoBehaviour
        {
            private static FeedbackApiRunner _instance;

            public static void Run(IEnumerator routine)
            {
                // The runner is created on first use. Unity's overloaded null check also recreates
                // it if the object has been destroyed. DontDestroyOnLoad keeps coroutines running
                // across scene loads.
                if (_instance == null)
                {
                    var go = new GameObject("FeedbackApiRunner");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<FeedbackApiRunner>();
                }
                _instance.StartCoroutine(routine);
            }
        }
    }
}
