/*
 * Reads and sets headset sidetone, meaning whether the microphone is heard in the ear and how
 * loudly, for a render device. Each public method first searches the device topology graph. The
 * search runs from each render connector's partner upstream to a part named "SuperMix", then down
 * its inputs to a "Mute" fed directly by an "ADC", or to a "Volume" fed by such a Mute. If nothing
 * matches, it falls back to KsSidetoneControl. Nothing is cached, so every call repeats the graph
 * walk. Sidetone enabled is always stored as mute off, and levels are converted between driver dB
 * and a 0–1 slider by DbToScalar and ScalarToDb.
 */
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using ObleRio.Audio.Interop;

namespace ObleRio.Audio
{
    internal static class SidetoneControl
    {
        public static bool IsSupported(MMDevice renderDevice)
        {
            // The KS check runs only when no topology mute was found, because || short-circuits.
            return FindSidetoneMute(renderDevice) != null || KsSidetoneControl.IsSupported(renderDevice);
        }

        /// <summary>
        /// Returns true if Sidetone is currently ON (hearing yourself).
        /// </summary>
        public static bool IsEnabled(MMDevice renderDevice)
        {
            // A topology mute takes precedence; the KS route is used only when the graph walk
            // finds nothing.
            IAudioMute? topologyMute = FindSidetoneMute(renderDevice);
            // Comparing with false turns an unreadable KS state (null) into "off" rather than
            // "on".
            if (topologyMute == null)
                return KsSidetoneControl.GetMuted(renderDevice) == false;
            
            topologyMute.GetMute(out bool topologyMuted);
            return !topologyMuted; // Sidetone ON = mute OFF
        }

        /// <summary>
        /// Set sidetone on or off.
        /// </summary>
        public static bool SetEnabled(MMDevice renderDevice, bool enabled)
        {
            IAudioMute? topologyMute = FindSidetoneMute(renderDevice);
            if (topologyMute == null)
                return KsSidetoneControl.SetMuted(renderDevice, !enabled);
            
            // SetMute takes its event context by ref, so an empty Guid has to sit in a local
            // variable.
            Guid ctx = Guid.Empty;
            topologyMute.SetMute(!enabled, ref ctx);
            return true;
        }

        /// <summary>
        /// Toggle sidetone. Returns the new state (true = sidetone on).
        /// </summary>
        public static bool Toggle(MMDevice renderDevice)
        {
            IAudioMute? topologyMute = FindSidetoneMute(renderDevice);
            if (topologyMute == null)
            {
                var wasMuted = KsSidetoneControl.GetMuted(renderDevice);
                // When the KS state cannot be read, nothing is written and sidetone is reported
                // off.
                if (wasMuted == null) return false;
                // A write the driver refuses leaves the state as it was: sidetone on = not muted.
                if (!KsSidetoneControl.SetMuted(renderDevice, !wasMuted.Value)) return !wasMuted.Value;
                // The new sidetone state equals the old mute state: muted before means sidetone is
                // on now.
                return wasMuted.Value;
            }
            
            // Worked case: wasTopologyMuted true gives SetMute(false), so sidetone turns on, and
            // true is returned as the new state.
            topologyMute.GetMute(out bool wasTopologyMuted);
            Guid ctx = Guid.Empty;
            topologyMute.SetMute(!wasTopologyMuted, ref ctx);
            return wasTopologyMuted; // return NEW state (sidetone on = was muted)
        }

        /// <summary>
        /// Check if sidetone volume control is available.
        /// </summary>
        public static bool HasVolume(MMDevice renderDevice)
        {
            return FindSidetoneVolume(renderDevice) != null || KsSidetoneControl.HasVolume(renderDevice);
        }

        /// <summary>
        /// Get sidetone volume as 0.0-1.0 normalized value.
        /// </summary>
        public static float? GetVolume(MMDevice renderDevice)
        {
            // Both branches below fill min, max and raw in dB, so the normalisation after them is
            // shared.
            float min, max, raw, stepSize;
            IAudioVolumeLevel? topologyVolume = FindSidetoneVolume(renderDevice);
            if (topologyVolume != null)
            {
                // Only channel 0 is read, whereas SetVolume writes every channel with
                // SetLevelUniform.
                topologyVolume.GetLevelRange(0, out min, out max, out stepSize);
                topologyVolume.GetLevel(0, out raw);
            }
            else
            {
                // The KS tuple is deconstructed as (current, min, max), all in dB.
                var ks = KsSidetoneControl.GetVolumeDb(renderDevice);
                if (ks == null) return null;
                (raw, min, max) = ks.Value;
            }
            
            // A range narrower than 0.001 dB would make the scalar division meaningless, so such a
            // control is treated as full volume.
            if (Math.Abs(max - min) < 0.001f) return 1.0f;
            
            // Example: min -40, max 0, raw -6 gives amplitudes 0.01, 1 and 0.501, so
            // (0.501-0.01)/0.99 ≈ 0.496.
            float normalized = DbToScalar(raw, min, max);
            return Math.Clamp(normalized, 0f, 1f);
        }

        /// <summary>
        /// Set sidetone volume as 0.0-1.0 normalized value.
        /// </summary>
        public static bool SetVolume(MMDevice renderDevice, float normalized)
        {
            // Topology is tried first, and KS is used only when no Volume above Mute above ADC is
            // found.
            IAudioVolumeLevel? topologyVolume = FindSidetoneVolume(renderDevice);
            if (topologyVolume == null)
            {
                // The current KS level is read only to get the dB range; the level itself is
                // discarded.
                var ks = KsSidetoneControl.GetVolumeDb(renderDevice);
                if (ks == null) return false;
                var (_, minDb, maxDb) = ks.Value;
                float ksDb = ScalarToDb(Math.Clamp(normalized, 0f, 1f), minDb, maxDb);
                return KsSidetoneControl.SetVolumeDb(renderDevice, ksDb);
            }
            
            // The step size is ignored, so the written dB value is not snapped to the driver's
            // steps.
            topologyVolume.GetLevelRange(0, out float min, out float max, out _);
            // Example: 0.5 on a -40..0 range gives amplitude 0.505, so about -5.93 dB is written.
            float raw = ScalarToDb(Math.Clamp(normalized, 0f, 1f), min, max);
            Guid ctx = Guid.Empty;
            topologyVolume.SetLevelUniform(raw, ref ctx);
            return true;
        }

        #region ── Sidetone node discovery ──

        /// <summary>
        /// Walk Speaker->SuperMix->mixer's siblings to find the sidetone Volume node.
        /// Returns the IAudioVolumeLevel at the parent mixer's parallel branch containing "Mute"->"ADC".
        /// </summary>
        private static IAudioVolumeLevel? FindSidetoneVolume(MMDevice renderDevice)
        {
            // A null topology means the KS fallback in the callers takes over.
            IDeviceTopology? topo = GetDeviceTopology(renderDevice);
            if (topo == null) return null;
            // Every connector is tried in order, and the first match wins.
            topo.GetConnectorCount(out uint connCount);
            for (uint i = 0; i < connCount; i++)
            {
                topo.GetConnector(i, out IConnector conn);
                try
                {
                    conn.GetConnectedTo(out IConnector speakerConn);
                    // The partner connector is cast to IPart so the walk starts at the
                    // adapter-side part feeding the endpoint.
                    var result = FindSidetoneVolumeInTree((IPart)speakerConn, 0);
                    if (result != null) return result;
                }
                catch { }
            }
            return null;
        }

        private static IAudioVolumeLevel? FindSidetoneVolumeInTree(IPart part, int depth)
        {
            // The depth cap of 15 bounds recursion if the graph is deep or loops back on itself.
            if (depth > 15) return null;
            part.GetName(out string? name);
            name ??= "";
            // Part names are matched case-insensitively, and a null name counts as empty.
            if (name.Equals("SuperMix", StringComparison.OrdinalIgnoreCase))
            {
                // Found SuperMix -> look at ITS other inputs (parallel to direct ADC path)
                var volume = FindVolumeAboveMuteADC(part, 0);
                // If SuperMix yields no match, the search still continues through SuperMix's own
                // inputs.
                if (volume != null) return volume;
            }
            // Incoming parts lead upstream, toward the signal source, and are searched
            // depth-first.
            foreach (var child in GetIncomingParts(part))
            {
                var result = FindSidetoneVolumeInTree(child, depth + 1);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>Find a Volume node whose incoming Mute connects to ADC.</summary>
        private static IAudioVolumeLevel? FindVolumeAboveMuteADC(IPart part, int depth)
        {
            // This separate cap of 10 counts hops below SuperMix, independent of the outer depth.
            if (depth > 10) return null;
            foreach (var child in GetIncomingParts(part))
            {
                child.GetName(out string? childName);
                childName ??= "";
                // When we find a Volume node, check if its child is a Mute which connects to ADC
                if (childName.Equals("Volume", StringComparison.OrdinalIgnoreCase))
                {
                    // The pattern is exactly one hop each: Volume fed by Mute fed by ADC.
                    foreach (var grandchild in GetIncomingParts(child))
                    {
                        grandchild.GetName(out string? gcName);
                        if ((gcName ?? "").Equals("Mute", StringComparison.OrdinalIgnoreCase))
                        {
                            foreach (var gcChild in GetIncomingParts(grandchild))
                            {
                                gcChild.GetName(out string? gcChildName);
                                if ((gcChildName ?? "").Equals("ADC", StringComparison.OrdinalIgnoreCase))
                                {
                                    try
                                    {
                                        Guid iid = typeof(IAudioVolumeLevel).GUID;
                                        // A failed activation, or a result that is not
                                        // IAudioVolumeLevel, is swallowed, and the search moves
                                        // on.
                                        child.Activate(0x17, ref iid, out object intf);
                                        if (intf is IAudioVolumeLevel vol) return vol;
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }
                // Every child is searched deeper, including a Volume that did not match the
                // pattern.
                var result = FindVolumeAboveMuteADC(child, depth + 1);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>Find the sidetone Mute switch (IAudioMute) near the device output.</summary>
        private static IAudioMute? FindSidetoneMute(MMDevice renderDevice)
        {
            // Walk from the device's output connector upstream to find SuperMix,
            // then look at its other inputs for a "Mute" node that leads to ADC.
            IDeviceTopology? topo = GetDeviceTopology(renderDevice);
            // This search mirrors FindSidetoneVolume but stops at the mute node rather than a
            // volume node above it.
            if (topo == null) return null;
            topo.GetConnectorCount(out uint connCount);
            for (uint i = 0; i < connCount; i++)
            {
                topo.GetConnector(i, out IConnector conn);
                try
                {
                    conn.GetConnectedTo(out IConnector speakerConn);
                    // Any exception while following one connector skips it, and the next connector
                    // is tried.
                    var result = FindSidetoneMuteInTree((IPart)speakerConn, 0);
                    if (result != null) return result;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// This has the same shape and depth cap as FindSidetoneVolumeInTree, but targets a Mute.
        /// </summary>
        private static IAudioMute? FindSidetoneMuteInTree(IPart part, int depth)
        {
            if (depth > 15) return null;
            part.GetName(out string? name);
            name ??= "";
            if (name.Equals("SuperMix", StringComparison.OrdinalIgnoreCase))
            {
                // Found SuperMix -> look at ITS other inputs (parallel to direct ADC path)
                var mute = FindMuteAboveADC(part, 0);
                if (mute != null) return mute;
            }
            foreach (var child in GetIncomingParts(part))
            {
                var result = FindSidetoneMuteInTree(child, depth + 1);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// The match here is a Mute whose direct input is ADC; no Volume node is required between
        /// them.
        /// </summary>
        private static IAudioMute? FindMuteAboveADC(IPart part, int depth)
        {
            if (depth > 10) return null;
            foreach (var child in GetIncomingParts(part))
            {
                child.GetName(out string? childName);
                childName ??= "";
                if (childName.Equals("Mute", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var grandchild in GetIncomingParts(child))
                    {
                        grandchild.GetName(out string? gcName);
                        if ((gcName ?? "").Equals("ADC", StringComparison.OrdinalIgnoreCase))
                        {
                            // This Mute node sits above ADC = sidetone mute.
                            try
                            {
                                Guid iid = typeof(IAudioMute).GUID;
                                child.Activate(0x17, ref iid, out object intf);
                                if (intf is IAudioMute mute) return mute;
                            }
                            catch { }
                        }
                    }
                }
                // The search recurses into every child, so a matching Mute deeper under SuperMix
                // is still found.
                var result = FindMuteAboveADC(child, depth + 1);
                if (result != null) return result;
            }
            return null;
        }

        #endregion

        #region ── Interop helpers ──

        /// <summary>
        /// NAudio's MMDevice is read through reflection on its non-public "deviceInterface" field,
        /// so if that field name is absent the method returns null.
        /// </summary>
        private static IDeviceTopology? GetDeviceTopology(MMDevice device)
        {
            try
            {
                var field = device.GetType().GetField("deviceInterface", 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                object? deviceInterface = field?.GetValue(device);
                if (deviceInterface == null) return null;
                Guid iid = typeof(IDeviceTopology).GUID;
                // Any non-zero HRESULT, as well as any exception, yields null rather than a
                // partial object.
                int hr = ((IMMDeviceActivate)deviceInterface).Activate(
                    ref iid, 0x17, IntPtr.Zero, out object topoObj);
                if (hr != 0) return null;
                return topoObj as IDeviceTopology;
            }
            catch { return null; }
        }

        /// <summary>
        /// This never throws: a failure returns whatever parts were gathered so far, possibly none,
        /// and to callers that simply looks like fewer inputs.
        /// </summary>
        private static List<IPart> GetIncomingParts(IPart part)
        {
            var result = new List<IPart>();
            try
            {
                part.EnumPartsIncoming(out IPartsList list);
                if (list != null)
                {
                    list.GetCount(out uint cnt);
                    for (uint i = 0; i < cnt; i++)
                    {
                        list.GetPart(i, out IPart incomingPart);
                        result.Add(incomingPart);
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Convert dB to a 0.0–1.0 normalized scalar for the slider.
        /// Uses linear-in-power mapping so the slider feels evenly spaced.
        /// </summary>
        private static float DbToScalar(float db, float minDb, float maxDb)
        {
            // Values at or beyond the range ends map straight to 0 or 1, which skips the power
            // math.
            if (db <= minDb) return 0f;
            if (db >= maxDb) return 1f;
            // The dB values become amplitude ratios through 10^(dB/20), so 0 dB is 1.0 and -40 dB
            // is 0.01.
            double linearMin = Math.Pow(10, minDb / 20.0);
            double linearMax = Math.Pow(10, maxDb / 20.0);
            double linear = Math.Pow(10, db / 20.0);
            // The slider position is where the amplitude falls between the range's two end
            // amplitudes.
            double scalar = (linear - linearMin) / (linearMax - linearMin);
            return (float)scalar;
        }

        /// <summary>
        /// Convert 0.0–1.0 normalized scalar back to dB value for the driver.
        /// </summary>
        private static float ScalarToDb(float scalar, float minDb, float maxDb)
        {
            // This is the inverse of DbToScalar, so a position read and written back lands on the
            // same dB within float rounding.
            if (scalar <= 0f) return minDb;
            if (scalar >= 1f) return maxDb;
            double linearMin = Math.Pow(10, minDb / 20.0);
            double linearMax = Math.Pow(10, maxDb / 20.0);
            // The slider position is interpolated in amplitude, then turned back into dB with
            // 20·log10.
            double linear = linearMin + scalar * (linearMax - linearMin);
            return (float)(20.0 * Math.Log10(linear));
        }

        #endregion
    }
}
