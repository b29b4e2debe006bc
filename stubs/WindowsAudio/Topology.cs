// Stand-in for Core Audio's device topology of a headset's render endpoint: its connector, the
// adapter's parts upstream of it, and the sidetone's mute and volume controls.
using System;
using System.Runtime.InteropServices;
using ObleRio.Audio.Interop;

namespace WindowsAudio
{
    /// <summary>An endpoint's device topology, IDeviceTopology, with its one connector.</summary>
    internal sealed class Topology : IDeviceTopology
    {
        internal const int E_NOTIMPL = unchecked((int)0x80004001);
        internal const int E_NOINTERFACE = unchecked((int)0x80004002);
        private readonly Part connector;

        private Topology(Part connector) => this.connector = connector;

        /// <summary>
        /// Speaker &lt;- Volume &lt;- SuperMix &lt;- { DAC, Volume &lt;- Mute &lt;- ADC }, the sidetone
        /// branch only where its controls are given.
        /// </summary>
        public static Topology Render(Mute? sidetoneMute, VolumeLevel? sidetoneVolume)
        {
            var dac = new Part("DAC", null);
            var superMix = sidetoneMute == null || sidetoneVolume == null
                ? new Part("SuperMix", null, dac)
                : new Part("SuperMix", null, dac,
                    new Part("Volume", sidetoneVolume, new Part("Mute", sidetoneMute, new Part("ADC", null))));
            var speaker = new Part("Speaker", null, new Part("Volume", null, superMix));
            return new Topology(new Part("Connector", null) { ConnectedTo = speaker });
        }

        public void GetConnectorCount(out uint count) => count = 1;

        public void GetConnector(uint index, out IConnector connector) =>
            connector = index == 0 ? this.connector : throw new ArgumentOutOfRangeException(nameof(index));
    }

    /// <summary>A part, IPart, that is a connector too where it joins another device.</summary>
    internal sealed class Part : IPart, IConnector
    {
        private const int E_NOTFOUND = unchecked((int)0x80070490);
        private readonly string name;
        private readonly object? control;
        private readonly Part[] incoming;
        public Part? ConnectedTo;

        public Part(string name, object? control, params Part[] incoming)
        {
            this.name = name;
            this.control = control;
            this.incoming = incoming;
        }

        public void GetName(out string? name) => name = this.name;
        public void EnumPartsIncoming(out IPartsList parts) => parts = new PartsList(incoming);

        /// <summary>The part's control, where it is of the interface asked for.</summary>
        public void Activate(uint clsCtx, ref Guid iid, out object interfacePointer)
        {
            Guid wanted = iid;
            if (control == null || !Array.Exists(control.GetType().GetInterfaces(), i => i.GUID == wanted))
                throw new COMException("no such interface", Topology.E_NOINTERFACE);
            interfacePointer = control;
        }

        public void IsConnected(out bool connected) => connected = ConnectedTo != null;

        public void GetConnectedTo(out IConnector connectedTo) =>
            connectedTo = ConnectedTo ?? throw new COMException("not connected", E_NOTFOUND);

        public void GetLocalId(out uint id) => throw new NotImplementedException();
        public void GetGlobalId(out string? id) => throw new NotImplementedException();
        public void GetPartType(out int partType) => throw new NotImplementedException();
        public void GetSubType(out Guid subType) => throw new NotImplementedException();
        public void GetControlInterfaceCount(out uint count) => throw new NotImplementedException();
        public void GetControlInterface(uint index, out object controlInterface) => throw new NotImplementedException();
        public void EnumPartsOutgoing(out IPartsList parts) => throw new NotImplementedException();
        public void GetTopologyObject(out IDeviceTopology topology) => throw new NotImplementedException();
        public void GetType(out int type) => throw new NotImplementedException();
        public void GetDataFlow(out int flow) => throw new NotImplementedException();
        public void ConnectTo(IConnector connectTo) => throw new NotImplementedException();
        public void Disconnect() => throw new NotImplementedException();
    }

    internal sealed class PartsList : IPartsList
    {
        private readonly Part[] parts;

        public PartsList(Part[] parts) => this.parts = parts;

        public void GetCount(out uint count) => count = (uint)parts.Length;
        public void GetPart(uint index, out IPart part) => part = parts[index];
    }

    /// <summary>A mute control, IAudioMute, that keeps its state; muted at first.</summary>
    public sealed class Mute : IAudioMute
    {
        public bool Muted { get; private set; } = true;

        void IAudioMute.SetMute(bool muted, ref Guid eventContext) => Muted = muted;
        void IAudioMute.GetMute(out bool muted) => muted = Muted;
    }

    /// <summary>A volume control, IAudioVolumeLevel, of one channel over -40..0 dB.</summary>
    public sealed class VolumeLevel : IAudioVolumeLevel
    {
        public float LevelDb { get; private set; } = -20f;

        void IAudioVolumeLevel.GetChannelCount(out uint count) => count = 1;

        void IAudioVolumeLevel.GetLevelRange(uint channel, out float minLevelDb, out float maxLevelDb, out float stepping)
        {
            minLevelDb = -40f;
            maxLevelDb = 0f;
            stepping = 0.5f;
        }

        void IAudioVolumeLevel.GetLevel(uint channel, out float levelDb) => levelDb = LevelDb;
        void IAudioVolumeLevel.SetLevel(uint channel, float levelDb, ref Guid eventContext) => LevelDb = levelDb;
        void IAudioVolumeLevel.SetLevelUniform(float levelDb, ref Guid eventContext) => LevelDb = levelDb;
    }
}
