namespace Contador.Engine.Updates;

/// <summary>
/// Outcome of a release check.
/// </summary>
public enum ReleaseCheckState
{
    /// <summary>
    /// Zero value, so an unset state reads as Current.
    /// </summary>
    Current,
    Available,
    Unavailable,
}
