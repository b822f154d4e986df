namespace ELM.Model.Diagnostics.Analytics
{
    /// <summary>
    /// Only short keys with plain values (text, number, flag) leave the machine.
    /// </summary>
    public static class AnalyticsPropertyFilter
    {
        public static bool IsAllowed(string key, object? value, TelemetryCaps caps)
        {
            if (string.IsNullOrEmpty(key) || key.Length > caps.MaxPropertyKeyLength) return false;
            return value switch
            {
                null => true,
                string s => s.Length <= caps.MaxPropertyStringLength,
                bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal => true,
                _ => false,
            };
        }
    }
}
