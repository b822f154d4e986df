/*
 * Estimates a dominant colour for the whole HSI frame and for each cell of a fixed 3×3 grid, and
 * re-runs whenever the BitmapHSIConverter it subscribes to raises DataChange. For each area,
 * evaluate builds a weighted hue histogram in shared scratch arrays. Achromatic pixels go to an
 * extra white bucket at index 360, and the others are spread over nearby hues and weighted by
 * brightness, saturation and the hue's perceived luminance. The winning bucket replaces the area's
 * previous hue only when it is clearly ahead. The area's HSL object, read through OverallColor and
 * getRegionColor, is updated in place with that bucket's average saturation and intensity. Grid
 * bounds come from the source size on the first evaluate only.
 */
namespace ELM.Model.Media;

using System;
using System.Collections.Generic;
using System.Windows;

using ELM.Model.Output;

using static ELM.Model.Constants;

public class BitmapColorAnalyser : IDisposable
{
    /// <summary>
    /// Index of the extra achromatic bucket just past the real hues 0..359, which is why the
    /// histogram arrays hold 361 entries.
    /// </summary>
    private const int WHITE_HUE_INDEX = 360;
    private const int HUE_INC = 50;
    /// <summary>
    /// Score unit for a white-bucket pixel, also reused as the weight for hue neighbours four steps
    /// away.
    /// </summary>
    private const int WHITE_HUE_INC = 10;

    /// <summary>
    /// Bounds are inclusive pixel coordinates. color persists across evaluations and serves both as
    /// the previous value for hysteresis and as the published result.
    /// </summary>
    private class RegionAnalysis
    {
        public int x1;
        public int x2;
        public int y1;
        public int y2;
        public HSL color = new ();
    }

    private int m_nbX;

    private int m_nbY;

    private BitmapHSIConverter m_source;

    private bool m_isInitialized = false;

    private HSL m_overallColor = new ();

    private List<RegionAnalysis> m_regionsAnalysis = new ();

    private int[] m_hueCount = new int[WHITE_HUE_INDEX + 1];       // 361 white hue

    /// <summary>
    /// Counts contributions rather than distinct pixels, since one pixel can feed up to nine
    /// buckets; it is the divisor for the saturation and intensity averages.
    /// </summary>
    private int[] m_hueNbPixels = new int[WHITE_HUE_INDEX + 1];    // 361 white hue

    /// <summary>
    /// Filled once in the constructor for hues 0..359; the white bucket has no weight.
    /// </summary>
    private double[] m_hueWeight = new double[360];

    private float[] m_saturationForHues = new float[WHITE_HUE_INDEX + 1];

    private float[] m_intensityForHues = new float[WHITE_HUE_INDEX + 1];

    private Rect m_region = new Rect(0, 0, 0, 0);

    public BitmapColorAnalyser(BitmapHSIConverter source)
    {
        m_source = source;
        source.DataChange += new BitmapHSIConverter.DataChangeHandler(source_DataChange);
        // Nine regions, indexed row * 3 + column as computed in updateRegionAnalysis.
        for (var i = 0; i < 3 * 3; i++)
        {
            m_regionsAnalysis.Add(new RegionAnalysis());
        }
        for (var i = 0; i < WHITE_HUE_INDEX; i++)
        {
            m_hueWeight[i] = computeHueWeight(i);
        }
    }

    private void source_DataChange(BitmapHSIConverter source)
    {
        evaluate();
    }

    private void updateParams()
    {
        m_region = new Rect(0, 0, m_source.Width, m_source.Height);

        m_nbX = m_source.Width;
        m_nbY = m_source.Height;

        for (var i = 0; i < 3; i++)
        {
            for (var j = 0; j < 3; j++)
            {
                updateRegionAnalysis(i, j);
            }
        }

        // Set only here, so sizes and grid bounds are computed on the first evaluate and reused
        // afterwards.
        m_isInitialized = true;
    }

    private void updateRegionAnalysis(int i, int j)
    {
        var index = j * 3 + i;
        double width = m_nbX / 3.0;
        double height = m_nbY / 3.0;
        // Example with a width of 640 (cell width 213.33): column 0 spans 0..213, column 1 spans
        // 214..427, and column 2 spans 427..640, clamped to 639. Adjacent cells can therefore
        // share a boundary column.
        var x1i = (int)(Math.Ceiling(i * width));
        var x2i = (int)(x1i + width);
        if (x2i >= m_nbX)
        {
            x2i = m_nbX - 1;
        }
        var y1i = (int)(Math.Ceiling(j * height));
        var y2i = (int)(y1i + height);
        if (y2i >= m_nbY)
        {
            y2i = m_nbY - 1;
        }
        m_regionsAnalysis[index].x1 = x1i;
        m_regionsAnalysis[index].y1 = y1i;
        m_regionsAnalysis[index].x2 = x2i;
        m_regionsAnalysis[index].y2 = y2i;
    }

    public HSL OverallColor
    {
        get { return m_overallColor; }
    }

    public HSL getRegionColor(int index)
    {
        return m_regionsAnalysis[index].color;
    }

    public void evaluate()
    {
        if (!m_isInitialized)
        {
            updateParams();
        }
        // The whole frame is analysed first, then each grid cell, each into its own persistent
        // HSL.
        analyse(0, 0, m_nbX - 1, m_nbY - 1, m_overallColor);
        foreach (var region in m_regionsAnalysis)
        {
            analyse(region.x1, region.y1,
                    region.x2, region.y2,
                    region.color);
        }
    }

    public void Dispose()
    {
        if (m_source != null)
        {
            m_source.DataChange -= new BitmapHSIConverter.DataChangeHandler(source_DataChange);
        }
    }

    private void analyse(int x1, int y1,
                         int x2, int y2,
                         HSL color)
    {
        int hue;
        double bAvg = 0;
        var bNb = 0;
        var maxHueCount = 0;
        var maxHue = 0;

        // The scratch arrays are shared by every area, so each call first clears all 361 buckets,
        // white included.
        for (var i = 0; i < m_hueCount.Length; i++)
        {
            m_hueCount[i] = 0;
            m_hueNbPixels[i] = 0;
            m_saturationForHues[i] = 0;
            m_intensityForHues[i] = 0;
        }

        var hues = m_source.Hues;
        var intenss = m_source.Saturations;
        var saturss = m_source.Intensities;

        var nbPixels = 0;

        for (var j = y1; j <= y2; ++j)
        {
            // Row j is read from buffer row m_nbY-1-j, so with 480 rows j = 0 reads row 479. index
            // then advances one element per column.
            var index = (m_nbY - j - 1) * m_nbX + x1;
            for (var i = x1; i <= x2; ++i)
            {
                // float.MinValue marks a pixel with no defined hue, which counts as hue 0 unless
                // the thresholds below send it to white. Rounding can give 360 (for example
                // 359.6), which incHueCount ignores, so only 356..359 receive that pixel.
                if (hues[index] != float.MinValue)
                {
                    hue = (int)(hues[index] + 0.5);
                }
                else
                {
                    hue = 0;
                }

                // intens is read from the Intensities array and saturs from Saturations, through
                // the crosswise local names above.
                var intens = saturss[index];
                var saturs = intenss[index];
                // Dark, very bright or nearly grey pixels all vote for the single achromatic
                // bucket instead of a hue.
                if (intens < 0.15 ||
                       intens > 0.9 ||
                       saturs < 0.1)
                {
                    hue = WHITE_HUE_INDEX;
                    incWhiteHueCount(m_hueCount, intens, ref maxHueCount, ref maxHue);
                }
                else
                {
                    // count neigborhood

                    incHueCount(hue, m_hueCount, HUE_INC,
                                intens, saturs,
                                ref maxHueCount, ref maxHue);
                    // Together with the centre call above, this spreads the pixel over
                    // hue-4..hue+4 with weights 10, 12, 16, 25, 50, 25, 16, 12, 10. Neighbours
                    // outside 0..359 are dropped rather than wrapped, so hue 2 feeds only 0..6.
                    incHueCount(hue - 4, m_hueCount, WHITE_HUE_INC,
                                intens, saturs,
                                ref maxHueCount, ref maxHue);
                    incHueCount(hue - 3, m_hueCount, 12,
                                intens, saturs,
                                ref maxHueCount, ref maxHue);
                    incHueCount(hue - 2, m_hueCount, 16,
                                intens, saturs,
                                ref maxHueCount, ref maxHue);
                    incHueCount(hue - 1, m_hueCount, 25,
                                intens, saturs,
                                ref maxHueCount, ref maxHue);
                    incHueCount(hue + 1, m_hueCount, 25,
                                intens, saturs,
                                ref maxHueCount, ref maxHue);
                    incHueCount(hue + 2, m_hueCount, 16,
                                intens, saturs,
                                ref maxHueCount, ref maxHue);
                    incHueCount(hue + 3, m_hueCount, 12,
                                intens, saturs,
                                ref maxHueCount, ref maxHue);
                    incHueCount(hue + 4, m_hueCount, WHITE_HUE_INC,
                                intens, saturs,
                                ref maxHueCount, ref maxHue);
                }

                bAvg += intens;
                nbPixels += 1;
                index++;
            }
        }

        bAvg /= nbPixels;

        // A previous saturation of 0 means the area last settled on white, because white averages
        // never receive saturation. In that case the white bucket is the one to beat.
        var prevHueValue = color.Saturation != 0 ? (int)color.Hue : WHITE_HUE_INDEX;
        var currentHue = prevHueValue;

        var currentHueValue = m_hueCount[currentHue];
        var deltaHue = Math.Abs(maxHue - prevHueValue);
        if (deltaHue > 180)
        {
            deltaHue = 360 - deltaHue;
        }
        var factor = 0.5;
        if (maxHue == WHITE_HUE_INDEX)
        {
            factor = 0.7;
        }

        // Hysteresis example: if the previous hue scores 100 this frame, a hue bucket must exceed
        // 200 (×0.5) and white must exceed about 143 (×0.7) to take over.
        if (m_hueCount[maxHue] * factor > currentHueValue)
        {
            currentHue = maxHue;
            // A white winner leaves Hue as it was; only luminance and saturation change below.
            if (maxHue != WHITE_HUE_INDEX)
            {
                color.Hue = currentHue;
            }
        }

        // If the chosen bucket got no votes this frame, the colour stays as it was.
        if (m_hueCount[currentHue] > 0)
        {
            // Averages over every contribution to the bucket. For white the saturation sum stays
            // 0, which produces saturation 0.
            color.Luminance = m_intensityForHues[currentHue] / m_hueNbPixels[currentHue];
            color.Saturation = m_saturationForHues[currentHue] / m_hueNbPixels[currentHue];
        }
    }

    private void incHueCount(int hue, int[] hueCount, int val,
                             float intensity, float sat,
                             ref int maxHueValue,
                             ref int maxHue)
    {
        // The white bucket is fed only through incWhiteHueCount, never through here.
        if (hue < 0 || hue >= WHITE_HUE_INDEX)
        {
            return;
        }

        // approx is [0-1]
        double bright = (0.5 - Math.Abs(intensity - 0.5)) * 2;

        // .5 to 8.5
        double temp = 6 * bright + 2 * sat + 0.5;
        // Squaring the 0.5..8.5 range gives 0.25..72.25, so a mid-intensity, fully saturated pixel
        // outweighs a dull one by up to 289 times.
        temp *= temp;
        temp *= m_hueWeight[hue];

        // Truncated to int, so very small contributions add 0 to the score but are still counted
        // in the averages below.
        hueCount[hue] += (int)(val * temp);
        m_hueNbPixels[hue]++;
        m_saturationForHues[hue] += sat;
        m_intensityForHues[hue] += intensity;

        // maxHueValue and maxHue carry across all calls for one area, so they end on the
        // highest-scoring bucket. On a tie, the first bucket to reach that score is kept.
        if (hueCount[hue] > maxHueValue)
        {
            maxHueValue = hueCount[hue];
            maxHue = hue;
        }
    }

    private double computeHueWeight(int hue)
    {
        RGB rgb = new ();

        var hsl = new HSL((float)hue, 1f, 0.5f);
        ColorHelpers.HSL2RGB(hsl, ref rgb);

        // Rec. 709 relative luminance of the fully saturated hue at lightness 0.5, scaled to 0..1
        // by the division below.
        var lum = (float)rgb.R * 0.2126 + (float)rgb.G * 0.7152 + (float)rgb.B * 0.0722;
        return lum / 255;
    }

    private void incWhiteHueCount(int[] hueCount, float intensity,
                                  ref int maxHueValue, ref int maxHue)
    {
        // Adds between 1 and 10 depending on intensity: 0.05 gives (int)1.5 = 1, and 0.95 gives
        // (int)10.5 = 10.
        hueCount[WHITE_HUE_INDEX] += (int)(WHITE_HUE_INC * (intensity + 0.1));
        m_hueNbPixels[WHITE_HUE_INDEX]++;
        m_intensityForHues[WHITE_HUE_INDEX] += intensity;

        if (hueCount[WHITE_HUE_INDEX] > maxHueValue)
        {
            maxHueValue = hueCount[WHITE_HUE_INDEX];
            maxHue = WHITE_HUE_INDEX;
        }
    }
}
