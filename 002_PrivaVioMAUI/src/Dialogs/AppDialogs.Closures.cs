/*
 * Holds state for AppDialogs' dialog callbacks. Tapped events are passed to an async delegate. The
 * choice objects close the recurring-overview page with a one-letter prefix plus an id ("s:"
 * series, "a:" allowance, "w:" member). The picker checks its current key against the same format
 * to mark the selected row. The allowance editor groups the form's controls and member lists so
 * its handlers can share them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Enums;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Converters;
using PrivaVio.MAUI.Services;
using QRCoder;

namespace PrivaVio.MAUI.Dialogs;

public partial class AppDialogs
{
    private sealed class TapForwarder
    {
        public Func<Task> onTap;

        /// <summary>
        /// The tap event signature requires async void, and onTap must be assigned before the first
        /// tap.
        /// </summary>
        internal async void OnTapped(object _, TappedEventArgs e) => await onTap();
    }

    private sealed class RecurringOverviewPicker
    {
        public DialogPage page;
        public RecurringOverviewDto data;
        public string key;
        public AppDialogs owner;

        /// <summary>
        /// With no page, a completed task is returned so callers can always await.
        /// </summary>
        internal Task CloseWithAsync(string key) => page?.CloseAsync(key) ?? Task.CompletedTask;

        internal string FormatAmount(decimal amount) => owner._loc.FormatMoney(amount, data.Currency);

        /// <summary>
        /// Must match the key SeriesChoice closes with, e.g. "s:" followed by the Guid in its
        /// default hyphenated form.
        /// </summary>
        internal bool IsSelectedSeries(RecurringSeriesDto s) => "s:" + s.Id.ToString() == key;

        internal bool IsSelectedAllowance(AllowanceDto a) => "a:" + a.Id.ToString() == key;
    }

    private sealed class SeriesChoice
    {
        public Guid id;
        public RecurringOverviewPicker overview;

        internal Task ChooseAsync() => overview.CloseWithAsync("s:" + id.ToString());
    }

    private sealed class AllowanceChoice
    {
        public Guid id;
        public RecurringOverviewPicker overview;

        internal Task ChooseAsync() => overview.CloseWithAsync("a:" + id.ToString());
    }

    private sealed class MemberChoice
    {
        public Guid userId;
        public RecurringOverviewPicker overview;

        internal Task ChooseAsync() => overview.CloseWithAsync("w:" + userId.ToString());
    }

    private sealed partial class AllowanceEditor
    {
        public Guid me;
        public AppDialogs owner;
        public Guid sg;
        public DatePicker endPicker;
        public InputField amount;
        public Label error;
        public List<GroupMemberDto> children;
        public Picker childPicker;
        public List<GroupMemberDto> givers;
        public Picker giverPicker;
        public Picker secondPicker;
        public List<GroupMemberDto> secondCandidates;
        public bool notBookedYet;
        public DatePicker startPicker;
        public Picker repeat;
        public CheckBox endBox;
        public bool editing;
        public AllowanceDto existing;
        public InputField note;
        public GroupDetailDto group;
        public string limitCode;
        public bool saved;

        /// <summary>
        /// Excludes both the current user and any shared account.
        /// </summary>
        internal bool IsOtherPerson(GroupMemberDto m) => m.UserId != me && !m.IsSharedAccount;

        /// <summary>
        /// Managed members get a localized suffix after a middle dot.
        /// </summary>
        internal string DisplayLabel(GroupMemberDto m) =>
            m.IsManaged ? m.DisplayName + " · " + owner.T("without_app") : m.DisplayName;

        internal bool IsSuggested(GroupMemberDto m) => m.UserId == sg;

        /// <summary>
        /// The end date picker stays visible only while the end checkbox is checked.
        /// </summary>
        internal void OnEndToggled(object sender, CheckedChangedEventArgs ev) => endPicker.IsVisible = ev.Value;
    }
}
