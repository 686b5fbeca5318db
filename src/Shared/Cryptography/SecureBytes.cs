using System.Text;

namespace Shared.Cryptography;

/// <summary>
/// Secret bytes, such as a password, held in a copy of their own.
/// </summary>
public class SecureBytes
{
    private readonly byte[] _bytes;

    public SecureBytes(byte[] bytes)
    {
        _bytes = (byte[])bytes.Clone();
    }

    public SecureBytes Clone() => new(_bytes);

    /// <summary>
    /// The bytes as UTF-8 text, for where the secret must go out as text.
    /// </summary>
    public string ToPlainText() => Encoding.UTF8.GetString(_bytes);
}
