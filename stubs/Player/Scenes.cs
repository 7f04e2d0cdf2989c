// The start: the scene table. Scenes are not written; only the root objects the client's code expects.
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using VelteDor.Client.Auth;
using VelteDor.Client.Gameplay;

namespace VelteDor.Player
{
    public static class Scenes
    {
        public static void Register(PlayerOptions options)
        {
            SceneManager.RegisterScene("Login", () => BuildLogin(options));
            SceneManager.RegisterScene("Sector1", BuildSector);
        }

        /// <summary>"Login": one object with AuthSceneSetup, its serverUrl set as the scene would set it.</summary>
        private static void BuildLogin(PlayerOptions options)
        {
            var go = new GameObject("AuthSceneSetup");
            go.SetActive(false);
            var setup = go.AddComponent<AuthSceneSetup>();
            typeof(AuthSceneSetup).GetField("serverUrl", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(setup, options.AuthUrl);
            go.SetActive(true);
        }

        /// <summary>
        /// "Sector1": the main camera with ShipCamera and the space dust that follows it, the player and asteroid
        /// spawners, the sector music (one calm playlist of a placeholder track) and the in-game HUD object.
        /// </summary>
        private static void BuildSector()
        {
            var cameraGo = new GameObject("Main Camera");
            cameraGo.tag = "MainCamera";
            cameraGo.AddComponent<Camera>();
            cameraGo.AddComponent<AudioListener>();
            cameraGo.AddComponent<ShipCamera>();
            var dust = new GameObject("SpaceDust");
            dust.transform.SetParent(cameraGo.transform, false);
            dust.AddComponent<ParticleSystem>();
            dust.AddComponent<SpaceDust>();

            new GameObject("PlayerSpawner").AddComponent<PlayerSpawner>();

            var asteroids = new GameObject("AsteroidSpawner");
            asteroids.SetActive(false);
            var spawner = asteroids.AddComponent<AsteroidSpawner>();
            var prefabs = new GameObject[9]; // "Assign your 9 asteroid prefabs here"; the field's TypeId indexes them
            for (int i = 0; i < prefabs.Length; i++)
                prefabs[i] = Resources.Load<GameObject>("Asteroids/Asteroid" + (i + 1));
            typeof(AsteroidSpawner).GetField("asteroidPrefabs", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(spawner, prefabs);
            asteroids.SetActive(true);

            var music = new GameObject("SectorMusic");
            music.SetActive(false);
            var controller = music.AddComponent<SectorMusicController>();
            var calm = new SectorMusicController.StatePlaylist
            {
                state = SectorMusicController.MusicState.Calm,
                tracks = new[] { new SectorMusicController.MusicTrack { clip = Resources.Load<AudioClip>("Music/Calm") } }
            };
            typeof(SectorMusicController).GetField("statePlaylists", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(controller, new[] { calm });
            music.SetActive(true);

            new GameObject("InGameHUD").AddComponent<InGameHUD>();
        }
    }
}
