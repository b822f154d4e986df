/*
 * Registers HTTP endpoints on a route group for gateways known to the registry: a gateway list,
 * each gateway's profile-derived config schema, its live device config, the assignment table and
 * the config transaction queue, plus three operator-only writes. Handlers locate a gateway with
 * FindGateway and get its profile match from SafeResolve. Config endpoints answer 409 unless that
 * match carries a config schema and is marked ready. The apply endpoint reads the device's current
 * config, overlays the request on a copy, diffs the two and enqueues only the differences,
 * auditing the result. Rename touches only stored labels, and reactivate sends one command to the
 * device.
 */
using System.Globalization;
using System.Text;
using ELM.Model.Devices;
using ELM.Model.Devices.DeviceManager;
using ELM.Model.Devices.Projection;
using ELM.Model.Transactions;
using ELM.View;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace ELM.Model.RemoteAccess.Routes
{
    /// <summary>
    /// Remote‑access API for gateway/device management. Configuration writes are
    /// enqueued on the Device‑Manager's transactional config queue and audited;
    /// a write while content is live requires explicit confirmation.
    /// </summary>
    public static class DeviceManagerRoutes
    {
        // Request bodies, nested here; deserialized by the endpoints below.
        public sealed class ApplyConfigRequest
        {
            // "section.item" = action line text.
            public Dictionary<string, string>? Fields { get; set; }
            // { "<port>": { "<key>": "text", ... } } — per‑port values of the indexed
            // ports. Absent leaves the ports untouched.
            public Dictionary<string, Dictionary<string, string>>? Ports { get; set; }
            /// <summary>
            /// Matters only when content is reported live: apply then answers 409 with the pending
            /// change count unless this is true.
            /// </summary>
            public bool ConfirmWhileLive { get; set; }
        }

        public sealed class RenameRequest
        {
            public string? Name { get; set; }
        }

        /// <summary>
        /// The handlers capture ctx and read Registry, Manager, Audit and Events at request time
        /// rather than at mapping time, so each of them may be null per request and is checked
        /// where used.
        /// </summary>
        public static void Map(RouteGroupBuilder group, DeviceManagerRoutesContext ctx)
        {
            if (group == null) throw new ArgumentNullException(nameof(group));
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));

            // Gateway list with the profile resolution. A discovered‑but‑unsupported
            // device stays Unknown/blocked with its reason.
            group.MapGet("/api/dm/gateways", () =>
            {
                var list = new List<object>();
                // With no registry the endpoint still answers 200, with an empty array.
                var gateways = ctx.Registry?.GatewaySnapshot();
                if (gateways == null) return Results.Ok(list);
                foreach (var gw in gateways)
                {
                    // A resolver exception yields null here, so this gateway reports level
                    // "Unknown", configReady false and null profile fields instead of failing the
                    // whole list.
                    var resolution = SafeResolve(gw);
                    // Registry is known non-null because the snapshot came from it; a null device
                    // list counts as 0 devices.
                    var dto = ServiceReadModel.ToDto(gw, ctx.Registry!.DevicesForGateway(gw.Key)?.Count ?? 0);
                    string level = resolution?.Level.ToString() ?? "Unknown";
                    bool ready = resolution?.ConfigReady ?? false;
                    string? profile = resolution?.Profile?.ProfileId;
                    string? profileName = resolution?.Profile?.DisplayName;
                    string? mfr = resolution?.Manufacturer;
                    string? model = resolution?.ModelName;
                    string? badge = resolution?.Badge.ToString();
                    string? reason = resolution?.ReasonKey;
                    string? support = resolution?.Profile?.SupportUrl;
                    list.Add(new
                    {
                        gateway = dto,
                        level, configReady = ready, profile, profileName, manufacturer = mfr, modelName = model, badge, reasonKey = reason, supportUrl = support
                    });
                }
                list.Sort((a, b) => 0);
                return Results.Ok(list);
            });

            // Profile‑driven schema (pure function of profile id).
            group.MapGet("/api/dm/gateways/{key}/schema", (string key) =>
            {
                // The key match is case-insensitive, so "GW1" and "gw1" find the same gateway.
                var gw = FindGateway(ctx, key);
                if (gw == null) return Results.NotFound(new { error = Localizer.T("dmNotFound") ?? "" });
                var resolution = SafeResolve(gw);
                var cfg = resolution?.Profile?.Config;
                // The null-forgiving operator holds by short-circuit: a non-null cfg implies a
                // non-null resolution.
                if (cfg == null || !resolution!.ConfigReady)
                    return Results.Json(new { error = Localizer.T("dmNoProfile") ?? "", level = resolution?.Level.ToString() ?? "Unknown", reasonKey = resolution?.ReasonKey },
                        statusCode: StatusCodes.Status409Conflict);
                // The schema depends only on the resolved profile; no device is contacted.
                return Results.Ok(new { profile = resolution.Profile!.ProfileId, name = resolution.Profile.DisplayName, portCount = cfg.PortCount, fields = DescribeFields(cfg) });
            });

            // Live config read.
            group.MapGet("/api/dm/gateways/{key}/config", async (string key, CancellationToken ct) =>
            {
                var gw = FindGateway(ctx, key);
                if (gw == null) return Results.NotFound(new { error = Localizer.T("dmMemberMissing") ?? "" });
                var driver = ctx.Manager?.Driver;
                // Results.Problem answers with status 500.
                if (driver == null) return Results.Problem(Localizer.T("dmNoDriver") ?? "");
                var resolution = SafeResolve(gw);
                var cfg = resolution?.Profile?.Config;
                if (cfg == null || !resolution!.ConfigReady)
                    return Results.Json(new { error = Localizer.T("dmConfigSchemaUnknown") ?? "" }, statusCode: StatusCodes.Status409Conflict);
                try
                {
                    // The request's token is passed down, so an aborted or timed-out read arrives
                    // as OperationCanceledException; that catch must stay before the general one
                    // or it would be reported as 502.
                    var raw = await driver.ReadConfigAsync(gw.Ip, ct).ConfigureAwait(false);
                    var state = DeviceConfigState.Parse(raw, cfg);
                    return Results.Ok(new { device = state.Device, ports = state.Ports });
                }
                catch (OperationCanceledException)
                {
                    return Results.Json(new { error = Localizer.T("dmLiveReadTimeout") ?? "" }, statusCode: StatusCodes.Status504GatewayTimeout);
                }
                catch (Exception ex)
                {
                    // Any other failure is a 502 whose text is the localized prefix followed by
                    // the exception message.
                    return Results.Json(new { error = (Localizer.T("dmLiveReadFailed") ?? "") + ex.Message }, statusCode: StatusCodes.Status502BadGateway);
                }
            });

            // ---- Assignment matrix -----
            group.MapGet("/api/dm/assignments", () =>
            {
                var list = new List<object>();
                var table = ctx.Manager?.Assignments;
                if (table == null) return Results.Ok(list);
                // A missing manager or table gives an empty array; each entry is projected to mac,
                // position, label and zone.
                foreach (var a in table.Snapshot())
                    list.Add(new { mac = a.Mac, position = a.Position, label = a.Label, zone = a.Zone });
                return Results.Ok(list);
            });

            // ---- Config transaction queue ------------
            group.MapGet("/api/dm/queue", () =>
            {
                var list = new List<object>();
                var queue = ctx.Manager?.ConfigQueue;
                if (queue == null) return Results.Ok(list);
                // Status goes out as the enum member name, and the timestamps and attempt count
                // are passed through as stored.
                foreach (var r in queue.Records)
                    list.Add(new { id = r.Id, name = r.Name, status = r.Status.ToString(), error = r.Error,
                                   enqueuedUtc = r.EnqueuedUtc, startedUtc = r.StartedUtc, completedUtc = r.CompletedUtc, attempts = r.Attempts });
                return Results.Ok(list);
            });

            // ---- WRITE #1: ApplyConfig — plan, validate, and ENQUEUE ----------
            group.MapPost("/api/dm/gateways/{key}/config/apply", async (HttpContext http, string key, ApplyConfigRequest body, CancellationToken ct) =>
            {
                // When the caller is not an operator, the response prepared by RequireOperator is
                // returned, and nothing is audited or changed.
                if (!RemoteAccessServer.RequireOperator(http, out var authDenied)) return authDenied;
                var principal = RemoteAccessServer.GetPrincipal(http);
                var gw = FindGateway(ctx, key);
                if (gw == null) return Results.NotFound(new { error = Localizer.T("dmMemberMissing") ?? "" });
                // A request carrying neither Fields nor Ports is rejected here as having no
                // changes.
                if (body == null || ((body.Fields == null || body.Fields.Count == 0) && (body.Ports == null || body.Ports.Count == 0)))
                    return Results.BadRequest(new { error = Localizer.T("dmNoChanges") ?? "" });
                // Checked here because the live read and the enqueue below both go through
                // Manager.
                if (ctx.Manager == null)
                    return Results.Problem(Localizer.T("dmManagerUnavailable") ?? "");
                // Capability gate: only confirmed‑supported profiles get config.
                var resolution = SafeResolve(gw);
                var cfg = resolution?.Profile?.Config;
                if (cfg == null || !resolution!.ConfigReady)
                    return Results.Json(new { error = Localizer.T("dmConfigProfileUnknown") ?? "" }, statusCode: StatusCodes.Status409Conflict);

                // Live current state used as the diff baseline.
                DeviceConfigState current;
                try
                {
                    // Unlike the read endpoint, every exception here, cancellation included,
                    // becomes a 502, and nothing has been audited yet.
                    var raw = await ctx.Manager.Driver.ReadConfigAsync(gw.Ip, ct).ConfigureAwait(false);
                    current = DeviceConfigState.Parse(raw, cfg);
                }
                catch (Exception rex)
                {
                    return Results.Json(new { error = (Localizer.T("dmLiveReadFailed") ?? "") + rex.Message }, statusCode: StatusCodes.Status502BadGateway);
                }

                // The request is applied to a copy, because DiffTo compares the untouched current
                // state with the edited one.
                var desired = current.Clone();
                // Validation ends at the first unknown field or port with a 400, before anything
                // is audited or enqueued.
                if (!ApplyRequestedFields(desired, body, out var err))
                    return Results.BadRequest(new { error = err });

                // Example: if the device holds "a.b"="1" and the request sends "a.b"="2", one
                // change results; sending "1" gives zero changes and a 200 with no enqueue or
                // audit.
                var changes = current.DiffTo(desired, out bool nameChanged);
                if (changes.Count == 0)
                    return Results.Ok(new { applied = true, changeCount = 0 });

                // Changes while content is live need explicit confirmation.
                if (SafeIsContentActive(ctx) && !body.ConfirmWhileLive)
                {
                    // The refusal is audited with result "409" so unconfirmed attempts are
                    // recorded as well.
                    ctx.Audit?.Write(principal, "dm.config.apply", key, "confirmation-pending", "409");
                    return Results.Json(new
                    {
                        error = Localizer.T("SERVER_DIRECTIVE_CONFIRM_BODY"),
                        requiresConfirmation = true,
                        confirmRequired = true,
                        changeCount = changes.Count
                    }, statusCode: StatusCodes.Status409Conflict);
                }

                // ENQUEUE a Config Transaction on the manager's config queue.
                var tx = ctx.Manager.EnqueueConfig(gw.Key, gw.Ip, changes, nameChanged);
                // A null transaction means the manager declined the write for this gateway,
                // reported as 403.
                if (tx == null)
                    return Results.Json(new { error = Localizer.T("dmProfileWriteUnsupported") ?? "" }, statusCode: StatusCodes.Status403Forbidden);

                // The audit detail is the shortened change list built by DescribeDiff.
                ctx.Audit?.Write(principal, "dm.config.apply", key, DescribeDiff(changes, nameChanged), "queued");
                ctx.Events?.Publish("DM_CONFIG_APPLY_QUEUED", null);
                return Results.Ok(new { queued = true, changeCount = changes.Count, nameChanged, transactionId = tx.Id });
            });

            // ---- WRITE #2: Reactivate — SetGatewayActiveMode (Reset Active Link)
            group.MapPost("/api/dm/gateways/{key}/reactivate", async (HttpContext http, string key, CancellationToken ct) =>
            {
                if (!RemoteAccessServer.RequireOperator(http, out var authDenied)) return authDenied;
                var principal = RemoteAccessServer.GetPrincipal(http);
                var gw = FindGateway(ctx, key);
                if (gw == null) return Results.NotFound(new { error = Localizer.T("dmMemberMissing") ?? "" });
                if (ctx.Manager?.Driver == null)
                    return Results.Problem(Localizer.T("dmNoDriver") ?? "");
                try
                {
                    // Success is audited as "supported". Any exception, cancellation included, is
                    // audited as "unsupported" with its message and answered with 502.
                    await ctx.Manager.Driver.SendCommandAsync(gw.Ip, Telnet.Command.SetGatewayActiveMode, ct).ConfigureAwait(false);
                    ctx.Audit?.Write(principal, "dm.reactivate", key, null, "supported");
                    return Results.Ok(new { reactivated = true });
                }
                catch (Exception exx)
                {
                    ctx.Audit?.Write(principal, "dm.reactivate", key, exx.Message, "unsupported");
                    return Results.Json(new { error = exx.Message }, statusCode: StatusCodes.Status502BadGateway);
                }
            });

            // ---- WRITE #3: Rename — the technician's install name ----
            // Stored as the assignment label (when the gateway has a MAC) and on
            // the gateway itself; nothing is written to the device.
            group.MapPost("/api/dm/gateways/{key}/rename", (HttpContext http, string key, RenameRequest body) =>
            {
                if (!RemoteAccessServer.RequireOperator(http, out var authDenied)) return authDenied;
                var principal = RemoteAccessServer.GetPrincipal(http);
                var gw = FindGateway(ctx, key);
                if (gw == null) return Results.NotFound(new { error = Localizer.T("dmMemberMissing") ?? "" });
                // A missing body or name becomes an empty string and is still stored.
                string name = (body?.Name ?? "").Trim();
                // The label is keyed by MAC, so it is written only when the gateway has one and
                // the assignment table exists.
                if (!string.IsNullOrEmpty(gw.MacAddress) && ctx.Manager?.Assignments != null)
                    ctx.Manager.Assignments.SetLabel(gw.MacAddress, name);
                gw.InstallName = name;
                ctx.Audit?.Write(principal, "dm.rename", key, name, "ok");
                ctx.Events?.Publish("DM_CHANGED", null);
                // The reply carries the gateway's DisplayName rather than the trimmed input.
                return Results.Ok(new { renamed = true, name = gw.DisplayName });
            });
        }

        /// <summary>
        /// Edits state in place and accepts only keys that the parsed state already holds, so a
        /// request cannot add fields. On false, earlier edits stay in state, but the caller
        /// discards it. Null values are stored as "".
        /// </summary>
        private static bool ApplyRequestedFields(DeviceConfigState state, ApplyConfigRequest body, out string? error)
        {
            error = null;
            // Only known, managed fields.
            foreach (var kv in body.Fields ?? new Dictionary<string, string>())
            {
                if (!state.Device.ContainsKey(kv.Key))
                { error = (Localizer.T("dmUnknownField") ?? "") + kv.Key + (Localizer.T("dmFieldNotManaged") ?? ""); return false; }
                state.Device[kv.Key] = kv.Value ?? "";
            }
            // Per‑port values on indexed ports — same known‑field rule, no blind
            // pass‑through.
            if (body.Ports != null)
            {
                foreach (var kv in body.Ports)
                {
                    // The port key must parse as an invariant integer in 0..Count-1; with 8 ports,
                    // "8", "-1" and "x" are rejected. NumberStyles.Integer allows surrounding
                    // whitespace and a leading sign, so " 3" selects port 3.
                    if (!int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx) || idx < 0 || idx >= state.Ports.Count)
                    { error = (Localizer.T("dmUnknownPort") ?? "") + kv.Key + (Localizer.T("dmPortNotKnown") ?? ""); return false; }
                    // Each per-port field is held to the same known-key rule as the device fields
                    // above.
                    foreach (var f in kv.Value)
                    {
                        if (!state.Ports[idx].ContainsKey(f.Key))
                        { error = (Localizer.T("dmUnknownField") ?? "") + f.Key + (Localizer.T("dmFieldNotManaged") ?? ""); return false; }
                        state.Ports[idx][f.Key] = f.Value ?? "";
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds one plain object per schema field for the schema endpoint; a null schema or field
        /// list gives an empty list.
        /// </summary>
        private static List<object> DescribeFields(DeviceConfigSchema schema)
        {
            var list = new List<object>();
            if (schema?.Fields == null) return list;
            foreach (var f in schema.Fields)
            {
                var opts = new List<object>();
                // Option values are formatted with the invariant culture, so their text does not
                // depend on the server's locale.
                if (f.Options != null) for (int i = 0; i < f.Options.Length; i++) opts.Add(new { value = f.Options[i].V.ToString(CultureInfo.InvariantCulture), text = f.Options[i].N });
                // options is null, not an empty array, when the field has none.
                list.Add(new { id = f.Id, header = f.DisplayHeader, group = f.Group, type = f.Type,
                    perPort = f.PerPort, readOnly = f.ReadOnly, network = f.Network,
                    min = f.Min, max = f.Max, visibleWhen = f.VisibleWhen, options = opts.Count > 0 ? opts : null });
            }
            return list;
        }

        private static string DescribeDiff(IReadOnlyList<KeyValuePair<string, string>> changes, bool name)
        {
            var sb = new StringBuilder();
            // At most 12 pairs are written. Example: 15 changes give the first 12 "key=value"
            // pairs joined by "; ", then " (+3)", then " [name]" if the name changed.
            int max = Math.Min(changes.Count, 12);
            for (int i = 0; i < max; i++) { if (i > 0) sb.Append("; "); sb.Append(changes[i].Key).Append('=').Append(changes[i].Value); }
            if (changes.Count > max) sb.Append(" (+").Append(changes.Count - max).Append(')');
            if (name) sb.Append(" [name]");
            return sb.ToString();
        }

        private static Gateway? FindGateway(DeviceManagerRoutesContext ctx, string key)
        {
            // A missing registry or an empty key finds nothing, so callers answer 404.
            if (ctx.Registry == null || string.IsNullOrEmpty(key)) return null;
            // list snapshot then resolve by key.
            foreach (var g in ctx.Registry.GatewaySnapshot())
                if (string.Equals(g.Key, key, StringComparison.OrdinalIgnoreCase)) return g;
            return null;
        }

        private static ProfileMatch? SafeResolve(Gateway? gw)
        {
            // Any resolver exception becomes null, which callers treat as an unknown, not-ready
            // profile.
            try { return ProfileResolver.Shared.Resolve(gw); }
            catch (Exception) { return null; } // never aborts the list
        }

        private static bool SafeIsContentActive(DeviceManagerRoutesContext ctx)
        {
            // No delegate means content is not live, so no confirmation is asked; an exception
            // counts as live.
            try { return ctx.IsContentActive != null && ctx.IsContentActive(); }
            catch (Exception) { return true; } // unknown→fail safe (confirm)
        }
    }
}
