/*
 * Lets the user choose one animation from a fixed set of types, each shown with a name and a
 * thumbnail. The constructor turns the type array into view-model entries, stores them in a
 * ViewModel and makes that ViewModel the window's DataContext. OK, or a double-click once an
 * animation is chosen, closes the window with DialogResult true. The caller then reads the choice
 * from Result. The caller can call ViewModel.select to preselect an entry by type.
 */
namespace TalmeZa.View.Media {
    using System.Windows;
    using System.Windows.Input;
    using System.Collections.Generic;
    using GalaSoft.MvvmLight;
    using System.Linq;
    using TalmeZa.Model.Media.Anim;

    /**
     * Interaction logic for the animationmediasourceconfigwindow.xaml
     */
    public partial class AnimationMediaSourceConfigWindow : MahApps.Metro.Controls.MetroWindow {
        public AnimationMediaSourceConfigWindow() {
            InitializeComponent();

            okBtn.Click += okBtn_Click;

            // Setup animation list
            AnimationMediaSource.EAnimation[] animationTypes = {
                AnimationMediaSource.EAnimation.plain,
                AnimationMediaSource.EAnimation.circle,
                AnimationMediaSource.EAnimation.hollowCircle,
                AnimationMediaSource.EAnimation.rectangle,
                AnimationMediaSource.EAnimation.hollowRectangle,
                AnimationMediaSource.EAnimation.triangle,
                AnimationMediaSource.EAnimation.hline,
                AnimationMediaSource.EAnimation.vline,
                AnimationMediaSource.EAnimation.hvlines,
                AnimationMediaSource.EAnimation.rotatingLine,
                AnimationMediaSource.EAnimation.pie,
                AnimationMediaSource.EAnimation.pulse,
                AnimationMediaSource.EAnimation.strobe,
                AnimationMediaSource.EAnimation.flash2,
                AnimationMediaSource.EAnimation.flash4,
            };
            // Each type gives one entry, in array order, pairing the object from animationFromType
            // with its thumbnail from animationImageFromType.
            List<ViewModel.AnimationViewModel> animations = new List<ViewModel.AnimationViewModel>();
            foreach (AnimationMediaSource.EAnimation animationType in animationTypes) {
                var animation = AnimationMediaSource.animationFromType(animationType);
                var thumbnail = AnimationMediaSource.animationImageFromType(animationType);
                animations.Add(new ViewModel.AnimationViewModel(animation, thumbnail));
            }
            // Animations raises no change notification, so the list is filled before the view
            // model becomes the DataContext below.
            m_viewModel.Animations = animations;

            // Setup UI
            Owner = Application.Current.MainWindow;
            DataContext = m_viewModel;
        }

        /**
         * Get the result of this window
         */
        public ViewModel Result {
            // Returns the same instance the window binds to, so the user's choice is read from
            // Result.Animation after the dialog closes.
            get {
                return m_viewModel;
            }
        }

        private void okBtn_Click(object sender, RoutedEventArgs e) {
            DialogResult = true;
            Close();
        }

        private ViewModel m_viewModel = new ViewModel();

        /// <summary>
        /// A double-click confirms only when an animation is already set. Passing nulls works
        /// because okBtn_Click ignores its arguments.
        /// </summary>
        private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            if (m_viewModel.Animation != null) {
                okBtn_Click(null, null);
            }
        }

        public class ViewModel : ViewModelBase {
            /// <summary>
            /// Takes the first entry whose model Type matches. If no entry matches, Animation
            /// becomes null and the double-click shortcut does nothing.
            /// </summary>
            public void select(AnimationMediaSource.EAnimation type) {
                Animation = Animations.FirstOrDefault(a => a.Model.Type == type);
            }

            public AnimationViewModel Animation { get; set; }
            public List<AnimationViewModel> Animations { get; set; }
            
            public class AnimationViewModel : ViewModelBase {
                /// <summary>
                /// Name is copied from PrettyName once, at construction. Later changes to the model
                /// do not update it.
                /// </summary>
                public AnimationViewModel(Animation animation, System.Windows.Media.ImageSource thumbnail) {
                    Model = animation;
                    Name = animation.PrettyName;
                    Thumbnail = thumbnail;
                }

                public Animation Model { get; set; }
                public string Name { get; set; }
                public System.Windows.Media.ImageSource Thumbnail { get; set; }
            }
        }
    }
}
