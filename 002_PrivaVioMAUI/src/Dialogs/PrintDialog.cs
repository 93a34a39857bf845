/*
 * Builds and runs a report dialog for one group. The report kind comes from a preset or from a
 * chooser, and a form is then assembled that shows only the controls that kind uses, though every
 * picker is still created so the query builder can read any of them. The local Query function
 * turns the current selections into a URL query string, and ActAsync downloads the PDF for that
 * query, saves it and records its path. After the dialog closes, the button that was chosen
 * decides whether the saved file is opened or shared, and nothing happens if no file was saved.
 * Range turns a period choice into inclusive date bounds, and Block and CheckRow build the
 * labelled rows.
 */
using System.Globalization;
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Localization;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.Dialogs;

/// <summary>
/// Report printing: pick what to print and for whom, then print or share the PDF.
/// On mobile the PDF is handed to the share sheet.
/// </summary>
public class PrintDialog
{
    private readonly IDialogService _dialogs;
    private readonly IApiService    _api;
    private readonly ILocalizationService _loc;
    private readonly IAuthService   _auth;

    public PrintDialog(IDialogService dialogs, IApiService api,
                       ILocalizationService localization, IAuthService auth)
    {
        _dialogs = dialogs; _api = api; _loc = localization; _auth = auth;
    }

    private string T(string key) => _loc.T(key);

    private enum Period { All, Group, ThisMonth, LastMonth, Last3Months, ThisYear, Custom }

    public async Task ShowAsync(GroupDetailDto group, PrintPreset? preset = null)
    {
        // A missing or unparseable user id falls back to Guid.Empty, and that is the value the
        // member filters, ordering and "(you)" label below compare against.
        var me = Guid.TryParse(_auth.CurrentUserId, out var id) ? id : Guid.Empty;
        // Roles are matched as exact strings, so any other role name, including a different
        // casing, gets the restricted person list.
        var isAdmin = group.CurrentUserRole is "Owner" or "Admin";
        var activities = group.Activities ?? new();

        // A preset with a Kind skips the chooser entirely; the kind string then decides which
        // blocks are added and is also the last segment of the report URL.
        var kind = preset?.Kind;
        if (kind is null)
        {
            var options = new List<DialogOption>
            {
                new("summary",  T("print_summary"),  "\uE06F", false, T("print_summary_hint")),
                new("expenses", T("print_expenses"), "\uE3D7", false, T("print_expenses_hint")),
                new("personal", T("print_personal"), "\uE19F", false, T("print_personal_hint")),
                new("monthly",  T("print_monthly"),  "\uE067", false, T("print_monthly_hint")),
                new("payments", T("print_payments"), "\uE056", false, T("print_payments_hint")),
            };
            // Inserting at index 4 places the activity report just before payments, the last of
            // the five base options, and only when the group has activities.
            if (activities.Count > 0)
                options.Insert(4, new DialogOption("activity", T("print_activity"), "\uE347",
                                                    false, T("print_activity_hint")));
            kind = await _dialogs.ChooseAsync(T("print_title"), options, T("print_intro"));
            // A null choice means the chooser was dismissed, so no form is shown.
            if (kind is null) return;
        }

        var body = new VerticalStackLayout { Spacing = 14 };

        // ── Who — admins and owners report on anyone; others on themselves and managers ─────
        var people = group.Members
            .Where(m => m.UserId == me || m.CanManage || isAdmin)
            .OrderByDescending(m => m.UserId == me)
            .ThenBy(m => m.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // FindIndex returns -1 when the preset person, or the current user, is not in the list,
        // and Math.Max turns that into 0, which is the current user whenever they are listed,
        // since the ordering puts them first.
        var personPicker = new Picker
        {
            ItemsSource   = people.Select(p => p.UserId == me
                                ? $"{p.DisplayName} ({T("you")})" : p.DisplayName).ToList(),
            SelectedIndex = Math.Max(0, people.FindIndex(p =>
                                 p.UserId == (preset?.PersonId ?? me))),
        };
        // The picker exists for every kind so Query can reference it, but it is only shown for the
        // personal report.
        if (kind == "personal")
            body.Add(Block(T("print_person"), personPicker));

        // ── Which activity, for the activity report ───────────────────────────
        var activityPicker = new Picker
        {
            ItemsSource   = activities.Select(a => a.Date.HasValue
                                ? $"{a.Name} · {_loc.FormatDate(a.Date.Value)}" : a.Name).ToList(),
            SelectedIndex = Math.Max(0, activities.FindIndex(a =>
                                a.Id == preset?.ActivityId)),
        };
        if (kind == "activity")
            body.Add(Block(T("activity"), activityPicker));

        // ── When ──────────────────────────────────────────────────────────────
        var periods = new List<(Period, string)>
        {
            (Period.All, T("overview_period_all")),
        };
        // The group period is offered only when the group has at least one bound, which shifts the
        // positions of later entries, so selections are always read through the periods list
        // rather than by enum value.
        if (group.StartDate.HasValue || group.EndDate.HasValue)
            periods.Add((Period.Group, T("print_period_group")));
        periods.Add((Period.ThisMonth,   T("period_this_month")));
        periods.Add((Period.LastMonth,   T("overview_period_last_month")));
        periods.Add((Period.Last3Months, T("period_last_3_months")));
        periods.Add((Period.ThisYear,    T("period_this_year")));
        periods.Add((Period.Custom,      T("print_period_custom")));

        var periodPicker = new Picker
        {
            ItemsSource  = periods.Select(p => p.Item2).ToList(),
            SelectedIndex = 0,
        };
        // The custom range starts out as the first of the current month through today.
        var from = new DatePicker { Date = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), Format = "d MMM yyyy" };
        var to   = new DatePicker { Date = DateTime.Today, Format = "d MMM yyyy" };
        var custom = new Grid
        {
            ColumnSpacing = 12, IsVisible = false,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
        };
        custom.Add(AppDialogs.WrapInput(from), 0, 0);
        custom.Add(AppDialogs.WrapInput(to),   1, 0);
        // The custom date grid is visible only while the Custom entry is selected; the >= 0 check
        // guards against a cleared selection.
        periodPicker.SelectedIndexChanged += (_, _) =>
            custom.IsVisible = periodPicker.SelectedIndex >= 0
                && periods[periodPicker.SelectedIndex].Item1 == Period.Custom;
        // The activity report has no period block, and Query likewise sends no dates for it.
        if (kind != "activity")
        {
            var periodBlock = Block(T("filter_period"), periodPicker);
            periodBlock.Add(custom);
            body.Add(periodBlock);
        }

        // ── Expense filters ───────────────────────────────────────────────────
        var categories = (group.Categories ?? new()).OrderBy(c => c.SortOrder).ToList();
        // categoryKeys runs parallel to the picker items: index 0 is null (no filter, so no
        // parameter), index 1 is "uncategorized", then category ids in the same SortOrder, so
        // choosing the third entry sends the first category's id.
        var categoryKeys = new List<string?> { null, "uncategorized" };
        categoryKeys.AddRange(categories.Select(c => c.Id.ToString()));
        var categoryPicker = new Picker
        {
            ItemsSource = new[] { T("filter_all"), T("category_none") }
                            .Concat(categories.Select(c => c.Name)).ToList(),
            SelectedIndex = 0,
        };
        // A leading null stands for "everyone"; the payer and participant pickers share this list,
        // so a picker index maps straight back to a member.
        var everyone = new List<GroupMemberDto?> { null };
        everyone.AddRange(group.Members.OrderBy(m => m.DisplayName,
                                                StringComparer.CurrentCultureIgnoreCase));
        var payerPicker = new Picker
        {
            ItemsSource   = everyone.Select(m => m?.DisplayName ?? T("filter_everyone")).ToList(),
            SelectedIndex = 0,
        };
        var participantPicker = new Picker
        {
            ItemsSource   = everyone.Select(m => m?.DisplayName ?? T("filter_everyone")).ToList(),
            SelectedIndex = 0,
        };
        // A leading null stands for "any activity", so index 0 adds no activityId filter.
        var anyActivity = new List<ActivityDto?> { null };
        anyActivity.AddRange(activities);
        var activityFilter = new Picker
        {
            ItemsSource   = anyActivity.Select(a => a?.Name ?? T("filter_all")).ToList(),
            SelectedIndex = 0,
        };
        if (kind == "expenses")
        {
            var filters = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
            filters.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            filters.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            filters.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            filters.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            filters.Add(Block(T("category"), categoryPicker), 0, 0);
            filters.Add(Block(T("paid_by"),  payerPicker),    1, 0);
            filters.Add(Block(T("print_with"), participantPicker), 0, 1);
            if (activities.Count > 0)
                filters.Add(Block(T("activity"), activityFilter), 1, 1);

            body.Add(filters);
        }

        // The include box starts checked only for the summary report and is shown only for summary
        // and monthly.
        var (includeRow, includeBox) = CheckRow(T("overview_include_expenses"),
                                                kind == "summary");
        if (kind is "summary" or "monthly")
            body.Add(includeRow);

        // ── Language & format ─────────────────────────────────────────────────
        var languages = SupportedLocales.Languages.ToList();
        // The language defaults to the current UI language, or to the first supported one if that
        // code is not listed.
        var languagePicker = new Picker
        {
            ItemsSource   = languages.Select(l => l.NativeName).ToList(),
            SelectedIndex = Math.Max(0, languages.FindIndex(l => l.Code == _loc.CurrentLanguage)),
        };
        body.Add(Block(T("print_language"), languagePicker));
        body.Add(new Label
        {
            Text = ReportFiles.PrefersShare ? T("print_hint_mobile") : T("print_hint_desktop"),
            FontSize = 12, TextColor = Brand.TextSecondary,
        });

        // ── The query string, shared by all three buttons ─────────────────────
        string Iso(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Query is rebuilt on every call, so it reflects the selections at the moment a button is
        // pressed.
        string Query()
        {
            var q = new List<string>();
            void Add(string key, string? value)
            {
                // Blank values are skipped, so "all" or "everyone" selections send no parameter,
                // and every value is URL-escaped.
                if (!string.IsNullOrWhiteSpace(value))
                    q.Add(key + "=" + Uri.EscapeDataString(value));
            }

            if (kind != "activity")
            {
                // A cleared period selection is clamped to the first entry, All; a null DatePicker
                // date falls back to today.
                var (dateFrom, dateTo) = Range(periods[Math.Max(0, periodPicker.SelectedIndex)].Item1,
                                               group, from.Date ?? DateTime.Today, to.Date ?? DateTime.Today);
                if (dateFrom != null) Add("from", Iso(dateFrom.Value));
                if (dateTo   != null) Add("to",   Iso(dateTo.Value));
            }
            // The count checks keep an empty member or activity list from being indexed.
            if (kind == "personal" && people.Count > 0)
                Add("personId", people[Math.Max(0, personPicker.SelectedIndex)].UserId.ToString());
            if (kind == "activity" && activities.Count > 0)
                Add("activityId", activities[Math.Max(0, activityPicker.SelectedIndex)].Id.ToString());
            if (kind == "expenses")
            {
                Add("categoryId", categoryKeys[Math.Max(0, categoryPicker.SelectedIndex)]);
                // For the "everyone" entry the null-conditional yields null, so the payer or
                // participant filter is left out.
                Add("payerId",       everyone[Math.Max(0, payerPicker.SelectedIndex)]?.UserId.ToString());
                Add("participantId", everyone[Math.Max(0, participantPicker.SelectedIndex)]?.UserId.ToString());
                Add("activityId",    anyActivity[Math.Max(0, activityFilter.SelectedIndex)]?.Id.ToString());
            }
            if (kind is "summary" or "monthly")
                Add("includeExpenses", includeBox.IsChecked ? "true" : "false");
            // lang is sent for every report kind.
            Add("lang", languages[Math.Max(0, languagePicker.SelectedIndex)].Code);

            // With only from and lang set, the result is "?from=...&lang=...", and with no
            // parameters it is an empty string.
            return q.Count == 0 ? "" : "?" + string.Join("&", q);
        }

        // ── Save a copy, then either print it or hand it on ───────────────────
        string? path = null;
        // Both action buttons run this; it returns false after reporting a failure and true once
        // the PDF is saved, and path keeps the file from the latest successful call.
        async Task<bool> ActAsync()
        {
            var (bytes, name) = await _api.GetFileAsync($"groups/{group.Id}/reports/{kind}{Query()}");
            if (bytes is null)
            {
                // A bare 404 means the report route isn't there; say so,
                // rather than the irrelevant "check your connection".
                var gone = _api.LastStatusCode == 404
                        && _api.LastError == "Request failed (404)";
                // A network failure is reported first, then the bare 404 case, and otherwise the
                // API's own error text is shown.
                await _dialogs.ErrorAsync(_api.LastFailureWasNetwork ? T("print_offline")
                            : gone ? T("print_unavailable")
                            : _api.LastError);
                return false;
            }
            path = await ReportFiles.SaveAsync(bytes, name);
            return true;
        }

        // The title is used both as the dialog heading and when opening or sharing; an unknown
        // kind falls back to the summary title, while the URL still uses the raw kind.
        var title = kind switch
        {
            "expenses" => T("print_expenses"), "personal" => T("print_personal"),
            "monthly"  => T("print_monthly"),  "activity" => T("print_activity"),
            "payments" => T("print_payments"), _          => T("print_summary"),
        };

        // Cancel is always offered; where sharing is preferred there is a single primary share
        // button, and otherwise share and open are both offered.
        var buttons = new List<DialogButton>
        {
            new("cancel", T("cancel"), DialogButtonRole.Tertiary),
        };
        // Where sharing is preferred, the PDF goes to the share sheet only.
        if (ReportFiles.PrefersShare)
        {
            buttons.Add(new DialogButton("share", T("print_share"), DialogButtonRole.Primary, ActAsync));
        }
        else
        {
            buttons.Add(new DialogButton("share", T("share"), DialogButtonRole.Secondary, ActAsync));
            buttons.Add(new DialogButton("open",  T("print_open"), DialogButtonRole.Primary, ActAsync));
        }

        // The result is the id of the button that closed the dialog.
        var choice = await _dialogs.ShowAsync(new DialogPage(
            title, group.Name, DialogKind.None, body, buttons,
            closeOnBackdrop: true, showClose: true, maxWidth: 560));

        // A null path means no download succeeded, so cancel, close or a failed fetch ends here.
        if (path is null || choice is not ("open" or "share")) return;
        if (choice == "open")
        {
            // Opening failed — fall back to sharing the file.
            if (!await ReportFiles.OpenAsync(path, title))
                await ReportFiles.ShareAsync(path, title);
        }
        else
            await ReportFiles.ShareAsync(path, title);
    }

    /// <summary>
    /// Returns inclusive bounds, with null meaning unbounded. ThisMonth ends the day before the
    /// first of next month. Last3Months runs from the day after the same date three months back
    /// through today. All gives (null, null), so no dates are sent, and Group can leave either side
    /// null.
    /// </summary>
    private static (DateTime? From, DateTime? To) Range(Period period, GroupDetailDto group,
                                                        DateTime from, DateTime to)
    {
        var today = DateTime.Today;
        var firstOfMonth = new DateTime(today.Year, today.Month, 1);
        return period switch
        {
            Period.Group      => (group.StartDate?.Date, group.EndDate?.Date),
            Period.ThisMonth  => (firstOfMonth, firstOfMonth.AddMonths(1).AddDays(-1)),
            Period.LastMonth  => (firstOfMonth.AddMonths(-1), firstOfMonth.AddDays(-1)),
            Period.Last3Months=> (today.AddMonths(-3).AddDays(1), today),
            Period.ThisYear   => (new DateTime(today.Year, 1, 1), new DateTime(today.Year, 12, 31)),
            Period.Custom     => (from.Date, to.Date),
            _                 => (null, null),          // All
        };
    }

    /// <summary>
    /// Places a styled label above the wrapped input and returns the stack, so callers can append
    /// more views such as the custom date grid.
    /// </summary>
    private static VerticalStackLayout Block(string label, View input) => new()
    {
        Spacing = 6,
        Children =
        {
            new Label { Text = label, FontFamily = "InterMedium", FontSize = 14,
                        TextColor = Brand.DeepTeal },
            AppDialogs.WrapInput(input),
        },
    };

    /// <summary>A checkbox with its label; tapping the label toggles the box.</summary>
    private static (View Row, CheckBox Box) CheckRow(string text, bool isChecked)
    {
        // The box is returned alongside the row so Query can read IsChecked when a button is
        // pressed.
        var box   = new CheckBox { IsChecked = isChecked, VerticalOptions = LayoutOptions.Center };
        var label = new Label { Text = text, FontSize = 14, VerticalOptions = LayoutOptions.Center,
                                TextColor = Brand.Charcoal };
        var tap   = new TapGestureRecognizer();
        // Tapping the label flips the box, so the label works as part of the checkbox.
        tap.Tapped += (_, _) => box.IsChecked = !box.IsChecked;
        label.GestureRecognizers.Add(tap);

        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.Add(box, 0, 0);
        row.Add(label, 1, 0);
        return (row, box);
    }
}
