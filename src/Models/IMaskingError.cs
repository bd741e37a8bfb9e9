namespace DalmeBex.Models;

/// <summary>Implemented by errors that carry a structured masking message.</summary>
public interface IMaskingError
{
    /// <summary>
    /// Lets callers read a structured message from any error type that carries one.
    /// </summary>
    MaskingMessage Error { get; }
}
