using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELM.Model.Sentry
{
    /// <summary>
    /// A reusable, named group of sensors. Rules target a group instead of enumerating sensors
    /// per rule — add a sensor to a group and every rule targeting that group covers it
    /// with no rule edit: that is the point.
    ///
    /// Members are CACHE UIDs ("dev:xxxxxx:1:11"), not snapshot keys, deliberately: a snapshot
    /// key is fabricated per poll cycle and never stable across polls or restarts. The cache UID
    /// is the durable identity; resolving it back to that poll cycle's key happens at match time.
    /// </summary>
    public partial class SentryDeviceGroup : ObservableObject
    {
        // The live member set, assigned ATOMICALLY as one fresh array on every edit. The sentry
        // poll task reads Members concurrently with the UI thread editing the collection; reading
        // the collection itself could observe a half-applied edit, throwing
        // InvalidOperationException mid-evaluation. A volatile reference swap publishes a
        // complete array, so the reader always sees one consistent generation.
        private volatile string[] m_members;

        public SentryDeviceGroup() : this(System.Array.Empty<string>())
        {
        }

        private SentryDeviceGroup(IEnumerable<string> members)
        {
            // Members are copied, so the ObservableCollection never aliases the caller's sequence;
            // Clone relies on this to give independent member sets.
            MemberUids = new ObservableCollection<string>(members);
            // The snapshot is published before the handler is attached, so Members is never null.
            m_members = MemberUids.ToArray();
            MemberUids.CollectionChanged += onMembersChanged;
        }

        /// <summary>
        /// A fresh id per instance; Clone overwrites it to keep the same identity.
        /// </summary>
        [ObservableProperty]
        private string _id = System.Guid.NewGuid().ToString("N");

        [ObservableProperty]
        private string _name = "";

        public ObservableCollection<string> MemberUids { get; }

        /// <summary>Immutable per-generation snapshot for the sentry poll task; safe to enumerate off-thread.</summary>
        public IReadOnlyList<string> Members => m_members;

        private void onMembersChanged(object sender, NotifyCollectionChangedEventArgs a)
        {
            // Sender is always MemberUids (the handler is attached there); the UI thread mutates
            // the collection in place, and this publishes a fresh array for the poll task.
            m_members = MemberUids.ToArray();
        }

        /// <summary>An independent editable copy for the dialog: same identity, own member set.</summary>
        public SentryDeviceGroup Clone()
        {
            // Cloning from the m_members snapshot instead of MemberUids avoids enumerating the
            // live collection.
            return new SentryDeviceGroup(m_members) { Id = Id, Name = Name };
        }
    }
}
