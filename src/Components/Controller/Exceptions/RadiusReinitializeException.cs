using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The RADIUS challenge must be requested again (a new seed) instead of retrying the OTP.
/// </summary>
public class RadiusReinitializeException(HttpException inner, string message) : Exception(message, inner);
