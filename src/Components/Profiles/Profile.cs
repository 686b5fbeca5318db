using System.Text.RegularExpressions;
using System.Web;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A controller to sign in to, with the identity provider to use and the fingerprint of its CA.
/// The URL form that adds it is in the README.
/// </summary>
public class Profile
{
    public string Name { get; set; }

    public string ExtractedId { get; set; }

    public ControllerUrl ControllerUrl { get; set; }

    public IdentityProvider IdentityProvider { get; set; }

    public string CaFingerprint { get; set; }

    /// <summary>
    /// Null when the profile belongs to no failover group.
    /// </summary>
    public ProfileGrouping? Grouping { get; set; }

    public string ToLogString() => $"profile '{Name}' ({ExtractedId})";

    /// <summary>
    /// Throws ErrorMessageException, naming what is wrong, when the URL is not a profile URL.
    /// </summary>
    public static Profile FromUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host.Length == 0)
        {
            throw Invalid("It is not an https address.");
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        string ca = Required("ca").ToLowerInvariant();
        if (!Regex.IsMatch(ca, "^[0-9a-f]{64}$"))
        {
            throw Invalid("Its 'ca' is not a SHA-256 fingerprint.");
        }

        string idp = Required("idp");
        string name = Required("name");
        string? group = query["group"];
        string? weight = query["weight"];
        uint parsedWeight = 0;
        if (weight != null && (group == null || !uint.TryParse(weight, out parsedWeight)))
        {
            throw Invalid("Its 'weight' needs a 'group' and is a whole number.");
        }

        return new Profile
        {
            Name = name,
            ExtractedId = $"{uri.Host}:{uri.Port}/{idp}/{name}",
            ControllerUrl = new ControllerUrl(new Uri($"https://{uri.Authority}/")),
            IdentityProvider = new IdentityProvider(idp),
            CaFingerprint = ca,
            Grouping = group == null ? null : new ProfileGrouping { Name = group, Weight = weight == null ? null : parsedWeight }
        };

        string Required(string field) =>
            string.IsNullOrWhiteSpace(query[field]) ? throw Invalid($"Its '{field}' is missing.") : query[field];
    }

    public string ToUrl()
    {
        string url = $"{ControllerUrl.Url.GetLeftPart(UriPartial.Authority)}/?ca={CaFingerprint}" +
                     $"&idp={Uri.EscapeDataString(IdentityProvider.Name)}&name={Uri.EscapeDataString(Name)}";
        if (Grouping != null)
        {
            url += $"&group={Uri.EscapeDataString(Grouping.Name)}" + (Grouping.Weight == null ? "" : $"&weight={Grouping.Weight}");
        }

        return url;
    }

    private static ErrorMessageException Invalid(string reason) => new($"{DisplayMessages.InvalidProfileUrl} {reason}");
}
