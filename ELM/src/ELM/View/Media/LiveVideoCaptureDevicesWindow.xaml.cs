namespace ELM.View.Media {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using ELM.Model.Media.DirectShow;
    using Size = System.Drawing.Size;

    /**
     * Lets the user pick a local video capture device, its resolution and its video input
     */
    public partial class LiveVideoCaptureDevicesWindow : MahApps.Metro.Controls.MetroWindow {
        /// <summary>
        /// List of all supported frame sizes and their string representation.
        /// </summary>
        private Dictionary<string, VideoCapabilities> videoCapabilitiesDictionary = new Dictionary<string, VideoCapabilities>( );
        /// <summary>
        /// Cleared with the video dictionary on each device change but never filled in this window.
        /// </summary>
        private Dictionary<string, VideoCapabilities> snapshotCapabilitiesDictionary = new Dictionary<string, VideoCapabilities>( );

        // Collection of available video devices
        FilterInfoCollection videoDevices;

        // Currently selected video device
        VideoCaptureDevice videoDevice;

        private string videoDeviceMoniker = string.Empty;
        private Size captureSize = new Size(0, 0);
        private Size snapshotSize = new Size(0, 0);
        private VideoInput videoInput = VideoInput.Default;
        private VideoInput[] availableVideoInputs;
        private bool configureSnapshots = false;

        /// <summary>
        /// When no capture device exists the device combo and OK button are disabled and no
        /// handlers are attached, so the other methods here never run with an empty collection.
        /// </summary>
        public LiveVideoCaptureDevicesWindow() {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;
            okBtn.Click += OkBtn_Click;

            // Enumerate video devices
            try {
                // Enumerate all the video input devices on the system
                videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);

                if (videoDevices.Count == 0) {
                    throw new ApplicationException("No devices detected.");
                }

                foreach (FilterInfo device in videoDevices) {
                    // Add device to combo
                    devicesCombo.Items.Add(device.Name);
                }

                // Connect SelectionChanged handler to rebuild the controls associated with available capabilities of the device
                devicesCombo.SelectionChanged += DevicesCombo_SelectionChanged;

                // Refresh capture devices when we become visible
                IsVisibleChanged += LiveVideoCaptureDevicesWindow_IsVisibleChanged;
            } catch (ApplicationException) {
                // No local capture devices
                devicesCombo.Items.Add("No local capture devices");
                devicesCombo.IsEnabled = false;
                okBtn.IsEnabled = false;
            }
        }

        /// <summary>
        /// Reselects the device whose moniker was set by the caller, falling back to the first
        /// device. Assigning SelectedIndex fires SelectionChanged, which rebuilds the resolution
        /// and input lists.
        /// </summary>
        private void LiveVideoCaptureDevicesWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (!IsVisible) {
                return;
            }

            // Find the index for our current device
            int deviceIndex = 0;
            for (int i = 0; i < videoDevices.Count; i++) {
                if (videoDeviceMoniker == videoDevices[i].MonikerString) {
                    deviceIndex = i;
                    break;
                }
            }

            // This triggers the building of the capability list
            devicesCombo.SelectedIndex = deviceIndex;
        }

        /// <summary>
        /// Selected video device.
        /// </summary>
        public VideoCaptureDevice VideoDevice {
            get {
                return videoDevice;
            }
        }

        /// <summary>
        /// Moniker string of the selected video device.
        /// </summary>
        public string VideoDeviceMoniker {
            get {
                return videoDeviceMoniker;
            }
            set {
                videoDeviceMoniker = value;
            }
        }

        /// <summary>
        /// Capture size set to video device.
        /// </summary>
        public Size CaptureSize {
            get {
                return captureSize;
            }
            set {
                captureSize = value;
            }
        }

        /// <summary>
        /// Snapshot size set to video device.
        /// </summary>
        public Size SnapshotSize {
            get {
                return snapshotSize;
            }
            set {
                snapshotSize = value;
            }
        }

        /// <summary>
        /// Video input set to video device.
        /// </summary>
        public VideoInput VideoInput {
            get {
                return videoInput;
            }
            set {
                videoInput = value;
            }
        }

        // OK button clicked
        private void OkBtn_Click(object sender, EventArgs e) {
            // Records the chosen device's moniker so reopening the dialog reselects it.
            videoDeviceMoniker = videoDevice.Source;

            // Skipped when the device reported no capabilities, since the combo then only holds
            // "Not supported" which is not a dictionary key.
            if (!videoCapabilitiesDictionary.Count.Equals(0)) {
                // Set new video capture capabilities to the device
                VideoCapabilities capabilities = videoCapabilitiesDictionary[(string)videoResolutionsCombo.SelectedItem];
                videoDevice.VideoResolution = capabilities;
                captureSize = capabilities.FrameSize;
            }

            // Index maps directly into availableVideoInputs because inputs were added to the combo
            // in the same order.
            if (!availableVideoInputs.Length.Equals(0)) {
                // Set new video input to the device
                videoInput = availableVideoInputs[videoInputsCombo.SelectedIndex];
                videoDevice.CrossbarVideoInput = videoInput;
            }

            DialogResult = true;

            Close();
        }

        // On device selection changed - rebuild the controls associated with available capabilities of the device
        private void DevicesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Creates a fresh device object for the selected entry each time the selection
            // changes.
            if (!videoDevices.Count.Equals(0)) {
                // Create the video device instance
                videoDevice = new VideoCaptureDevice(videoDevices[devicesCombo.SelectedIndex].MonikerString);

                // Update supported frame sizes
                EnumeratedSupportedFrameSizes(videoDevice);
            }
        }

        /// <summary>
        /// Enumerate supported frame sizes and video inputs of video device and collect their string representation.
        /// </summary>
        /// 
        /// <remarks>
        /// This method collects all supported capture sizes in <see cref="videoCapabilitiesDictionary"/>
        /// and fills the resolution and video input combo boxes.
        /// </remarks>
        /// 
        private void EnumeratedSupportedFrameSizes(VideoCaptureDevice videoDevice) {
            // Enumerating capabilities queries the device and can be slow; the finally block
            // always restores the cursor.
            Mouse.OverrideCursor = Cursors.Wait;

            // Clear collection of supported frame sizes and controls
            videoResolutionsCombo.Items.Clear();
            videoInputsCombo.Items.Clear();
            videoCapabilitiesDictionary.Clear();
            snapshotCapabilitiesDictionary.Clear();

            try {
                // Enumerate all supported video capabilities
                VideoCapabilities[] videoCapabilities = videoDevice.VideoCapabilities;

                int captureResolutionIndex = 0;
                foreach (VideoCapabilities capabilty in videoCapabilities) {
                    // Key format "W x H", e.g. "1280 x 720". Capabilities with equal frame sizes
                    // but other settings collapse into one entry and the first one found is kept.
                    string captureSize = string.Format("{0} x {1}", capabilty.FrameSize.Width, capabilty.FrameSize.Height);

                    if (!(videoResolutionsCombo.Items.Contains(captureSize))) {

                        // Preselects the resolution matching the previous capture size; defaults
                        // to the first entry otherwise. Captured before Add, so Count is the new
                        // item's index.
                        if (this.captureSize == capabilty.FrameSize) {
                            captureResolutionIndex = videoResolutionsCombo.Items.Count;
                        }

                        // Add frame size to the combobox
                        videoResolutionsCombo.Items.Add(captureSize);
                    }

                    if (!(videoCapabilitiesDictionary.ContainsKey(captureSize))) {
                        // Store video capture capabilities keyed by resolution string
                        videoCapabilitiesDictionary.Add(captureSize, capabilty);
                    }
                }

                if (videoCapabilities.Length == 0) {
                    // Add "not supported" item
                    videoResolutionsCombo.Items.Add("Not supported");
                }

                videoResolutionsCombo.SelectedIndex = captureResolutionIndex;

                // Check if crossbar is available on video input
                availableVideoInputs = videoDevice.AvailableCrossbarVideoInputs;

                int videoInputIndex = 0;
                foreach (VideoInput input in availableVideoInputs) {
                    string videoInputs = string.Format("{0}: {1}", input.Index, input.Type);

                    // Inputs are matched by index and type, e.g. "1: Composite", to restore the
                    // caller's earlier choice.
                    if (input.Index == videoInput.Index && input.Type == videoInput.Type) {
                        videoInputIndex = videoInputsCombo.Items.Count;
                    }

                    // Add video input to the combobox
                    videoInputsCombo.Items.Add(videoInputs);
                }

                if (availableVideoInputs.Length == 0) {
                    // Add "not supported" item
                    videoInputsCombo.Items.Add("Not supported");
                }

                videoInputsCombo.SelectedIndex = videoInputIndex;
            } finally {
                Mouse.OverrideCursor = null;
            }
        }
    }
}
