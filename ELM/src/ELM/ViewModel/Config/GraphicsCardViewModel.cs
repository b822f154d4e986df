/*
 * Backs the Graphics card settings card, where the user picks which graphics processor the app
 * asks for. The constructor builds the three options, remembers the choice the process started
 * with and preselects the saved one. loadAsync reads the graphics report once on a worker thread,
 * then refreshText passes it through the static describe to fill the three bound text properties.
 * Picking another option saves it through GraphicsCardSettings and rebuilds the same texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model.Diagnostics;
using ELM.Model.Gpu;
using ELM.View;

namespace ELM.ViewModel.Config
{
    /// <summary>The Graphics card config card: which GPU this app uses, the GPU it is
    /// using now, and what changing the choice needs next.</summary>
    public partial class GraphicsCardViewModel : ObservableObject
    {
        /// <summary>One choice in the Graphics processor selection.</summary>
        public sealed class Option
        {
            public GraphicsCardChoice Choice { get; init; }

            public string Label { get; init; }
        }

        /// <summary>The choices, in the order the selection lists them.</summary>
        public IReadOnlyList<Option> Options { get; }

        [ObservableProperty]
        private Option _selectedOption;

        [ObservableProperty]
        private string _inUseText = "";

        [ObservableProperty]
        private string _adviceText = "";

        /// <summary>Says something only while the choice the process started with and the choice
        /// here disagree.</summary>
        [ObservableProperty]
        private string _restartText = "";

        /// <summary>What this computer has (<see cref="GraphicsCards.Report"/>).
        /// Set on <see cref="loadAsync"/>.</summary>
        private GraphicsCardReport m_report;

        /// <summary>Whether <see cref="loadAsync"/> has run.</summary>
        private bool m_loaded;

        /// <summary>The choice this process started with, for telling the user what changing it does next.</summary>
        private readonly GraphicsCardChoice? m_startedWith;

        public GraphicsCardViewModel()
        {
            Options = new List<Option>
            {
                new Option { Choice = GraphicsCardChoice.HighPerformance, Label = Localizer.T("✅ NDA: Wybierz szybki void Localizer.T(, ELM);EN: Quick void Localizer.T(, ELM)", "✅ NDA: ELM.View.Localizer.T(, ELM)EN: ELM.View.Localizer.T(, ELM)") },
                new Option { Choice = GraphicsCardChoice.PowerSaving, Label = Localizer.T("✅ NDA: Wybierz energooszczędny void Localizer.T(, ELM);EN: Power saving void Localizer.T(, ELM)", "✅ NDA: ELM.View.Localizer.T(, ELM)EN: ELM.View.Localizer.T(, ELM)") },
                new Option { Choice = GraphicsCardChoice.LetWindowsDecide,
                    Label = Localizer.T("✅ NDA: Pozwól systemowi Windows void Localizer.T(, ELM);EN: Let Windows void Localizer.T(, ELM)", "✅ NDA: ELM.View.Localizer.T(, ELM)EN: ELM.View.Localizer.T(, ELM)") },
            };
            // Read once here, so the restart line keeps comparing against the process's starting
            // choice however often the selection changes.
            m_startedWith = GraphicsCardSettings.StartedWith;
            // With nothing saved, the starting choice is used; if that is also null,
            // GetValueOrDefault gives the enum's default value.
            var saved = GraphicsCardSettings.Saved ?? m_startedWith.GetValueOrDefault();
            // Assigning the backing field, not the property, keeps OnSelectedOptionChanged from
            // firing, so constructing the card saves nothing. First throws
            // InvalidOperationException if no option matches the choice.
            _selectedOption = Options.First(x => x.Choice == saved);
            InUseText = Localizer.T("✅ NDA: Sprawdzanie, która void Localizer.T(, ELM);EN: Checking which void Localizer.T(, ELM)", "✅ NDA: ELM.View.Localizer.T(, ELM)EN: ELM.View.Localizer.T(, ELM)");
        }

        /// <summary>Reads the graphics report off the UI thread and names the renderer in use.</summary>
        public async Task loadAsync()
        {
            if (m_loaded) { return; }
            // Set before the await, so a later call made while the report is still being read
            // returns at once instead of starting a second read.
            m_loaded = true;
            // Task.Run keeps the report's probing off the calling thread; the code after the await
            // resumes on the caller's synchronization context when there is one.
            m_report = await Task.Run(() => GraphicsCards.Report());
            refreshText();
        }

        /// <summary>
        /// Treats a null report as not yet loaded, and a null selection as HighPerformance.
        /// </summary>
        private void refreshText()
        {
            (var inUse, var advice, var restart) = describe(m_report, m_loaded && m_report != null, SelectedOption?.Choice ?? GraphicsCardChoice.HighPerformance, m_startedWith);
            InUseText = inUse;
            AdviceText = advice;
            RestartText = restart;
        }

        /// <summary>Builds the three lines.</summary>
        internal static (string inUse, string advice, string restart) describe(GraphicsCardReport report, bool loaded, GraphicsCardChoice choice, GraphicsCardChoice? startedWith)
        {
            // Worked out before any early return so every path carries it. Example: started with
            // HighPerformance and now PowerSaving gives a non-empty line; a null startedWith
            // always gives "".
            var restart = startedWith != null && startedWith.Value != choice
                ? Localizer.T("✅ NDA: Wybierz void Localizer.T(, ELM);EN: Select void Localizer.T(, ELM)", "✅ NDA: ELM.View.Localizer.T(, ELM)EN: ELM.View.Localizer.T(, ELM)")
                : "";
            // Before the report arrives, only the placeholder line and the restart line are shown.
            if (!loaded) { return (Localizer.T("✅ NDA: Odczytywanie tu void Localizer.T(, ELM);EN: Reading this computer\u2019s void Localizer.T(, ELM)", "✅ NDA: ELM.View.Localizer.T(, ELM)EN: ELM.View.Localizer.T(, ELM)"), "", restart); }
            // No renderer name means nothing can be named, so a fallback line is shown with no
            // advice.
            if (report?.InUse == null || string.IsNullOrEmpty(report.InUse.Renderer))
            {
                return (Localizer.T("✅ NDA: Powyższe void Localizer.T(, ELM);EN: The void Localizer.T(, ELM)", "✅ NDA: ELM.View.Localizer.T(, ELM)EN: ELM.View.Localizer.T(, ELM)"), "", restart);
            }
            var inUse = Localizer.T("✅ NDA: Ta aplikacja używa karty ''{0}''void Localizer.T(, ELM);EN: This app is using ''{0}''void Localizer.T(, ELM)", "✅ NDA: ELM.View.Localizer.T(, ELM)EN: ELM.View.Localizer.T(, ELM)", report.InUse.Renderer);
            // With a single card there is nothing to switch to, so the advice stays empty.
            if (!report.HasTwoCards) { return (inUse, "", restart); }
            string advice;
            // The checks run in order: already being on the high-performance card wins over the
            // choice. Example: not on it, choice PowerSaving and started with HighPerformance
            // takes the second branch and names the high-performance card.
            if (report.OnHighPerformance) { advice = Localizer.T("✅ NDA: To już karta void Localizer.T(, ELM);EN: On the void Localizer.T(, ELM)", "✅ NDA: ELM.View.Localizer.T(, ELM)EN: ELM.View.Localizer.T(, ELM)"); }
            else if (choice == GraphicsCardChoice.PowerSaving && startedWith == GraphicsCardChoice.HighPerformance) { advice = Localizer.T("✅ NDA: Wybór void Localizer.T(, ELM);EN: Select void Localizer.T(, ELM)", "✅ NDA: ELM.View.Localizer.T(, ELM)EN: ELM.View.Localizer.T(, ELM)", report.HighPerformance.Description); }
            else if (choice == GraphicsCardChoice.LetWindowsDecide) { advice = Localizer.T("void Localizer.T(, ELM);EN: void Localizer.T(, ELM)", "✅ NDA: ELM.View.Localizer.T(, ELM)EN: ELM.View.Localizer.T(, ELM)", report.HighPerformance.Description); }
            else { advice = ""; }
            return (inUse, advice, restart);
        }

        partial void OnSelectedOptionChanged(Option value)
        {
            // A null selection neither saves nor refreshes.
            if (value == null) { return; }
            // A failed save is logged and not rethrown, so the selection stays changed and the
            // texts are still rebuilt.
            try { GraphicsCardSettings.Change(value.Choice); }
            catch (Exception ex) { Log.Warn("✅ NDA: Graphics processor: go void Localizer.T(, ELM);EN: The Graphics processor void Localizer.T(, ELM)" + ex.Message); }
            refreshText();
        }
    }
}
