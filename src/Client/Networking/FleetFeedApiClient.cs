// FleetFeedApiClient.cs — HTTPS client for the player-designed starship feed.

using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using VelteDor.Client.Auth;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    /// <summary>Calls the <c>/api/fleet-feed</c> endpoints on the Official Server.</summary>
    public static class FleetFeedApiClient
    {
        /// <summary>
        /// Base of the routes below; the methods add a query string or '/saved', '/mine', '/{id}',
        /// '/{id}/vote' or '/{id}/save' to it, and Routine puts OfficialBaseUrl in front.
        /// </summary>
        const string FeedPath = "/api/fleet-feed";

        // Without a timeout a stalled request would never call back.
        const int RequestTimeoutSeconds = 20;

        /// <summary>
        /// Routine reads this again for every request and trims trailing slashes from it there, so
        /// a change at run time applies from the next request on.
        /// </summary>
        public static string OfficialBaseUrl = "https://designs.example";

        #region Wire models

        /// <summary>
        /// JsonUtility maps public fields by name, so these field names must match the JSON keys
        /// exactly, and [Serializable] is what lets it read and write these nested classes; a key
        /// missing from the reply leaves its field at the default of 0, false or null.
        /// </summary>
        [Serializable]
        class FeedEntryJson
        {
            public int    id;
            public string authorName;
            public string designName;
            public string dnaString;
            public int    moduleCount;
            public int    weeklyAwards;

            /// <summary>
            /// Replaces null strings with string.Empty so code using the packet never gets null
            /// text; the numeric fields are copied as they are, so a missing key shows up as 0.
            /// </summary>
            public DesignFeedEntry ToPacket() => new DesignFeedEntry
            {
                Id           = id,
                AuthorName   = authorName ?? string.Empty,
                DesignName   = designName ?? string.Empty,
                DnaString    = dnaString  ?? string.Empty,
                ModuleCount  = moduleCount,
                WeeklyAwards = weeklyAwards
            };
        }

        [Serializable]
        class FeedPageJson
        {
            public FeedEntryJson[] entries;
            public int[]           votedPostIds;
        }

        [Serializable]
        class SavedListJson
        {
            public FeedEntryJson[] entries;
        }

        [Serializable]
        class MineListJson
        {
            public MyDesignJson[] designs;
        }

        /// <summary>
        /// Shape of each item in the '/mine' reply; TryFetchPlayerDesigns copies it field by field
        /// into a PlayerDesignRecord and replaces null strings with empty ones.
        /// </summary>
        [Serializable]
        class MyDesignJson
        {
            public int    id;
            public string name;
            public string dnaString;
            public string comment;
            public bool   isPublic;
        }

        /// <summary>
        /// Body for TrySubmit; privacy is sent as whatever string the request packet holds, with no
        /// check here.
        /// </summary>
        [Serializable]
        class SubmitJson
        {
            public string dnaString;
            public string description;
            public string privacy;
            public bool   forSale;
            public int    salePrice;
        }

        /// <summary>
        /// Body of the update POST; the design id goes in the path, not in this object.
        /// </summary>
        [Serializable]
        class UpdateJson
        {
            public string name;
            public string comment;
            public bool   isPublic;
        }

        [Serializable]
        class VoteJson { public int voteValue; }

        /// <summary>
        /// Only designId is read from this reply; the packet's Success comes from the HTTP result
        /// instead.
        /// </summary>
        [Serializable]
        class SubmitResultJson
        {
            public bool success;
            public int  designId;
        }

        /// <summary>
        /// Only newScore is read from this reply; Success on the packet reflects the HTTP result.
        /// </summary>
        [Serializable]
        class VoteResultJson
        {
            public bool success;
            public int  newScore;
        }

        /// <summary>
        /// Shape of a server error body read by Describe; only a non-empty 'error' value is used.
        /// </summary>
        [Serializable]
        class ErrorJson { public string error; }

        #endregion

        /// <summary>
        /// Builds the query from the arguments as given, with no range checks, e.g. offset 20,
        /// limit 10, sortMode 0 gives '?limit=10&amp;offset=20&amp;sort=0'. It returns false only
        /// when no access token is stored, and in that case onComplete has already run with a
        /// failure packet.
        /// </summary>
        public static bool TryFetchFeed(
            int offset,
            int limit,
            Action<GetDesignFeedResponsePacket> onComplete,
            int sortMode = 0)
        {
            return Send(
                $"{FeedPath}?limit={limit}&offset={offset}&sort={sortMode}",
                "GET",
                body: null,
                onComplete,
                parse: json =>
                {
                    var dto    = JsonUtility.FromJson<FeedPageJson>(json);
                    var packet = new GetDesignFeedResponsePacket();
                    // Each list is copied only when it is present, so a reply without entries or
                    // votedPostIds gives a packet with empty lists and no exception.
                    if (dto?.entries is not null)
                        foreach (var e in dto.entries) packet.Entries.Add(e.ToPacket());
                    if (dto?.votedPostIds is not null)
                        packet.VotedPostIds.AddRange(dto.votedPostIds);
                    return packet;
                },
                fail: error => new GetDesignFeedResponsePacket { Error = error });
        }

        public static bool TryFetchSavedDesigns(
            Action<GetSavedDesignsResponsePacket> onComplete)
        {
            return Send(
                $"{FeedPath}/saved",
                "GET",
                body: null,
                onComplete,
                parse: json =>
                {
                    var dto    = JsonUtility.FromJson<SavedListJson>(json);
                    var packet = new GetSavedDesignsResponsePacket();
                    if (dto?.entries is not null)
                        foreach (var e in dto.entries) packet.Entries.Add(e.ToPacket());
                    return packet;
                },
                fail: error => new GetSavedDesignsResponsePacket { Error = error });
        }

        public static bool TryFetchPlayerDesigns(
            Action<GetPlayerDesignsResponsePacket> onComplete)
        {
            // This path is written out in full rather than built from FeedPath; it has the same
            // prefix.
            return Send(
                "/api/fleet-feed/mine",
                "GET",
                body: null,
                onComplete,
                parse: json =>
                {
                    var dto    = JsonUtility.FromJson<MineListJson>(json);
                    var packet = new GetPlayerDesignsResponsePacket();
                    if (dto?.designs is not null)
                        foreach (var d in dto.designs)
                            packet.Designs.Add(new PlayerDesignRecord
                            {
                                Id        = d.id,
                                Name      = d.name     ?? string.Empty,
                                DnaString = d.dnaString ?? string.Empty,
                                Comment   = d.comment  ?? string.Empty,
                                IsPublic  = d.isPublic
                            });
                    return packet;
                },
                fail: error => new GetPlayerDesignsResponsePacket { Error = error });
        }

        public static bool TrySubmit(
            SubmitDesignRequestPacket request,
            Action<SubmitDesignResponsePacket> onComplete)
        {
            // The body is serialized before Send checks for a token, so it is built even when the
            // call then fails at once.
            string body = JsonUtility.ToJson(new SubmitJson
            {
                dnaString   = request.DnaString,
                description = request.Description,
                privacy     = request.Privacy,
                forSale     = request.ForSale,
                salePrice   = request.SalePrice
            });

            return Send(
                FeedPath,
                "POST",
                body,
                onComplete,
                parse: json =>
                {
                    var dto = JsonUtility.FromJson<SubmitResultJson>(json);
                    // Success is true whenever the HTTP call succeeded and the reply parsed; the
                    // server's own success flag is not read, and DesignId is 0 if FromJson returns
                    // null.
                    return new SubmitDesignResponsePacket
                    {
                        Success  = true,
                        DesignId = dto?.designId ?? 0
                    };
                },
                fail: error => new SubmitDesignResponsePacket { Success = false, Error = error });
        }

        public static bool TrySavePlayerDesign(
            SavePlayerDesignRequestPacket request,
            Action<SavePlayerDesignResponsePacket> onComplete)
        {
            // Ids of 0 or below are turned away before any request: onComplete runs at once with a
            // failure packet and the method still returns true, so a true result does not prove a
            // request was sent.
            if (request.Id <= 0)
            {
                onComplete?.Invoke(new SavePlayerDesignResponsePacket
                {
                    Success = false,
                    Error   = "Invalid design id."
                });
                return true;
            }

            string body = JsonUtility.ToJson(new UpdateJson
            {
                name      = request.Name,
                comment   = request.Comment,
                isPublic  = request.IsPublic
            });

            return Send(
                $"{FeedPath}/{request.Id}",
                "POST",
                body,
                onComplete,
                parse: _ => new SavePlayerDesignResponsePacket
                {
                    Success = true,
                    SavedId = request.Id
                },
                fail: error => new SavePlayerDesignResponsePacket
                {
                    Success = false,
                    Error   = error
                });
        }

        public static bool TryDeletePlayerDesign(
            int id,
            Action<DeletePlayerDesignResponsePacket> onComplete)
        {
            // Unlike TrySavePlayerDesign, there is no local id check: any id, including 0 or a
            // negative one, is sent as a DELETE to '/{id}'.
            return Send(
                $"{FeedPath}/{id}",
                "DELETE",
                body: null,
                onComplete,
                parse: _ => new DeletePlayerDesignResponsePacket { Success = true },
                fail: error => new DeletePlayerDesignResponsePacket
                {
                    Success = false,
                    Error   = error
                });
        }

        public static bool TryVoteDesign(
            int postId,
            int voteValue,
            Action<VoteDesignResponsePacket> onComplete)
        {
            // voteValue goes into the body as given; no range check is made here.
            string body = JsonUtility.ToJson(new VoteJson { voteValue = voteValue });

            return Send(
                $"{FeedPath}/{postId}/vote",
                "POST",
                body,
                onComplete,
                parse: json =>
                {
                    var dto = JsonUtility.FromJson<VoteResultJson>(json);
                    return new VoteDesignResponsePacket
                    {
                        Success  = true,
                        NewScore = dto?.newScore ?? 0
                    };
                },
                fail: error => new VoteDesignResponsePacket { Success = false, Error = error });
        }

        /// <summary>
        /// Adds a feed design to the caller's personal library —
        /// the client only names the post.
        /// </summary>
        public static bool TrySaveFeedDesign(
            int postId,
            Action<SaveFeedDesignResponsePacket> onComplete)
        {
            // Sends '{}' instead of null so the POST has a body and Routine adds the JSON
            // Content-Type header.
            return Send(
                $"{FeedPath}/{postId}/save",
                "POST",
                body: "{}",
                onComplete,
                parse: _ => new SaveFeedDesignResponsePacket { Success = true },
                fail: error => new SaveFeedDesignResponsePacket
                {
                    Success = false,
                    Error   = error
                });
        }

        #region Transport

        /// <summary>
        /// Shared entry point for every call above. With no stored access token it calls onComplete
        /// synchronously with fail's packet and returns false. Otherwise it starts Routine on the
        /// runner and returns true, and onComplete runs later, on Unity's main thread, with either
        /// parse's or fail's result.
        /// </summary>
        static bool Send<T>(
            string path,
            string verb,
            string body,
            Action<T> onComplete,
            Func<string, T> parse,
            Func<string, T> fail)
        {
            if (!TokenStorage.HasAccessToken)
            {
                onComplete?.Invoke(fail("You must be signed in."));
                return false;
            }

            FleetFeedApiRunner.Run(Routine(path, verb, body, onComplete, parse, fail));
            return true;
        }

        static IEnumerator Routine<T>(
            string path,
            string verb,
            string body,
            Action<T> onComplete,
            Func<string, T> parse,
            Func<string, T> fail)
        {
            // Trailing slashes are trimmed from the base so that a base ending in '/' plus a path
            // starting with '/' joins with a single slash, e.g. 'B/' + '/api/fleet-feed/saved'
            // becomes 'B/api/fleet-feed/saved'.
            string url = OfficialBaseUrl.TrimEnd('/') + path;

            // The using declaration disposes the request when the iterator finishes, including the
            // early yield break exits below.
            using var request = new UnityWebRequest(url, verb);
            // The buffer handler is what fills downloadHandler.text, which parse reads on success
            // and Describe reads on failure.
            request.downloadHandler = new DownloadHandlerBuffer();

            request.timeout = RequestTimeoutSeconds;

            // GET and DELETE pass a null body, so they get neither an upload handler nor a
            // Content-Type header.
            if (body is not null)
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                request.SetRequestHeader("Content-Type", "application/json");
            }
            // The token is read when this header is set, which happens in the synchronous part of
            // the coroutine before its first yield, not when the reply comes in.
            request.SetRequestHeader(
                "Authorization",
                "Bearer " + TokenStorage.AccessToken);
            request.SetRequestHeader("X-BradaZo-Client", "desktop");
            request.SetRequestHeader("X-BradaZo-Client-Key",
            "YOUR_CLIENT_KEY");

            // Suspends the coroutine until the request completes or RequestTimeoutSeconds ends it.
            yield return request.SendWebRequest();

            // Any result other than Success, whether a connection error, an HTTP error status or a
            // data processing error, gets its player-facing text from Describe; the raw status
            // code and error text go only to the log.
            if (request.result != UnityWebRequest.Result.Success)
            {
                var failure = Describe(request);
                Debug.LogWarning(
                    $"[FleetFeedApi] {verb} {path} failed ({request.responseCode}): {request.error}");
                onComplete?.Invoke(fail(failure));
                yield break;
            }

            T value;
            // A reply that parse cannot handle, such as malformed JSON that makes JsonUtility
            // throw, becomes a failure packet with a fixed message instead of an exception that
            // escapes the coroutine.
            try
            {
                value = parse(request.downloadHandler.text);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[FleetFeedApi] Could not read the reply to {path}: {ex.Message}");
                onComplete?.Invoke(fail("The server sent a reply this build could not read."));
                yield break;
            }

            // Called outside the try so that an exception thrown by the caller's own callback is
            // not reported as an unreadable reply.
            onComplete?.Invoke(value);
        }

        // Turns a failed request into something a player can act on —
        // the server's own reason when it gave one, otherwise a plain
        // account of what kind of failure this was.
        static string Describe(UnityWebRequest request)
        {
            // The ?. covers a request that has no download handler; requests built in Routine
            // always have a buffer.
            string body = request.downloadHandler?.text;
            if (!string.IsNullOrEmpty(body))
            {
                try
                {
                    var record = JsonUtility.FromJson<ErrorJson>(body);
                    if (record is not null && !string.IsNullOrEmpty(record.error))
                        return record.error;
                }
                catch
                {
                    // The body was not a readable error record — fall
                    // through to the generic account below.
                }
            }

            // Reached when the body is empty, is not JSON, or has no 'error' text; every status
            // code other than 401, 404 and 503 gets the connection message.
            switch (request.responseCode)
            {
                case 401:  return "Your session has expired — sign in again.";
                case 404:  return "That design no longer exists.";
                case 503:  return "The design feed is not available right now.";
                default:   return "Could not reach the design feed. Check your connection and try again.";
            }
        }

        /// <summary>
        /// Hidden host for the coroutines, since a static class cannot start them itself. It is
        /// created on the first Run and kept across scene loads by DontDestroyOnLoad; the == null
        /// test uses Unity's object equality, so a runner whose GameObject was destroyed is
        /// replaced with a new one.
        /// </summary>
        sealed class FleetFeedApiRunner : MonoBehaviour
        {
            static FleetFeedApiRunner _instance;

            public static void Run(IEnumerator routine)
            {
                if (_instance == null)
                {
                    var go = new GameObject("FleetFeedApiRunner");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<FleetFeedApiRunner>();
                }

                _instance.StartCoroutine(routine);
            }
        }

        #endregion
    }
}
