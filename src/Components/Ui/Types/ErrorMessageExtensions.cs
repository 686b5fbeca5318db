namespace Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// Provides extension methods for working with the <see cref="ErrorMessage"/> class.
/// </summary>
public static class ErrorMessageExtensions
{
    /// <summary>
    /// Determines whether the <see cref="ErrorMessage"/> contains a non-empty error message.
    /// </summary>
    /// <param name="errorMessage">The <see cref="ErrorMessage"/> to check.</param>
    /// <returns><c>true</c> if the <see cref="ErrorMessage"/> is not <c>null</c> and contains a non-empty error message; otherwise, <c>false</c>.</returns>
    public static bool HasError(this ErrorMessage? errorMessage)
    {
        // Whitespace-only text still counts as an error, because only null and empty are rejected.
        return !string.IsNullOrEmpty(errorMessage?.Message);
    }
}
