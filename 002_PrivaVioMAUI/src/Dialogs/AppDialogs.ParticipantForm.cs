/*
 * Builds the participant editor used by the dialogs: a name field, an optional email with a
 * consent checkbox, a language picker and a note, stacked into one layout, plus records for the
 * results of group and add-participant forms. The email field drives the consent row: the row
 * appears only for a non-blank address that differs from the one the form opened with. Callers
 * read the trimmed values through the properties, call Validate before using them, and can show a
 * form-level message with ShowError.
 */
using PrivaVio.MAUI.Controls;
using PrivaVio.Core.Localization;
using PrivaVio.Core.Utilities;
using PrivaVio.Core.Services;

namespace PrivaVio.MAUI.Dialogs
{
    public partial class AppDialogs
    {
        /// <summary>
        /// Trailing parameters have defaults, so callers may pass only name, description and
        /// currency.
        /// </summary>
        public sealed record GroupFormResult(
            string Name,
            string Description,
            string Currency,
            string Kind = "general",
            DateTime? StartDate = null,
            DateTime? EndDate = null,
            decimal? Budget = null);

        public sealed record AddParticipantResult(PrivaVio.Core.DTOs.GroupMemberDto Added, string? InviteEmailInstead);

        private sealed class ParticipantForm
        {
            public PrivaVio.MAUI.Controls.InputField NameField { get; }
            public VerticalStackLayout View { get; }

            private readonly AppDialogs _owner;
            /// <summary>
            /// The picker's items are built from this list in the same order, so a picker index is
            /// also an index into this list.
            /// </summary>
            private readonly List<LanguageOption> _languages = SupportedLocales.Languages.ToList();
            private readonly Picker _language;
            private readonly CheckBox _consent;
            private readonly Microsoft.Maui.Controls.View _consentRow;
            private readonly Label _consentError;
            private readonly PrivaVio.MAUI.Controls.InputField _email;
            private readonly PrivaVio.MAUI.Controls.InputField _note;
            private readonly Label _formError;
            private readonly string? _originalEmail;

            private bool EmailChanged => !string.Equals(
                _email.Text?.Trim(), _originalEmail?.Trim(), StringComparison.OrdinalIgnoreCase);

            // Only shown when an email is present AND changed from the original one.
            private void UpdateConsentVisibility() =>
                _consentRow.IsVisible = !string.IsNullOrWhiteSpace(_email.Text) && EmailChanged;

            public string Name => NameField.Text?.Trim() ?? "";
            public string? Email => string.IsNullOrWhiteSpace(_email.Text) ? null : _email.Text!.Trim();
            public string? Note => string.IsNullOrWhiteSpace(_note.Text) ? null : _note.Text!.Trim();
            /// <summary>
            /// Maps the picker index back through the shared list; with no selection it falls back
            /// to the owner's current language.
            /// </summary>
            public string Language => _language.SelectedIndex >= 0 ? _languages[_language.SelectedIndex].Code : _owner._loc.CurrentLanguage;

            // An unchanged existing email never needs it.
            public bool Consent => _consent.IsChecked || (Email != null && !EmailChanged);

            public ParticipantForm(AppDialogs owner, string? name = null, string? email = null, string? language = null, string? note = null)
            {
                _owner = owner;
                // Stored as given; EmailChanged trims both sides when comparing.
                _originalEmail = email;

                NameField = new PrivaVio.MAUI.Controls.InputField
                {
                    Label = owner.T("name"), Text = name ?? "",
                    Placeholder = owner.T("participant_name_placeholder"),
                    Icon = "\uE19F", MaxLength = ParticipantRules.MaxNameLength,
                };

                _email = new PrivaVio.MAUI.Controls.InputField
                {
                    Label = owner.T("email_optional"), Text = email ?? "",
                    Placeholder = owner.T("email_placeholder_other"),
                    Keyboard = Keyboard.Email,
                    Icon = "\uE113", HelpText = owner.T("participant_email_hint"),
                };

                _note = new PrivaVio.MAUI.Controls.InputField
                {
                    Label = owner.T("participant_note"), Text = note ?? "",
                    Placeholder = owner.T("participant_note_placeholder"), MaxLength = ParticipantRules.MaxNoteLength,
                };

                // FindIndex returns -1 for an unknown or missing language, and Math.Max turns that
                // into 0, so the first language is preselected.
                _language = new Picker
                {
                    ItemsSource = _languages.Select(l => l.NativeName).ToList(),
                    SelectedIndex = Math.Max(0, _languages.FindIndex(l => l.Code == SupportedLocales.NormalizeLanguage(language)))
                };

                (_consentRow, _consent) = CheckRow(owner.T("participant_consent"), false);
                _consentError = new Label { FontSize = 12, TextColor = Brand.Danger, IsVisible = false };
                _formError = new Label { FontSize = 13, TextColor = Brand.Danger, IsVisible = false };

                // The consent row follows the email field: it shows once there is an
                // address that differs from the one the form was opened with.
                _email.Entry.TextChanged += (_, _) => UpdateConsentVisibility();
                // Sets the starting state: opening with an existing email, or with none, leaves
                // the row hidden.
                UpdateConsentVisibility();

            // Groups the picker with its label and hint so the outer 16-point spacing falls around
            // the group, not between its parts.
            var sections = new VerticalStackLayout { Spacing = 6 };
                sections.Children.Add(AppDialogs.FieldLabel(owner.T("participant_language")));
                sections.Children.Add(AppDialogs.WrapInput(_language));
                sections.Children.Add(AppDialogs.SmallHint(owner.T("participant_language_hint")));

                // Child order is display order, so the consent row and its error sit directly
                // under the email field.
                View = new VerticalStackLayout { Spacing = 16 };
                View.Children.Add(NameField);
                View.Children.Add(_email);
                View.Children.Add(_consentRow);
                View.Children.Add(_consentError);
                View.Children.Add(sections);
                View.Children.Add(_note);
                View.Children.Add(_formError);
            }

            /// <summary>
            /// Clears earlier messages first, then checks name, email format and consent in that
            /// order and stops at the first failure, so at most one error shows. A blank email
            /// skips both email checks, because Email is null for whitespace.
            /// </summary>
            public bool Validate()
            {
                NameField.ErrorText = "";
                _email.ErrorText = "";
                _consentError.IsVisible = false;
                _formError.IsVisible = false;

                if (Name.Length == 0) { NameField.ErrorText = _owner.T("field_required"); return false; }
                if (Email != null && !EmailAddressRules.IsValid(Email)) { _email.ErrorText = _owner.T("email_invalid"); return false; }
                if (Email != null && !Consent) { ShowConsentError(); return false; }
                return true;
            }

            // Reveals the row even when it was hidden —
            // the requirement does not go away because the row is not shown.
            public void ShowConsentError()
            {
                _consentRow.IsVisible = true;
                _consentError.Text = _owner.T("participant_consent_required");
                _consentError.IsVisible = true;
            }

            /// <summary>
            /// A null message falls back to the generic error text.
            /// </summary>
            public void ShowError(string message)
            {
                _formError.Text = message ?? _owner.T("error_generic");
                _formError.IsVisible = true;
            }
        }
    }
}
