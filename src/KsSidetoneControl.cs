/*
 * Finds and drives a sound device's hardware sidetone mute and volume through Windows
 * kernel-streaming topology. A render endpoint is mapped to its parent device node, and that
 * node's KS filter interfaces are opened one by one. Each filter's node and connection lists are
 * searched for an ADC-to-mix path that carries a mute node, and the first hit is cached per
 * endpoint ID. The public getters and setters then reopen that filter on every call and send
 * KSPROPERTY_AUDIO requests built as raw byte buffers. Any failure during a call returns the
 * type's default and evicts the cached target.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using NAudio.CoreAudioApi;

namespace ObleRio.Audio;

/// <summary>
/// Device-level monitoring (sidetone) control via the Windows KS audio topology. Locates
/// the filter node chain that the ADC feeds into a mix node, and drives its mute and
/// volume nodes through KSPROPERTY_AUDIO requests.
/// </summary>
internal static class KsSidetoneControl
{
    private const uint IOCTL_KS_PROPERTY = 0x002F0003;   // CTL_CODE(FILE_DEVICE_KS, 0x000, METHOD_NEITHER, FILE_ANY_ACCESS)
    private const uint KSPROPERTY_TYPE_GET = 0x00000001;
    private const uint KSPROPERTY_TYPE_SET = 0x00000002;
    private const uint KSPROPERTY_TYPE_BASICSUPPORT = 0x00000200;
    private const uint KSPROPERTY_TYPE_TOPOLOGY = 0x10000000;

    /// <summary>
    /// Used as a node ID in a connection when that end of the connection is a filter pin, not a
    /// node.
    /// </summary>
    private const uint KSFILTER_NODE = 0xFFFFFFFF;

    private const uint KSPROPERTY_TOPOLOGY_NODES = 1;
    private const uint KSPROPERTY_TOPOLOGY_CONNECTIONS = 2;
    private const uint KSPROPERTY_AUDIO_VOLUMELEVEL = 4;
    private const uint KSPROPERTY_AUDIO_MUTE = 13;

    private static readonly Guid KSPROPSETID_Topology = new("720D4AC0-7533-11D0-A5D6-28DB04C10000");
    private static readonly Guid KSPROPSETID_Audio = new("45FFAAA0-6E1B-11D0-BCF2-444553540000");

    private static readonly Guid KSCATEGORY_RENDER = new("65E8773E-8F56-11D0-A3B9-00A0C9223196");
    private static readonly Guid KSCATEGORY_CAPTURE = new("65E8773D-8F56-11D0-A3B9-00A0C9223196");
    private static readonly Guid KSCATEGORY_AUDIO = new("6994AD04-93EF-11D0-A3CC-00A0C9223196");

    private static readonly Guid KSNODETYPE_ADC = new("4D837FE0-C555-11D0-8A2B-00A0C9255AC1");
    private static readonly Guid KSNODETYPE_MUTE = new("02B223C0-C557-11D0-8A2B-00A0C9255AC1");
    private static readonly Guid KSNODETYPE_VOLUME = new("3A5ACC00-C557-11D0-8A2B-00A0C9255AC1");
    private static readonly Guid KSNODETYPE_SUPERMIX = new("E573ADC0-C555-11D0-8A2B-00A0C9255AC1");
    private static readonly Guid KSNODETYPE_SUM = new("DA441A60-C556-11D0-8A2B-00A0C9255AC1");

    /// <summary>
    /// Keyed by endpoint ID. Only successful resolutions are stored, so a device without a sidetone
    /// path is searched again on every call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Target?> Cache = new();

    private sealed record Target(string FilterPath, uint MuteNode, uint? VolumeNode);

    public static bool IsSupported(MMDevice renderDevice) => Resolve(renderDevice) is not null;

    /// <summary>True when the sidetone mix node also exposes an output-level (volume) node.</summary>
    public static bool HasVolume(MMDevice renderDevice) => Resolve(renderDevice)?.VolumeNode is not null;

    /// <summary>
    /// Returns null both when no sidetone path exists and when the request fails, because
    /// WithFilter returns default for bool?. Any nonzero mute value counts as muted.
    /// </summary>
    public static bool? GetMuted(MMDevice renderDevice)
    {
        var t = Resolve(renderDevice);
        return t is null ? null : WithFilter<bool?>(renderDevice, t, h =>
            GetLong(h, KSPROPERTY_AUDIO_MUTE, t.MuteNode) != 0);
    }

    /// <summary>
    /// Returns false when the device is unsupported and also when the IOCTL fails.
    /// </summary>
    public static bool SetMuted(MMDevice renderDevice, bool muted)
    {
        var t = Resolve(renderDevice);
        if (t is null) return false;
        return WithFilter(renderDevice, t, h =>
        {
            SetLong(h, KSPROPERTY_AUDIO_MUTE, t.MuteNode, muted ? 1 : 0);
            return true;
        });
    }

    /// <summary>Sidetone output level in dB, with the node's supported dB range. Null when the
    /// device has no volume node on the sidetone mix.</summary>
    public static (float Db, float MinDb, float MaxDb)? GetVolumeDb(MMDevice renderDevice)
    {
        var t = Resolve(renderDevice);
        if (t?.VolumeNode is not { } node) return null;
        return WithFilter<(float Db, float MinDb, float MaxDb)?>(renderDevice, t, h =>
        {
            var (min, max) = GetRangeDb(h, node);
            // Volume levels are signed 16.16 fixed-point dB, so a raw value of -393216 reads back
            // as -6.0 dB.
            return (GetLong(h, KSPROPERTY_AUDIO_VOLUMELEVEL, node) / 65536f, min, max);
        });
    }

    public static bool SetVolumeDb(MMDevice renderDevice, float db)
    {
        var t = Resolve(renderDevice);
        if (t?.VolumeNode is not { } node) return false;
        return WithFilter(renderDevice, t, h =>
        {
            // Converts dB to the same 16.16 form with rounding, so -6.5 dB becomes -425984.
            SetLong(h, KSPROPERTY_AUDIO_VOLUMELEVEL, node, (int)Math.Round(db * 65536f));
            return true;
        });
    }

    // --- resolution ---------------------------------------------------------

    private static Target? Resolve(MMDevice renderDevice)
    {
        string id;
        // If reading the ID throws, the device is treated as unsupported.
        try { id = renderDevice.ID; } catch { return null; }
        if (Cache.TryGetValue(id, out var cached)) return cached;
        var resolved = ResolveUncached(id);
        if (resolved is not null) Cache[id] = resolved;
        return resolved;
    }

    private static Target? ResolveUncached(string endpointId)
    {
        // The endpoint's device instance sits under the SWD\MMDEVAPI enumerator. Its parent device
        // node is the one whose filter interfaces get searched.
        var parentInstanceId = GetParentInstanceId("SWD\\MMDEVAPI\\" + endpointId);
        if (parentInstanceId is null) return null;
        // Categories are tried in this order, and the first filter whose topology holds a sidetone
        // path wins. A filter that fails to open or to answer is skipped by the empty catch.
        foreach (var category in new[] { KSCATEGORY_RENDER, KSCATEGORY_AUDIO, KSCATEGORY_CAPTURE })
            foreach (var filterPath in GetInterfaces(category, parentInstanceId))
                try
                {
                    using var h = Open(filterPath);
                    var nodes = GetNodes(h);
                    var connections = GetConnections(h);
                    var sidetone = FindSidetoneNodes(nodes, connections);
                    if (sidetone is not null)
                        return new Target(filterPath, sidetone.Value.MuteNode, sidetone.Value.VolumeNode);
                }
                catch
                {
                }
        return null;
    }

    /// <summary>From each node the ADC feeds, walk the single-successor chain, noting the
    /// first mute and volume nodes, until a supermix/sum node is reached; a chain with a
    /// mute node before that mix is the sidetone path.</summary>
    private static (uint MuteNode, uint? VolumeNode)? FindSidetoneNodes(
        Guid[] nodes, (uint From, uint To)[] conns)
    {
        // Example: nodes [ADC, VOLUME, MUTE, SUM] with connections 0→1, 1→2 and 2→3 start the walk
        // at 1. The walk records volume 1 and mute 2, then returns (2, 1) at the SUM node.
        for (uint adc = 0; adc < nodes.Length; adc++)
        {
            if (nodes[adc] != KSNODETYPE_ADC) continue;
            // Connections that end at KSFILTER_NODE lead to a filter pin rather than to a node, so
            // they cannot start a chain.
            foreach (var start in conns
                         .Where(c => c.From == adc && c.To != KSFILTER_NODE)
                         .Select(c => c.To))
            {
                uint? mute = null, volume = null;
                var cur = start;
                var seen = new System.Collections.Generic.HashSet<uint>();
                // The walk stops at a pin, at an out-of-range node index, or at a node already
                // visited, which guards against cycles.
                while (cur != KSFILTER_NODE && cur < nodes.Length && seen.Add(cur))
                {
                    var type = nodes[cur];
                    if (type == KSNODETYPE_SUPERMIX || type == KSNODETYPE_SUM)
                    {
                        // A mix reached before any mute node is not treated as a sidetone chain.
                        // This start is abandoned and the next one is tried.
                        if (mute is null) break;
                        return (mute.Value, volume);
                    }
                    if (type == KSNODETYPE_MUTE) mute ??= cur;
                    else if (type == KSNODETYPE_VOLUME) volume ??= cur;
                    // A node with zero or several successors ends the walk, because the path must
                    // be a single chain.
                    var next = conns.Where(c => c.From == cur).Select(c => c.To).ToList();
                    if (next.Count != 1) break;
                    cur = next[0];
                }
            }
        }
        return null;
    }

    // --- property plumbing --------------------------------------------------

    private static T WithFilter<T>(MMDevice renderDevice, Target t, Func<SafeFileHandle, T> action)
    {
        // A fresh handle is opened for each call and closed afterwards. Any exception, including
        // one from the action, returns default, which is false for bool and null for the nullable
        // results. It also drops the cached target so the next call runs resolution again.
        try
        {
            using var h = Open(t.FilterPath);
            return action(h);
        }
        catch
        {
            try { Cache.TryRemove(renderDevice.ID, out _); } catch { }
            return default!;
        }
    }

    private static byte[] KsProperty(Guid set, uint id, uint flags, int extra)
    {
        // Lays out a KSPROPERTY: the set GUID in bytes 0-15, the property ID at 16 and the flags
        // at 20. The extra bytes after it stay zeroed for the request-specific tail.
        var buf = new byte[24 + extra];
        set.ToByteArray().CopyTo(buf, 0);
        BitConverter.GetBytes(id).CopyTo(buf, 16);
        BitConverter.GetBytes(flags).CopyTo(buf, 20);
        return buf;
    }

    private static byte[] NodeChannelProperty(uint id, uint flags, uint node)
    {
        // The TOPOLOGY flag makes this a node-addressed request. The node ID goes right after the
        // 24-byte header, and the remaining 12 extra bytes stay zero.
        var buf = KsProperty(KSPROPSETID_Audio, id, flags | KSPROPERTY_TYPE_TOPOLOGY, 16);
        BitConverter.GetBytes(node).CopyTo(buf, 24);
        return buf;
    }

    /// <summary>
    /// Ioctl trims the reply to the length the driver returned, so a reply shorter than 4 bytes
    /// makes ToInt32 throw, which WithFilter catches.
    /// </summary>
    private static int GetLong(SafeFileHandle h, uint id, uint node) =>
        BitConverter.ToInt32(Ioctl(h, NodeChannelProperty(id, KSPROPERTY_TYPE_GET, node), 4), 0);

    private static void SetLong(SafeFileHandle h, uint id, uint node, int value)
    {
        // For a set, the new value is passed in the output buffer slot, which is where KS set
        // requests carry their data.
        var input = NodeChannelProperty(id, KSPROPERTY_TYPE_SET, node);
        var output = BitConverter.GetBytes(value);
        if (!DeviceIoControl(h, IOCTL_KS_PROPERTY, input, input.Length, output, output.Length,
                             out _, IntPtr.Zero))
            throw new InvalidOperationException($"KS set failed: {Marshal.GetLastWin32Error()}");
    }

    /// <summary>Min/max supported channel value, in dB, from BASICSUPPORT.</summary>
    private static (float MinDb, float MaxDb) GetRangeDb(SafeFileHandle h, uint node)
    {
        // Requests basic support on the volume node and reads the minimum and maximum as Int32
        // values at offsets 64 and 68, converted from 16.16 fixed point. A reply shorter than 72
        // bytes cannot hold both values.
        var resp = Ioctl(h, NodeChannelProperty(KSPROPERTY_AUDIO_VOLUMELEVEL,
                                                KSPROPERTY_TYPE_BASICSUPPORT, node), 256);
        if (resp.Length < 72) throw new InvalidOperationException("short basic-support response");
        return (BitConverter.ToInt32(resp, 64) / 65536f, BitConverter.ToInt32(resp, 68) / 65536f);
    }

    private static Guid[] GetNodes(SafeFileHandle h)
    {
        var resp = Ioctl(h, KsProperty(KSPROPSETID_Topology, KSPROPERTY_TOPOLOGY_NODES,
                                       KSPROPERTY_TYPE_GET, 0), 4096);
        // The reply is a KSMULTIPLE_ITEM: the item count sits at offset 4, followed by one 16-byte
        // node-type GUID per node from offset 8. The array index is the node ID that connections
        // refer to.
        var count = BitConverter.ToInt32(resp, 4);
        var result = new Guid[count];
        for (var i = 0; i < count; i++)
            result[i] = new Guid(resp.AsSpan(8 + i * 16, 16));
        return result;
    }

    private static (uint From, uint To)[] GetConnections(SafeFileHandle h)
    {
        var resp = Ioctl(h, KsProperty(KSPROPSETID_Topology, KSPROPERTY_TOPOLOGY_CONNECTIONS,
                                       KSPROPERTY_TYPE_GET, 0), 4096);
        var count = BitConverter.ToInt32(resp, 4);
        var result = new (uint, uint)[count];
        for (var i = 0; i < count; i++)
            result[i] = (BitConverter.ToUInt32(resp, 8 + i * 16), BitConverter.ToUInt32(resp, 8 + i * 16 + 8));
        return result;
    }

    private static byte[] Ioctl(SafeFileHandle h, byte[] input, int outSize)
    {
        var output = new byte[outSize];
        if (!DeviceIoControl(h, IOCTL_KS_PROPERTY, input, input.Length, output, output.Length,
                             out var returned, IntPtr.Zero))
        {
            var err = Marshal.GetLastWin32Error();
            // When the driver reports more data and a required size larger than the buffer, the
            // request is repeated with a buffer of exactly that size. A successful reply is
            // trimmed to the bytes actually written.
            if ((err is 234 or 122) && returned > outSize)
                return Ioctl(h, input, returned);   // ERROR_MORE_DATA / ERROR_INSUFFICIENT_BUFFER
            throw new InvalidOperationException($"KS get failed: {err}");
        }
        return output.AsSpan(0, returned).ToArray();
    }

    // --- P/Invoke -----------------------------------------------------------

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string? deviceId, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_IDW(uint devInst, char[] buffer, int bufferLen, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_List_SizeW(out int len, ref Guid classGuid,
        string? deviceId, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_ListW(ref Guid classGuid, string? deviceId,
        char[] buffer, int bufferLen, uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share,
        IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code,
        byte[]? inBuf, int inLen, byte[]? outBuf, int outLen, out int returned, IntPtr overlapped);

    private static SafeFileHandle Open(string path)
    {
        var h = CreateFile(path, 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (h.IsInvalid)
        {
            // The error code is read before Dispose so no later call can replace it. The invalid
            // handle is still released.
            var err = Marshal.GetLastWin32Error();
            h.Dispose();
            throw new InvalidOperationException($"CreateFile failed: {err}");
        }
        return h;
    }

    private static string? GetParentInstanceId(string instanceId)
    {
        // Each CM call returns 0 on success, and any nonzero result makes the lookup give up with
        // null.
        if (CM_Locate_DevNodeW(out var devInst, instanceId, 0) != 0) return null;
        if (CM_Get_Parent(out var parent, devInst, 0) != 0) return null;
        var buf = new char[512];
        // The fixed 512-character buffer starts zero-filled, so the trailing nulls are trimmed
        // off.
        return CM_Get_Device_IDW(parent, buf, buf.Length, 0) == 0
            ? new string(buf).TrimEnd('\0')
            : null;
    }

    private static string[] GetInterfaces(Guid category, string deviceInstanceId)
    {
        // The size is counted in characters of a double-null-terminated list. A size of 1 or less
        // holds only the terminator, which means there are no interfaces.
        if (CM_Get_Device_Interface_List_SizeW(out var len, ref category, deviceInstanceId, 0) != 0
            || len <= 1)
            return Array.Empty<string>();
        var buf = new char[len];
        if (CM_Get_Device_Interface_ListW(ref category, deviceInstanceId, buf, len, 0) != 0)
            return Array.Empty<string>();
        // Splitting on nulls and removing empty entries turns the list into individual interface
        // paths.
        return new string(buf).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }
}
