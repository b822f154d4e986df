/*
 * Presents a SequenceManager's stage groups to the UI as StagesGroupViewModel items and sends
 * group edits on to that model. Create, delete and move go to the SequenceManager first. Additions
 * and deletions reach Groups only through the model's GroupAdded and GroupDeleted events, which
 * are handled through the UI dispatcher. Moves update the collection directly. Source and
 * thumbnail changes on the console's media slots are funnelled into one deferred action that later
 * asks each group to update its media.
 */
using System.Collections.ObjectModel;

using ELM.Model.Media;
using ELM.Model.Sequences;
using ELM.Model.Threading;
using ELM.ViewModel.Stage;
using ELM.View;

using SnappyFiltering;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELM
{
    namespace ViewModel
    {
        namespace Sequences
        {
            using Stage;

            public class SequenceManagerViewModel : ObservableObject
            {
                private readonly SequenceManager m_sequenceManager;
                private readonly IMainView m_mainView;

                public ObservableCollection<StagesGroupViewModel> Groups { get; }= new ObservableCollection<StagesGroupViewModel>();
                /// <summary>
                /// Runs updateMedia after the delay that the slot event handlers request.
                /// </summary>
                private readonly DeferredAction m_deferredUpdateMedia;

                public SequenceManagerViewModel(SequenceManager sequenceManager, StagesViewModel stagesViewModel, IMainView mainView)
                {                    
                    m_sequenceManager = sequenceManager;
                    m_mainView = mainView;
                    Stages = stagesViewModel;
                    // Built from the groups the model holds now. Later additions and deletions
                    // arrive through the events subscribed below.
                    IEnumerable<StagesGroupViewModel> list = sequenceManager.Groups.Select(a => new StagesGroupViewModel(a, mainView));
                    Groups = new ObservableCollection<StagesGroupViewModel>(list);
                    GroupsPerformer = new StagesGroupsPerformerViewModel(this);
                    m_sequenceManager.GroupAdded += M_sequenceManager_GroupAdded;
                    m_sequenceManager.GroupDeleted += M_sequenceManager_GroupDeleted;

                    // Only the slots that exist at construction are subscribed to.
                    foreach (var slot in m_mainView.Console.MediaManager.Slots)
                    {
                        slot.SourceChange += Slot_SourceChange;
                        slot.ThumbnailChange += Slot_ThumbnailChange;
                    }
                    m_deferredUpdateMedia = DeferredAction.Create(() => updateMedia());
                }
                public SequenceManager Model => m_sequenceManager;

                public IMainView MainView
                {
                    get
                    {
                        return m_mainView;
                    }
                }

                public StagesGroupsPerformerViewModel GroupsPerformer { get; }

                public StagesViewModel Stages { get; }

                public bool HasGroups => Groups.Any();

                public StagesGroupViewModel createGroup()
                {
                    var group = new StagesGroup(m_mainView.Console);
                    m_sequenceManager.addGroup(group);
                    // The view model is here only if the GroupAdded handler has already run. If
                    // that work was queued for the UI thread instead, this returns null.
                    var retVal = Groups.FirstOrDefault(a => a.Model == group);
                    m_mainView.HasBeenModified = true;
                    return retVal;
                }

                public void deleteGroup(StagesGroupViewModel group)
                {
                    // The matching view model is removed by M_sequenceManager_GroupDeleted, not
                    // here.
                    m_sequenceManager.deleteGroup(group.Model);
                    m_mainView.HasBeenModified = true;
                }

                public void moveGroupAfter(StagesGroupViewModel group, StagesGroupViewModel target)
                {
                    m_sequenceManager.moveGroupAfter(group.Model, target?.Model);

                    // move in the view
                    int idx = Groups.IndexOf(group);
                    // A null target moves the group to the front. In A, B, C, D, moving A (index
                    // 0) after C (index 2) keeps tidx at 2 and gives B, C, A, D. Moving D (index
                    // 3) after A (index 0) raises tidx to 1 and gives A, D, B, C, because a target
                    // before the group needs the slot one past it.
                    int tidx = 0;
                    if (target != null)
                    {
                        tidx = Groups.IndexOf(target);
                        if (tidx < idx)
                            tidx++;
                    }
                    Groups.Move(idx, tidx);

                    m_mainView.HasBeenModified = true;
                }

                public void refreshGroupStatus()
                {
                    foreach (var group in Groups)
                    {
                        group.refreshStatus();
                    }
                }

                public event EventHandler GroupsChanged;

                private void M_sequenceManager_GroupDeleted(object sender, StagesGroup group)
                {
                    // The collection change and its notifications run through UiDispatch, so they
                    // happen on the UI thread.
                    UiDispatch.CheckBeginInvokeOnUI(() =>
                    {
                        var gg = Groups.FirstOrDefault(a => a.Model == group);
                        if (gg != null)
                        {
                            Groups.Remove(gg);
                            GroupsChanged?.Invoke(this, EventArgs.Empty);
                        }
                        // HasGroups is re-announced even when no matching view model was found.
                        OnPropertyChanged(nameof(HasGroups));
                    });                    
                }

                private void M_sequenceManager_GroupAdded(object sender, StagesGroup group)
                {
                    UiDispatch.CheckBeginInvokeOnUI(() =>
                    {
                        var g = new StagesGroupViewModel(group, m_mainView);
                        Groups.Add(g);
                        GroupsChanged?.Invoke(this, EventArgs.Empty);
                        OnPropertyChanged(nameof(HasGroups));
                    });
                }

                private void Slot_ThumbnailChange(object sender, BitmapSource a)
                {
                    // A thumbnail change asks for a 1000 ms delay and a source change for 2000 ms.
                    // Both go through the same deferred action rather than calling updateMedia
                    // directly.
                    m_deferredUpdateMedia.Defer(TimeSpan.FromMilliseconds(1000));
                }

                private void Slot_SourceChange(MediaSlot slot, MediaSlot.ESourceChangeReason reason)
                {
                    m_deferredUpdateMedia.Defer(TimeSpan.FromMilliseconds(2000));
                }

                private void updateMedia()
                {
                    // Each group refreshes its own media. The set of slots they read is not passed
                    // in here.
                    foreach (var group in Groups)
                    {
                        group.updateMedia();
                    }
                }
            }
        }
    }
}
