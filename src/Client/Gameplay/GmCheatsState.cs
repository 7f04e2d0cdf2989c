using System;
using VelteDor.Shared.Protocol;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// 로컬 클라이언트가 서버로부터 수신한 GM 치트 플래그의 전역 상태.
    /// </summary>
    public static class GmCheatsState
    {
        /// <summary>마지막으로 수신한 플래그 집합. 초기값 None.</summary>
        public static GmCheatFlags Enabled { get; private set; } = GmCheatFlags.None;

        /// <summary>플래그가 갱신되었을 때 호출되는 이벤트.</summary>
        public static event Action Changed;

        /// <summary>무한 탄약 체크 여부.</summary>
        public static bool UnlimitedAmmunition => Enabled.HasFlag(GmCheatFlags.UnlimitedAmmunition);

        /// <summary>무료 사용(크레딧 무시) 체크 여부.</summary>
        public static bool CreditsExempt => Enabled.HasFlag(GmCheatFlags.CreditsExempt);

        /// <summary>불사신 체크 여부.</summary>
        public static bool Indestructible => Enabled.HasFlag(GmCheatFlags.Indestructible);

        /// <summary>사이타마 체크 여부.</summary>
        public static bool Saitama => Enabled.HasFlag(GmCheatFlags.Saitama);

        /// <summary>
        /// 서버로부터 수신한 플래그를 적용. 변경이 있을 때만 <see cref="Changed"/> 이벤트 발행.
        /// </summary>
        /// <param name="flags">새 플래그 값.</param>
        public static void Apply(GmCheatFlags flags)
        {
            // Identical flag sets return early, so repeated server updates and a Clear while
            // already None raise no Changed event.
            if (Enabled == flags)
                return;
            // Store before invoking so handlers read the new flags; if a handler throws, the new
            // value is already kept.
            Enabled = flags;
            // With no subscribers, nothing is called.
            Changed?.Invoke();
        }

        /// <summary>플래그 초기화.</summary>
        public static void Clear() => Apply(GmCheatFlags.None);
    }
}
