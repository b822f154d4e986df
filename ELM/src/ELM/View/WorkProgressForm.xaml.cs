/*
 * Displays the progress of a WorkProgress. The control listens to its title, percent and end
 * events and updates its text, and the borderless form hosts the control and closes itself only
 * once the work ends. Events may arrive off the UI thread, so each update is posted through the
 * Dispatcher. setWorkProgress must be called before the cancel button or any of the events are
 * used.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ELM.Model;

namespace ELM.View
{
  public partial class WorkProgressControl : System.Windows.Controls.UserControl
  {
    public WorkProgressControl()
    {
      InitializeComponent();
      cancelBtn.Click += cancelBtn_Click;
      // IsCancel makes the Escape key press the cancel button as well.
      cancelBtn.IsCancel = true;
    }

    public Boolean CanCancel
    {
      get
      {
        return cancelBtn.Visibility != Visibility.Collapsed;
      }
      set
      {
        cancelBtn.Visibility = ViewConstants.visibilityToBool(value);
      }
    }

    private void cancelBtn_Click(Object sender, RoutedEventArgs a)
    {
      // Only sets the cancel flag on the WorkProgress. Disabling the button stops further clicks
      // from repeating it.
      m_workProgress.IsCancelled = true;
      cancelBtn.IsEnabled = false;
    }

    public void setWorkProgress(WorkProgress workProgress)
    {
      m_workProgress = workProgress;

      m_workProgress.PercentChange += m_workProgress_PercentChange;
      m_workProgress.TitleChange += m_workProgress_TitleChange;
      m_workProgress.Ended += m_workProgress_Ended;
      updateTitle();
    }

    /// <summary>
    /// Runs on whatever thread raises Ended. Detaching all three handlers stops any further updates
    /// to this control.
    /// </summary>
    private void m_workProgress_Ended() 
    { 
      m_workProgress.PercentChange -= m_workProgress_PercentChange;
      m_workProgress.TitleChange -= m_workProgress_TitleChange;
      m_workProgress.Ended -= m_workProgress_Ended;
    }

    private void m_workProgress_TitleChange(String title, String a)
    {
      Dispatcher.BeginInvoke((System.Threading.ThreadStart)delegate ()
      {
        updateTitle();
      });
    }

    private void updateTitle()
    {
      titleText.Text = m_workProgress.Title;
      titleText.Visibility = titleText.Text != "" ? Visibility.Visible : Visibility.Collapsed;
      subTitleText.Text = m_workProgress.SubTitle;
    }

    private void m_workProgress_PercentChange(Int32 a)
    {
      // Skips posting when the percent has not changed. updatePercent then reads the current
      // Percent from the WorkProgress, not the value passed in.
      if (m_percent != a)
      {
        m_percent = a;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (System.Threading.ThreadStart)delegate ()
        {
          updatePercent();
        });
      }
    }

    private void updatePercent()
    {
      // A Percent of -1 hides the percentage text.
      if (m_workProgress.Percent == -1)
        percentText.Visibility = Visibility.Collapsed;
      else
        percentText.Text = m_workProgress.Percent.ToString(System.Globalization.CultureInfo.CurrentCulture) + awe.jlw(56721958);
    }

    private Int32 m_percent;
    private WorkProgress m_workProgress;
  }


  public partial class WorkProgressForm : System.Windows.Window
  {
    public WorkProgressForm(WorkProgress workProgress)
    {
      InitializeComponent();
      ShowInTaskbar = false;
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      ResizeMode = System.Windows.ResizeMode.NoResize;
      WindowStyle = System.Windows.WindowStyle.None;
      Owner = System.Windows.Application.Current.MainWindow;
      m_workProgress = workProgress;
      progressControl.setWorkProgress(workProgress);
      CanCancel = workProgress.CanCancel;
      Owner = System.Windows.Application.Current.MainWindow;
      workProgress.Ended += workProgress_Ended;
    }

    public Boolean CanCancel
    {
      get
      {
        return progressControl.CanCancel;
      }
      set
      {
        progressControl.CanCancel = value;
      }
    }

    private void workProgress_Ended()
    {
      // Ended may be raised on another thread, so closing is posted to the UI thread.
      this.Dispatcher.BeginInvoke((System.Windows.Forms.MethodInvoker)delegate ()
      {
        onEnd();
      });
    }

    private void onEnd()
    {
      // m_ended must be set before Close is called, because OnClosing cancels any close while it
      // is false.
      m_ended = true;
      m_workProgress.Ended -= workProgress_Ended;
      Close();
    }

    /// <summary>
    /// Stops the user from closing the form, for example with Alt+F4, while the work is still
    /// running.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
      /* Can only happen if we call "this.Close()" */
      e.Cancel = !m_ended;
      base.OnClosing(e);
    }
    private volatile Boolean m_ended;
    private WorkProgress m_workProgress;
  }
}
