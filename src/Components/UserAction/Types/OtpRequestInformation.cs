namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// An OTP remedy sent to the controller, with the user's answer in Otp.
/// </summary>
public class OtpRequestInformation
{
    public RemedyProperties RemedyProperties { get; set; }

    public string? Otp { get; set; }

    /// <summary>
    /// The RADIUS state to send back; null or empty for a plain OTP.
    /// </summary>
    public string? State { get; set; }

    /// <summary>
    /// Send the user's password (or "push") instead of a code.
    /// </summary>
    public bool SendPassword { get; set; }

    public bool Push { get; set; }

    public bool FIDO2 { get; set; }

    public int Timeout { get; set; }

    public override string ToString() =>
        $"RemedyProperties: {RemedyProperties}, State: {State}, SendPassword: {SendPassword}, Push: {Push}, FIDO2: {FIDO2}, Timeout: {Timeout}";
}
