using System;
using NAudio.CoreAudioApi;

namespace ObleRio.Audio
{
    /// <summary>
    /// Simple endpoint volume control — sets the MASTER volume of a device's AudioEndpointVolume.
    /// </summary>
    internal static class VolumeControl
    {
        /// <summary>Get the output (render) endpoint volume as 0.0-1.0, or null if unavailable.</summary>
        public static float? GetOutputVolume(MMDevice renderDevice)
        {
            // Scalar level is the endpoint's own normalized curve, not the dB mapping used for
            // sidetone.
            try { return renderDevice.AudioEndpointVolume.MasterVolumeLevelScalar; }
            catch { return null; }
        }

        /// <summary>Set the output (render) endpoint volume (0.0-1.0).</summary>
        public static bool SetOutputVolume(MMDevice renderDevice, float volume)
        {
            try
            {
                // Out-of-range slider values are clamped rather than rejected; any endpoint
                // failure is reported as false.
                renderDevice.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(volume, 0f, 1f);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Get the input (capture) endpoint volume as 0.0-1.0.</summary>
        public static float? GetInputVolume(MMDevice captureDevice)
        {
            // Null when the capture endpoint has no volume interface or the device is gone.
            try { return captureDevice.AudioEndpointVolume.MasterVolumeLevelScalar; }
            catch { return null; }
        }

        /// <summary>Set the input (capture) endpoint volume (0.0-1.0).</summary>
        public static bool SetInputVolume(MMDevice captureDevice, float volume)
        {
            try
            {
                captureDevice.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(volume, 0f, 1f);
                return true;
            }
            catch { return false; }
        }
    }
}
