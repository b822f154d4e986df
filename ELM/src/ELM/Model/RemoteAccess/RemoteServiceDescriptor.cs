using System;
using Microsoft.AspNetCore.Routing;

namespace ELM.Model.RemoteAccess
{
    /// <summary>
    /// A service that remote access can host: an Id, an entitlement gate
    /// (IsEntitled) and the routes to map.
    /// </summary>
    public sealed class RemoteServiceDescriptor
    {
        public RemoteServiceDescriptor(string id, string displayNameKey, string defaultDisplayName, Func<bool> isEntitled, Action<RouteGroupBuilder> mapRoutes, string uiModule)
        {
            // A blank id is rejected because ids are the registry's replacement and lookup key.
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentNullException(nameof(id));
            Id = id;
            DisplayNameKey = displayNameKey ?? "";
            // The id doubles as the display name so a descriptor always has something to show.
            DefaultDisplayName = defaultDisplayName ?? id;
            // A missing gate means never entitled, so callers can invoke IsEntitled without a null
            // check.
            IsEntitled = isEntitled ?? (() => false);
            // MapRoutes is stored as given and may be null.
            MapRoutes = mapRoutes;
            UiModule = uiModule ?? "";
        }

        public string Id { get; }

        /// <summary>Key for a localized name.</summary>
        public string DisplayNameKey { get; }

        /// <summary>Display name; the id when none was given.</summary>
        public string DefaultDisplayName { get; }

        /// <summary>Entitlement gate; never null.</summary>
        public Func<bool> IsEntitled { get; }

        public Action<RouteGroupBuilder> MapRoutes { get; }

        /// <summary>UI module of the service; empty = none.</summary>
        public string UiModule { get; }
    }
}
