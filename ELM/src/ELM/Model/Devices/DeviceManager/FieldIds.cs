namespace ELM.Model.Devices.DeviceManager
{
    /// <summary>
    /// Ids of the profile fields the plan rules read; they are the ids PlanBuilder writes, held in the
    /// string table.
    /// </summary>
    public static class FieldIds
    {
        public static readonly string IpDhcp = awe.jlw(8130);
        public static readonly string IpAddress = awe.jlw(8116);
        public static readonly string SubnetMask = awe.jlw(8213);
        public static readonly string Gateway = awe.jlw(8219);
        public static readonly string CblUniverseStart = awe.jlw(8144);
        public static readonly string CblUniverseCount = awe.jlw(8230);
        public static readonly string CblProtocol = awe.jlw(555815);
        public static readonly string CblStartCode = "cbl_start_code";
    }
}
