namespace Fader;

/// <summary>The product's name as the windows show it, kept in one place.</summary>
public static class Branding
{
    public const string Name = "Fader";
}
