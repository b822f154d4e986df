namespace ELM.Licensing.Wire.V2;

/// <summary>Field names of the JSON body the server sends with a refusal.</summary>
public static class ErrorBody
{
    public const string Error = "error";
    public const string Message = "message";
}

/// <summary>Messages the server sends that the client tells apart.</summary>
public static class ErrorMessages
{
    /// <summary>An add-on voucher with no account product to attach to.</summary>
    public const string ProductKeyNotFound = "product key not found";
}
