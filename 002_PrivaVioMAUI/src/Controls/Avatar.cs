/*
 * Draws a person as a circle whose diameter follows Size, holding either the photo from Source or
 * the upper-case initials of DisplayName. Each of the three bindable properties is registered
 * through Prop with the same change callback, so setting any of them re-runs Refresh. Refresh
 * resizes the circle, scales the font, switches which child is visible and sets the accessibility
 * description.
 */
using Microsoft.Maui.Controls.Shapes;

namespace PrivaVio.MAUI.Controls;

/// <summary>A round picture of a person: their photo when there is one, else the initials of their name.</summary>
public class Avatar : ContentView
{
    public static readonly BindableProperty DisplayNameProperty = Prop(nameof(DisplayName), typeof(string), string.Empty);
    public static readonly BindableProperty SourceProperty = Prop(nameof(Source), typeof(ImageSource), null);
    public static readonly BindableProperty SizeProperty = Prop(nameof(Size), typeof(double), 40.0);

    static BindableProperty Prop(string name, Type type, object? value) =>
        BindableProperty.Create(name, type, typeof(Avatar), value, propertyChanged: (b, _, _) => ((Avatar)b).Refresh());

    public string DisplayName { get => (string)GetValue(DisplayNameProperty); set => SetValue(DisplayNameProperty, value); }
    public ImageSource? Source { get => (ImageSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public double Size { get => (double)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }

    readonly Border _circle;
    readonly Label _initials;
    readonly Image _image;

    public Avatar()
    {
        _initials = new Label
        {
            FontFamily = "InterSemiBold",
            TextColor = Brand.DeepTeal,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        _image = new Image { Aspect = Aspect.AspectFill };
        _circle = new Border
        {
            BackgroundColor = Brand.TealTint,
            StrokeThickness = 0,
            StrokeShape = new Ellipse(),
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            Content = new Grid { Children = { _initials, _image } }
        };
        Content = _circle;
        Refresh();
    }

    void Refresh()
    {
        // Returns early while the circle is not yet built; the constructor itself calls Refresh
        // once every part exists.
        if (_circle is null) return;
        _circle.WidthRequest = _circle.HeightRequest = Size;
        // The initials scale with the circle: the default Size of 40 gives a 16-point font.
        _initials.FontSize = Size * 0.4;
        _image.Source = Source;
        _image.IsVisible = Source != null;
        _initials.IsVisible = Source == null;
        // First letters of the first and last word: "Anna Maria Berg" gives "AB".
        var words = (DisplayName ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Split drops empty entries, so every word has at least one character and [..1] cannot
        // fail; a single word "anna" gives "A".
        _initials.Text = words.Length == 0 ? string.Empty
            : words.Length == 1 ? words[0][..1].ToUpperInvariant()
            : (words[0][..1] + words[^1][..1]).ToUpperInvariant();
        // Screen readers get the full name, not the initials.
        SemanticProperties.SetDescription(this, DisplayName);
    }
}
