namespace WeaverCrestMod;

/// <summary>
/// The kinds of assist in the All Out scene. AllOutAssistSpec keeps the kind as a number, and each
/// kind draws in its own band of 60 sorting orders above 30080.
/// </summary>
internal static class FinalAssistArchetype
{
    internal const int Shakra = 0;
    internal const int Garmond = 1;
    internal const int SecondSentinel = 2;
}
