namespace ELM.Model
{
    /// <summary>
    /// Node and attribute names of a stage in the project file. The names the older version
    /// already wrote (name, id, merge, live values, zones, fixtures) are kept so its projects still
    /// load; the background names are the ones Stage.save writes beside them.
    /// </summary>
    internal static class Tag
    {
        public const string STAGE_NAME = "name";
        public const string STAGE_ID = "id";
        public const string STAGE_MERGE_MODE = "merge";
        public const string STAGE_ISHIDDEN = "isHidden";
        public const string STAGE_ISLOCKED = "isLocked";

        public const string STAGE_COLORFILTER = "color";
        public const string STAGE_OPACITY = "intensity";
        public const string STAGE_CROSSFADEMS = "crossfadeMs";
        public const string STAGE_FADEPOSITION = "fadePosition";
        public const string STAGE_MIXEFFECT = "mixEffect";
        public const string STAGE_MIXEFFECTPOSITIONTRANFORM = "mixEffectPositionTransform";
        public const string STAGE_SPEED = "speed";
        public const string STAGE_MEDIAZONE1 = "zone1";
        public const string STAGE_MEDIAZONE2 = "zone2";
        public const string STAGE_MEDIAZONEID = "media";

        public const string STAGE_TESTINGCOLOR = "color";
        public const string STAGE_TESTINGCOLORMODE = "colorMode";
        public const string STAGE_TESTINGONLYSELECTEDSTRIPS = "onlySelectedStrips";
        public const string STAGE_TESTINGRECT = "rect";
        public const string STAGE_TESTINGRECTMODE = "rectMode";

        /// <summary>The older attribute on the stage node itself.</summary>
        public const string STAGE_BG = "backgroundPath";
        public const string STAGE_BG_PATH = "path";
        public const string STAGE_BG_X = "offsetX";
        public const string STAGE_BG_Y = "offsetY";
        public const string STAGE_BG_XSCALE = "scaleX";
        public const string STAGE_BG_YSCALE = "scaleY";
        public const string STAGE_BG_FLIPX = "flipX";
        public const string STAGE_BG_FLIPY = "flipY";
        public const string STAGE_BG_ROTATION = "rotation";
        public const string STAGE_BG_OPACITY = "opacity";

        public const string STAGE_FIXTURES = "fixtures";
        public const string STAGE_FIXTURES_STRIP = "fixture";
    }
}
