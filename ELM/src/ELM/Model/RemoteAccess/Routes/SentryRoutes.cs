/*
 * Registers HTTP endpoints on a route group that expose monitored devices, gateways, rules, alerts
 * and sensor history from a shared SentryRoutesContext, and forward operator actions (identify,
 * DMX addressing, device refresh, discovery, gateway test, alert acknowledgement) to its services.
 * Each handler reads the optional services on the context and answers with an error result when
 * the one it needs is null. Most write actions check RemoteAccessServer.RequireOperator first and
 * record the caller and outcome through ctx.Audit. Per-device refreshes share one RefreshThrottle
 * created in Map, whose cooldown depends on whether content is currently active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELM.Model.Devices;
using ELM.Model.Devices.Projection;
using ELM.Model.Sentry;
using ELM.Model.RemoteAccess.History;
using ELM.Model.RemoteAccess;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace ELM.Model.RemoteAccess.Routes
{
	/// <summary>
	/// Holds no state of its own beyond the cooldowns; all per-request data comes from the context
	/// passed to Map and the throttle it creates.
	/// </summary>
	public static class SentryRoutes
	{
		/// <summary>
		/// Minimum gap between refreshes of one device while content is active; also sets how long
		/// idle throttle entries are kept.
		/// </summary>
		public static readonly TimeSpan LitRefreshCooldown = TimeSpan.FromSeconds(30);

		/// <summary>
		/// Minimum gap between refreshes of one device while content is not active.
		/// </summary>
		public static readonly TimeSpan DarkRefreshCooldown = TimeSpan.FromSeconds(3);

		public sealed class DmxAddressRequest
		{
			public int Address { get; set; }
		}

		public sealed class PinRequest
		{
			public bool Pinned { get; set; } = true;
		}

		/// <summary>
		/// Rate limiter keyed by string that remembers the last successful acquire time per key;
		/// all access goes through m_lock, so concurrent requests for the same key see a single
		/// ordering.
		/// </summary>
		private sealed class RefreshThrottle
		{
			private readonly object m_lock = new object();

			/// <summary>
			/// Keys compare case-insensitively, so two spellings of the same uid differing only in
			/// letter case share one cooldown.
			/// </summary>
			private readonly Dictionary<string, DateTime> m_last = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

			/// <summary>
			/// Starts at MinValue so the first TryAcquire call always runs a sweep.
			/// </summary>
			private DateTime m_lastSweep = DateTime.MinValue;

			/// <summary>
			/// Returns true and stamps the key with the current UTC time when no earlier stamp
			/// exists or the cooldown has passed; otherwise returns false and reports the time
			/// still to wait. Example: lit cooldown 30 s, last stamp 12 s ago, so elapsed 12 &lt;
			/// 30, remaining 18 s and false.
			/// </summary>
			public bool TryAcquire(string key, TimeSpan cooldown, out TimeSpan remaining)
			{
				remaining = TimeSpan.Zero;
				DateTime now = DateTime.UtcNow;
				lock (m_lock)
				{
					// At most once every five minutes, drops entries older than 90 s (the 30 s lit
					// cooldown plus one minute). Since no cooldown used here exceeds 30 s, a
					// removed entry could not have blocked a request anyway.
					if (now - m_lastSweep > TimeSpan.FromMinutes(5))
					{
						m_lastSweep = now;
						List<string> stale = new List<string>();
						foreach (KeyValuePair<string, DateTime> entry in m_last)
						{
							// Stale keys are collected first and removed afterwards because a
							// Dictionary cannot be modified while it is being enumerated.
							if (now - entry.Value > LitRefreshCooldown + TimeSpan.FromMinutes(1))
							{
								stale.Add(entry.Key);
							}
						}
						for (int i = 0; i < stale.Count; i++)
						{
							m_last.Remove(stale[i]);
						}
					}
					if (m_last.TryGetValue(key, out DateTime last))
					{
						TimeSpan elapsed = now - last;
						if (elapsed < cooldown)
						{
							remaining = cooldown - elapsed;
							return false;
						}
					}
					// A refused request does not reach this line, so repeated refused attempts
					// never push the cooldown further out.
					m_last[key] = now;
					return true;
				}
			}
		}

		/// <summary>
		/// Throws ArgumentNullException for a null group or context; every handler captures ctx, so
		/// it must stay valid for the life of the routes.
		/// </summary>
		public static void Map(RouteGroupBuilder group, SentryRoutesContext ctx)
		{
			if (group == null)
			{
				throw new ArgumentNullException("group");
			}
			if (ctx == null)
			{
				throw new ArgumentNullException("ctx");
			}
			// One throttle per Map call, captured by the refresh handler, so it is shared across
			// all requests to that route but not across groups.
			RefreshThrottle throttle = new RefreshThrottle();
			group.MapGet(awe.jlw(143691), (Delegate)(Func<HttpContext, string, int?, int?, IResult>)delegate(HttpContext http, string filter, int? offset, int? limit)
			{
				// Missing offset becomes 0 and missing limit becomes 50 before the registry query;
				// the capacity notice is then computed from the page's total, not its item count.
				ServiceReadModel.DevicePageDto devicePageDto = ServiceReadModel.QueryDevicePage(ctx.Registry, filter, offset.GetValueOrDefault(), limit.GetValueOrDefault(50));
				devicePageDto.CapacityNotice = CapacityNotice(ctx, devicePageDto.Total);
				return Microsoft.AspNetCore.Http.Results.Ok<ServiceReadModel.DevicePageDto>(devicePageDto);
			});
			group.MapGet(awe.jlw(143705), (Delegate)(Func<string, IResult>)delegate(string uid)
			{
				if (!RdmUid.TryParse(uid, out var value))
				{
					return Microsoft.AspNetCore.Http.Results.BadRequest<ErrorReply<string>>(new ErrorReply<string>(awe.jlw(148986)));
				}
				Device device;
				// Answers 404 when the registry is null, the uid is unknown, or the lookup yields
				// a null device; the found device is returned with its sensors included.
				return (ctx.Registry != null && ctx.Registry.TryGetDevice(value, out device) && device != null) ? Microsoft.AspNetCore.Http.Results.Ok<ServiceReadModel.DeviceDto>(ServiceReadModel.ToDto(device, includeSensors: true)) : Microsoft.AspNetCore.Http.Results.NotFound<ErrorReply<string>>(new ErrorReply<string>(awe.jlw(148946)));
			});
			group.MapGet(awe.jlw(143669), (Delegate)(Func<IResult>)(() => Microsoft.AspNetCore.Http.Results.Ok<List<ServiceReadModel.GatewayDto>>(ServiceReadModel.QueryGateways(ctx.Registry))));
			group.MapGet(awe.jlw(143623), (Delegate)(Func<string, IResult>)((string key) => Microsoft.AspNetCore.Http.Results.Ok<List<ServiceReadModel.DeviceDto>>(ServiceReadModel.QueryDevicesForGateway(ctx.Registry, key))));
			group.MapGet(awe.jlw(143647), (Delegate)(Func<IResult>)(() => Microsoft.AspNetCore.Http.Results.Ok(BuildStatus(ctx))));
			group.MapGet(awe.jlw(143863), (Delegate)(Func<IResult>)delegate
			{
				// A null rule service or rule list gives an empty JSON array rather than an error.
				IReadOnlyList<SentryRule> readOnlyList = ctx.Rules?.Rules;
				List<object> list = new List<object>();
				if (readOnlyList != null)
				{
					for (int i = 0; i < readOnlyList.Count; i++)
					{
						SentryRule sentryRule = readOnlyList[i];
						list.Add(new
						{
							id = sentryRule.Id,
							name = sentryRule.Name,
							kind = sentryRule.Kind.ToString(),
							subject = sentryRule.Subject.ToString(),
							severity = sentryRule.Severity.ToString(),
							enabled = sentryRule.Enabled,
							scopeKind = sentryRule.ScopeKind.ToString(),
							target = sentryRule.TargetDisplay
						});
					}
				}
				return Microsoft.AspNetCore.Http.Results.Ok<List<object>>(list);
			});
			group.MapGet(awe.jlw(143820), (Delegate)(Func<int?, int?, IResult>)delegate(int? hours, int? limit)
			{
				if (ctx.Alerts == null)
				{
					return Microsoft.AspNetCore.Http.Results.Ok(Array.Empty<object>());
				}
				DateTime utcNow = DateTime.UtcNow;
				// Window length defaults to 24 hours and is clamped to 1..2160 hours; e.g.
				// hours=5000 becomes 2160, so the window starts 90 days back.
				DateTime from = utcNow.AddHours(-Math.Clamp(hours.GetValueOrDefault(24), 1, 2160));
				// Limit defaults to 200 and is clamped to 1..1000; the query also returns the ids
				// still unacknowledged, used to set each record's unack flag.
				IReadOnlyList<AlertRecord> readOnlyList = ctx.Alerts.QueryAlerts(from, utcNow, Math.Clamp(limit.GetValueOrDefault(200), 1, 1000), out var unacknowledgedIds);
				List<object> list = new List<object>(readOnlyList.Count);
				for (int i = 0; i < readOnlyList.Count; i++)
				{
					AlertRecord alertRecord = readOnlyList[i];
					list.Add(new
					{
						id = alertRecord.Id,
						at = alertRecord.TimestampUtc,
						rule = alertRecord.RuleName,
						severity = alertRecord.Severity,
						title = alertRecord.Title,
						message = alertRecord.Message,
						deviceUid = alertRecord.DeviceUid,
						gatewayKey = alertRecord.GatewayKey,
						sensor = alertRecord.SensorName,
						value = alertRecord.Value,
						isRecovery = alertRecord.IsRecovery,
						unack = unacknowledgedIds.Contains(alertRecord.Id)
					});
				}
				return Microsoft.AspNetCore.Http.Results.Ok<List<object>>(list);
			});
			group.MapGet(awe.jlw(146298), (Delegate)(Func<string, int, int?, int?, IResult>)delegate(string uid, int sensor, int? hours, int? points)
			{
				if (!RdmUid.TryParse(uid, out var value))
				{
					return Microsoft.AspNetCore.Http.Results.BadRequest<ErrorReply<string>>(new ErrorReply<string>(awe.jlw(148695)));
				}
				// The sensor index is cast to byte below, so values outside 0..255 are refused
				// here instead of wrapping.
				if (sensor < 0 || sensor > 255)
				{
					return Microsoft.AspNetCore.Http.Results.BadRequest<ErrorReply<string>>(new ErrorReply<string>(awe.jlw(148657)));
				}
				// Without a history store the reply is still 200, with enabled false and no
				// samples, so clients need not treat it as an error.
				if (ctx.History == null)
				{
					return Microsoft.AspNetCore.Http.Results.Ok((object)new
					{
						enabled = false,
						samples = Array.Empty<object>()
					});
				}
				DateTime utcNow = DateTime.UtcNow;
				// History allows a wider window than alerts: 1..8760 hours (one year), default 24;
				// point count defaults to 500 and is clamped to 2..5000.
				DateTime fromUtc = utcNow.AddHours(-Math.Clamp(hours.GetValueOrDefault(24), 1, 8760));
				IReadOnlyList<StoredSample> readOnlyList = ctx.History.Query(value, (byte)sensor, fromUtc, utcNow, Math.Clamp(points.GetValueOrDefault(500), 2, 5000));
				List<object> list = new List<object>(readOnlyList.Count);
				for (int i = 0; i < readOnlyList.Count; i++)
				{
					StoredSample storedSample = readOnlyList[i];
					list.Add(new
					{
						t = storedSample.TimestampUtc,
						v = storedSample.Value
					});
				}
				return Microsoft.AspNetCore.Http.Results.Ok((object)new
				{
					// enabled and pinned are read from the store after the query and describe the
					// sensor's recording state, independent of whether any samples came back.
					enabled = ctx.History.ShouldRecord(value, (byte)sensor),
					pinned = ctx.History.IsPinned(value, (byte)sensor),
					samples = list
				});
			});
			group.MapPost(awe.jlw(146227), (Delegate)(Func<HttpContext, string, int, PinRequest, IResult>)delegate(HttpContext http, string uid, int sensor, PinRequest body)
			{
				if (!RdmUid.TryParse(uid, out var value))
				{
					return Microsoft.AspNetCore.Http.Results.BadRequest<ErrorReply<string>>(new ErrorReply<string>(awe.jlw(147986)));
				}
				if (sensor < 0 || sensor > 255)
				{
					return Microsoft.AspNetCore.Http.Results.BadRequest<ErrorReply<string>>(new ErrorReply<string>(awe.jlw(148221)));
				}
				if (ctx.History == null)
				{
					return Microsoft.AspNetCore.Http.Results.Problem(awe.jlw(148158), (string)null, (int?)null, (string)null, (string)null, (IEnumerable<KeyValuePair<string, object>>)null);
				}
				// A missing body pins, matching PinRequest's own default of true; only an explicit
				// false unpins.
				bool pinned = body?.Pinned ?? true;
				if (pinned)
				{
					ctx.History.Pin(value, (byte)sensor);
				}
				else
				{
					ctx.History.Unpin(value, (byte)sensor);
				}
				return Microsoft.AspNetCore.Http.Results.Ok((object)new
				{
					ok = true,
					pinned = pinned
				});
			});
			group.MapGet(awe.jlw(146203), (Delegate)(Func<HttpContext, CancellationToken, Task>)async delegate(HttpContext http, CancellationToken ct)
			{
				if (ctx.Events == null)
				{
					// With no event source the response is a bare 503; otherwise the request stays
					// open until StreamAsync returns or the token is cancelled.
					http.Response.StatusCode = 503;
				}
				else
				{
					await ctx.Events.StreamAsync(http, ct).ConfigureAwait(continueOnCapturedContext: false);
				}
			});
			group.MapPost(awe.jlw(140549), (Delegate)(Func<HttpContext, string, bool?, Task<IResult>>)async delegate(HttpContext http, string uid, bool? on)
			{
				// The operator check runs before the uid is parsed, so callers without the role
				// get the authorization error even for bad input.
				if (!RemoteAccessServer.RequireOperator(http, out IResult error))
				{
					return error;
				}
				RemoteAccessPrincipal principal = RemoteAccessServer.GetPrincipal(http);
				IResult res;
				if (!RdmUid.TryParse(uid, out var value))
				{
					res = Microsoft.AspNetCore.Http.Results.BadRequest<ErrorReply<string>>(new ErrorReply<string>(awe.jlw(145162)));
				}
				else if (ctx.Control == null)
				{
					res = Microsoft.AspNetCore.Http.Results.Problem(awe.jlw(144940), (string)null, (int?)null, (string)null, (string)null, (IEnumerable<KeyValuePair<string, object>>)null);
				}
				else
				{
					// A missing on parameter switches identify on.
					bool isOn = on ?? true;
					RdmControlResult rdmControlResult = await ctx.Control.SetIdentifyAsync(value, isOn).ConfigureAwait(continueOnCapturedContext: false);
					// The audit entry is written after the control call for every outcome,
					// including failures, with the outcome name as its result.
					ctx.Audit?.Write(principal, awe.jlw(144724), uid, isOn ? awe.jlw(144695) : awe.jlw(144683), rdmControlResult.Outcome.ToString());
					// Any outcome other than Ok is reported as 409 with the control result's
					// message.
					res = ((rdmControlResult.Outcome == RdmControlOutcome.Ok) ? Microsoft.AspNetCore.Http.Results.Ok((object)new
					{
						ok = true,
						identify = isOn
					}) : Microsoft.AspNetCore.Http.Results.Json<ErrorReply<string>>(new ErrorReply<string>(rdmControlResult.Message), (System.Text.Json.JsonSerializerOptions)null, null, 409));
				}
				return res;
			});
			// The operator check runs synchronously; a refused caller gets the error wrapped in a
			// completed task and TestGateway is never started.
			group.MapPost(awe.jlw(142812), (Delegate)(Func<HttpContext, string, CancellationToken, Task<IResult>>)((HttpContext http, string key, CancellationToken ct) => RemoteAccessServer.RequireOperator(http, out var error) ? TestGateway(http, ctx, key, ct) : Task.FromResult(error)));
			group.MapPost(awe.jlw(142570), (Delegate)(Func<HttpContext, string, DmxAddressRequest, Task<IResult>>)async delegate(HttpContext http, string uid, DmxAddressRequest body)
			{
				if (!RemoteAccessServer.RequireOperator(http, out IResult error))
				{
					return error;
				}
				RemoteAccessPrincipal principal = RemoteAccessServer.GetPrincipal(http);
				if (!RdmUid.TryParse(uid, out var value))
				{
					return Microsoft.AspNetCore.Http.Results.BadRequest<ErrorReply<string>>(new ErrorReply<string>(awe.jlw(144363)));
				}
				if (ctx.Control == null)
				{
					return Microsoft.AspNetCore.Http.Results.Problem(awe.jlw(144378), (string)null, (int?)null, (string)null, (string)null, (IEnumerable<KeyValuePair<string, object>>)null);
				}
				if (body == null)
				{
					return Microsoft.AspNetCore.Http.Results.BadRequest<ErrorReply<string>>(new ErrorReply<string>(awe.jlw(146945)));
				}
				// Addresses 1..32767 are accepted, which is the positive range of short, so the
				// cast below cannot overflow.
				if (body.Address < 1 || body.Address > 32767)
				{
					return Microsoft.AspNetCore.Http.Results.BadRequest<ErrorReply<string>>(new ErrorReply<string>(awe.jlw(147180)));
				}
				RdmControlResult rdmControlResult = await ctx.Control.SetDmxAddressAsync(value, (short)body.Address).ConfigureAwait(continueOnCapturedContext: false);
				// The address is formatted with the invariant culture so the audit text does not
				// vary with the server locale.
				ctx.Audit?.Write(principal, awe.jlw(147149), uid, awe.jlw(147122) + body.Address.ToString(CultureInfo.InvariantCulture), rdmControlResult.Outcome.ToString());
				return ((rdmControlResult.Outcome == RdmControlOutcome.Ok) ? Microsoft.AspNetCore.Http.Results.Ok((object)new
				{
					ok = true,
					address = body.Address
				}) : Microsoft.AspNetCore.Http.Results.Json<ErrorReply<string>>(new ErrorReply<string>(rdmControlResult.Message), (System.Text.Json.JsonSerializerOptions)null, null, 409));
			});
			group.MapPost(awe.jlw(142452), (Delegate)(Func<HttpContext, string, IResult>)delegate(HttpContext http, string uid)
			{
				ELM.Model.RemoteAccess.RemoteAccessPrincipal principal = RemoteAccessServer.GetPrincipal(http);
				if (!RdmUid.TryParse(uid, out var value))
				{
					return Microsoft.AspNetCore.Http.Results.BadRequest<ErrorReply<string>>(new ErrorReply<string>(awe.jlw(147733)));
				}
				if (ctx.Poll == null)
				{
					return Microsoft.AspNetCore.Http.Results.Problem(awe.jlw(147692), (string)null, (int?)null, (string)null, (string)null, (IEnumerable<KeyValuePair<string, object>>)null);
				}
				// When content is active the 30 s cooldown applies, otherwise 3 s; the state is
				// sampled once and reused for the audit and reply.
				bool contentActive = SafeIsContentActive(ctx);
				TimeSpan cooldown = (contentActive ? LitRefreshCooldown : DarkRefreshCooldown);
				TimeSpan remaining;
				// The throttle key is the uid text as sent, not the parsed value; a refused
				// attempt is audited as well.
				if (!throttle.TryAcquire(uid, cooldown, out remaining))
				{
					ctx.Audit?.Write(principal, awe.jlw(147668), uid, contentActive ? awe.jlw(151459) : awe.jlw(151507), awe.jlw(151486));
					// Remaining time is rounded up to whole seconds, e.g. 17.4 s becomes 18, so a
					// client waiting that long is never early; the reply body carries the same
					// number with status 429.
					http.Response.Headers[awe.jlw(151444)] = ((int)Math.Ceiling(remaining.TotalSeconds)).ToString(CultureInfo.InvariantCulture);
					return Microsoft.AspNetCore.Http.Results.Json<ThrottledReply<string, int, bool>>(new ThrottledReply<string, int, bool>(contentActive ? awe.jlw(151105) : awe.jlw(151138), (int)Math.Ceiling(remaining.TotalSeconds), contentActive), (System.Text.Json.JsonSerializerOptions)null, null, 429);
				}
				// The refresh is started and the reply returns without waiting for any device
				// result; busy tells the client content was active.
				ctx.Poll.RefreshDevice(value);
				ctx.Audit?.Write(principal, awe.jlw(151059), uid, contentActive ? awe.jlw(151459) : null, awe.jlw(151277));
				return Microsoft.AspNetCore.Http.Results.Ok((object)new
				{
					ok = true,
					busy = contentActive
				});
			});
			// Both actions check the operator role before delegating to their helper.
			group.MapPost(awe.jlw(142358), (Delegate)(IResult (HttpContext http) => !RemoteAccessServer.RequireOperator(http, out var error) ? error : RunMonitoringCycle(http, ctx)));
			group.MapPost(awe.jlw(142482), (Delegate)(IResult (HttpContext http, string id) => RemoteAccessServer.RequireOperator(http, out var error) ? AcknowledgeAlert(http, ctx, id) : error));
		}

		private static Gateway FindGateway(SentryRoutesContext ctx, string key)
		{
			// Null when there is no registry or the key is null or empty.
			if (ctx.Registry == null || string.IsNullOrEmpty(key))
			{
				return null;
			}
			foreach (Gateway item in ctx.Registry.GatewaySnapshot())
			{
				// Walks a snapshot of gateways and returns the first whose key matches ignoring
				// case, or null when none does.
				if (string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
				{
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// A null delegate counts as not active, but an exception counts as active, so on failure
		/// the longer cooldown and the busy refusal of a discovery cycle apply.
		/// </summary>
		private static bool SafeIsContentActive(SentryRoutesContext ctx)
		{
			try
			{
				return ctx.IsContentActive?.Invoke() ?? false;
			}
			catch (Exception)
			{
				return true;
			}
		}

		private static object BuildStatus(SentryRoutesContext ctx)
		{
			// A null poll service reports Disabled; darkTime below is always the inverse of lit.
			MonitoringStatus monitoringStatus = ctx.Poll?.Status ?? MonitoringStatus.Disabled;
			bool contentActive = SafeIsContentActive(ctx);
			int gateways = ctx.Registry?.GatewaySnapshot()?.Count ?? 0;
			int devices = ctx.Registry?.CountDevices(null) ?? 0;
			return new
			{
				status = monitoringStatus.ToString(),
				darkTime = !contentActive,
				gateways = gateways,
				devices = devices,
				capacityNotice = CapacityNotice(ctx, devices),
				lit = contentActive
			};
		}

		private static string CapacityNotice(SentryRoutesContext ctx, int total)
		{
			int cap;
			try
			{
				// A null delegate means no cap; a throwing delegate suppresses the notice rather
				// than failing the request.
				cap = ctx.MaxMonitoredDevices?.Invoke() ?? int.MaxValue;
			}
			catch (Exception)
			{
				return null;
			}
			// Zero, negative and int.MaxValue caps are all treated as unlimited.
			if (cap <= 0 || cap == int.MaxValue)
			{
				return null;
			}
			// Example: cap 100 with 120 devices passes cap and total to the notice format; 100
			// devices or fewer gives null.
			if (total <= cap)
			{
				return null;
			}
			return string.Format(CultureInfo.InvariantCulture, awe.jlw(142296), (object)cap, (object)total);
		}

		private static IResult RunMonitoringCycle(HttpContext http, SentryRoutesContext ctx)
		{
			RemoteAccessPrincipal principal = RemoteAccessServer.GetPrincipal(http);
			if (ctx.Poll == null)
			{
				return Microsoft.AspNetCore.Http.Results.Problem(awe.jlw(151292), (string)null, (int?)null, (string)null, (string)null, (IEnumerable<KeyValuePair<string, object>>)null);
			}
			// While content is active the cycle is refused with 409 and the refusal is audited, so
			// discovery does not run during activity.
			if (SafeIsContentActive(ctx))
			{
				ctx.Audit?.Write(principal, awe.jlw(151214), "", awe.jlw(151002), awe.jlw(149910));
				return Microsoft.AspNetCore.Http.Results.Json<BusyReply<string, bool>>(new BusyReply<string, bool>(awe.jlw(149918), true), (System.Text.Json.JsonSerializerOptions)null, null, 409);
			}
			// Discovery is triggered and the method returns at once, before the cycle completes.
			ctx.Poll.ForceDiscoverNow();
			ctx.Audit?.Write(principal, awe.jlw(149523), "", null, awe.jlw(149702));
			return Microsoft.AspNetCore.Http.Results.Ok<OkReply<bool>>(new OkReply<bool>(true));
		}

		private static async Task<IResult> TestGateway(HttpContext http, SentryRoutesContext ctx, string key, CancellationToken ct)
		{
			ELM.Model.RemoteAccess.RemoteAccessPrincipal p = RemoteAccessServer.GetPrincipal(http);
			if (ctx.IdentifyGateway == null)
			{
				return Microsoft.AspNetCore.Http.Results.Problem(awe.jlw(144802), (string)null, (int?)null, (string)null, (string)null, (IEnumerable<KeyValuePair<string, object>>)null);
			}
			Gateway g = FindGateway(ctx, key);
			if (g == null)
			{
				return Microsoft.AspNetCore.Http.Results.NotFound<ErrorReply<string>>(new ErrorReply<string>(awe.jlw(144499)));
			}
			try
			{
				// Identifies the gateway by the IP recorded on the snapshot entry found by key.
				await ctx.IdentifyGateway(g.Ip, ct).ConfigureAwait(continueOnCapturedContext: false);
				ctx.Audit?.Write(p, awe.jlw(144460), key, null, awe.jlw(144464));
				return Microsoft.AspNetCore.Http.Results.Ok<OkReply<bool>>(new OkReply<bool>(true));
			}
			catch (Exception ex)
			{
				// Any exception from the identify call, including cancellation, is audited with
				// its message and returned as 502.
				ctx.Audit?.Write(p, awe.jlw(144460), key, ex.Message, awe.jlw(144439));
				return Microsoft.AspNetCore.Http.Results.Json<ErrorReply<string>>(new ErrorReply<string>(ex.Message), (System.Text.Json.JsonSerializerOptions)null, null, 502);
			}
		}

		private static IResult AcknowledgeAlert(HttpContext http, SentryRoutesContext ctx, string id)
		{
			ELM.Model.RemoteAccess.RemoteAccessPrincipal p = RemoteAccessServer.GetPrincipal(http);
			// When there is no alert service nothing is acknowledged, yet the action is still
			// audited and the reply is 200; a null principal passes a null user name.
			ctx.Alerts?.Acknowledge(id, p?.UserName);
			ctx.Audit?.Write(p, awe.jlw(149677), id, null, awe.jlw(145272));
			return Microsoft.AspNetCore.Http.Results.Ok<OkReply<bool>>(new OkReply<bool>(true));
		}
	}
}
