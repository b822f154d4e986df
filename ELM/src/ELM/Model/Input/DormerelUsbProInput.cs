/*
 * Runs a background loop that opens a COM DMX receiver, copies each received 512-byte frame into
 * universe 0 of the shared input buffer, and reopens the device after a failure. start stops any
 * earlier thread before it launches a new one. stop sets the volatile end flag, then waits up to
 * five seconds for the loop to exit. Errors from opening, from receiving and from the thread
 * itself are recorded in the shared status object. That object is cleared after a successful open
 * and again when the loop ends.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace ELM.Model.Input
{
    /// <summary>
    /// Reads a 512-channel DMX universe from an Dormerel USB Pro on a background thread and writes it
    /// to universe 0 of the input buffer.
    /// </summary>
    public class DormerelUsbProInput
    {
        /// <summary>
        /// Volatile, so the receive thread sees the value written by stop without a lock; it is the
        /// only signal that ends the loop.
        /// </summary>
        private volatile bool m_end = false;
        private Thread m_receiveThread = null;
        private SubsystemStatus m_status = new SubsystemStatus();

        public DormerelUsbProInput()
        {
        }

        public void start(DMXUniversesBuffer inputBuffer)
        {
            try
            {
                // A second call to start first ends the previous thread, waiting up to five
                // seconds for it, and clears the old error before the new thread runs.
                stop();
                m_status.clear();
                m_end = false;
                m_receiveThread = new Thread(() =>
                {
                    try
                    {
                        receiveThread(inputBuffer);
                    }
                    catch (ThreadAbortException) {}
                    catch (Exception e)
                    {
                        // Exceptions that escape the per-step handlers become a status error
                        // instead of ending the process.
                        setError("Error receiving DMX.", e);
                    }
                });
                // A background thread does not keep the process alive at exit.
                m_receiveThread.IsBackground = true;
                m_receiveThread.Name = "USBDMX-Receive";
                m_receiveThread.Start();
            }
            catch (Exception e)
            {
                setError("Unable to open the Dormerel USB DMX interface.", e);
            }
        }

        public void stop()
        {
            try
            {
                if (m_receiveThread != null)
                {
                    // The flag ends the loop; Thread.Abort throws on .NET, so the join waits for
                    // the thread to see it after its current Sleep or receive.
                    m_end = true;
                    // The five-second wait outlasts the three-second retry sleep. If the thread is
                    // still running after it, stop carries on and drops the reference anyway.
                    m_receiveThread.Join(5000);

                }
            }
            catch { }
            finally
            {
                // Runs even if Join throws, so a later start always begins from a cleared status
                // and no thread reference.
                m_status.clear();
                m_receiveThread = null;
            }
        }

        public SubsystemStatus Status { get { return m_status; } }

        private void receiveThread(DMXUniversesBuffer inputBuffer)
        {
            // Holds one full universe and is reused on every pass. All 512 bytes are written to
            // the input buffer, whatever count receive returns.
            byte[] buffer = new byte[512];
            DormerelDMXUsbProLib.DMXUsbPro dmx = null;
            Stopwatch timeout = new Stopwatch();
            try
            {
                while (!m_end)
                {
                    // A null dmx means no device is open: on the first pass, or after an open or
                    // receive failure.
                    if (dmx == null)
                    {
                        try
                        {
                            // Creates the Dormerel COM driver object by its class id.
                            Type comType = Marshal.GetTypeFromCLSID(new Guid("775F91C1-A40D-4B11-B4AA-21744A21554B"));
                            dmx = (DormerelDMXUsbProLib.DMXUsbPro)Activator.CreateInstance(comType);
                            // With no device present, the throw goes to the catch below, which
                            // records the error, waits three seconds and then retries.
                            if (dmx.getNbDevices() == 0)
                                throw new Exception("No devices detected.");
                            dmx.open(0);
                            m_status.clear();
                            // The silence timer starts at open, so the three-second window counts
                            // from when the device became available.
                            timeout.Restart();
                        }
                        catch (ThreadAbortException) { break; }
                        catch (Exception e)
                        {
                            dmx = null;
                            setError("Unable to open the Dormerel USB DMX interface.", e);
                            // The pause keeps the loop from spinning on a missing device. It also
                            // delays how soon the thread sees the end flag.
                            Thread.Sleep(3000);
                        }
                    }

                    if (dmx != null)
                    {
                        try
                        {
                            // A positive return means a frame arrived; the buffer is written at
                            // universe 0, offset 0.
                            if (dmx.receive(buffer) > 0)
                            {
                                inputBuffer.write(0, buffer, 0, buffer.Length);
                                timeout.Restart();
                            }
                            else if (timeout.ElapsedMilliseconds > 3000 && dmx.getNbDevices() == 0)
                            {
                                // An error is raised only when more than 3000 ms have passed with
                                // no data and the device count is zero. For example, at 4000 ms
                                // with one device still listed, the loop keeps polling.
                                throw new Exception("Timeout. No DMX has been received.");
                            }
                        }
                        catch (ThreadAbortException) { break; }
                        catch (Exception e)
                        {
                            // Close errors are ignored, and dmx is cleared so the next pass
                            // reopens the device.
                            try { if (dmx != null) dmx.close(); }
                            catch { }
                            dmx = null;
                            setError("Device disconnected", e);
                        }
                    }
                }

            }
            catch (ThreadAbortException)
            {
                m_status.clear();
            }
            finally
            {
                // Closes the device whether the loop ended through the flag or an exception.
                try { if (dmx != null) dmx.close(); }
                catch { }
                m_status.clear();
            }
            m_status.clear();
        }

        private void setError(string message, Exception e)
        {
            // Every error from this class is filed under the input subsystem class.
            Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.subsystemInput, message, e);
        }
    }
}
