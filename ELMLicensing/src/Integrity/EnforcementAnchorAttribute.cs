namespace ELM.Licensing.Integrity;

/// <summary>
/// Marks a method, constructor or property whose result *withholds a licence*: the
/// refusal side of it, not the verification side.
///
/// <para>
/// The code canary hashes the members carrying this attribute (see
/// <see cref="AnchorScan"/>), so marking every denial branch as it is written gives the
/// canary coverage that grows with the code instead of a list nobody remembers to extend.
/// </para>
/// </summary>
[AttributeUsage(
    AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property,
    AllowMultiple = false,
    Inherited = false)]
internal sealed class EnforcementAnchorAttribute : Attribute
{
}
