using System;

namespace NormeRo
{
    /// <summary>Display names of the chase modes and the relationship stages, and the stage keys.</summary>
    public static class StageHelper
    {
        /// <summary>Index 0 is chase_female and index 1 chase_male, as NewTargetDialog.TargetMode reads them.</summary>
        public static readonly string[] ModeNames = { "追女生", "追男生" };

        /// <summary>StageNames[i] is the display name of StageKeys[i].</summary>
        public static readonly string[] StageNames = { "破冰认识", "日常聊天", "暧昧升温", "约会邀约", "关系修复" };
        public static readonly string[] StageKeys = { "icebreak", "daily", "flirt", "date", "repair" };

        /// <summary>Index of the stage key; an empty or unknown key gives the index of "daily".</summary>
        public static int GetStageIndex(string key)
        {
            for (int i = 0; i < StageKeys.Length; i++)
            {
                if (string.Equals(StageKeys[i], key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return Array.IndexOf(StageKeys, "daily");
        }
    }
}
