using System;
using System.Collections.Generic;

namespace NormeRo
{
    /// <summary>Token, user and targets of a login, register or /api/me reply.</summary>
    public class AuthSessionResult
    {
        public string Token;
        public UserProfile User;
        public List<TargetItem> Targets;
    }

    /// <summary>Account as the cloud reports it, quota and VIP state included.</summary>
    public class UserProfile
    {
        public int Id;
        public string Username;
        public string Nickname;
        public string Role;
        public int QuotaBalance;
        public string VipUntil;
        public int VipDailyLimit;
        public int VipUsedToday;
        public bool IsVipActive;
        public string ShortcutToken;
        public string InviteCode;
    }

    /// <summary>Profile of a person being chatted with, kept in the cloud.</summary>
    public class TargetItem
    {
        public int Id;
        public string Name;
        public string Mode;
        public string Stage;
        public string AvoidNotes;
        public string Summary;
        public List<string> Tags;
    }

    /// <summary>Reply suggestions of /api/ai/reply and /api/ai/polish.</summary>
    public class AiReplyResult
    {
        public bool Ok;
        public string Model;
        public string DetectedTargetName;
        public string Subtext;
        public string BillingSource;
        public List<string> NewMemoryTags;
        public TargetItem MatchedTarget;
        public UserProfile User;
        public List<ReplyCard> Replies = new List<ReplyCard>();
    }

    /// <summary>One suggested reply.</summary>
    public class ReplyCard
    {
        public string Key;
        public string Tag;
        public string Text;
    }

    /// <summary>A failed cloud call: the HTTP status (0 when none came) and the error code.</summary>
    public class AlvitixApiException : Exception
    {
        public AlvitixApiException(int statusCode, string errorCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
            ErrorCode = errorCode;
        }

        public int StatusCode { get; }
        public string ErrorCode { get; }
    }
}
