namespace DalmeBex.Models;

/// <summary>
/// A failure that carries a <see cref="MaskingMessage"/>. <see cref="MaskingMessage.Text"/> is
/// used as <see cref="Exception.Message"/>.
///
/// Implements <see cref="IMaskingError"/> so a handler can read the <see cref="Error"/> payload
/// off any masking failure (this, or <see cref="MaskingFormatException"/>) without enumerating
/// its concrete type.
/// </summary>
public sealed class MaskingException : InvalidOperationException, IMaskingError
{
    /// <summary>
    /// The message's Text becomes Exception.Message, so the two always agree.
    /// </summary>
    public MaskingException(MaskingMessage error, Exception? inner = null) : base(error.Text, inner)
        => Error = error;

    /// <summary>Create the exception and its message from a catalogue code in one step.</summary>
    public MaskingException(string code, string text, params object[] args)
        : this(MaskingMessage.Create(code, text, args)) { }

    public MaskingMessage Error { get; }
}

/// <summary>
/// A <see cref="FormatException"/> carrying a <see cref="MaskingMessage"/> — distinct from
/// <see cref="MaskingException"/> for callers that catch on the framework type.
///
/// Implements <see cref="IMaskingError"/> for the same reason <see cref="MaskingException"/> does.
/// </summary>
public sealed class MaskingFormatException : FormatException, IMaskingError
{
    /// <summary>
    /// Text is passed through as given and the arguments only fill Error.Arguments, so callers must
    /// pass text with values already substituted.
    /// </summary>
    public MaskingFormatException(string code, string text, params object[] args) : base(text)
        => Error = MaskingMessage.Create(code, text, args);

    public MaskingMessage Error { get; }
}
