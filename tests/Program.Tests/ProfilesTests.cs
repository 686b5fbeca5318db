using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Exceptions;
using Xunit;

namespace Program.Tests;

public class ProfilesTests
{
    private const string Ca = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    [Theory]
    [InlineData("https://127.0.0.1:9443/?ca=" + Ca + "&idp=local&name=Office", "127.0.0.1:9443/local/Office", null, null)]
    [InlineData("https://127.0.0.1/?ca=" + Ca + "&idp=my%20idp&name=Two+words&group=eu&weight=0", "127.0.0.1:443/my idp/Two words", "eu", 0u)]
    [InlineData("https://127.0.0.1:9443/?name=Office&idp=local&ca=" + "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF" + "&group=eu",
        "127.0.0.1:9443/local/Office", "eu", null)]
    public void ProfileUrlGivesTheProfile(string url, string id, string group, uint? weight)
    {
        Profile profile = Profile.FromUrl(url);

        Assert.Equal(id, profile.ExtractedId);
        Assert.Equal(Ca, profile.CaFingerprint);
        Assert.Equal(id.Split('/')[1], profile.IdentityProvider.Name);
        Assert.Equal(id.Split('/')[2], profile.Name);
        Assert.Equal(id.Split('/')[0], $"{profile.ControllerUrl.Url.Host}:{profile.ControllerUrl.Url.Port}");
        Assert.Equal("/", profile.ControllerUrl.Url.PathAndQuery);
        Assert.Equal(group, profile.Grouping?.Name);
        Assert.Equal(weight, profile.Grouping?.Weight);
        // Stored profiles are kept as their URLs.
        Assert.Equal(profile.ToUrl(), Profile.FromUrl(profile.ToUrl()).ToUrl());
        Assert.Equal(id, Profile.FromUrl(profile.ToUrl()).ExtractedId);
    }

    [Theory]
    [InlineData("https://127.0.0.1:9443/?idp=local&name=Office", "'ca' is missing")]
    [InlineData("https://127.0.0.1:9443/?ca=" + Ca + "&name=Office", "'idp' is missing")]
    [InlineData("https://127.0.0.1:9443/?ca=" + Ca + "&idp=local&name=", "'name' is missing")]
    [InlineData("https://127.0.0.1:9443/?ca=12ab&idp=local&name=Office", "'ca' is not")]
    [InlineData("https://127.0.0.1:9443/?ca=" + Ca + "&idp=local&name=Office&group=eu&weight=high", "'weight'")]
    [InlineData("http://127.0.0.1:9443/?ca=" + Ca + "&idp=local&name=Office", "https")]
    [InlineData("%%garbled://", "https")]
    public void BadProfileUrlIsRefusedWithTheReason(string url, string reason)
    {
        var exception = Assert.Throws<ErrorMessageException>(() => Profile.FromUrl(url));

        Assert.StartsWith("The profile URL is not valid", exception.Message);
        Assert.Contains(reason, exception.Message);
    }
}
