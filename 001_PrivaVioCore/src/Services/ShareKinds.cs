using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivaVio.Core.Services;

/// <summary>
/// Every kind of content that can be shared. <see cref="IsKind"/> rejects any value not in the list.
/// </summary>
public static class ShareKinds
{
    public const string Invite = "invite";
    public const string Status = "status";
    public const string Pdf = "pdf";
    public const string Payment = "payment";
    public const string Reminder = "reminder";
    public const string Gift = "gift";
    public const string Referral = "referral";
    public const string Join = "join";

    public static readonly IReadOnlySet<string> All = new HashSet<string>
    {
        Invite, Status, Pdf, Payment, Reminder, Gift, Referral, Join,
    };

    /// <summary>
    /// Membership is exact and case-sensitive; null is never a kind.
    /// </summary>
    public static bool IsKind(string? kind) => kind is not null && All.Contains(kind);
}

/// <summary>
/// Where a share goes (WhatsApp/share sheet/copy/QR/e-mail/Telegram/SMS). Kept apart from <see cref="ShareKinds"/>:
/// the kind names the content, the channel names the way it went out.
/// </summary>
public static class ShareChannels
{
    public const string WhatsApp = "wa";
    public const string ShareSheet = "share";
    public const string Copy = "copy";
    public const string Qr = "qr";
    public const string Mail = "mail";
    public const string Telegram = "tg";
    public const string Sms = "sms";

    public static readonly IReadOnlyList<string> All =
        new[] { WhatsApp, ShareSheet, Copy, Qr, Mail, Telegram, Sms };

    /// <summary>
    /// The channel code is matched exactly, and null is rejected.
    /// </summary>
    public static bool IsChannel(string? channel) => channel is not null && All.Contains(channel);

    /// <summary>
    /// WhatsApp's share link with the message text pre-filled.
    /// </summary>
    public static string WhatsAppUrl(string text) =>
        "https://wa.me/?text=" + Uri.EscapeDataString(text);

    /// <summary>
    /// Telegram's share link, carrying the URL and the message text as separate query values.
    /// </summary>
    public static string TelegramUrl(string url, string text) =>
        "https://t.me/share/url?url=" + Uri.EscapeDataString(url) + "&text=" + Uri.EscapeDataString(text);

    /// <summary>
    /// The tap-able link a member shares: the invite page, tagged with the sender's language and
    /// the channel it is sent by.
    /// </summary>
    public static string InviteUrl(string baseUrl, string code, string language, string channel) =>
        $"{baseUrl.TrimEnd('/')}/i/{Uri.EscapeDataString(code)}?l={Uri.EscapeDataString(language)}&src={Uri.EscapeDataString(channel)}";

    /// <summary>
    /// True for the crawler/unfurler agents that fetch a pasted link to show a preview card;
    /// matched as a case-insensitive substring against the request's User-Agent.
    /// </summary>
    public static bool IsLinkPreviewBot(string? userAgent)
    {
        // A missing or blank User-Agent counts as a person, not a bot.
        if (string.IsNullOrWhiteSpace(userAgent)) return false;
        foreach (var token in PreviewBots)
            if (userAgent.Contains(token, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static readonly string[] PreviewBots =
    {
        "WhatsApp", "TelegramBot", "facebookexternalhit", "Facebot", "meta-externalagent",
        "Slackbot", "Twitterbot", "LinkedInBot", "Discordbot", "SkypeUriPreview", "Teams", "Signal",
        "Viber", "redditbot", "Embedly", "Pinterest", "Googlebot", "bingbot", "Applebot",
        "iMessageLinkPreview", "Iframely",
    };
}
