using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Controller;

public static class ControllerCertificate
{
    /// <summary>
    /// The secure-storage name of the VPN client certificate of one user at one controller. It is
    /// used both to store and to remove, so it depends only on its arguments.
    /// </summary>
    public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
    {
        return $"{controllerUrl.Url.Host}/{distinguishedName}";
    }
}
