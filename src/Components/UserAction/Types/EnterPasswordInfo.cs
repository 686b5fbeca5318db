using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// The answer to a password remedy: a password, a SAML or OIDC token, or data signed with a
/// certificate.
/// </summary>
public class EnterPasswordInfo
{
    public RemedyProperties RemedyProperties { get; set; }

    public string? Password { get; set; }

    public string? SamlToken { get; set; }

    public string? IdToken { get; set; }

    public SignedData? SignedData { get; set; }

    /// <summary>
    /// Secrets show only whether they are set.
    /// </summary>
    public override string ToString() =>
        $"RemedyProperties: {RemedyProperties}, Password: {(Password is null ? null : "***")}, SamlToken: {(SamlToken is null ? null : "***")}, IdToken: {(IdToken is null ? null : "***")}, SignedData: {(SignedData is null ? null : "***")}";
}
