namespace Plumber.Owner.Android;

public static class MauiProgram
{
    /// <summary>
    /// The font file MaterialIcons-Regular.ttf (the icons UI.Icon names) goes in the Android host's
    /// Resources/Fonts; it is art and not shipped in this tree.
    /// </summary>
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts => fonts.AddFont("MaterialIcons-Regular.ttf", "MaterialIcons"));
        return builder.Build();
    }
}
