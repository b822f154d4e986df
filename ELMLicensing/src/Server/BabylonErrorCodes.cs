namespace ELM.Licensing.Server;

/// <summary>
/// Holds one error-code string, for an add-on that requires an account.
/// </summary>
public static class BabylonErrorCodes
{
    public const string AddOnRequiresAccount = "addon_requires_account";
}
