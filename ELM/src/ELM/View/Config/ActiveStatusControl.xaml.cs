/*
 * Shows an active or inactive indicator with an optional index label. IsActive swaps which of two
 * borders is visible and sets the tooltip to the matching text when that text is not null. Index
 * shows its number in the label, or hides the label when it is -1.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELM.View.Config
{
    /// <summary>
    /// Logique d'interaction pour ActiveStatusControl.xaml
    /// </summary>
    public partial class ActiveStatusControl : UserControl
    {
        /// <summary>
        /// -1 means no index is shown.
        /// </summary>
        int m_index=-1;
        string m_activeText;
        string m_desactiveText;
        /// <summary>
        /// Starts true so the constructors' IsActive=false passes the equality check and applies
        /// the inactive look.
        /// </summary>
        bool m_isActive=true;

        public ActiveStatusControl()
        {
            InitializeComponent();
            IsActive=false;
            // Index stays -1 here, so the label text is cleared directly.
            indexBox.Text="";
        }

        public ActiveStatusControl(int index,string activeText,string desactiveText)
        {
            InitializeComponent();
            m_activeText=activeText;
            m_desactiveText=desactiveText;
            // With index -1 the setter returns early and the label keeps its XAML state.
            Index=index;
            IsActive=false;
        }

        public string ActiveText
        {
            get => m_activeText;
            set
            {
                m_activeText=value;
                updateIsActive();
            }
        }

        public string DesactiveText
        {
            get => m_desactiveText;
            set
            {
                m_desactiveText=value;
                updateIsActive();
            }
        }

        public bool IsActive
        {
            get => m_isActive;
            set
            {
                // Setting the same value does nothing.
                if(value==IsActive)
                    return;
                m_isActive=value;
                updateIsActive();
            }
        }

        void updateIsActive()
        {
            if(m_isActive)
            {
                connectedBorder.Visibility=Visibility.Visible;
                notConnectedBorder.Visibility=Visibility.Collapsed;
                // A null text leaves the previous tooltip in place.
                if(m_activeText!=null)
                    ToolTip=m_activeText;
            }
            else
            {
                connectedBorder.Visibility=Visibility.Collapsed;
                notConnectedBorder.Visibility=Visibility.Visible;
                if(m_desactiveText!=null)
                    ToolTip=m_desactiveText;
            }
        }

        public int Index
        {
            get => m_index;
            set
            {
                if(m_index==value)
                    return;
                m_index=value;
                if(m_index!=-1)
                {
                    // For example, index 3 shows "3".
                    indexBox.Text=""+m_index;
                    indexBox.Visibility=Visibility.Visible;
                }
                else
                {
                    indexBox.Text="";
                    indexBox.Visibility=Visibility.Collapsed;
                }
            }
        }
    }
}
