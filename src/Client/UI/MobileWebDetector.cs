using UnityEngine;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Platform and touch or keyboard policy for UI code. Every answer comes from the current
    /// platform or settings, never from the page or browser.
    /// </summary>
    public static class MobileWebDetector
    {
        private static bool? _cached;

        /// <summary>모바일 플랫폼 여부(실행 시 판별, 결과는 캐시).</summary>
        public static bool IsMobileBrowser()
        {
            // The first call fixes the answer for the rest of the session.
            if (_cached.HasValue) return _cached.Value;
            _cached = Application.isMobilePlatform;
            return _cached.Value;
        }

        /// <summary>모바일 I/O 정책 — 터치 UI·소프트 키보드 경고·세션 타임아웃 완충에 사용.</summary>
        public static bool PreferTouchFriendlyUi =>
            Application.isMobilePlatform || IsMobileBrowser() || GameSettings.TouchControlsEnabled;

        /// <summary>모바일에서 텍스트 커스텀 IME 비활성(OS 키보드 직접 입력).</summary>
        public static bool ShouldAvoidSoftwareKeyboard =>
            Application.isMobilePlatform || IsMobileBrowser();

        /// <summary>
        /// These fixed answers keep callers on the default path on every platform.
        /// </summary>
        public static bool IsInAppBrowser() => false;

        public static bool IsLowEndDevice() => false;

        public static bool CanUseLocalStorage()
        {
            return true;
        }

        /// <summary>실효 화면 높이(px). 화면 높이를 그대로 사용한다.</summary>
        public static float GetVisualViewportHeightPx() => Screen.height;

        /// <summary>키보드에 위로 밀린 양(px). 항상 0.</summary>
        public static float GetVisualViewportOffsetTopPx() => 0f;

        /// <summary>layout viewport 높이(px). 화면 높이를 그대로 사용한다.</summary>
        public static float GetWindowInnerHeightPx() => Screen.height;
    }
}
