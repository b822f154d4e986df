/*
 * Keeps one licence token in a plain text file and trims it on write and on read. Write rejects a
 * blank token, creates the parent folder and lets file errors throw, while Read and Delete swallow
 * them.
 */
using System;
using System.IO;
using ELM.Model;

namespace ELM.Licensing.Tokens;

/// <summary>
/// Stores the licence token as plain text, by default at
/// {dataDirectory}\License\token.txt.
/// </summary>
public sealed class FileTokenStore : ITokenStore
{
    private readonly string m_filePath;

    public FileTokenStore(string? filePath = null)
    {
        m_filePath = filePath ?? Path.Combine(SystemInfo.getDataDirectory(), "License", "token.txt");
    }

    public bool Exists => File.Exists(m_filePath);

    public string? Read()
    {
        // A missing file and a failed read both return null, so callers cannot tell them apart.
        try { return File.Exists(m_filePath) ? File.ReadAllText(m_filePath).Trim() : null; }
        catch { return null; }
    }

    public void Write(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) throw new ArgumentException("Token must not be empty.", nameof(token));

        string? dir = Path.GetDirectoryName(m_filePath);
        // A bare file name has no directory part, so there is nothing to create.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        File.WriteAllText(m_filePath, token.Trim());
    }

    public void Delete()
    {
        try { if (File.Exists(m_filePath)) File.Delete(m_filePath); }
        catch { }
    }
}
