using System.Runtime.CompilerServices;

// The tests reach the program's internal classes (capacity search, what's-new marker) directly.
[assembly: InternalsVisibleTo("ELM.Tests")]
