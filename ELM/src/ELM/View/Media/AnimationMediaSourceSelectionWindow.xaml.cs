/*
 * Shows a dialog for picking animations: built-in simple animations with rendered thumbnails, and
 * GLSL shader animations split across community (sce), plain complex and audio-reactive tabs.
 * Static fields carry the chosen tab, the grayscale toggle, the last picked shader and the window
 * position from one dialog to the next within the session. The constructor restores them, and the
 * OK path stores them again. Text filters hide list items and also deselect them. After
 * DialogResult is true, callers read Result for the selected items and SelectedEffectPanel for the
 * tab that was accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model.Media;
using ELM.Model.Media.Anim;
using ELM.Model.Media.GLSL;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ELM.View.Media
{
    public partial class AnimationMediaSourceSelectionWindow : MetroWindow
    {
        private readonly bool m_only3D = false;
        /// <summary>
        /// These instance copies take the static tab flags when the window is built. The 3D-only
        /// constructor path overwrites the copies, not the statics, so a restricted dialog cannot
        /// change which tab a normal dialog opens on.
        /// </summary>
        private bool   m_sceSelectedInitial = m_sceSelected;
        private bool   m_complexSelectedInitial = m_complexSelected;
        private bool   m_complexWithAudioSelectedInitial = m_complexWithAudioSelected;
        /// <summary>
        /// Static, so every dialog shares one remembered placement: the constructor restores it and
        /// OnClosing saves it.
        /// </summary>
        private static ViewConstants.WindowPosition m_position = new ViewConstants.WindowPosition();
        private static bool m_sceSelected = false;
        private static bool m_complexSelected = true;
        public static bool m_complexWithAudioSelected = false;
        private static bool m_grayscale = false;
        private static string m_lastSelectedComplex = "";
        private static AnimationMediaSource.EAnimation m_lastSelectedSimple = AnimationMediaSource.EAnimation.circle;
        private ViewModel m_viewModel = new ViewModel();

        /// <summary>
        /// SelectedEffectPanel returns this; the sce tab is reported as complex, since both hold
        /// non-audio shaders.
        /// </summary>
        public enum EEffectType
        {
            basic,
            complex,
            audio
        }

        /// <summary>
        /// multipleSelection sets Extended or Single selection on all four list boxes. only3D keeps
        /// only volume shaders, empties the simple list and collapses its tab.
        /// </summary>
        public AnimationMediaSourceSelectionWindow(bool multipleSelection = true, bool only3D = false)
        {
            InitializeComponent();
            m_only3D = only3D;
            okBtn.Click += okBtn_Click;
            m_position.restore(this);
            // Animations
            var animationList = new List<AnimationMediaSource.EAnimation> { 
                AnimationMediaSource.EAnimation.plain, 
                AnimationMediaSource.EAnimation.colorChange, 
                AnimationMediaSource.EAnimation.colorScroll, 
                AnimationMediaSource.EAnimation.hline, 
                AnimationMediaSource.EAnimation.vline,
                AnimationMediaSource.EAnimation.circle, 
                AnimationMediaSource.EAnimation.hollowCircle,
                AnimationMediaSource.EAnimation.rectangle, 
                AnimationMediaSource.EAnimation.hollowRectangle,
                AnimationMediaSource.EAnimation.pulse,
                AnimationMediaSource.EAnimation.hvlines,
                AnimationMediaSource.EAnimation.rotatingLine,
                AnimationMediaSource.EAnimation.pie,
                AnimationMediaSource.EAnimation.noise,
                AnimationMediaSource.EAnimation.bouncingSquares,
                AnimationMediaSource.EAnimation.raindrops,
                AnimationMediaSource.EAnimation.movingRainbow,
                AnimationMediaSource.EAnimation.fireworks,
                AnimationMediaSource.EAnimation.snake,
                AnimationMediaSource.EAnimation.flash2,
                AnimationMediaSource.EAnimation.strobe
            };
            // The list above sets the order in which simple items are built; each enum value
            // becomes an animation with a thumbnail rendered for it.
            var animations = new List<ViewModel.AnimationViewModel>();
            foreach (var animationType in animationList)
            {
                var animation = AnimationMediaSource.animationFromType(animationType);
                var thumbnail = AnimationMediaSource.thumbnailFor(animation, null);
                animations.Add(new ViewModel.AnimationViewModel(animation, thumbnail));
            }
            m_viewModel.Animations = animations;
            // Complex
            try
            {
                var complexAnimations = new List<ViewModel.ShaderAnimationViewModel>();
                // If enumerating shaders or building a shader view model throws, the catch below
                // leaves ComplexAnimations as an empty list when it was never assigned. The
                // filtered LINQ properties then never run on null.
                var builtInShaders = GLSLMediaSource.enumerateBuiltInShaders();
                foreach (var shaderPath in builtInShaders)
                {
                    var animation = new ViewModel.ShaderAnimationViewModel(shaderPath, GLSLMediaSource.shaderNameFromPath(shaderPath)) { Grayscale = m_grayscale };
                    complexAnimations.Add(animation);
                }
                m_viewModel.ComplexAnimations = complexAnimations;

                if (m_only3D)
                {
                    // Only shaders whose Is3D flag is set stay; the full list assigned above is
                    // replaced.
                    m_viewModel.ComplexAnimations = complexAnimations.Where(a => a.Is3D).ToList();
                    m_viewModel.Animations = new List<ViewModel.AnimationViewModel>();
                    simpleTab.Visibility  = Visibility.Collapsed;
                    m_sceSelectedInitial = false;
                    m_complexSelectedInitial = true;
                    m_complexWithAudioSelectedInitial = false;
                }
            }
            catch
            {
                if (m_viewModel.ComplexAnimations == null)
                    m_viewModel.ComplexAnimations = new List<ViewModel.ShaderAnimationViewModel>();
            }

            // DataContext is assigned before the cached tab is chosen below, so the selection step
            // works on the filled view model.
            Owner = Application.Current.MainWindow;
            DataContext = m_viewModel;
            // Select cached picks
            if (m_sceSelectedInitial && m_viewModel.SceAnimations.Any())
            {
                sceTab.IsSelected = true;
                if (m_lastSelectedComplex == "")
                    m_lastSelectedComplex = m_viewModel.ComplexAnimations.First().Path;
                var animation = m_viewModel.SceAnimations.FirstOrDefault(a => a.Path == m_lastSelectedComplex);
                if (animation != null)
                    sceListBox.ScrollIntoView(animation);

                sceListBox.Focus();
            }
            else if (m_complexSelectedInitial && m_viewModel.ComplexAnimationsNoAudio.Any())
            {
                complexTab.IsSelected = true;
                if (m_lastSelectedComplex == "")
                    m_lastSelectedComplex = m_viewModel.ComplexAnimations.First().Path;
                var animation = m_viewModel.ComplexAnimations.FirstOrDefault(a => a.Path == m_lastSelectedComplex);
                if (animation != null)
                    complexListBox.ScrollIntoView(animation);

                complexListBox.Focus();
            }
            else if (m_complexWithAudioSelectedInitial && m_viewModel.ComplexAnimationsWithAudio.Any())
            {
                complexAudioTab.IsSelected = true;
                if (m_lastSelectedComplex == "")
                    m_lastSelectedComplex = m_viewModel.ComplexAnimations.First().Path;
                var animation = m_viewModel.ComplexAnimations.FirstOrDefault(a => a.Path == m_lastSelectedComplex);
                if (animation != null)
                    complexAudioListBox.ScrollIntoView(animation);

                complexAudioListBox.Focus();
            }
            else
            {
                simpleTab.IsSelected = true;
                simpleListBox.Focus();
            }

            // Called by hand with null arguments because the handler ignores them and is not
            // subscribed until later. This makes the grayscale box visibility match the tab chosen
            // above.
            TabControl_SelectionChanged(null, null);

            grayscaleBox.IsChecked = m_grayscale;

            simpleListBox.SelectionMode = complexAudioListBox.SelectionMode = complexListBox.SelectionMode = sceListBox.SelectionMode = multipleSelection ? SelectionMode.Extended : SelectionMode.Single;
            if (multipleSelection)
                instructionBox.Text = Localizer.T("animationselectWindow-0", "Selecteer animaties:");
            else
                instructionBox.Text = Localizer.T("animationselectWindow-1", "Selecteer animatie:");
            // Handlers are attached last, so the setup above cannot trigger filtering, tab
            // handling or grayscale updates.
            filterBox.FilterChanged += FilterBox_FilterChanged;
            tabControl.SelectionChanged += TabControl_SelectionChanged;
            grayscaleBox.Click += GrayscaleBox_Click;
        }

        /// <summary>
        /// The static flag carries the choice to later dialogs. Setting Grayscale on each shader
        /// raises a Thumbnail change, so each bound image fetches a new thumbnail.
        /// </summary>
        private void GrayscaleBox_Click(object sender, RoutedEventArgs a)
        {
            m_grayscale = grayscaleBox.IsChecked.Value;
            foreach (var shader in m_viewModel.ComplexAnimations)
            {
                shader.Grayscale = m_grayscale;
            }
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs a)
        {
            // Grayscale only affects shader thumbnails, so the box is shown on any of the three
            // shader tabs.
            var shaderSelected = sceTab.IsSelected || complexTab.IsSelected || complexAudioTab.IsSelected;
            grayscaleBox.Visibility = shaderSelected ? Visibility.Visible : Visibility.Collapsed;
        }

        private void FilterBox_FilterChanged(FilterBox a, string[] filters)
        {
            applyFilters();
        }

        private void applyFilters()
        {
            // Assigning Filter makes each view re-run the predicate. Items.Count afterwards counts
            // only visible items, so each "no results" text appears when a filter leaves its list
            // empty.
            sceListBox.Items.Filter = isAnimationVisible;
            complexListBox.Items.Filter = isAnimationVisible;
            complexAudioListBox.Items.Filter = isAnimationVisible;
            simpleListBox.Items.Filter = isAnimationVisible;
            noSimpleText.Visibility = simpleListBox.Items.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            noComplexText.Visibility = complexListBox.Items.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            noComplexAudioText.Visibility = complexAudioListBox.Items.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            noSceText.Visibility = sceListBox.Items.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Every filter term must occur in the name, case-insensitively, for the item to stay
        /// visible; with no terms everything is shown. For example, with terms "circ" and "hol", a
        /// name such as "Hollow Circle" stays visible while "Circle" is hidden. Hidden items are
        /// deselected so they do not show up in SelectedAnimations or SelectedComplexAnimations.
        /// </summary>
        private bool isAnimationVisible(object a)
        {
            var simpleAnim = a as ViewModel.AnimationViewModel;
            var complexAnim = a as ViewModel.ShaderAnimationViewModel;
            foreach (var filter in filterBox.Filters)
            {
                // if filter doesn't match animation - remove it
                if ((simpleAnim?.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) ?? -1) == -1 && 
                    (complexAnim?.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) ?? -1) == -1)
                {
                    // Only one of the two casts succeeds, and the null-conditional calls skip the
                    // other.
                    simpleAnim?.deselect();
                    complexAnim?.deselect();
                    return false;
                }
            }
            return true;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Runs on every close, including cancel, so the position is kept even when nothing is
            // chosen.
            m_position.save(this);
            base.OnClosing(e);
        }

        private void okBtn_Click(object sender, RoutedEventArgs a)
        {
            // Save past selection, for this session only
            if (!m_only3D)
            {
                m_sceSelected = sceTab.IsSelected;
                m_complexSelected = complexTab.IsSelected;
                m_complexWithAudioSelected = complexAudioTab.IsSelected;
            }
            // "Last" here means last in list order among the selected items, not the most recently
            // clicked. When nothing is selected, the previous value stays.
            m_lastSelectedComplex = m_viewModel.SelectedComplexAnimations().Any() ? m_viewModel.SelectedComplexAnimations().Last().Path : m_lastSelectedComplex;
            m_lastSelectedSimple = m_viewModel.SelectedAnimations().Any() ? m_viewModel.SelectedAnimations().Last().Model.Type : m_lastSelectedSimple;
            DialogResult = true;
            Close();
        }

        private void ListBox_MouseDown(object sender, MouseButtonEventArgs a)
        {
            // A double click accepts the dialog like OK, as long as either list has items at all.
            // It does not check whether anything is selected.
            if (a.ClickCount > 1)
            {
                a.Handled = true;
                if (m_viewModel.Animations.Count > 0 || m_viewModel.ComplexAnimations.Count > 0)
                    okBtn_Click(null, null);
            }
        }

        /// <summary>
        /// Reads the static flags last stored by OK, so after a cancel, or in 3D-only mode, it
        /// reflects an earlier accepted dialog.
        /// </summary>
        public EEffectType SelectedEffectPanel
        {
            get
            {
                if (m_complexSelected || m_sceSelected)
                    return EEffectType.complex;
                if (m_complexWithAudioSelected)
                    return EEffectType.audio;
                return EEffectType.basic;
            }
        }
        
        /// <summary>
        /// Returns the live view model; callers query SelectedAnimations and
        /// SelectedComplexAnimations on it.
        /// </summary>
        public ViewModel Result
        {
            get { return m_viewModel; }
        }

        public class ViewModel : ObservableObject
        {
            public List<AnimationViewModel> Animations { get; set; }
            public List<ShaderAnimationViewModel> ComplexAnimations { get; set; }
            /// <summary>
            /// These three views split the shaders: anything marked sce goes to the sce tab
            /// whatever its audio flag, and the rest split on IsAudioReactive. Each is re-evaluated
            /// every time it is enumerated.
            /// </summary>
            public IEnumerable<ShaderAnimationViewModel> ComplexAnimationsNoAudio => ComplexAnimations.Where(a => !a.IsAudioReactive && !a.IsSce);
            public IEnumerable<ShaderAnimationViewModel> ComplexAnimationsWithAudio => ComplexAnimations.Where(a => a.IsAudioReactive && !a.IsSce);
            public IEnumerable<ShaderAnimationViewModel> SceAnimations => ComplexAnimations.Where(a => a.IsSce);


            public IEnumerable<AnimationViewModel> SelectedAnimations()
            {
                return Animations.Where(a => a.IsSelected);
            }

            public IEnumerable<ShaderAnimationViewModel> SelectedComplexAnimations()
            {
                return ComplexAnimations.Where(a => a.IsSelected);
            }

            public class AnimationViewModel : ObservableObject
            {
                private bool m_isSelected = false;

                public AnimationViewModel(Animation animation, System.Windows.Media.ImageSource thumbnail)
                {
                    Model = animation;
                    Name = localizedName(animation);
                    Thumbnail = thumbnail;
                }

                /// <summary>
                /// The localization key is "animationName-" plus the enum name, with PrettyName as
                /// the fallback text.
                /// </summary>
                public static string localizedName(Animation animation)
                {
                    var pascalCase = "animationName-" + animation.Type.ToString();
                    var defaultName = animation.PrettyName;
                    return Localizer.T(pascalCase, defaultName);
                }

                public Animation Model { get; set; }

                /// <summary>
                /// select and deselect go through IsSelected, so a change notification is raised
                /// only when the state actually flips.
                /// </summary>
                public void select() { IsSelected = true; }

                public void deselect() { IsSelected = false; }

                public bool IsSelected
                {
                    get { return m_isSelected; }
                    set
                    {
                        // Returning early on an equal value avoids redundant change notifications
                        // when filtering deselects items that are already unselected.
                        if (m_isSelected == value)
                            return;
                        m_isSelected = value;
                        OnPropertyChanged(nameof(m_isSelected));
                    }
                }
                public string Name { get; set; }
                public System.Windows.Media.ImageSource Thumbnail { get; set; }
            }

            public class ShaderAnimationViewModel : ObservableObject
            {
                private bool m_grayScale = false;
                private bool m_isSelected = false;

                public ShaderAnimationViewModel(string path, string name)
                {
                    Name = name;
                    Path = path;
                    // The match is ordinal and case-sensitive, and looks for a forward slash
                    // followed by "audio" anywhere in the path.
                    IsAudioReactive = path.Contains("/audio", StringComparison.Ordinal);
                    var categories = GLSLMediaSource.categoriesForShader(path);
                    // Either category marks a shader for the sce tab.
                    IsSce = categories.Contains("community_shaders") || categories.Contains("sce");
                    Is3D = GLSLMediaSource.shaderIsVolume(path);
                }

                public string Path { get; set; }
                public string Name { get; set; }
                public bool IsAudioReactive { get; private set; }
                public bool IsSce { get; private set; }
                public bool Is3D { get; private set; }

                public bool Grayscale
                {
                    get { return m_grayScale; }
                    set
                    {
                        if (m_grayScale == value)
                            return;
                        m_grayScale = value;
                        OnPropertyChanged(nameof(m_grayScale));
                        // Thumbnail is computed from Grayscale, so its change must be announced
                        // too for bound images to refresh.
                        OnPropertyChanged(nameof(Thumbnail));
                    }
                }

                public System.Windows.Media.ImageSource Thumbnail
                {
                    // Fetched on every get from the path, the grayscale flag and a size of 128; no
                    // value is cached in this class.
                    get { return ShaderThumbnails.thumbnail(Path, Grayscale, 128); }
                }

                public void select()
                {
                    IsSelected = true;
                }

                public void deselect()
                {
                    IsSelected = false;
                }

                public bool IsSelected
                {
                    get { return m_isSelected; }
                    set
                    {
                        if (m_isSelected == value)
                            return;
                        m_isSelected = value;
                        OnPropertyChanged(nameof(m_isSelected));
                    }
                }
            }
        }
    }
}
