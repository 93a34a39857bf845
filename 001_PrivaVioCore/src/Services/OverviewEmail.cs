namespace PrivaVio.Core.Services;

/// <summary>Final rendered email: subject, HTML body and inline images referenced via cid:.</summary>
public sealed record OverviewEmail(string Subject, string Html, IReadOnlyList<EmailInlineImage> InlineImages);
