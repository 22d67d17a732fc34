/*
 * Carries JSON text with its signature and issuer, all starting empty.
 */
namespace Weldero.Networking;

public sealed class SignedFate
{
    public string Json { get; set; } = "";
    public string Signature { get; set; } = "";
    public string Issuer { get; set; } = "";
}
