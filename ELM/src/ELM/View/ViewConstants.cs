/*
 * Shared WPF view helpers. They save and restore window bounds in XML nodes, drive single shared
 * open and save dialogs, and keep windows on a screen. They also format times, counts and DMX
 * addresses, build unique numbered names, and run work on a background thread behind a modal
 * progress form. makeSureWindowIsWithinScreenBounds is the step that ToolWindowHelper and
 * WindowPosition call when a window becomes visible or changes state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using ELM.Model;
using ELM.Model.Media;


namespace ELM.View;

static partial class ViewConstants
{
   public const string STAGE_NO_NAME = "No Name";
   public const string RESOURCE_APP_TITLE = "applicationTitle";
   public const double MIN_SCALE = 0.001;
   public const double MAX_SCALE = 6;
   public const int MAX_STRIPS_TO_EDIT_CONTROL_POINTS_SAFELY = 50;
   private const string ATTR_WINDOW_MAXIMIZED = "maximized";
   private const string ATTR_WINDOW_POS_X = "x";
   private const string ATTR_WINDOW_POS_Y = "y";
   private const string ATTR_WINDOW_WIDTH = "width";
   private const string ATTR_WINDOW_HEIGHT = "height";
   private const string STRING_BEFORE_PLURALIZATION = " ";
   private const string MODEL_ADD_MEDIA_FILES_COMMAND_NAME = "MODEL_ADD_MEDIA_FILES_COMMAND_NAME";
   private const string LONG_DESCRIPTION = "Add media files";
   /// <summary>
   /// The track part that a slider's template names.
   /// </summary>
   private const string PART_Track = "PART_Track";

   /// <summary>
   /// Routed commands views can bind; the first argument is the command's display text.
   /// </summary>
   public static readonly RoutedUICommand SelectAll = new("Select all", nameof(SelectAll), typeof(ViewConstants));
   public static readonly RoutedUICommand DeselectAll = new("Deselect all", nameof(DeselectAll), typeof(ViewConstants));
   public static readonly RoutedUICommand InvertSelection = new("Invert selection", nameof(InvertSelection), typeof(ViewConstants));

   /// <summary>
   /// Keys of the default media images in the program's resource dictionaries.
   /// </summary>
   private static class ResourceKey
   {
      public const string d_image_Image = nameof(d_image_Image);
      public const string d_image_VideoFile = nameof(d_image_VideoFile);
      public const string d_image_DMXMap = nameof(d_image_DMXMap);
      public const string d_image_MedaSlot_Animation = nameof(d_image_MedaSlot_Animation);
      public const string d_image_Webcam = nameof(d_image_Webcam);
      public const string d_image_screen = nameof(d_image_screen);
      public const string d_image_colorAnalyser = nameof(d_image_colorAnalyser);
      public const string d_image_MJPEG = nameof(d_image_MJPEG);
      public const string d_image_JPEG = nameof(d_image_JPEG);
   }

   /// <summary>
   /// One instance of each dialog serves every browse call, so a property one call sets stays set
   /// for the next unless overwritten; each browse method therefore sets Multiselect, filter and
   /// title itself.
   /// </summary>
   public static Microsoft.Win32.OpenFileDialog OpenFileDlg { get; } = new();
   public static Microsoft.Win32.SaveFileDialog SaveFileDlg { get; } = new();

   public static void saveWindowState(Window w, XmlNode node)
   {
      node.setAttribute(ATTR_WINDOW_MAXIMIZED, w.WindowState == WindowState.Maximized);
      node.setAttribute(ATTR_WINDOW_POS_X, w.Left);
      node.setAttribute(ATTR_WINDOW_POS_Y, w.Top);
      node.setAttribute(ATTR_WINDOW_WIDTH, w.Width);
      node.setAttribute(ATTR_WINDOW_HEIGHT, w.Height);
   }

   /// <summary>
   /// All five attributes are read before any window property changes. Bounds are assigned before
   /// WindowState so a maximized window keeps them as its normal size.
   /// </summary>
   public static void loadWindowState(Window w, XmlNode node)
   {
      bool maximized = node.getMandatoryAttributeAsBool(ATTR_WINDOW_MAXIMIZED);
      double x = node.getMandatoryAttributeAsDouble(ATTR_WINDOW_POS_X);
      double y = node.getMandatoryAttributeAsDouble(ATTR_WINDOW_POS_Y);
      double width = node.getMandatoryAttributeAsDouble(ATTR_WINDOW_WIDTH);
      double height = node.getMandatoryAttributeAsDouble(ATTR_WINDOW_HEIGHT);
      w.Left = x;
      w.Top = y;
      w.Width = width;
      w.Height = height;
      w.WindowState = maximized ? WindowState.Maximized : WindowState.Normal;
   }

   public static string? browseForFile(string title, string extension, string filter)
   {                                      // https://www.codeproject.com/Tips/1161902/WPF-Open-File-Dialog-How-to
      OpenFileDlg.AddExtension = true;
      OpenFileDlg.Multiselect = false;
      OpenFileDlg.DefaultExt = extension;
      OpenFileDlg.Filter = filter;
      OpenFileDlg.Title = title;
      OpenFileDlg.FileName = "";
      // An InitialDirectory that no longer exists is cleared before showing the dialog.
      if (!Directory.Exists(OpenFileDlg.InitialDirectory)) { OpenFileDlg.InitialDirectory = ""; }

      if (OpenFileDlg.ShowDialog(Application.Current.MainWindow) != true) { return null; }
      return OpenFileDlg.FileName;
   }

   public static string[]? browseForFiles(string extension, string filter)
   {                                      // https://www.codeproject.com/Tips/1161902/WPF-Open-File-Dialog-How-to
      OpenFileDlg.AddExtension = true;
      OpenFileDlg.Multiselect = true;
      OpenFileDlg.DefaultExt = extension;
      OpenFileDlg.Filter = filter;
      OpenFileDlg.Title = Localizer.T(MODEL_ADD_MEDIA_FILES_COMMAND_NAME,
                                      LONG_DESCRIPTION);
      OpenFileDlg.FileName = "";
      if (!Directory.Exists(OpenFileDlg.InitialDirectory)) { OpenFileDlg.InitialDirectory = ""; }

      if (OpenFileDlg.ShowDialog(Application.Current.MainWindow) != true) { return null; }
      return OpenFileDlg.FileNames;
   }

   public static string? browseForFileSave(string title, string extension, string filter, string initialFileName)
   {                                      // https://www.codeproject.com/Tips/625184/Save-File-Dialog-Box-in-WPF
      SaveFileDlg.AddExtension = true;
      SaveFileDlg.DefaultExt = extension;
      SaveFileDlg.Filter = filter;
      SaveFileDlg.Title = title;
      if (!Directory.Exists(SaveFileDlg.InitialDirectory)) { SaveFileDlg.InitialDirectory = ""; }

      var di = Path.GetDirectoryName(initialFileName);
      // A path whose folder exists, or a bare file name, is passed whole; if the folder is gone
      // only the file name is kept. In any other case FileName keeps whatever the shared dialog
      // held from its last use.
      if ((di == "") || Directory.Exists(di)) { SaveFileDlg.FileName = initialFileName; }
      else if (initialFileName != "") { SaveFileDlg.FileName = Path.GetFileName(initialFileName); }

      if (SaveFileDlg.ShowDialog(Application.Current.MainWindow) != true) { return null; }
      return SaveFileDlg.FileName;
   }

   /// <summary>
   /// ArtNet numbering starts at 0, KiNet at 1 and sACN at the caller's offset; any other type
   /// gives 0.
   /// </summary>
   public static int firstDisplayUniverseNumberOf(StripFixture.EDMXUniverseType edmxUniverseType, int sacnUniverseOffset)
   {
      switch (edmxUniverseType)
      {
         case StripFixture.EDMXUniverseType.ArtNet:
            return 0;
         case StripFixture.EDMXUniverseType.sACN:
            return sacnUniverseOffset;
         case StripFixture.EDMXUniverseType.KiNetV1:
         case StripFixture.EDMXUniverseType.KiNetV2:
            return 1;
      }
      return 0;
   }

   /// <summary>
   /// Works in device pixels because Screen bounds are in pixels. The position is scaled through
   /// TransformToDevice (Left 1000 at 150% scale becomes 1500), checked and converted back. A
   /// window without a PresentationSource, such as one not yet shown, is left untouched.
   /// </summary>
   public static void makeSureWindowIsWithinScreenBounds(Window w)
   {
      var source = PresentationSource.FromVisual(w);
      var transformToDevice = source?.CompositionTarget?.TransformToDevice;
      if (transformToDevice == null) { return; }

      var pixmap = transform(new((int)w.Left, (int)w.Top, (int)w.Width, (int)w.Height), transformToDevice.Value);
      var left = pixmap.Left;
      var top = pixmap.Top;

      var screen = System.Windows.Forms.Screen.FromPoint(new((int)left, (int)top));
      var screenBounds = screen.Bounds;
      bool changed = false;
      // Only the top-left corner is checked. An axis outside the returned screen's range is
      // snapped to that screen's left or top edge, so the window can still extend past the right
      // or bottom edge.
      if (left < screenBounds.Left || left >= screenBounds.Right)
      {
         changed = true;
         left = screenBounds.Left;
      }
      if (top < screenBounds.Top || top >= screenBounds.Bottom)
      {
         changed = true;
         top = screenBounds.Top;
      }

      if (!changed) { return; }
      var transformFromDevice = source!.CompositionTarget!.TransformFromDevice;
      var newUnits = transform(new((int)left, (int)top, (int)w.Width, (int)w.Height), transformFromDevice);
      w.Left = newUnits.Left;
      w.Top = newUnits.Top;
   }

   /// <summary>
   /// Width and height go through the matrix as a point, so they are scaled the same way as the
   /// position.
   /// </summary>
   private static Rect transform(System.Drawing.Rectangle rectangle, Matrix matrix)
   {
      var point = new Point(rectangle.Left, rectangle.Top);
      var point2 = matrix.Transform(point);
      var point3 = new Point(rectangle.Width, rectangle.Height);
      var point4 = matrix.Transform(point3);
      return new Rect(point2.X, point2.Y, point4.X, point4.Y);
   }

   public static void showFileInExplorer(string path)
   {
      // Explorer's /select takes backslashes. Quoting keeps a path with spaces as one argument,
      // and the folder opens with the file highlighted.
      path = path.Replace(@"/", @"\", StringComparison.Ordinal);
      _ = System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
   }

   /// <summary>
   /// The ratio totalHeight / w is kept at least 1 and capped at maxHeight; when capped, newW is
   /// recomputed from the cap. For example, w 100, totalHeight 500 and maxHeight 3 give a ratio of
   /// 5, capped to 3, so newW is 300. A w of 0 gives an infinite ratio, so the cap applies.
   /// </summary>
   public static void computeSizeToFitIn(double w, double totalHeight, double maxHeight, out double newW, out double proportion)
   {
      newW = totalHeight;
      proportion = Math.Max(1, newW / w);
      if (proportion > maxHeight)
      {
         proportion = maxHeight;
         newW = Math.Max(1, proportion * w);
      }
   }

   /// <summary>
   /// False maps to Collapsed, which also gives up layout space, rather than Hidden.
   /// </summary>
   public static Visibility visibilityToBool(bool visibility) { return visibility ? Visibility.Visible : Visibility.Collapsed; }

   public static void makeSureWindowIsFocused(Window w)
   {
      if (w.WindowState == WindowState.Minimized) { w.WindowState = WindowState.Normal; }
      w.Focus();
   }

   public static bool isRunAsAdmin()
   {
      var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
      return principal.IsInRole(WindowsBuiltInRole.Administrator);
   }

   /// <summary>
   /// With canShowForm the action runs on a background thread while a modal WorkProgressForm blocks
   /// the caller; otherwise it runs inline and its exceptions propagate directly. Returns false
   /// when progress was cancelled. An exception on the worker thread is rethrown here after
   /// ShowDialog returns, but a cancelled run returns false first, dropping that exception.
   /// </summary>
   public static bool executeNowOrInThread(this bool canShowForm, Action<WorkProgress> action, WorkProgress? progress = null)
   {
      if (progress == null) { progress = new WorkProgress(); }
      Exception? error = null;
      if (canShowForm)
      {
         WorkProgressForm form = new(progress);
         // A background thread does not keep the process alive on exit.
         new Thread(ccp) { IsBackground = true, Name = nameof(WorkProgressForm) }.Start();
         form.ShowDialog();
      }
      else
      {
         action(progress);
      }
      if (progress.IsCancelled) { return false; }
      if (error != null) { throw error; }
      return true;
      // Runs on the worker thread. end() sits in finally so progress is ended even when the action
      // throws.
      void ccp()
      {
         try
         {
            action(progress);
            if (!progress.IsCancelled)
            {
               // A completed run shows 100 percent and pauses 200 ms before progress ends.
               progress.Percent = 100;
               Thread.Sleep(200);
            }
         }
         catch (Exception ex)
         {
            error = ex;
         }
         finally
         {
            progress.end();
         }
      }
   }

   /// <summary>
   /// The DrawingContext must be closed, at the end of the using, before Render, or the drawing is
   /// not committed to the visual. Sizes are truncated to whole pixels at 96 DPI, so one unit maps
   /// to one pixel.
   /// </summary>
   public static BitmapSource createBitmap(double width, double height, Action<DrawingContext> action)
   {
      var drawingVisual = new DrawingVisual();
      using (var context = drawingVisual.RenderOpen())
      {
         action(context);
      }
      RenderTargetBitmap renderTargetBitmap = new((int)width, (int)height, 96d, 96d, PixelFormats.Default);
      renderTargetBitmap.Render(drawingVisual);
      return renderTargetBitmap;
   }

   /// <summary>
   /// Cuts to exactly length characters ending in an ellipsis: "abcdefgh" with length 6 gives
   /// "abc...". Lengths of 2 or less pass through unchanged, and a null input comes back as null;
   /// the ! only silences the warning.
   /// </summary>
   public static string truncate(string? s, int length)
   {
      if ((s != null) && (length > 2) && s.Length > length) { s = s[0..(length - 3)] + "..."; }
      return s!;
   }

   /// <summary>
   /// Zero and counts above one take the plural: ("strip", 3) gives "3 strips", 1 gives "1 strip"
   /// and 0 gives "0 strips"; negative counts stay singular.
   /// </summary>
   public static string pluralizeAndPrepend(string s, int count) => (count == 0) || (count > 1) ? count + STRING_BEFORE_PLURALIZATION + s + "s" : count + STRING_BEFORE_PLURALIZATION + s;
   public static string pluralize(string s, int count) => (count == 0) || (count > 1) ? s + "s" : s;
   /// <summary>
   /// The universe is always hexadecimal, and the address is three digits in hex or decimal:
   /// universe 10 with address 255 gives "a/0ff" or "a/255".
   /// </summary>
   public static string formatDMXAddress(int universe, int address, bool hex)
   {
      return hex ? string.Format(CultureInfo.CurrentCulture, "{0:x}/{1:x3}", universe, address) : string.Format(CultureInfo.CurrentCulture, "{0:x}/{1:d3}", universe, address);
   }
   /// <summary>
   /// Eight-digit zero-padded decimal: 42 gives "00000042".
   /// </summary>
   public static string formatDMXAddress(int address)
   {
      return string.Format(CultureInfo.CurrentCulture, "{0:D8}", address);
   }
   /// <summary>
   /// Minutes are not wrapped into hours: 125042 ms splits into 2 min, 5 s and 42 ms, shown as
   /// "02:05:042".
   /// </summary>
   public static string formatTimeMinutesSecondsMs(int ms)
   {
      int min = ms / 60000;
      int sec = (ms % 60000) / 1000;
      int newMs = ms - min * 60000 - sec * 1000;
      return string.Format(CultureInfo.CurrentCulture, "{0:D2}:{1:D2}:{2:D3}", min, sec, newMs);
   }
   /// <summary>
   /// Durations above zero but under one second are raised to 1000 ms, so they show "00:00:01"
   /// rather than zero.
   /// </summary>
   public static string formatDurationHoursMinutesSeconds(double ms)
   {
      return formatTimeHoursMinutesSeconds((ms > 0) && (ms < 1000) ? 1000 : ms);
   }
   /// <summary>
   /// Fractions of a millisecond are dropped and the sign goes at the end: -3723000 ms gives 1 h, 2
   /// min and 3 s, shown as "01:02:03-".
   /// </summary>
   public static string formatTimeHoursMinutesSeconds(double ms)
   {
      bool negative = ms < 0;
      ms = Math.Abs(ms);
      long lms = (long)ms;
      long hour = lms / 3600000;
      lms -= hour * 3600000;
      long min = lms / 60000;
      long sec = (lms - min * 60000) / 1000;
      return string.Format(CultureInfo.CurrentCulture, "{0:D2}:{1:D2}:{2:D2}{3}", hour, min, sec, negative ? "-" : "");
   }

   /// <summary>
   /// Splits off trailing digits and counts up from the next number, or from 1 when there are none,
   /// until no such file exists. "clip7" tries clip8, then clip9, while "clip" starts at clip1. The
   /// extension is given without its dot, since the format adds one.
   /// </summary>
   public static string findUniqueFileName(string directory, string name, string extension)
   {
      int def = 1;
      if (countDigitsAtTheEnd(name, out name, ref def) > 0) { def++; }
      string? fileName;
      do
      {
         fileName = Path.Combine(directory, string.Format(CultureInfo.InvariantCulture, "{0}{1}.{2}", name, def, extension));
         def++;
      }
      while (File.Exists(fileName));
      return fileName;
   }

   /// <summary>
   /// A name not in the list is returned unchanged with index 0; only a taken name gets a number.
   /// </summary>
   public static string findUniqueItemNameIfDuplicated(this string name, IEnumerable<string> names, out int index)
   {
      index = 0;
      return !names.Contains(name) ? name : findUniqueItemName(name, names, out index);
   }

   /// <summary>
   /// Always appends a number, even when the name itself is free, and index reports that number.
   /// With names {"Strip", "Strip1"}, the name "Strip" tries Strip1 and returns Strip2 with index
   /// 2; "Strip5" starts at Strip6.
   /// </summary>
   public static string findUniqueItemName(this string name, IEnumerable<string> names, out int index)
   {
      int def = 1;
      if (countDigitsAtTheEnd(name, out name, ref def) > 0) { def++; }
      string fileName;
      do
      {
         fileName = string.Format(CultureInfo.InvariantCulture, "{0}{1}", name, def);
         def++;
      }
      while (names.Contains(fileName));
      index = def - 1;
      return fileName;
   }

   /// <summary>
   /// Adds index to the trailing number (1 when there is none) without checking for clashes:
   /// ("Layer3", 2) gives "Layer5", and ("Layer", 0) gives "Layer1".
   /// </summary>
   public static string generateSequenceItemName(string name, int index)
   {
      int def = 1;
      countDigitsAtTheEnd(name, out name, ref def);
      def += index;
      return string.Format(CultureInfo.InvariantCulture, "{0}{1}", name, def);
   }

   /// <summary>
   /// Returns how many digits end the name and puts the rest in clearName: "abc12" returns 2, with
   /// clearName "abc" and number 12. number is left as passed when there are no digits, and a digit
   /// run too large for int makes TryParse set it to 0. An all-digit name leaves clearName empty.
   /// </summary>
   public static int countDigitsAtTheEnd(string name, out string clearName, ref int number)
   {
      int index = name.Length - 1;
      int count = 0;
      string n = "";
      for (; index >= 0 && char.IsDigit(name, index); index--)
      {
         var c = name[index];
         n = c + n;
         count++;
      }
      clearName = name[0..^count];
      if (count > 0) { int.TryParse(n, out number); }
      return count;
   }

   /// <summary>
   /// The tooltip appears at once, stays up for 999999 ms and sits to the right of the control
   /// itself.
   /// </summary>
   public static void configureInstantValueToolTip(UIElement control)
   {
      ToolTipService.SetBetweenShowDelay(control, 0);
      ToolTipService.SetInitialShowDelay(control, 0);
      ToolTipService.SetShowDuration(control, 999999);
      ToolTipService.SetPlacement(control, PlacementMode.Right);
      ToolTipService.SetPlacementTarget(control, control);
   }

   /// <summary>
   /// Ids are zero-based and shown one-based: 0 gives "(1)".
   /// </summary>
   public static string formatMediaIdStr(int id)
   {
      return string.Format(CultureInfo.CurrentCulture, "({0})", id + 1);
   }

   /// <summary>
   /// The slot's own thumbnail wins; the default image for its source type is used only when there
   /// is none.
   /// </summary>
   public static ImageSource? imageForMediaSlot(MediaSlot? slot)
   {
      if (slot == null) { return null; }
      ImageSource? image = slot.Thumbnail;
      if (image == null)
      {
         image = findDefaultImageForMediaSource(slot.Source);
      }
      return image;
   }

   /// <summary>
   /// video, spout and ndi share one image, animation and glsl share another, and live sources are
   /// told apart by subtype. A null source, or an unmatched type or subtype, gives null without any
   /// lookup. FindResource throws for a key missing from every dictionary, and a resource that is
   /// not an ImageSource gives null.
   /// </summary>
   public static ImageSource? findDefaultImageForMediaSource(MediaSource? source)
   {
      string? resourceName = null;
      if (source != null)
      {
         if (source.Type == MediaSourceType.image)
         {
            resourceName = ResourceKey.d_image_Image;
         }
         else if (source.Type == MediaSourceType.video)
         {
            resourceName = ResourceKey.d_image_VideoFile;
         }
         else if (source.Type == MediaSourceType.spout)
         {
            resourceName = ResourceKey.d_image_VideoFile;
         }
         else if (source.Type == MediaSourceType.ndi)
         {
            resourceName = ResourceKey.d_image_VideoFile;
         }
         else if (source.Type == MediaSourceType.dmxMap)
         {
            resourceName = ResourceKey.d_image_DMXMap;
         }
         else if (source.Type == MediaSourceType.animation || source.Type == MediaSourceType.glsl)
         {
            resourceName = ResourceKey.d_image_MedaSlot_Animation;
         }
         else if (source.Type == MediaSourceType.live)
         {
            if (source.SubType == MediaSourceSubType.capture)
            {
               resourceName = ResourceKey.d_image_Webcam;
            }
            else if (source.SubType == MediaSourceSubType.screenCapture)
            {
               resourceName = ResourceKey.d_image_screen;
            }
            else if (source.SubType == MediaSourceSubType.colorAnalyser)
            {
               resourceName = ResourceKey.d_image_colorAnalyser;
            }
            else if (source.SubType == MediaSourceSubType.streamMJPEG)
            {
               resourceName = ResourceKey.d_image_MJPEG;
            }
            else if (source.SubType == MediaSourceSubType.streamJPEG)
            {
               resourceName = ResourceKey.d_image_JPEG;
            }
         }
      }
      return resourceName == null ? null : Application.Current.FindResource(resourceName) as ImageSource;
   }

   /// <summary>
   /// Acts only on a BlendingEffect: its bindings and both image inputs are cleared, then the
   /// effect is removed. Each step has its own try, so a failure in the first still lets the effect
   /// be removed; exceptions are discarded.
   /// </summary>
   public static void disposeShaderEffectRGBFilter(FrameworkElement element)
   {
      if (element.Effect is ShaderEffectRGBFilter.BlendingEffect b)
      {
         try
         {
            BindingOperations.ClearAllBindings(b);
            b.BaseImage = null;
            b.BlendImage = null;
         }
         catch { }
         try
         {
            element.Effect = null;
         }
         catch { }
      }
   }

   public class TopmostToolWindowHelper : IDisposable
   {
      public Window Window { get { return m_toolWindowHelper.Window; } }
      private ToolWindowHelper m_toolWindowHelper;

      /// <summary>
      /// Making the main window the Owner keeps this window above it and closes it with it; the
      /// rest comes from ToolWindowHelper.
      /// </summary>
      public TopmostToolWindowHelper(IMainView mainView, Window win)
      {
         win.Owner = mainView.MainWindow;
         m_toolWindowHelper = new ToolWindowHelper(mainView, win);
      }

      public void Dispose()
      {
         m_toolWindowHelper.Dispose();
      }
   }

   public class ToolWindowHelper : IDisposable
   {
      public Window Window { get; }
      private bool m_minimizedWithMainWindow;
      private WindowState m_previousState;
      private IMainView m_mainView;

      /// <summary>
      /// Minimizes the tool window while the main view shows a confirmation message and brings it
      /// back afterwards. It also keeps the window on screen when it becomes visible or leaves the
      /// minimized state. Dispose detaches only the main view events.
      /// </summary>
      public ToolWindowHelper(IMainView mainView, Window w)
      {
         Window = w;
         m_mainView = mainView;
         w.StateChanged += W_StateChanged;
         w.IsVisibleChanged += W_IsVisibleChanged;
         m_mainView.BeforeShowingConfirmMessage += MainView_BeforeShowingConfirmMessage;
         m_mainView.AfterShowingConfirmMessage += MainView_AfterShowingConfirmMessage;
      }

      /// <summary>
      /// Restores only a window this helper minimized that is still minimized.
      /// </summary>
      private void MainView_AfterShowingConfirmMessage(object? sender, EventArgs e)
      {
         if (m_minimizedWithMainWindow)
         {
            if (Window.WindowState == WindowState.Minimized) { Window.WindowState = m_previousState; }
            m_minimizedWithMainWindow = false;
         }
      }

      /// <summary>
      /// The flag is set after the minimize so a StateChanged raised during that assignment cannot
      /// clear it. A window that is already minimized is left alone and not restored later.
      /// </summary>
      private void MainView_BeforeShowingConfirmMessage(object? sender, EventArgs e)
      {
         if (Window.WindowState != WindowState.Minimized)
         {
            m_previousState = Window.WindowState;
            Window.WindowState = WindowState.Minimized;
            m_minimizedWithMainWindow = true;
         }
      }

      /// <summary>
      /// Any later state change, such as the user restoring the window, clears the flag so the
      /// after-message handler does not override it.
      /// </summary>
      private void W_StateChanged(object? sender, EventArgs e)
      {
         if (m_minimizedWithMainWindow) { m_minimizedWithMainWindow = false; }
         if (Window.WindowState != WindowState.Minimized) { makeSureWindowIsWithinScreenBounds(Window); }
      }

      private void W_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
      {
         if (Window.IsVisible) { makeSureWindowIsWithinScreenBounds(Window); }
      }

      public void Dispose()
      {
         m_mainView.BeforeShowingConfirmMessage -= MainView_BeforeShowingConfirmMessage;
         m_mainView.AfterShowingConfirmMessage -= MainView_AfterShowingConfirmMessage;
      }
   }

   public class SliderMoveThumb
   {
      /// <summary>
      /// The template is applied first so PART_Track can be found, which requires the template to
      /// hold a Track of that name. IsMoveToPointEnabled makes a press on the track jump the thumb
      /// to the pointer.
      /// </summary>
      public SliderMoveThumb(Slider slider)
      {
         slider.ApplyTemplate();
         slider.IsMoveToPointEnabled = true;
         (slider.Template.FindName(PART_Track, slider) as Track)!.Thumb.MouseEnter += Thumb_MouseEnter;
      }

      /// <summary>
      /// When the pointer enters the thumb with the left button already down and nothing holding
      /// capture, a synthetic left-button-down is raised on the thumb. The thumb then starts
      /// dragging without a new click.
      /// </summary>
      private void Thumb_MouseEnter(object sender, MouseEventArgs e)
      {
         if (e.LeftButton == MouseButtonState.Pressed)
         {
            if (e.MouseDevice.Captured == null)
            {
               MouseButtonEventArgs newArgs = new(e.MouseDevice, e.Timestamp, MouseButton.Left);
               newArgs.RoutedEvent = UIElement.MouseLeftButtonDownEvent;
               (sender as Thumb)!.RaiseEvent(newArgs);
            }
         }
      }
   }

   public class WindowPosition
   {
      public void save(Window w)
      {
         m_rect = new(w.Left, w.Top, w.Width, w.Height);
         m_state = w.WindowState;
      }

      public void restore(Window w)
      {
         // A width of 0 means save has not stored anything yet.
         if (m_rect.Width == 0) { return; }

         // Manual startup location lets the assigned Left and Top take effect.
         w.WindowStartupLocation = WindowStartupLocation.Manual;
         w.Left = m_rect.Left;
         w.Top = m_rect.Top;
         w.Width = m_rect.Width;
         w.Height = m_rect.Height;
         w.WindowState = m_state;
         // Removing before adding keeps repeated restores from attaching the handler twice.
         w.IsVisibleChanged -= W_IsVisibleChanged;
         w.IsVisibleChanged += W_IsVisibleChanged;
      }

      /// <summary>
      /// Clamps the window to a screen on its first visibility change after restore, then detaches
      /// so it runs once per restore.
      /// </summary>
      private void W_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
      {
         var w = sender as Window;
         if (w == null) { return; }
         makeSureWindowIsWithinScreenBounds(w);
         w.IsVisibleChanged -= W_IsVisibleChanged;
      }

      private Rect m_rect;
      private WindowState m_state;
   }
}
