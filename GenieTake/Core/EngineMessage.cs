namespace GenieTake.Core;

/// <summary>One line the rendering engine writes to stdout, on its way to the host.</summary>
/// <param name="Kind">Which protocol line this is.</param>
/// <param name="Text">The line without its trailing newline; decode against <paramref name="Kind"/>.</param>
public readonly record struct EngineMessage(EngineMessageKind Kind, string Text)
{
    /// <inheritdoc/>
    public override string ToString() => Text;
}
