/// <summary>
/// Accessor of the obfuscator's string table for MainWindow. The table's data is not in the tree:
/// each method decodes nothing and returns its own name as text.
/// </summary>
internal static class C51
{
    /// <summary>
    /// nameof is resolved at compile time, so each method returns a constant string literal with no
    /// lookup or allocation, the same interned instance on every call; d0() returns "d0".
    /// </summary>
    public static string d0() => nameof(d0);
    public static string d1() => nameof(d1);
    public static string d2() => nameof(d2);
    public static string d3() => nameof(d3);
    public static string d4() => nameof(d4);
    public static string d5() => nameof(d5);
    public static string d6() => nameof(d6);
    public static string d7() => nameof(d7);
    public static string d8() => nameof(d8);
    public static string d9() => nameof(d9);
    public static string d10() => nameof(d10);
    public static string d11() => nameof(d11);
    public static string d12() => nameof(d12);
    public static string d13() => nameof(d13);
    public static string d14() => nameof(d14);
    public static string d15() => nameof(d15);
    public static string d16() => nameof(d16);
    public static string d17() => nameof(d17);
    /// <summary>
    /// The text follows the method's identifier, so renaming one, say d17 to x17, changes what its
    /// callers receive while every call site still compiles.
    /// </summary>
    public static string d18() => nameof(d18);
    public static string d19() => nameof(d19);
    public static string d20() => nameof(d20);
    public static string d21() => nameof(d21);
    public static string d22() => nameof(d22);
    public static string d23() => nameof(d23);
    public static string d24() => nameof(d24);
    public static string d25() => nameof(d25);
    public static string d26() => nameof(d26);
    public static string d27() => nameof(d27);
    public static string d28() => nameof(d28);
    public static string d29() => nameof(d29);
    public static string d30() => nameof(d30);
    public static string d31() => nameof(d31);
    public static string d32() => nameof(d32);
    public static string d33() => nameof(d33);
    public static string d34() => nameof(d34);
    public static string d36() => nameof(d36);
    public static string d37() => nameof(d37);
    public static string d38() => nameof(d38);
    /// <summary>
    /// The length of the text is the identifier's length: two characters for d0 to d9, three for
    /// d10 onward.
    /// </summary>
    public static string d39() => nameof(d39);
    public static string d40() => nameof(d40);
    public static string d41() => nameof(d41);
    public static string d42() => nameof(d42);
    public static string d43() => nameof(d43);
    public static string d44() => nameof(d44);
    public static string d45() => nameof(d45);
    public static string d46() => nameof(d46);
    public static string d47() => nameof(d47);
    public static string d48() => nameof(d48);
    public static string d49() => nameof(d49);
    public static string d50() => nameof(d50);
    public static string d51() => nameof(d51);
    public static string d52() => nameof(d52);
    public static string d53() => nameof(d53);
    public static string d55() => nameof(d55);
    public static string d56() => nameof(d56);
    public static string d57() => nameof(d57);
    public static string d58() => nameof(d58);
    public static string d59() => nameof(d59);
    public static string d60() => nameof(d60);
    public static string d61() => nameof(d61);
    public static string d62() => nameof(d62);
    public static string d63() => nameof(d63);
    public static string d64() => nameof(d64);
    /// <summary>
    /// No method takes arguments or reads state, so a result never depends on call order or thread;
    /// d65() returns "d65".
    /// </summary>
    public static string d65() => nameof(d65);
}
