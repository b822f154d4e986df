// Namespaces the files assume without naming them.
global using System.Globalization;
global using System.Windows.Data;
