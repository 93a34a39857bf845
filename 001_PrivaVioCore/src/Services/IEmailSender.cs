namespace PrivaVio.Core.Services;

// Transactional email (invites, reminders). Every send goes to exactly one recipient.
public interface IEmailSender
{
    /// <summary>
    /// When false there is no mail transport, so callers should skip sending.
    /// </summary>
    bool IsConfigured { get; }
    Task SendAsync(string toEmail, string subject, string htmlBody,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends with inline images: the html references each by its own "cid:{ContentId}".
    /// </summary>
    Task SendAsync(string toEmail, string subject, string htmlBody,
        IReadOnlyList<EmailInlineImage> inlineImages,
        CancellationToken cancellationToken = default);
}

/// <summary>An inline (cid) image part.</summary>
/// <param name="ContentId">Matched by the html body's cid: reference.</param>
/// <param name="Base64">MIME base64 for the image part.</param>
/// <param name="ContentType">MIME type of the decoded image.</param>
public record EmailInlineImage(string ContentId, string Base64, string ContentType);
