namespace ELM.Licensing.Tokens;

/// <summary>
/// Declares checking, reading, writing and deleting a single token string.
/// </summary>
public interface ITokenStore
{
    bool Exists { get; }

    string Read();

    void Write(string token);

    void Delete();
}
