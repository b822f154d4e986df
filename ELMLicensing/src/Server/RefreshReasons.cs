namespace ELM.Licensing.Server;

/// <summary>Reasons the server gives in a refresh answer's error field.</summary>
public static class RefreshReasons
{
    public const string Revoked = "revoked";
}
