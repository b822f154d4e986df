using System.Reflection;

namespace ELM.Licensing.Integrity;

/// <summary>
/// Finds the protected runtime's *enforcement anchors*.
///
/// <para>
/// Enumerating by attribute rather than by a hand-maintained list keeps the code
/// canary honest: when someone makes a check load-bearing and tags it, it is covered
/// automatically, with no list to forget to update.
/// </para>
///
/// <para>
/// This only makes <i>coverage</i> extensible. A *new* way of refusing has to be
/// marked by the code that introduces it.
/// </para>
/// </summary>
internal static class AnchorScan
{
    /// <summary>
    /// DeclaredOnly reports each member once, under the type that declares it. A member inherited
    /// from a base type is found only when that base type is passed in as well.
    /// </summary>
    private const BindingFlags All =
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
        BindingFlags.Static | BindingFlags.DeclaredOnly;

    /// <summary>Every tagged member of the given types, including accessors of tagged properties.</summary>
    public static IReadOnlyList<MethodBase> Collect(params Type[] types)
    {
        List<MethodBase> found = new List<MethodBase>();

        foreach (Type type in types)
        {
            foreach (MethodInfo method in type.GetMethods(All))
            {
                if (IsAnchor(method))
                    found.Add(method);
            }

            foreach (ConstructorInfo ctor in type.GetConstructors(All))
            {
                if (IsAnchor(ctor))
                    found.Add(ctor);
            }

            foreach (PropertyInfo property in type.GetProperties(All))
            {
                if (!IsAnchor(property))
                    continue;

                // Only one accessor per tagged property is collected: the getter, or the setter
                // when there is no getter. Passing true includes non-public accessors.
                MethodInfo? accessor = property.GetGetMethod(true) ?? property.GetSetMethod(true);

                if (accessor != null)
                    found.Add(accessor);
            }
        }

        return found;
    }

    /// <summary>
    /// inherit: false agrees with the attribute's Inherited = false, so an override counts as an
    /// anchor only when it is tagged itself.
    /// </summary>
    private static bool IsAnchor(MemberInfo member) =>
        member.IsDefined(typeof(EnforcementAnchorAttribute), inherit: false);
}
