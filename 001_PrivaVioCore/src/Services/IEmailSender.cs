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
