/*
 * Dialog that shows a description and a list of messages, with buttons to copy the messages to the
 * clipboard and to close.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ELM.View
{
  public partial class WarningsWindow : Window
  {
    public WarningsWindow(String description, List<String> messages)
    {
      InitializeComponent();
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      // If making the main window the owner throws, the dialog is centred on screen and kept on
      // top instead, so it is not hidden behind other windows.
      try
      {
        Owner = System.Windows.Application.Current.MainWindow;
      }
      catch
      {
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
      }
      descriptionBox.Text = description;

      foreach (String message in messages)
        listBox.Items.Add(message);

      copyToClipboardBtn.Click += copyToClipboardBtn_Click;
      okBtn.Click += okBtn_Click;
    }

    private void copyToClipboardBtn_Click(Object sender, RoutedEventArgs a)
    {
      String str = "";
      // Builds one string from all list items, each followed by the same appended string, then
      // puts the whole string on the clipboard.
      foreach (String item in listBox.Items)
        str += item + awe.jlw(60864865);
      Clipboard.SetDataObject(str);
    }

    private void okBtn_Click(Object sender, RoutedEventArgs a)
    {
      Close();
    }
  }
}
