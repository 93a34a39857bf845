namespace PrivaVio.Core.Entities;

/// <summary>
/// A user account. IsManaged participants added by an admin have no account of their own.
/// </summary>
public class User
{
    public Guid Id { get; set; }
    public string Email { get; set; } = null!;
    /// <summary>
    /// Holds a hash, never the plain password.
    /// </summary>
    public string PasswordHash { get; set; } = null!;
    public string DisplayName { get; set; } = null!;
    public string? Iban { get; set; } // null until provided
    public string IbanHolderName { get; set; } = ""; // name on the account (optional, may be empty)
    /// <summary>
    /// Links a Google sign-in to this account.
    /// </summary>
    public string? GoogleSubject { get; set; } // Google account `sub`; null for local-only accounts

    /// <summary>
    /// sha256 of the opt-out capability token; null in pre-existing accounts.
    /// </summary>
    public string? OptOutToken { get; set; }

    /// <summary>
    /// sha256 of the account-email-change confirmation token.
    /// </summary>
    public string? PendingEmailTokenHash { get; set; }

    /// <summary>
    /// Target address of the pending email change; set together with PendingEmailTokenHash.
    /// </summary>
    public string? PendingEmail { get; set; }
    
    /// <summary>
    /// Used to space out resends of the email-change and reset mails.
    /// </summary>
    public DateTime? PendingEmailSentAt { get; set; }
    public DateTime? PasswordResetTokenSentAt { get; set; }

    /// <summary>Whether the account's email address was verified.</summary>
    public bool EmailVerified { get; set; }

    /// <summary>sha256 of the outstanding email-verification token.</summary>
    public string? EmailVerificationTokenHash { get; set; }
    public DateTime? EmailVerificationTokenSentAt { get; set; }
    /// <summary>
    /// Group link for managed participants; memberships themselves live in GroupMemberships.
    /// </summary>
    public Guid? GroupId { get; set; }
    public bool IsManaged { get; set; } // added by an admin, no account
    /// <summary>
    /// After a claim, references point to MergedTo and this row stays as a record.
    /// </summary>
    public Guid? MergedTo { get; set; } // set once claimed/merged
    public bool IsActive { get; set; } = true;
    public DateTime? MustStopUse { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    public DateTime? InactivityWarningSentAt { get; set; }
    public string? PaymentLink { get; set; }
    public bool IsPremium { get; set; }
    public DateTime? PremiumExpiresAt { get; set; }

    // Feedback prompts
    public DateTime? ReviewRequestLastAt { get; set; }
    public bool SatisfactionPromptDisabled { get; set; }
    public DateTime? SatisfactionPromptLastShownAt { get; set; }
    public int SatisfactionPromptDismissCount { get; set; }
    public int? SatisfactionPromptDismissAppMajor { get; set; }

    /// <summary>
    /// Allowance schedule. The balance is derived from the allowance ledger, never stored.
    /// </summary>
    public decimal? AllowanceAmount { get; set; }
    public string? AllowanceCurrency { get; set; }
    public int? AllowanceIntervalCount { get; set; }
    /// <summary>
    /// Example: count 2 with unit week means every two weeks.
    /// </summary>
    public string? AllowanceIntervalUnit { get; set; } // day, week, month

    public int? AllowanceDay { get; set; }
    public TimeSpan? AllowanceDueTime { get; set; }
    public DateTime? AllowanceStartsAt { get; set; }
    /// <summary>
    /// Cap on the derived balance.
    /// </summary>
    public decimal? AllowanceMax { get; set; }
    public int? AllowanceMonthsIdleAfter { get; set; }
    public DateTime? AllowanceUpdatedAt { get; set; }
    public DateTime? AllowanceLastReminder { get; set; }

    public ICollection<GroupMember> GroupMemberships { get; set; } = new List<GroupMember>();
}
