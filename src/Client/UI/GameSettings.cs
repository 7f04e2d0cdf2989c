using System;
using UnityEngine;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Player settings kept in PlayerPrefs (so they survive restarts): language, UI scale and
    /// window transparency, touch controls, icon style, audio levels, tutorial switches and the
    /// ship's thrust / cruise sliders. <see cref="Changed"/> fires only when a value really changes.
    /// </summary>
    public static class GameSettings
    {
        private const string Prefix = "ogna_setting_";
        private const string LanguageKey = Prefix + "language";
        private const string UIScaleKey = Prefix + "ui_scale_percent";
        private const string WindowBgTransparencyKey = Prefix + "window_bg_transparency";
        private const string TouchControlsKey = Prefix + "touch_controls";
        private const string MinimalisticIconsKey = Prefix + "minimalistic_icons";
        private const string OpenToolboxKey = Prefix + "open_toolbox_on_service_area";
        private const string SfxLevelKey = Prefix + "sfx_level";
        private const string MusicLevelKey = Prefix + "music_level";
        private const string PlayTutorialKey = Prefix + "play_tutorial";
        private const string TutorialFrozenKey = Prefix + "tutorial_movement_frozen";
        private const string ThrustKey = Prefix + "thrust_percent";
        private const string CruiseKey = Prefix + "cruise_speed_percent";

        public const string DefaultLanguage = "en";
        public const int MinUIScalePercent = 50;
        public const int MaxUIScalePercent = 200;
        /// <summary>Windows never become fully see-through.</summary>
        public const float MaxWindowBgTransparency = 0.9f;

        /// <summary>Raised after any setting changed value (not when a setter is given the current value).</summary>
        public static event Action Changed;

        private static bool _loaded;
        private static string _language;
        private static int _uiScalePercent;
        private static float _windowBgTransparency;
        private static bool _touchControlsEnabled;
        private static bool _minimalisticIconsEnabled;
        private static bool _openToolboxOnServiceArea;
        private static float _sfxLevel01;
        private static float _musicLevel01;
        private static bool _playTutorialEnabled;
        private static bool _tutorialMovementFrozen;
        private static float _thrustPercent;
        private static float _cruiseSpeedPercent;

        /// <summary>Two-letter language code of the localisation files ("en", "es").</summary>
        public static string Language { get { EnsureLoaded(); return _language; } }
        /// <summary>UI scale in percent (100 = reference size).</summary>
        public static int UIScalePercent { get { EnsureLoaded(); return _uiScalePercent; } }
        /// <summary>0 = opaque window backgrounds, up to <see cref="MaxWindowBgTransparency"/>.</summary>
        public static float WindowBgTransparency { get { EnsureLoaded(); return _windowBgTransparency; } }
        public static bool TouchControlsEnabled { get { EnsureLoaded(); return _touchControlsEnabled; } }
        /// <summary>Use the plain Font Awesome icons instead of the authored art.</summary>
        public static bool MinimalisticIconsEnabled { get { EnsureLoaded(); return _minimalisticIconsEnabled; } }
        /// <summary>Open the toolbox when the ship enters a service area.</summary>
        public static bool OpenToolboxOnServiceArea { get { EnsureLoaded(); return _openToolboxOnServiceArea; } }
        public static float SfxLevel01 { get { EnsureLoaded(); return _sfxLevel01; } }
        public static float MusicLevel01 { get { EnsureLoaded(); return _musicLevel01; } }
        public static bool PlayTutorialEnabled { get { EnsureLoaded(); return _playTutorialEnabled; } }
        /// <summary>Set by the tutorial while it holds the ship still.</summary>
        public static bool TutorialMovementFrozen { get { EnsureLoaded(); return _tutorialMovementFrozen; } }
        /// <summary>Thrust slider, 0–100.</summary>
        public static float ThrustPercent { get { EnsureLoaded(); return _thrustPercent; } }
        /// <summary>Cruise slider, 0–100 (100 = the ship's max speed).</summary>
        public static float CruiseSpeedPercent { get { EnsureLoaded(); return _cruiseSpeedPercent; } }

        /// <summary>Thrust as a throttle level 0–1.</summary>
        public static float ThrustLevel01 => Mathf.Clamp01(ThrustPercent / 100f);

        /// <summary>Forward speed ceiling: the cruise share of the ship's max speed (0 % cruise = 0 m/s).</summary>
        public static float GetCruiseCapMps(float maxSpeedMps)
        {
            return Mathf.Max(0f, maxSpeedMps) * Mathf.Clamp01(CruiseSpeedPercent / 100f);
        }

        public static void SetLanguage(string code)
        {
            EnsureLoaded();
            string value = string.IsNullOrWhiteSpace(code) ? DefaultLanguage : code.Trim().ToLowerInvariant();
            if (value == _language) return;
            _language = value;
            PlayerPrefs.SetString(LanguageKey, value);
            SaveAndNotify();
        }

        public static void SetUIScalePercent(int percent)
        {
            EnsureLoaded();
            int value = Mathf.Clamp(percent, MinUIScalePercent, MaxUIScalePercent);
            if (value == _uiScalePercent) return;
            _uiScalePercent = value;
            PlayerPrefs.SetInt(UIScaleKey, value);
            SaveAndNotify();
        }

        public static void SetWindowBgTransparency(float transparency)
        {
            EnsureLoaded();
            float value = Mathf.Clamp(transparency, 0f, MaxWindowBgTransparency);
            if (Mathf.Approximately(value, _windowBgTransparency)) return;
            _windowBgTransparency = value;
            PlayerPrefs.SetFloat(WindowBgTransparencyKey, value);
            SaveAndNotify();
        }

        public static void SetTouchControlsEnabled(bool enabled)
        {
            EnsureLoaded();
            if (enabled == _touchControlsEnabled) return;
            _touchControlsEnabled = enabled;
            PlayerPrefs.SetInt(TouchControlsKey, enabled ? 1 : 0);
            SaveAndNotify();
        }

        public static void SetMinimalisticIconsEnabled(bool enabled)
        {
            EnsureLoaded();
            if (enabled == _minimalisticIconsEnabled) return;
            _minimalisticIconsEnabled = enabled;
            PlayerPrefs.SetInt(MinimalisticIconsKey, enabled ? 1 : 0);
            SaveAndNotify();
        }

        public static void SetOpenToolboxOnServiceArea(bool enabled)
        {
            EnsureLoaded();
            if (enabled == _openToolboxOnServiceArea) return;
            _openToolboxOnServiceArea = enabled;
            PlayerPrefs.SetInt(OpenToolboxKey, enabled ? 1 : 0);
            SaveAndNotify();
        }

        public static void SetSfxLevel01(float level)
        {
            EnsureLoaded();
            float value = Mathf.Clamp01(level);
            if (Mathf.Approximately(value, _sfxLevel01)) return;
            _sfxLevel01 = value;
            PlayerPrefs.SetFloat(SfxLevelKey, value);
            SaveAndNotify();
        }

        public static void SetMusicLevel01(float level)
        {
            EnsureLoaded();
            float value = Mathf.Clamp01(level);
            if (Mathf.Approximately(value, _musicLevel01)) return;
            _musicLevel01 = value;
            PlayerPrefs.SetFloat(MusicLevelKey, value);
            SaveAndNotify();
        }

        public static void SetPlayTutorialEnabled(bool enabled)
        {
            EnsureLoaded();
            if (enabled == _playTutorialEnabled) return;
            _playTutorialEnabled = enabled;
            PlayerPrefs.SetInt(PlayTutorialKey, enabled ? 1 : 0);
            SaveAndNotify();
        }

        public static void SetTutorialMovementFrozen(bool frozen)
        {
            EnsureLoaded();
            if (frozen == _tutorialMovementFrozen) return;
            _tutorialMovementFrozen = frozen;
            PlayerPrefs.SetInt(TutorialFrozenKey, frozen ? 1 : 0);
            SaveAndNotify();
        }

        /// <summary>
        /// Thrust and cruise change every frame while a key is held, so they are only set in
        /// PlayerPrefs here and written to disk with the next save (or on quit).
        /// </summary>
        public static void SetThrustPercent(float percent)
        {
            EnsureLoaded();
            float value = Mathf.Clamp(percent, 0f, 100f);
            if (Mathf.Approximately(value, _thrustPercent)) return;
            _thrustPercent = value;
            PlayerPrefs.SetFloat(ThrustKey, value);
            Changed?.Invoke();
        }

        public static void SetCruiseSpeedPercent(float percent)
        {
            EnsureLoaded();
            float value = Mathf.Clamp(percent, 0f, 100f);
            if (Mathf.Approximately(value, _cruiseSpeedPercent)) return;
            _cruiseSpeedPercent = value;
            PlayerPrefs.SetFloat(CruiseKey, value);
            Changed?.Invoke();
        }

        private static void SaveAndNotify()
        {
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// <summary>Reads every value once, on first use. Stored values out of range are clamped.</summary>
        private static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;

            string language = PlayerPrefs.GetString(LanguageKey, DefaultLanguage);
            _language = string.IsNullOrWhiteSpace(language) ? DefaultLanguage : language;
            _uiScalePercent = Mathf.Clamp(PlayerPrefs.GetInt(UIScaleKey, 100), MinUIScalePercent, MaxUIScalePercent);
            _windowBgTransparency = Mathf.Clamp(PlayerPrefs.GetFloat(WindowBgTransparencyKey, 0f), 0f, MaxWindowBgTransparency);
            _touchControlsEnabled = PlayerPrefs.GetInt(TouchControlsKey, 0) != 0;
            _minimalisticIconsEnabled = PlayerPrefs.GetInt(MinimalisticIconsKey, 0) != 0;
            _openToolboxOnServiceArea = PlayerPrefs.GetInt(OpenToolboxKey, 1) != 0;
            _sfxLevel01 = Mathf.Clamp01(PlayerPrefs.GetFloat(SfxLevelKey, 1f));
            _musicLevel01 = Mathf.Clamp01(PlayerPrefs.GetFloat(MusicLevelKey, 1f));
            // New players start with the tutorial on; TutorialCatalog switches it back on for anyone
            // who has not finished it.
            _playTutorialEnabled = PlayerPrefs.GetInt(PlayTutorialKey, 1) != 0;
            _tutorialMovementFrozen = PlayerPrefs.GetInt(TutorialFrozenKey, 0) != 0;
            _thrustPercent = Mathf.Clamp(PlayerPrefs.GetFloat(ThrustKey, 0f), 0f, 100f);
            _cruiseSpeedPercent = Mathf.Clamp(PlayerPrefs.GetFloat(CruiseKey, 0f), 0f, 100f);
        }
    }
}
