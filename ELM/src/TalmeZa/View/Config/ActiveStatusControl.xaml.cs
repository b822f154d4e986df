/*
 * Provides a small indicator that shows one of two borders, a matching tooltip and an optional
 * index number. Setting `IsActive`, `ActiveText` or `DesactiveText` calls `updateIsActive`, which
 * reapplies the border visibility and the tooltip. An index of -1 leaves the index box blank.
 */
using GalaSoft.MvvmLight.Command;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace TalmeZa.View.Config
{
    /// <summary>
    /// Interaction logic for ActiveStatusControl.xaml
    /// </summary>
    public partial class ActiveStatusControl
    {
        private string m_activeText;
        private string m_desactiveText;
        /// <summary>
        /// The value -1 means no index; the `Index` setter then clears the box.
        /// </summary>
        private int m_index = -1;
        /// <summary>
        /// This starts at true so that the constructors' `IsActive = false` gets past the equality
        /// guard and actually applies the inactive look.
        /// </summary>
        private bool m_isActive = true;

        public ActiveStatusControl()
        {
            InitializeComponent();
            IsActive = false;
            indexBox.Text = "";
        }

        public ActiveStatusControl(int index, string activeText, string desactiveText)
        {
            InitializeComponent();
            m_activeText = activeText;
            m_desactiveText = desactiveText;
            Index = index;
            IsActive = false;
        }

        /// <summary>
        /// Changing either text takes effect at once, because `updateIsActive` reapplies the
        /// tooltip for the current state.
        /// </summary>
        public string ActiveText
        {
            get { return m_activeText; }
            set
            {
                m_activeText = value;
                updateIsActive();
            }
        }

        public string DesactiveText
        {
            get { return m_desactiveText; }
            set
            {
                m_desactiveText = value;
                updateIsActive();
            }
        }

        public bool IsActive
        {
            get { return m_isActive; }
            set
            {
                // Setting the same value again skips the redraw.
                if (value == IsActive)
                    return;
                m_isActive = value;
                updateIsActive();
            }
        }

        /// <summary>
        /// Exactly one border is visible at a time. Hidden, unlike Collapsed, keeps the layout
        /// size, so switching state does not move anything.
        /// </summary>
        private void updateIsActive()
        {
            if (m_isActive)
            {
                connectedBorder.Visibility = Visibility.Visible;
                notConnectedBorder.Visibility = Visibility.Hidden;
                ToolTip = m_activeText;
            }
            else
            {
                connectedBorder.Visibility = Visibility.Hidden;
                notConnectedBorder.Visibility = Visibility.Visible;
                ToolTip = m_desactiveText;
            }
        }

        public int Index
        {
            get { return m_index; }
            set
            {
                // This guard compares against -1 at first. In the two-argument constructor, an
                // index of -1 therefore leaves the box text untouched.
                if (m_index == value)
                    return;
                m_index = value;
                if (m_index != -1)
                {
                    indexBox.Text = m_index.ToString();
                }
                else {
                    indexBox.Text = "";
                }
            }
        }
    }
}
