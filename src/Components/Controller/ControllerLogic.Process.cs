using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Controller;

public partial class ControllerLogic
{
    /// <summary>
    /// Only the first steps after sign-in so far: initialize the API when it is not, and fetch a
    /// VPN certificate when there is none or one is forced. Keeping the tokens fresh is not
    /// written yet.
    /// </summary>
    private Task InternalProcessAsync(Time currentTime)
    {
        // A fallback session hands over to its group's primary when the user accepted that.
        if (OnRefreshSelectedProfile?.Invoke() == true)
        {
            return Task.CompletedTask;
        }

        if (ShouldInitialize())
        {
            _controllerApi.Initialize(_controllerUrl, _certificateProvider.CaCertificate);
        }

        if (ShouldUpdateVpnCertificate())
        {
            _controllerApi.UpdateVpnCertificate();
        }

        return Task.CompletedTask;
    }
}
