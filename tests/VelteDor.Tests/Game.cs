using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using VelteDor.Player;
using VelteDor.Stubs.GameServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelteDor.Tests
{
    /// <summary>
    /// One engine and one server stand-in for the test run: the engine stand-in is process-wide, as
    /// the engine is. The start's scene table and commands drive it; the server runs on free loopback ports.
    /// </summary>
    public static class Game
    {
        private static readonly object Gate = new object();
        private static PlayerHost _player;
        private static GameServerHost _server;
        private static readonly StringWriter Output = new StringWriter();

        public static GameServerHost Server { get { Boot(); return _server; } }

        public static PlayerHost Player { get { Boot(); return _player; } }

        private static void Boot()
        {
            lock (Gate)
            {
                if (_player != null) return;
                _server = new GameServerHost();
                _server.Start(new GameServerOptions { WebPort = 0, GamePort = 0, Quiet = true });
                // No dynamic asteroid drifts in by itself during the tests (MiningTests spawns its own).
                _server.Data.DynamicAsteroidIntervalSeconds = 0;
                string data = Path.Combine(Path.GetTempPath(), "velte-tests-" + Guid.NewGuid().ToString("N"));
                _player = new PlayerHost(new PlayerOptions
                {
                    DataPath = data,
                    AuthUrl = _server.WebBaseUrl,
                    ServicesUrl = _server.WebBaseUrl,
                    FramesPerSecond = 120f
                }, Output);
                _player.Boot();
            }
        }

        /// <summary>Reloads the login scene with no stored session, as a new start would show it.</summary>
        public static void FreshLogin()
        {
            Boot();
            VelteDor.Client.Auth.TokenStorage.Clear();
            PlayerPrefs.DeleteAll();
            NextStart();
        }

        /// <summary>Reloads the login scene keeping the stored data, as the next start with the same --data shows it.</summary>
        public static void NextStart()
        {
            Boot();
            // A new process starts with no earlier game connection, so no reconnect cooldown.
            VelteDor.Client.Auth.AuthUIController.WasConnectedBefore = false;
            // The scene changes on the next frame, so wait for the new screen's field, not the old one.
            GameObject old = Active("UsernameInput");
            SceneManager.LoadScene("Login");
            Assert.True(_player.RunUntil(() => Active("UsernameInput") != null && Active("UsernameInput") != old, 10f), "the login screen did not show");
        }

        /// <summary>
        /// Signs a new pilot up (the code the server prints), then Multiplayer → the server browser's typed address of
        /// this run's game server; returns once the pilot's ship is in Sector1. <paramref name="signedIn"/> runs after
        /// sign-in, before the sector loads. A live game session is left first, as the menu's disconnect does.
        /// <paramref name="keepData"/>: on the same device as the last pilot (its stored data kept).
        /// </summary>
        public static void EnterSector(Action signedIn = null, bool keepData = false)
        {
            Boot();
            if (VelteDor.Client.Networking.NetClient.Instance != null && VelteDor.Client.Networking.NetClient.Instance.IsConnected)
                VelteDor.Client.Auth.GameSessionDisconnect.DisconnectToLogin();
            if (keepData) NextStart(); else FreshLogin();
            string name = "s" + Guid.NewGuid().ToString("N").Substring(0, 12), email = name + "@example.com";
            Do("type UsernameInput " + name, "click ContinueButton");
            Assert.True(WaitFor(() => Active("EmailInput") != null), "the register panel did not show");
            Do("type EmailInput " + email, "type NewPasswordInput Passw0rd!x", "type ConfirmPasswordInput Passw0rd!x", "click RegisterButton");
            string code = null;
            Assert.True(WaitFor(() => { lock (Server.VerificationCodes) return Server.VerificationCodes.TryGetValue(email, out code); }), "no verification code");
            Assert.True(WaitFor(() => Active("VerificationCodeInput") != null), "the verification modal did not show");
            Do("type VerificationCodeInput " + code);
            Assert.True(WaitFor(() => Active("MultiplayerButton") != null), "the mode choice did not show");
            signedIn?.Invoke();
            Do("click MultiplayerButton");
            Assert.True(WaitFor(() => Active("CodeInput") != null), "the server browser did not show");
            Do("type CodeInput localhost:" + Server.GamePort, "click JoinButton");
            Assert.True(WaitFor(() => SceneManager.GetActiveScene().name == "Sector1" && VelteDor.Client.Networking.PlayerTracker.Instance?.LocalPlayer != null, 20f),
                "the ship did not reach the sector");
        }

        /// <summary>Runs commands as a user types them at the start; returns what the start answered.</summary>
        public static string Do(params string[] commands)
        {
            Boot();
            var sb = Output.GetStringBuilder();
            int from = sb.Length;
            foreach (string command in commands) _player.Execute(command);
            string answered = sb.ToString(from, sb.Length - from);
            Assert.DoesNotContain("! ", answered);
            return answered;
        }

        public static bool WaitFor(Func<bool> condition, float seconds = 10f) => Player.RunUntil(condition, seconds);

        public static void Shown(string name, float seconds = 10f) =>
            Assert.True(WaitFor(() => Active(name) != null, seconds), name + " did not show");

        /// <summary>Units of an item in the local inventory, all storages together.</summary>
        public static int Units(int definitionId) =>
            VelteDor.Client.Gameplay.InventoryManager.Instance.Items.Where(i => i != null && i.DefinitionId == definitionId).Sum(i => i.Quantity);

        /// <summary>Runs the action with the console (where Debug.Log writes) captured; returns what was logged.</summary>
        public static string Logged(Action action)
        {
            TextWriter previous = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(captured));
            try { action(); }
            finally { Console.SetOut(previous); }
            return captured.ToString();
        }

        /// <summary>Clicks an object the test found (e.g. one of several same-named rows) as the start's click does.</summary>
        public static void Click(GameObject target)
        {
            Player.RunFrame();
            UnityEngine.EventSystems.PointerInput.Click(target);
            Player.RunFrame();
        }

        /// <summary>Focuses a field the test found and types into it as the start's type does; a later click ends the edit.</summary>
        public static void Type(GameObject field, string text)
        {
            Click(field);
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(field);
            field.GetComponent<TMP_InputField>()?.ActivateInputField();
            UnityEngine.InputSystem.InputFeed.Type(text);
            Player.RunFrame();
        }

        /// <summary>The local ship in Sector1: the live session when already flying there, else a new pilot's through EnterSector.</summary>
        public static VelteDor.Client.Gameplay.ShipController InSector()
        {
            Boot();
            var net = VelteDor.Client.Networking.NetClient.Instance;
            if (SceneManager.GetActiveScene().name != "Sector1" || net == null || !net.IsConnected
                || VelteDor.Client.Networking.PlayerTracker.Instance?.LocalPlayer == null)
                EnterSector();
            return VelteDor.Client.Networking.PlayerTracker.Instance.LocalPlayer.GetComponent<VelteDor.Client.Gameplay.ShipController>();
        }

        /// <summary>An active object by name or path, or null.</summary>
        public static GameObject Active(string name)
        {
            try { return PlayerHost.Find(name, true); }
            catch (ArgumentException) { return null; }
        }

        public static string Text(string name) => Active(name)?.GetComponent<TMP_Text>()?.text;

        public static bool Shows(string text) =>
            UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Any(t => t.isActiveAndEnabled && t.text != null && t.text.Contains(text));
    }
}
