/*
 * A user name, with the password held both as SecureBytes and as a string.
 */
using Shared.Cryptography;

namespace Shared.Client.Tokens;

public class Credentials
{
    public string Username { get; set; }
    public SecureBytes SecurePassword { get; set; }
    public string Password { get; set; }
}
