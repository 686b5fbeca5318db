namespace Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// Codes carried by ErrorMessage.Code.
/// </summary>
public static class ErrorCode
{
    public const int None = 0;
}
