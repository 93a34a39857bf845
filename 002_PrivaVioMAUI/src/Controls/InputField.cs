/*
 * Wraps an Entry in a rounded box with an optional label above it, an optional icon glyph beside
 * it, and help and error lines beneath. Every bindable property is created through Prop with the
 * same change callback, so any change re-runs Refresh. Refresh copies the texts into the inner
 * labels, hides each label whose text is empty, and colours the border by whether an error shows.
 * The entry itself is fed by bindings to this control's own properties, with Text flowing both
 * ways so typing reaches whatever is bound to Text.
 */
using System.Windows.Input;
using Microsoft.Maui.Controls.Shapes;

namespace PrivaVio.MAUI.Controls;

/// <summary>
/// A labelled single-line entry with an optional leading icon, a help line under it and an error
/// line that shows while ErrorText is set.
/// </summary>
public class InputField : ContentView
{
    public static readonly BindableProperty LabelProperty = Prop(nameof(Label), typeof(string), string.Empty);
    /// <summary>
    /// Text alone defaults to two-way, so a page binding to it gets the user's typing back without
    /// setting a mode.
    /// </summary>
    public static readonly BindableProperty TextProperty = Prop(nameof(Text), typeof(string), string.Empty, BindingMode.TwoWay);
    public static readonly BindableProperty PlaceholderProperty = Prop(nameof(Placeholder), typeof(string), string.Empty);
    public static readonly BindableProperty IconProperty = Prop(nameof(Icon), typeof(string), string.Empty);
    /// <summary>
    /// The default of int.MaxValue leaves the length unlimited until a caller sets one.
    /// </summary>
    public static readonly BindableProperty MaxLengthProperty = Prop(nameof(MaxLength), typeof(int), int.MaxValue);
    public static readonly BindableProperty KeyboardProperty = Prop(nameof(Keyboard), typeof(Keyboard), Keyboard.Default);
    public static readonly BindableProperty HelpTextProperty = Prop(nameof(HelpText), typeof(string), string.Empty);
    public static readonly BindableProperty ErrorTextProperty = Prop(nameof(ErrorText), typeof(string), string.Empty);
    public static readonly BindableProperty IsPasswordProperty = Prop(nameof(IsPassword), typeof(bool), false);
    public static readonly BindableProperty ReturnCommandProperty = Prop(nameof(ReturnCommand), typeof(ICommand), null);

    static BindableProperty Prop(string name, Type type, object? value, BindingMode mode = BindingMode.OneWay) =>
        BindableProperty.Create(name, type, typeof(InputField), value, mode, propertyChanged: (b, _, _) => ((InputField)b).Refresh());

    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
    public string Icon { get => (string)GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public int MaxLength { get => (int)GetValue(MaxLengthProperty); set => SetValue(MaxLengthProperty, value); }
    public Keyboard Keyboard { get => (Keyboard)GetValue(KeyboardProperty); set => SetValue(KeyboardProperty, value); }
    public string HelpText { get => (string)GetValue(HelpTextProperty); set => SetValue(HelpTextProperty, value); }
    public string ErrorText { get => (string)GetValue(ErrorTextProperty); set => SetValue(ErrorTextProperty, value); }
    public bool IsPassword { get => (bool)GetValue(IsPasswordProperty); set => SetValue(IsPasswordProperty, value); }
    public ICommand? ReturnCommand { get => (ICommand?)GetValue(ReturnCommandProperty); set => SetValue(ReturnCommandProperty, value); }

    /// <summary>The inner entry, for callers that follow its events.</summary>
    public Entry Entry { get; }

    public string? Value => Text;

    /// <summary>
    /// The type is written out in full because inside this class the name Label means the Label
    /// property.
    /// </summary>
    readonly Microsoft.Maui.Controls.Label _label, _icon, _help, _error;
    readonly Border _box;

    public InputField()
    {
        Entry = new Entry { FontFamily = "InterRegular", FontSize = 15, TextColor = Brand.Charcoal, PlaceholderColor = Brand.TextSecondary, BackgroundColor = Colors.Transparent };
        // Bound with this control as source, so edits travel from the page through Text to the
        // entry and back again.
        Entry.SetBinding(Entry.TextProperty, new Binding(nameof(Text), BindingMode.TwoWay, source: this));
        // This binding and the four after it carry the control's properties one way into the
        // entry, so setting Placeholder, MaxLength, Keyboard, IsPassword or ReturnCommand later
        // still reaches it.
        Entry.SetBinding(Entry.PlaceholderProperty, new Binding(nameof(Placeholder), source: this));
        Entry.SetBinding(Entry.MaxLengthProperty, new Binding(nameof(MaxLength), source: this));
        Entry.SetBinding(Entry.KeyboardProperty, new Binding(nameof(Keyboard), source: this));
        Entry.SetBinding(Entry.IsPasswordProperty, new Binding(nameof(IsPassword), source: this));
        Entry.SetBinding(Entry.ReturnCommandProperty, new Binding(nameof(ReturnCommand), source: this));

        _label = new Microsoft.Maui.Controls.Label { FontFamily = "InterMedium", FontSize = 14, TextColor = Brand.DeepTeal };
        _icon = new Microsoft.Maui.Controls.Label { FontFamily = "Lucide", FontSize = 18, TextColor = Brand.TextSecondary, VerticalOptions = LayoutOptions.Center };
        _help = new Microsoft.Maui.Controls.Label { FontSize = 12, TextColor = Brand.TextSecondary };
        _error = new Microsoft.Maui.Controls.Label { FontSize = 12, TextColor = Brand.Danger };

        // The icon sits in an auto-sized first column and the entry fills the rest of the row.
        var row = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) } };
        row.Add(_icon, 0, 0);
        row.Add(Entry, 1, 0);
        _box = new Border
        {
            BackgroundColor = Brand.OffWhite,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(10, 0),
            MinimumHeightRequest = 44,
            Content = row
        };

        // The error line sits under the help line; both are hidden while they have no text.
        Content = new VerticalStackLayout { Spacing = 6, Children = { _label, _box, _help, _error } };
        Refresh();
    }

    /// <summary>Focuses the entry itself rather than the wrapper.</summary>
    public new bool Focus() => Entry.Focus();

    void Refresh()
    {
        // Called by property changes that can run before the constructor has built the parts.
        if (_box is null) return;
        _label.Text = Label;
        _label.IsVisible = !string.IsNullOrEmpty(Label);
        _icon.Text = Icon;
        _icon.IsVisible = !string.IsNullOrEmpty(Icon);
        _help.Text = HelpText;
        _help.IsVisible = !string.IsNullOrEmpty(HelpText);
        _error.Text = ErrorText;
        _error.IsVisible = !string.IsNullOrEmpty(ErrorText);
        // A fresh brush is set on each refresh, so the border switches to Danger as soon as
        // ErrorText is set and back to LightGrey when it is cleared.
        _box.Stroke = new SolidColorBrush(_error.IsVisible ? Brand.Danger : Brand.LightGrey);
    }
}
