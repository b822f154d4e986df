/*
 * Turns the JSON text of a Pixel Designer design into a validated design that ELM can build
 * fixtures from, or into a failure that carries error messages. Read deserializes the text with
 * strict options and passes the result to Validate. Validate checks the header, then each
 * controller and each string, and records problems in a capped ErrorList instead of stopping at
 * the first one. A string is kept only if its own checks add no error. The validated design is
 * built only when the whole error list stays empty. A few problems fail at once: wrong format or
 * schema, too many controllers or strings, and pixel totals over the ceilings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;

namespace ELM.Model.PixelDesigner
{
    /// <summary>
    /// Reads a Pixel Designer DESIGN document and validates it against ELM's
    /// own input rules.
    ///
    /// A failed read imports nothing, because a partially built fixture
    /// list misaddresses silently.
    /// </summary>
    public static class PixelDesignerReader
    {
        /// <summary>
        /// Validate compares this with the operator !=, which is ordinal. Any other value,
        /// including a missing format, fails with that single message.
        /// </summary>
        public const string FormatId = "dormerel.pixeldesigner.design";

        /// <summary>The newest schema revision this reader accepts. Anything newer is
        /// rejected as not supported rather than best-effort parsed.</summary>
        public const int SupportedSchemaVersion = 2;

        /// <summary>Upper bound on the length of the document text.</summary>
        public const long MaxDocumentBytes = 32L * 1024 * 1024;

        /// <summary>Hard ceilings. These exist to stop a hostile or corrupt file from being
        /// turned into tens of millions of DMXPatcher.PixelChannel objects.</summary>
        public const int MaxStrings = 20000;
        /// <summary>
        /// Checked before the controller loop starts, so an oversized list fails at once and none
        /// of its entries are examined.
        /// </summary>
        public const int MaxControllers = 5000;
        /// <summary>
        /// Also bounds the raw point array in ReadPoints, so a grid string can never hold more
        /// pixels than this.
        /// </summary>
        public const int MaxPixelsPerString = 100000;
        /// <summary>
        /// Running total across all strings; Validate stops as soon as it is passed.
        /// CheckControllerSetup also uses it as the upper bound for a single output's pixelCount.
        /// </summary>
        public const int MaxTotalPixels = 1000000;
        /// <summary>
        /// Applied only after the whole design has validated, and only when the result reports
        /// itself as 3D.
        /// </summary>
        public const int MaxTotalPixels3D = 200000;
        /// <summary>
        /// Only polyline geometry is held to this; a grid's point count is bounded by
        /// MaxPixelsPerString instead.
        /// </summary>
        public const int MaxPolylinePoints = 10000;
        /// <summary>
        /// CheckName compares the untrimmed length, so surrounding spaces count toward the limit.
        /// </summary>
        public const int MaxNameLength = 128;

        /// <summary>Rejects garbage and unit mistakes, nothing physical.</summary>
        public const double MaxAbsCoordinateMm = 1_000_000;

        /// <summary>A broken file produces one error per string; only the first few are useful.</summary>
        public const int MaxReportedErrors = 50;

        /// <summary>
        /// Used when a string has no channelOrder. It is also the out value of a failed
        /// TryParseChannelOrder, so later steps never see an unset order.
        /// </summary>
        public const StripFixture.ELEDType DefaultChannelOrder = StripFixture.ELEDType.RGBW;

        /// <summary>
        /// A null reference is invalid; otherwise the text must match the anchored, upper-case-only
        /// pattern exactly.
        /// </summary>
        public static bool IsValidRef(string designRef)
        {
            return designRef != null && s_refPattern.IsMatch(designRef);
        }

        /// <summary>
        /// Three upper-case letters or digits, a dash, and three more after the LUC- prefix. Lower
        /// case is not accepted here.
        /// </summary>
        private static readonly Regex s_refPattern = new Regex(@"^LUC-[A-Z0-9]{3}-[A-Z0-9]{3}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Accepts typed input such as " luc-abc-123 " and returns it as "LUC-ABC-123". It returns
        /// false and a null reference for anything that does not end up as a full two-part
        /// reference.
        /// </summary>
        public static bool TryNormalizeRef(string typed, out string designRef)
        {
            designRef = null;
            // The length guard runs before the regex, so very long input is never matched.
            if (typed == null || typed.Length > 32)
            {
                return false;
            }

            // Trimming happens after the length check, so 32 characters of which most are spaces
            // are still allowed. IgnoreCase lets the prefix be typed in any case.
            Match m = s_typedRef.Match(typed.Trim());
            if (!m.Success)
            {
                return false;
            }

            // Both groups are upper-cased, then the whole candidate is checked again against
            // the strict pattern. Only a reference that passes that check is returned.
            string candidate = "LUC-" + m.Groups[1].Value.ToUpperInvariant()
                + (m.Groups[2].Success ? "-" + m.Groups[2].Value.ToUpperInvariant() : "");
            // When the second group is absent, for example "luc-abc", the candidate is "LUC-ABC".
            // That fails the strict pattern, so a partial reference is refused here and not
            // padded.
            if (!IsValidRef(candidate))
            {
                return false;
            }

            designRef = candidate;
            return true;
        }

        /// <summary>
        /// The second three-character group is optional in this pattern so that matching succeeds.
        /// IsValidRef then decides whether the result is complete.
        /// </summary>
        private static readonly Regex s_typedRef = new Regex(@"^LUC-([A-Za-z0-9]{3})(?:-([A-Za-z0-9]{3}))?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>Wire values ELM can build a PixelChannel from. Anything else in a file
        /// is an error, never a fallback. Compared against StripFixture.ELEDType.ToString().</summary>
        private static readonly StripFixture.ELEDType[] s_allowedChannelOrders = new StripFixture.ELEDType[]
        {
            StripFixture.ELEDType.RGB, StripFixture.ELEDType.RBG, StripFixture.ELEDType.BGR,
            StripFixture.ELEDType.BRG, StripFixture.ELEDType.GRB, StripFixture.ELEDType.GBR,
            StripFixture.ELEDType.RGBW, StripFixture.ELEDType.RBGW, StripFixture.ELEDType.GRBW,
            StripFixture.ELEDType.WRGB, StripFixture.ELEDType.WBGR
        };

        /// <summary>
        /// The match is ordinal and case-sensitive against the enum names in
        /// s_allowedChannelOrders. So "grb" fails, a null value fails, and any enum member missing
        /// from that array is refused.
        /// </summary>
        public static bool TryParseChannelOrder(string value, out StripFixture.ELEDType ledType)
        {
            foreach (StripFixture.ELEDType order in s_allowedChannelOrders)
            {
                // Each candidate's ToString() name is compared in array order; the first equal
                // name wins.
                if (string.Equals(order.ToString(), value, StringComparison.Ordinal))
                {
                    ledType = order;
                    return true;
                }
            }
            ledType = DefaultChannelOrder;
            return false;
        }

        /// <summary>
        /// Only a null argument throws; every other problem comes back as a failed result.
        /// </summary>
        public static PixelDesignerReadResult Read(string json)
        {
            if (json == null)
            {
                throw new ArgumentNullException("json");
            }
            // The guard compares the string's character count with MaxDocumentBytes, before any
            // parsing work is done.
            if (json.Length > MaxDocumentBytes)
            {
                return PixelDesignerReadResult.Fail(new string[]
                {
                    "This Pixel Designer design is too large to import (over 32 MB of text)."
                });
            }

            PixelDesignerDesign design;
            try
            {
                // The options are strict: property names must match in case, comments and trailing
                // commas are errors, and nesting deeper than 16 levels throws a JsonException.
                design = JsonSerializer.Deserialize<PixelDesignerDesign>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = false,
                    ReadCommentHandling = JsonCommentHandling.Disallow,
                    AllowTrailingCommas = false,
                    MaxDepth = 16
                });
            }
            catch (JsonException ex)
            {
                // The parser's own message is included so the user can see where the text broke.
                return PixelDesignerReadResult.Fail(new string[]
                {
                    "This file is not valid JSON (" + ex.Message + "). Pixel Designer's .designer files are "
                    + "not importable; use File > Export > Export ELM and pick design.json."
                });
            }

            // Deserialize returns null for the JSON literal null, which is reported as an empty
            // file.
            if (design == null)
            {
                return PixelDesignerReadResult.Fail(new string[] { "This file is empty." });
            }

            return Validate(design);
        }

        /// <summary>All checks. On failure returns every problem found up to the report
        /// cap, not just the first, so a batch of objects with the same mistake is fixed once.</summary>
        private static PixelDesignerReadResult Validate(PixelDesignerDesign design)
        {
            // The list accumulates problems from here to the end. Early returns below bypass it
            // and report only their own message.
            ErrorList errors = new ErrorList();

            // Format, schema version and the controller and string counts stop validation
            // immediately. Once these fail, per-field messages would only add noise.
            if (design.Format != FormatId)
            {
                return PixelDesignerReadResult.Fail(new string[]
                {
                    "This file is not a Pixel Designer design document (expected format \""
                        + FormatId + "\"). The .designer file is never importable; File > Export > "
                        + "Export ELM writes the one ELM reads."
                });
            }

            // A missing schemaVersion deserializes as null and is refused before any numeric
            // comparison.
            if (design.SchemaVersion == null)
            {
                return PixelDesignerReadResult.Fail(new string[]
                {
                    "This design has no schemaVersion, so it was written by a build too old to say what it "
                        + "is. Re-export it from a current Pixel Designer; results before v1.1.0 were written "
                        + "against a schema revision that no longer exists upstream."
                });
            }

            // Unknown version is rejected, not best-effort parsed: a field corrected in a
            // later revision would otherwise import silently mis-addressed.
            if (design.SchemaVersion > SupportedSchemaVersion)
            {
                return PixelDesignerReadResult.Fail(new string[]
                {
                    "This design is schema version " + design.SchemaVersion + ", which is newer than this "
                        + "version of ELM supports. Field semantics (axes, scale) can differ between "
                        + "revisions, so it was not imported instead of being guessed at."
                });
            }
            // Together with the check above, only versions 1 and 2 continue. ReadPoints later uses
            // the version to choose 2D or 3D points.
            if (design.SchemaVersion < 1)
            {
                return PixelDesignerReadResult.Fail(new string[]
                {
                    "The coordinate encoding cannot be trusted: Pixel Designer never writes schema version "
                        + design.SchemaVersion + "."
                });
            }

            // Recorded, not returned, so field errors below are still reported alongside it.
            if (design.Units != "m")
            {
                errors.Add("units is not \"m\"; Pixel Designer exports metres and the axes are applied as m->mm "
                    + "and flipped into ELM's space without rescaling. Re-export the design in metres.");
            }
            // upAxis is only examined from schema 2 on; a missing upAxis is accepted.
            if (design.SchemaVersion >= 2 && design.UpAxis != null && design.UpAxis != "z")
            {
                errors.Add("upAxis is not \"z\"; this build of ELM only has a z-up published space");
            }

            // The null-conditional access lets a missing design object fall through to the ref and
            // name errors instead of throwing.
            string designRef = design.Design?.Ref;
            if (!IsValidRef(designRef))
            {
                errors.Add("design.ref is missing or is not a LUC-P2E-xxx reference");
            }
            string designName = CheckName(design.Design?.Name, "design.name", errors, required: true);

            // Ordinal, so controller ids that differ only in case are separate keys, and a
            // string's controller reference must match exactly.
            var controllersById = new Dictionary<string, PixelDesignerController>(StringComparer.Ordinal);

            // A missing controllers array is treated as empty, which is valid.
            List<PixelDesignerController> inControllers = design.Controllers ?? new List<PixelDesignerController>();
            if (inControllers.Count > MaxControllers)
            {
                return PixelDesignerReadResult.Fail(new string[]
                {
                    "This design declares too many controllers (" + inControllers.Count
                        + "); this version of ELM imports at most " + MaxControllers + "."
                });
            }
            // A null entry is recorded and skipped. The other controllers are still checked, so
            // every bad entry is reported by index.
            for (int ci = 0; ci < inControllers.Count; ci++)
            {
                PixelDesignerController controller = inControllers[ci];
                string cwhere = "controllers[" + ci + "]: ";
                if (controller == null)
                {
                    errors.Add(cwhere + "is empty");
                    continue;
                }
                CheckId(controller.Id, cwhere, errors);
                CheckName(controller.Name, cwhere + "name", errors, required: true);
                CheckName(controller.Model, cwhere + "model", errors, required: false);

                // Ip is optional; only a value that is present must be a unicast IPv4 address.
                if (controller.Ip != null && !IsUnicastIPv4(controller.Ip))
                {
                    errors.Add(cwhere + "ip \"" + Truncate(controller.Ip) + "\" is not a unicast IPv4 address");
                }

                // TryAdd keeps the first controller with a given id, and each later duplicate is
                // reported. Null ids are left to CheckId and are never added.
                if (controller.Id != null && !controllersById.TryAdd(controller.Id, controller))
                {
                    errors.Add(cwhere + "id \"" + Truncate(controller.Id) + "\" is used more than once");
                }

                // Optional setup fields and the declared outputs are checked in a separate method,
                // using the same error list and location prefix.
                CheckControllerSetup(controller, cwhere, errors);
            }

            List<PixelDesignerString> strings = design.Strings;
            // With no strings there is nothing to build. Earlier header and controller errors are
            // returned together with this one.
            if (strings == null || strings.Count == 0)
            {
                errors.Add("this design has no strings");
                return errors.ToResult();
            }
            if (strings.Count > MaxStrings)
            {
                return PixelDesignerReadResult.Fail(new string[]
                {
                    "This design declares too many strings (" + strings.Count
                        + "); this version of ELM imports at most " + MaxStrings + "."
                });
            }

            // Ordinal set of string ids. It is separate from controllersById, so a string may
            // reuse a controller's id.
            var idsSeen = new HashSet<string>(StringComparer.Ordinal);
            var validated = new List<PixelDesignerValidatedString>(strings.Count);
            // A long, so summing up to 20000 strings cannot overflow before the total ceiling is
            // checked.
            long totalPixels = 0;

            for (int i = 0; i < strings.Count; i++)
            {
                PixelDesignerString s = strings[i];
                string where = "strings[" + i + "]: ";
                if (s == null)
                {
                    errors.Add(where + "is empty");
                    continue;
                }

                // Snapshot of the error count. Comparing it later tells whether this string added
                // any error.
                int errorsBefore = errors.Count;

                CheckId(s.Id, where, errors);
                // String ids must be unique within the design.
                if (s.Id != null && !idsSeen.Add(s.Id))
                {
                    errors.Add(where + "id \"" + Truncate(s.Id) + "\" is used more than once");
                }
                string name = CheckName(s.Name, where + "name", errors, required: false);
                string group = CheckName(s.Group, where + "group", errors, required: false);

                PixelDesignerController assignedController = null;
                // A missing controller reference is allowed and leaves assignedController null. A
                // reference that is present must resolve to a controller that was stored above.
                if (s.Controller != null && !controllersById.TryGetValue(s.Controller, out assignedController))
                {
                    errors.Add(where + "controller \"" + Truncate(s.Controller)
                        + "\" does not match any controllers[].id");
                }

                // 1-1024 is Pixel Designer's output range.
                if (s.Output.HasValue && (s.Output.Value < 1 || s.Output.Value > 1024))
                {
                    errors.Add(where + "output must be an integer between 1 and 1024");
                }

                CheckName(s.Product, where + "product", errors, required: false);

                // Starts at RGBW. If parsing fails, TryParseChannelOrder still writes RGBW, so the
                // pixelsPerUniverse check below uses that order.
                StripFixture.ELEDType ledType = DefaultChannelOrder;
                if (s.ChannelOrder != null && !TryParseChannelOrder(s.ChannelOrder, out ledType))
                {
                    errors.Add(where + "channelOrder \"" + Truncate(s.ChannelOrder) + "\" is not one of "
                        + string.Join(", ", s_allowedChannelOrders) + ".");
                }

                // A value of 16 selects Bit16 and 8 keeps the Bit8 default. Any other value is an
                // error.
                StripFixture.EBitDepth bitDepth = StripFixture.EBitDepth.Bit8;
                if (s.BitDepth == 16)
                {
                    bitDepth = StripFixture.EBitDepth.Bit16;
                }
                else if (s.BitDepth != 8)
                {
                    errors.Add(where + "bitDepth must be 8 or 16");
                }

                // These defaults apply when protocol is invalid, so the universe range check and
                // its message use 0-32767.
                StripFixture.EDMXUniverseType universeType = StripFixture.EDMXUniverseType.ArtNet;
                int universeMin = 0, universeMax = 32767;
                switch (s.Protocol)
                {
                    case "artnet":
                        universeType = StripFixture.EDMXUniverseType.ArtNet;
                        break;
                    // sACN narrows the accepted universe range to 1-63999.
                    case "sacn":
                        universeType = StripFixture.EDMXUniverseType.sACN;
                        universeMin = 1;
                        universeMax = 63999;
                        break;
                    default:
                        // "Auto" is deliberately not a case: a file that says it was never
                        // resolved is not something ELM should guess at.
                        errors.Add(where + "protocol must be \"artnet\" or \"sacn\" (\"Auto\" is never "
                            + "resolved by Pixel Designer)");
                        break;
                }

                // Universe is required. The range depends on the protocol chosen above: 0-32767
                // for artnet, 1-63999 for sacn.
                if (!s.Universe.HasValue || s.Universe.Value < universeMin || s.Universe.Value > universeMax)
                {
                    errors.Add(where + "universe must be " + universeMin + "-" + universeMax + " for "
                        + (s.Protocol ?? "an unknown protocol") + ".");
                }

                // 1-512 is the DMX wire range, not a pixel count.
                if (!s.Address.HasValue || s.Address.Value < 1 || s.Address.Value > 512)
                {
                    errors.Add(where + "address must be between 1 and " + 512 + ".");
                }

                // ELM carries only pixelsPerUniverse; more than channels/instance is unbuildable.
                if (s.PixelsPerUniverse.HasValue)
                {
                    // Worked example: if the channel count for the order and depth is 3, then 512
                    // / 3 = 170 pixels per universe at most. If it is 8, the limit is 64.
                    int channelsPerPixel = DMXPatcher.nbChannelsFor(ledType, bitDepth);
                    int maxPerUniverse = 512 / channelsPerPixel;
                    // pixelsPerUniverse is optional; when absent, the validated string receives 0
                    // through GetValueOrDefault.
                    if (s.PixelsPerUniverse.Value < 1 || s.PixelsPerUniverse.Value > maxPerUniverse)
                    {
                        errors.Add(where + "pixelsPerUniverse must be between 1 and " + maxPerUniverse + " for "
                            + ledType + " at " + (int)bitDepth + "-bit");
                    }
                }

                bool is3DInLine = false;
                int pixelCount = 0;
                List<Point3D> points = null;

                PixelDesignerGeometry geometry = s.Geometry;
                if (geometry == null)
                {
                    errors.Add(where + "geometry is missing");
                }
                else
                {
                    List<double[]> rawPoints = geometry.Points;
                    // Points are read before the type is known, so both grid and polyline geometry
                    // get the same per-point checks. An unknown type still has its points
                    // validated.
                    points = ReadPoints(rawPoints, design.SchemaVersion.Value, where + "geometry.points: ", errors);

                    switch (geometry.Type)
                    {
                        case "grid":
                            // A grid's pixel count is its point count. A pixelCount that is
                            // present must equal it, so 12 points with pixelCount 10 is an error.
                            if (points != null)
                            {
                                pixelCount = points.Count;
                                if (pixelCount < 1)
                                {
                                    errors.Add(where + "grid geometry has no points");
                                }
                                if (geometry.PixelCount.HasValue && geometry.PixelCount.Value != pixelCount)
                                {
                                    errors.Add(where + "geometry.pixelCount " + geometry.PixelCount.Value
                                        + " does not match the " + pixelCount + " points");
                                }
                            }
                            break;
                        case "polyline":
                            // A polyline's points trace a path. Its pixel count comes from
                            // pixelCount, not from the number of points.
                            is3DInLine = true;
                            if (points != null && points.Count < 2)
                            {
                                errors.Add(where + "polyline geometry needs at least 2 points");
                            }
                            if (points != null && points.Count > MaxPolylinePoints)
                            {
                                errors.Add(where + "polyline geometry has more than " + MaxPolylinePoints
                                    + " points");
                            }
                            // When pixelCount is missing or below 1, pixelCount stays 0, so this
                            // string adds nothing to the running total.
                            if (!geometry.PixelCount.HasValue || geometry.PixelCount.Value < 1)
                            {
                                errors.Add(where + "polyline geometry needs a pixelCount of at least 1");
                            }
                            else
                            {
                                pixelCount = geometry.PixelCount.Value;
                            }
                            break;
                        default:
                            errors.Add(where + "geometry.type must be \"grid\" or \"polyline\"");
                            break;
                    }
                    // Checked after either type, so both grid and polyline counts are held to the
                    // same per-string limit.
                    if (pixelCount > MaxPixelsPerString)
                    {
                        errors.Add(where + "declares " + pixelCount + " pixels; this version of ELM imports at "
                            + "most " + MaxPixelsPerString + ".");
                    }
                }

                // Strings that have errors still add to the total, so a design full of broken
                // strings can still hit the ceiling.
                totalPixels += pixelCount;
                if (totalPixels > MaxTotalPixels)
                {
                    errors.Add("the design declares more than " + MaxTotalPixels
                        + " pixels in total; this is the sanity ceiling for a single import");
                    // Stops at once with the errors collected so far; the remaining strings are
                    // not examined.
                    return errors.ToResult();
                }

                // The .Value reads below assume the universe and address checks added no error for
                // this string.
                if (errors.Count == errorsBefore)
                {
                    validated.Add(new PixelDesignerValidatedString(
                        id: s.Id,
                        name: name ?? s.Id,
                        group: string.IsNullOrEmpty(group) ? null : group,
                        controllerId: assignedController?.Id,
                        controllerName: assignedController?.Name,
                        controllerIp: assignedController?.Ip,
                        output: s.Output,
                        ledType: ledType,
                        bitDepth: bitDepth,
                        protocol: universeType,
                        nativeUniverse: s.Universe.Value,
                        address: s.Address.Value,
                        pixelsPerUniverse: s.PixelsPerUniverse.GetValueOrDefault(),
                        isPolyline: is3DInLine,
                        pixelCount: pixelCount,
                        pointsMm: points));
                }

                // Once the cap is reached, further Adds would be dropped, so the loop stops
                // instead of doing work nobody will read.
                if (errors.IsFull)
                {
                    break;
                }
            }

            // Any error anywhere fails the whole read. validated is discarded, so no partial list
            // leaves this method.
            if (errors.Count > 0)
            {
                return errors.ToResult();
            }

            // Every controller, including a rack nothing lives on: it is part of what the
            // design is. Its outputs and ports ride along for the informational list.
            var inventory = inControllers.Select(ToValidated).ToList();

            var result = new PixelDesignerValidatedDesign(designRef, designName, validated, inventory);

            // Is3D comes from the validated design. The lower 3D ceiling can only be checked here,
            // after every string has been read.
            if (result.Is3D && totalPixels > MaxTotalPixels3D)
            {
                return PixelDesignerReadResult.Fail(new string[]
                {
                    "This 3D design has " + totalPixels + " pixels; 3D pixel arrays are capped at "
                        + MaxTotalPixels3D + "."
                });
            }

            return PixelDesignerReadResult.Ok(result);
        }

        /// <summary>
        /// Every field here is optional. Only values that are present are checked, so a controller
        /// with nothing but id and name passes.
        /// </summary>
        private static void CheckControllerSetup(PixelDesignerController controller, string where, ErrorList errors)
        {
            CheckName(controller.Sku, where + "sku", errors, required: false);

            // Unlike a string's protocol, an absent inputProtocol is allowed.
            if (controller.InputProtocol != null
                && controller.InputProtocol != "artnet" && controller.InputProtocol != "sacn")
            {
                errors.Add(where + "inputProtocol must be \"artnet\", \"sacn\" or null");
            }
            if (controller.Ports.HasValue && (controller.Ports.Value < 1 || controller.Ports.Value > 1024))
            {
                errors.Add(where + "ports must be an integer between 1 and 1024");
            }
            if (controller.UniversesPerPort.HasValue &&
                (controller.UniversesPerPort.Value < 1 || controller.UniversesPerPort.Value > 1024))
            {
                errors.Add(where + "universesPerPort must be an integer between 1 and 1024");
            }

            // A controller without an outputs list declares nothing further, so the per-output
            // checks are skipped.
            if (controller.Outputs == null)
            {
                return;
            }
            // An oversized list gets one error and no per-entry checks, so it cannot fill the
            // error list on its own.
            if (controller.Outputs.Count > 1024)
            {
                errors.Add(where + "outputs has more than 1024 entries");
                return;
            }

            // Output numbers seen so far on this controller. A duplicate is reported on its second
            // and later entries.
            var outputsSeen = new HashSet<int>();
            for (int oi = 0; oi < controller.Outputs.Count; oi++)
            {
                PixelDesignerControllerOutput o = controller.Outputs[oi];
                string owhere = where + "outputs[" + oi + "]: ";
                if (o == null)
                {
                    errors.Add(owhere + "is empty");
                    continue;
                }

                // The chain reports only the first problem with an output number: a missing or
                // out-of-range value is not also counted as a duplicate, and a duplicate is not
                // also checked against ports.
                if (!o.Output.HasValue || o.Output.Value < 1 || o.Output.Value > 1024)
                {
                    errors.Add(owhere + "output must be an integer between 1 and 1024");
                }
                else if (!outputsSeen.Add(o.Output.Value))
                {
                    errors.Add(owhere + "output " + o.Output.Value + " is used twice on this controller");
                }
                else if (controller.Ports.HasValue && o.Output.Value > controller.Ports.Value)
                {
                    // Inside the 1-1024 range but beyond the declared ports: an output
                    // the physical unit does not have, for which no DMX stream is defined.
                    errors.Add(owhere + "output " + o.Output.Value + " is beyond the controller's "
                        + controller.Ports.Value + " ports");
                }

                // Zero is allowed here, so an output may be declared with no pixels attached.
                if (!o.PixelCount.HasValue || o.PixelCount.Value < 0 || o.PixelCount.Value > MaxTotalPixels)
                {
                    errors.Add(owhere + "pixelCount must be between 0 and " + MaxTotalPixels + " pixels");
                }

                // Range 0-63999, the union of the artnet and sacn ranges used for strings.
                if (!o.StartUniverse.HasValue || o.StartUniverse.Value < 0 || o.StartUniverse.Value > 63999)
                {
                    errors.Add(owhere + "startUniverse must be between 0 and 63999");
                }
                if (!o.UniverseCount.HasValue || o.UniverseCount.Value < 1 || o.UniverseCount.Value > 1024)
                {
                    errors.Add(owhere + "universeCount must be between 1 and 1024");
                }

                // The parsed value is discarded; only whether parsing succeeded matters here.
                // ToValidated parses the order again.
                StripFixture.ELEDType ledType;
                if (o.ChannelOrder != null && !TryParseChannelOrder(o.ChannelOrder, out ledType))
                {
                    errors.Add(owhere + "channelOrder \"" + Truncate(o.ChannelOrder)
                        + "\" is not a supported channel order");
                }
                // BitDepth is optional for an output, unlike for a string.
                if (o.BitDepth != null && o.BitDepth != 8 && o.BitDepth != 16)
                {
                    errors.Add(owhere + "bitDepth must be 8 or 16");
                }

                CheckName(o.PixelIc, owhere + "pixelIc", errors, required: false);
            }
        }

        /// <summary>
        /// Called only after validation finished with no errors. So each output's Output,
        /// PixelCount, StartUniverse and UniverseCount values are present, and Name is present.
        /// </summary>
        private static PixelDesignerValidatedController ToValidated(PixelDesignerController controller)
        {
            StripFixture.EDMXUniverseType? inputProtocol = null;
            // Any value other than the two accepted protocols maps to null; validation has already
            // confirmed the value was null or one of them.
            switch (controller.InputProtocol)
            {
                case "artnet":
                    inputProtocol = StripFixture.EDMXUniverseType.ArtNet;
                    break;
                case "sacn":
                    inputProtocol = StripFixture.EDMXUniverseType.sACN;
                    break;
            }

            List<PixelDesignerDeclaredOutput> outputs = null;
            if (controller.Outputs != null)
            {
                outputs = controller.Outputs.Select(o =>
                {
                    StripFixture.ELEDType? ledType = null;
                    StripFixture.ELEDType parsed;
                    // A missing order and an unparsable order both give null.
                    if (o.ChannelOrder != null && TryParseChannelOrder(o.ChannelOrder, out parsed))
                    {
                        ledType = parsed;
                    }
                    return new PixelDesignerDeclaredOutput(
                        output: o.Output.Value,
                        pixelIc: o.PixelIc?.Trim(),
                        pixelCount: o.PixelCount.Value,
                        startUniverse: o.StartUniverse.Value,
                        universeCount: o.UniverseCount.Value,
                        channelOrder: ledType,
                        bitDepth: o.BitDepth == 16 ? StripFixture.EBitDepth.Bit16 :
                            (o.BitDepth == 8 ? StripFixture.EBitDepth.Bit8 : (StripFixture.EBitDepth?)null));
                }).ToList();
            }

            // Names and model strings are trimmed the same way CheckName trims them; the id and ip
            // are passed on as they were read.
            return new PixelDesignerValidatedController(
                id: controller.Id,
                name: controller.Name.Trim(),
                model: controller.Model?.Trim(),
                sku: controller.Sku?.Trim(),
                ip: controller.Ip,
                inputProtocol: inputProtocol,
                ports: controller.Ports,
                universesPerPort: controller.UniversesPerPort,
                declaredOutputs: outputs);
        }

        /// <summary>
        /// Returns null and records one error for a missing list, too many points, or the first bad
        /// point. Otherwise it returns every point.
        /// </summary>
        private static List<Point3D> ReadPoints(List<double[]> raw, int schemaVersion, string where, ErrorList errors)
        {
            // Schema 1 stores [x, y] pairs and schema 2 stores [x, y, z] triples; a point with the
            // wrong length fails.
            int expectedDims = schemaVersion >= 2 ? 3 : 2;
            if (raw == null)
            {
                errors.Add(where + "is missing");
                return null;
            }
            // Checked before allocating, so a huge array is refused without building a list for
            // it.
            if (raw.Count > MaxPixelsPerString)
            {
                errors.Add(where + "has more than " + MaxPixelsPerString + " points");
                return null;
            }

            var points = new List<Point3D>(raw.Count);
            for (int i = 0; i < raw.Count; i++)
            {
                double[] p = raw[i];
                // Stops at the first bad point: a null entry, the wrong dimension count, or a
                // non-finite or too-large coordinate. Only that index is reported.
                if (p == null || p.Length != expectedDims || !p.All(IsCoordinate))
                {
                    errors.Add(where + "point " + i + " must be " + (expectedDims == 3 ? "[x, y, z]" : "[x, y]")
                        + " with finite coordinates within +/-" + MaxAbsCoordinateMm.ToString(CultureInfo.InvariantCulture)
                        + " mm");
                    return null;
                }

                // A 2D point's y runs the other way from ELM's Y, so it is flipped;
                // a 3D point is taken as it stands.
                points.Add(expectedDims == 3
                    ? new Point3D(p[0], p[1], p[2])
                    : new Point3D(p[0], -p[1], 0));
            }
            return points;
        }

        /// <summary>
        /// NaN and both infinities fail, as does any magnitude above 1,000,000; exactly 1,000,000
        /// passes.
        /// </summary>
        private static bool IsCoordinate(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v) && Math.Abs(v) <= MaxAbsCoordinateMm;
        }

        /// <summary>An id must be a non-empty token of at most 64 characters, not free text.</summary>
        private static void CheckId(string id, string where, ErrorList errors)
        {
            // A null, empty or whitespace-only id fails. An id of 64 characters passes and one of
            // 65 fails.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 64)
            {
                errors.Add(where + "id must be 1-64 characters");
            }
        }

        /// <summary>
        /// Returns the trimmed value, or null when the value is absent or rejected. Callers that
        /// keep the result, such as the string name, therefore never store a rejected value.
        /// </summary>
        private static string CheckName(string value, string where, ErrorList errors, bool required)
        {
            if (value == null)
            {
                if (required)
                {
                    errors.Add(where + " is missing");
                }
                return null;
            }
            // Length is measured before trimming. Any control character fails, including tab or
            // newline.
            if (value.Length > MaxNameLength || value.Any(char.IsControl))
            {
                errors.Add(where + " is longer than " + MaxNameLength + " characters or has control characters");
                return null;
            }
            return value.Trim();
        }

        /// <summary>A unicast IPv4 address ELM can send to. Rejects hostnames, IPv6,
        /// 0.x.x.x, loopback, multicast and everything above it.</summary>
        public static bool IsUnicastIPv4(string value)
        {
            if (value == null || value.Length > 15)
            {
                return false;
            }
            // Only digits and exactly three dots may appear. This rules out hostnames, IPv6,
            // ports, and the shortened forms that IPAddress.TryParse would otherwise accept.
            if (value.Count(a => a == '.') != 3 || !value.All(a => a == '.' || (a >= '0' && a <= '9')))
            {
                return false;
            }
            IPAddress address;
            // The address family check keeps the result to IPv4 only.
            if (!IPAddress.TryParse(value, out address) || address.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }
            byte[] b = address.GetAddressBytes();
            return b[0] != 0 && b[0] != 127 && b[0] < 224;
        }

        private static string Truncate(string value)
        {
            // Expects a non-null value; every caller first checks that the value is present. A
            // 50-character id becomes its first 40 characters followed by "...".
            return value.Length <= 40 ? value : value.Substring(0, 40) + "...";
        }

        /// <summary>
        /// Collects error messages up to MaxReportedErrors. Add ignores messages once the cap is
        /// reached, so Count stops growing at 50.
        /// </summary>
        private sealed class ErrorList
        {
            private readonly List<string> m_errors = new List<string>();

            public int Count
            {
                get { return m_errors.Count; }
            }

            public bool IsFull
            {
                // Validate checks this after each string to stop early.
                get { return m_errors.Count >= MaxReportedErrors; }
            }

            public void Add(string error)
            {
                if (!IsFull)
                {
                    m_errors.Add(error);
                }
            }

            public PixelDesignerReadResult ToResult()
            {
                // Always builds a failed result, even when the list is empty. Validate calls it
                // only after at least one error is recorded or when stopping early.
                return PixelDesignerReadResult.Fail(m_errors.ToArray());
            }
        }
    }
}
