using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

#pragma warning disable 0414       // The private field '...' is assigned but its value is never used
#pragma warning disable 8669       // The annotation for nullable reference types should only be used in code within a '#nullable' annotations context

namespace BRINOTRO.TrayTool.TTNet.Events
{
    public sealed record FirewallStatusChangedEvent : global::BRINOTRO.TrayTool.TTNet.Events.TTNetEvent, global::System.IEquatable<global::BRINOTRO.TrayTool.TTNet.Events.FirewallStatusChangedEvent>
    {
        private readonly global::BRINOTRO.TrayTool.TTNet.Events.FirewallStatus _Status;

        private readonly string[] _MissingRuleNames;
        private readonly bool _IsAutoRepairAvailable;

        public FirewallStatusChangedEvent(global::BRINOTRO.TrayTool.TTNet.Events.FirewallStatus Status, string[] MissingRuleNames, bool IsAutoRepairAvailable)
        {
            this._Status = Status;

            this._MissingRuleNames = MissingRuleNames;
            this._IsAutoRepairAvailable = IsAutoRepairAvailable;
        }

        protected override global::System.Type EqualityContract
        {
            get
            {
                return typeof(global::BRINOTRO.TrayTool.TTNet.Events.FirewallStatusChangedEvent);
            }
        }

        public global::BRINOTRO.TrayTool.TTNet.Events.FirewallStatus Status
        {
            get
            {
                return _Status;
            }
            init
            {
                _Status = value;
            }
        }

        public string[] MissingRuleNames
        {
            get
            {
                return _MissingRuleNames;
            }
            init
            {
                _MissingRuleNames = value;
            }
        }

        public bool IsAutoRepairAvailable
        {
            get
            {
                return _IsAutoRepairAvailable;
            }
            init
            {
                _IsAutoRepairAvailable = value;
            }
        }

        public override string ToString()
        {
            global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder();
            stringBuilder.Append("FirewallStatusChangedEvent");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        protected override bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("Status = ");
            builder.Append(Status.ToString());
            builder.Append(", MissingRuleNames = ");
            builder.Append((object)MissingRuleNames);
            builder.Append(", IsAutoRepairAvailable = ");
            builder.Append(IsAutoRepairAvailable.ToString());
            return true;
        }

        public override int GetHashCode()
        {
            return (((((base.GetHashCode() * -1521134295) + global::System.Collections.Generic.EqualityComparer<global::BRINOTRO.TrayTool.TTNet.Events.FirewallStatus>.Default.GetHashCode(_Status)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<string[]>.Default.GetHashCode(_MissingRuleNames)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(_IsAutoRepairAvailable);
        }

        public bool Equals(global::BRINOTRO.TrayTool.TTNet.Events.FirewallStatusChangedEvent other)
        {
            return ((object)this == (object)other) || (base.Equals((global::BRINOTRO.TrayTool.TTNet.Events.TTNetEvent)other) && global::System.Collections.Generic.EqualityComparer<global::BRINOTRO.TrayTool.TTNet.Events.FirewallStatus>.Default.Equals(_Status, other._Status) && global::System.Collections.Generic.EqualityComparer<string[]>.Default.Equals(_MissingRuleNames, other._MissingRuleNames) && global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_IsAutoRepairAvailable, other._IsAutoRepairAvailable));
        }

        private FirewallStatusChangedEvent(global::BRINOTRO.TrayTool.TTNet.Events.FirewallStatusChangedEvent original) : base((TTNetEvent)original)
        {
            _Status = original._Status;
            _MissingRuleNames = original._MissingRuleNames;
            _IsAutoRepairAvailable = original._IsAutoRepairAvailable;
        }

        public void Deconstruct(out global::BRINOTRO.TrayTool.TTNet.Events.FirewallStatus Status, out string[] MissingRuleNames, out bool IsAutoRepairAvailable)
        {
            Status = this.Status;
            MissingRuleNames = this.MissingRuleNames;
            IsAutoRepairAvailable = this.IsAutoRepairAvailable;
        }
    }
}
namespace BRINOTRO.TrayTool.TTNet.Events
{
    public sealed record SsdpNodeDiscoveredEvent : global::BRINOTRO.TrayTool.TTNet.Events.TTNetEvent, global::System.IEquatable<global::BRINOTRO.TrayTool.TTNet.Events.SsdpNodeDiscoveredEvent>
    {
        private readonly string _Ttid;
        private readonly string _IpAddress;

        private readonly int _Port;
        private readonly string _Source;

        public SsdpNodeDiscoveredEvent(string Ttid, string IpAddress, int Port, string Source)
        {
            this._Ttid = Ttid;
            this._IpAddress = IpAddress;

            this._Port = Port;
            this._Source = Source;
        }

        protected override global::System.Type EqualityContract
        {
            get
            {
                return typeof(global::BRINOTRO.TrayTool.TTNet.Events.SsdpNodeDiscoveredEvent);
            }
        }

        public string Ttid
        {
            get
            {
                return _Ttid;
            }
            init
            {
                _Ttid = value;
            }
        }

        public string IpAddress
        {
            get
            {
                return _IpAddress;
            }
            init
            {
                _IpAddress = value;
            }
        }

        public int Port
        {
            get
            {
                return _Port;
            }
            init
            {
                _Port = value;
            }
        }

        public string Source
        {
            get
            {
                return _Source;
            }
            init
            {
                _Source = value;
            }
        }

        public override string ToString()
        {
            global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder();
            stringBuilder.Append("SsdpNodeDiscoveredEvent");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        protected override bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("Ttid = ");
            builder.Append((object)Ttid);
            builder.Append(", IpAddress = ");
            builder.Append((object)IpAddress);
            builder.Append(", Port = ");
            builder.Append(Port.ToString());
            builder.Append(", Source = ");
            builder.Append((object)Source);
            return true;
        }

        public override int GetHashCode()
        {
            return ((((((base.GetHashCode() * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_Ttid)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_IpAddress)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(_Port)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_Source);
        }

        public bool Equals(global::BRINOTRO.TrayTool.TTNet.Events.SsdpNodeDiscoveredEvent other)
        {
            return ((object)this == (object)other) || (base.Equals((global::BRINOTRO.TrayTool.TTNet.Events.TTNetEvent)other) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_Ttid, other._Ttid) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_IpAddress, other._IpAddress) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(_Port, other._Port) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_Source, other._Source));
        }

        private SsdpNodeDiscoveredEvent(global::BRINOTRO.TrayTool.TTNet.Events.SsdpNodeDiscoveredEvent original) : base((TTNetEvent)original)
        {
            _Ttid = original._Ttid;
            _IpAddress = original._IpAddress;
            _Port = original._Port;
            _Source = original._Source;
        }

        public void Deconstruct(out string Ttid, out string IpAddress, out int Port, out string Source)
        {
            Ttid = this.Ttid;
            IpAddress = this.IpAddress;
            Port = this.Port;
            Source = this.Source;
        }
    }
}
namespace BRINOTRO.TrayTool.TTNet.Events
{
    public sealed record PeerCacheHitEvent : global::BRINOTRO.TrayTool.TTNet.Events.TTNetEvent, global::System.IEquatable<global::BRINOTRO.TrayTool.TTNet.Events.PeerCacheHitEvent>
    {
        private readonly string _Ttid;
        private readonly string _CachedIp;

        private readonly long _HitLatencyMs;

        public PeerCacheHitEvent(string Ttid, string CachedIp, long HitLatencyMs)
        {
            this._Ttid = Ttid;
            this._CachedIp = CachedIp;

            this._HitLatencyMs = HitLatencyMs;
        }

        protected override global::System.Type EqualityContract
        {
            get
            {
                return typeof(global::BRINOTRO.TrayTool.TTNet.Events.PeerCacheHitEvent);
            }
        }

        public string Ttid
        {
            get
            {
                return _Ttid;
            }
            init
            {
                _Ttid = value;
            }
        }

        public string CachedIp
        {
            get
            {
                return _CachedIp;
            }
            init
            {
                _CachedIp = value;
            }
        }

        public long HitLatencyMs
        {
            get
            {
                return _HitLatencyMs;
            }
            init
            {
                _HitLatencyMs = value;
            }
        }

        public override string ToString()
        {
            global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder();
            stringBuilder.Append("PeerCacheHitEvent");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        protected override bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("Ttid = ");
            builder.Append((object)Ttid);
            builder.Append(", CachedIp = ");
            builder.Append((object)CachedIp);
            builder.Append(", HitLatencyMs = ");
            builder.Append(HitLatencyMs.ToString());
            return true;
        }

        public override int GetHashCode()
        {
            return (((((base.GetHashCode() * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_Ttid)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_CachedIp)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(_HitLatencyMs);
        }

        public bool Equals(global::BRINOTRO.TrayTool.TTNet.Events.PeerCacheHitEvent other)
        {
            return ((object)this == (object)other) || (base.Equals((global::BRINOTRO.TrayTool.TTNet.Events.TTNetEvent)other) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_Ttid, other._Ttid) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_CachedIp, other._CachedIp) && global::System.Collections.Generic.EqualityComparer<long>.Default.Equals(_HitLatencyMs, other._HitLatencyMs));
        }

        private PeerCacheHitEvent(global::BRINOTRO.TrayTool.TTNet.Events.PeerCacheHitEvent original) : base((TTNetEvent)original)
        {
            _Ttid = original._Ttid;
            _CachedIp = original._CachedIp;
            _HitLatencyMs = original._HitLatencyMs;
        }

        public void Deconstruct(out string Ttid, out string CachedIp, out long HitLatencyMs)
        {
            Ttid = this.Ttid;
            CachedIp = this.CachedIp;
            HitLatencyMs = this.HitLatencyMs;
        }
    }
}
namespace BRINOTRO.TrayTool.TTNet.Events
{
    public sealed record PeerCacheMissEvent : global::BRINOTRO.TrayTool.TTNet.Events.TTNetEvent, global::System.IEquatable<global::BRINOTRO.TrayTool.TTNet.Events.PeerCacheMissEvent>
    {
        private readonly string _Ttid;

        public PeerCacheMissEvent(string Ttid)
        {
            this._Ttid = Ttid;
        }

        protected override global::System.Type EqualityContract
        {
            get
            {
                return typeof(global::BRINOTRO.TrayTool.TTNet.Events.PeerCacheMissEvent);
            }
        }

        public string Ttid
        {
            get
            {
                return _Ttid;
            }
            init
            {
                _Ttid = value;
            }
        }

        public override string ToString()
        {
            global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder();
            stringBuilder.Append("PeerCacheMissEvent");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        protected override bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("Ttid = ");
            builder.Append((object)Ttid);
            return true;
        }

        public override int GetHashCode()
        {
            return (base.GetHashCode() * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_Ttid);
        }

        public bool Equals(global::BRINOTRO.TrayTool.TTNet.Events.PeerCacheMissEvent other)
        {
            return ((object)this == (object)other) || (base.Equals((global::BRINOTRO.TrayTool.TTNet.Events.TTNetEvent)other) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_Ttid, other._Ttid));
        }

        private PeerCacheMissEvent(global::BRINOTRO.TrayTool.TTNet.Events.PeerCacheMissEvent original) : base((TTNetEvent)original)
        {
            _Ttid = original._Ttid;
        }

        public void Deconstruct(out string Ttid)
        {
            Ttid = this.Ttid;
        }
    }
}
namespace BRINOTRO.TrayTool.TTNet.Events
{
    public sealed record AdaptiveScanStartedEvent : global::BRINOTRO.TrayTool.TTNet.Events.TTNetEvent, global::System.IEquatable<global::BRINOTRO.TrayTool.TTNet.Events.AdaptiveScanStartedEvent>
    {
        private readonly string _Strategy;
        private readonly string _SubnetCidr;

        private readonly int _TargetCount;

        public AdaptiveScanStartedEvent(string Strategy, string SubnetCidr, int TargetCount)
        {
            this._Strategy = Strategy;
            this._SubnetCidr = SubnetCidr;

            this._TargetCount = TargetCount;
        }

        protected override global::System.Type EqualityContract
        {
            get
            {
                return typeof(global::BRINOTRO.TrayTool.TTNet.Events.AdaptiveScanStartedEvent);
            }
        }

        public string Strategy
        {
            get
            {
                return _Strategy;
            }
            init
            {
                _Strategy = value;
            }
        }

        public string SubnetCidr
        {
            get
            {
                return _SubnetCidr;
            }
            init
            {
                _SubnetCidr = value;
            }
        }

        public int TargetCount
        {
            get
            {
                return _TargetCount;
            }
            init
            {
                _TargetCount = value;
            }
        }

        public override string ToString()
        {
            global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder();
            stringBuilder.Append("AdaptiveScanStartedEvent");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        protected override bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("Strategy = ");
            builder.Append((object)Strategy);
            builder.Append(", SubnetCidr = ");
            builder.Append((object)SubnetCidr);
            builder.Append(", TargetCount = ");
            builder.Append(TargetCount.ToString());
            return true;
        }

        public override int GetHashCode()
        {
            return (((((base.GetHashCode() * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_Strategy)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_SubnetCidr)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(_TargetCount);
        }

        public bool Equals(global::BRINOTRO.TrayTool.TTNet.Events.AdaptiveScanStartedEvent other)
        {
            return ((object)this == (object)other) || (base.Equals((global::BRINOTRO.TrayTool.TTNet.Events.TTNetEvent)other) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_Strategy, other._Strategy) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_SubnetCidr, other._SubnetCidr) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(_TargetCount, other._TargetCount));
        }

        private AdaptiveScanStartedEvent(global::BRINOTRO.TrayTool.TTNet.Events.AdaptiveScanStartedEvent original) : base((TTNetEvent)original)
        {
            _Strategy = original._Strategy;
            _SubnetCidr = original._SubnetCidr;
            _TargetCount = original._TargetCount;
        }

        public void Deconstruct(out string Strategy, out string SubnetCidr, out int TargetCount)
        {
            Strategy = this.Strategy;
            SubnetCidr = this.SubnetCidr;
            TargetCount = this.TargetCount;
        }
    }
}
namespace BRINOTRO.TrayTool.TTNet.Events
{
    public sealed record AdaptiveScanCompletedEvent : global::BRINOTRO.TrayTool.TTNet.Events.TTNetEvent, global::System.IEquatable<global::BRINOTRO.TrayTool.TTNet.Events.AdaptiveScanCompletedEvent>
    {
        private readonly int _FoundCount;

        private readonly long _DurationMs;

        private readonly string _Strategy;

        public AdaptiveScanCompletedEvent(int FoundCount, long DurationMs, string Strategy)
        {
            this._FoundCount = FoundCount;

            this._DurationMs = DurationMs;

            this._Strategy = Strategy;
        }

        protected override global::System.Type EqualityContract
        {
            get
            {
                return typeof(global::BRINOTRO.TrayTool.TTNet.Events.AdaptiveScanCompletedEvent);
            }
        }

        public int FoundCount
        {
            get
            {
                return _FoundCount;
            }
            init
            {
                _FoundCount = value;
            }
        }

        public long DurationMs
        {
            get
            {
                return _DurationMs;
            }
            init
            {
                _DurationMs = value;
            }
        }

        public string Strategy
        {
            get
            {
                return _Strategy;
            }
            init
            {
                _Strategy = value;
            }
        }

        public override string ToString()
        {
            global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder();
            stringBuilder.Append("AdaptiveScanCompletedEvent");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        protected override bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("FoundCount = ");
            builder.Append(FoundCount.ToString());
            builder.Append(", DurationMs = ");
            builder.Append(DurationMs.ToString());
            builder.Append(", Strategy = ");
            builder.Append((object)Strategy);
            return true;
        }

        public override int GetHashCode()
        {
            return (((((base.GetHashCode() * -1521134295) + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(_FoundCount)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(_DurationMs)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_Strategy);
        }

        public bool Equals(global::BRINOTRO.TrayTool.TTNet.Events.AdaptiveScanCompletedEvent other)
        {
            return ((object)this == (object)other) || (base.Equals((global::BRINOTRO.TrayTool.TTNet.Events.TTNetEvent)other) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(_FoundCount, other._FoundCount) && global::System.Collections.Generic.EqualityComparer<long>.Default.Equals(_DurationMs, other._DurationMs) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_Strategy, other._Strategy));
        }

        private AdaptiveScanCompletedEvent(global::BRINOTRO.TrayTool.TTNet.Events.AdaptiveScanCompletedEvent original) : base((TTNetEvent)original)
        {
            _FoundCount = original._FoundCount;
            _DurationMs = original._DurationMs;
            _Strategy = original._Strategy;
        }

        public void Deconstruct(out int FoundCount, out long DurationMs, out string Strategy)
        {
            FoundCount = this.FoundCount;
            DurationMs = this.DurationMs;
            Strategy = this.Strategy;
        }
    }
}
namespace BRINOTRO.TrayTool.TTNet.Events
{
    public sealed record CandidatePoolUpdatedEvent : global::BRINOTRO.TrayTool.TTNet.Events.TTNetEvent, global::System.IEquatable<global::BRINOTRO.TrayTool.TTNet.Events.CandidatePoolUpdatedEvent>
    {
        private readonly string _Ttid;

        private readonly int _CandidateCount;
        private readonly string _BestCandidateSource;

        public CandidatePoolUpdatedEvent(string Ttid, int CandidateCount, string BestCandidateSource)
        {
            this._Ttid = Ttid;

            this._CandidateCount = CandidateCount;
            this._BestCandidateSource = BestCandidateSource;
        }

        protected override global::System.Type EqualityContract
        {
            get
            {
                return typeof(global::BRINOTRO.TrayTool.TTNet.Events.CandidatePoolUpdatedEvent);
            }
        }

        public string Ttid
        {
            get
            {
                return _Ttid;
            }
            init
            {
                _Ttid = value;
            }
        }

        public int CandidateCount
        {
            get
            {
                return _CandidateCount;
            }
            init
            {
                _CandidateCount = value;
            }
        }

        public string BestCandidateSource
        {
            get
            {
                return _BestCandidateSource;
            }
            init
            {
                _BestCandidateSource = value;
            }
        }

        public override string ToString()
        {
            global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder();
            stringBuilder.Append("CandidatePoolUpdatedEvent");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        protected override bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("Ttid = ");
            builder.Append((object)Ttid);
            builder.Append(", CandidateCount = ");
            builder.Append(CandidateCount.ToString());
            builder.Append(", BestCandidateSource = ");
            builder.Append((object)BestCandidateSource);
            return true;
        }

        public override int GetHashCode()
        {
            return (((((base.GetHashCode() * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_Ttid)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(_CandidateCount)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_BestCandidateSource);
        }

        public bool Equals(global::BRINOTRO.TrayTool.TTNet.Events.CandidatePoolUpdatedEvent other)
        {
            return ((object)this == (object)other) || (base.Equals((global::BRINOTRO.TrayTool.TTNet.Events.TTNetEvent)other) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_Ttid, other._Ttid) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(_CandidateCount, other._CandidateCount) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_BestCandidateSource, other._BestCandidateSource));
        }

        private CandidatePoolUpdatedEvent(global::BRINOTRO.TrayTool.TTNet.Events.CandidatePoolUpdatedEvent original) : base((TTNetEvent)original)
        {
            _Ttid = original._Ttid;
            _CandidateCount = original._CandidateCount;
            _BestCandidateSource = original._BestCandidateSource;
        }

        public void Deconstruct(out string Ttid, out int CandidateCount, out string BestCandidateSource)
        {
            Ttid = this.Ttid;
            CandidateCount = this.CandidateCount;
            BestCandidateSource = this.BestCandidateSource;
        }
    }
}
namespace BRINOTRO.TrayTool.TTNet.Events
{
    public sealed record UPnPMappingStatusEvent : global::BRINOTRO.TrayTool.TTNet.Events.TTNetEvent, global::System.IEquatable<global::BRINOTRO.TrayTool.TTNet.Events.UPnPMappingStatusEvent>
    {
        private readonly global::BRINOTRO.TrayTool.TTNet.Events.UPnPMappingStatus _Status;
        private readonly string _GatewayIp;

        private readonly int[] _MappedPorts;
        private readonly string _ExternalIp;

        public UPnPMappingStatusEvent(global::BRINOTRO.TrayTool.TTNet.Events.UPnPMappingStatus Status, string GatewayIp, int[] MappedPorts, string ExternalIp)
        {
            this._Status = Status;
            this._GatewayIp = GatewayIp;

            this._MappedPorts = MappedPorts;
            this._ExternalIp = ExternalIp;
        }

        protected override global::System.Type EqualityContract
        {
            get
            {
                return typeof(global::BRINOTRO.TrayTool.TTNet.Events.UPnPMappingStatusEvent);
            }
        }

        public global::BRINOTRO.TrayTool.TTNet.Events.UPnPMappingStatus Status
        {
            get
            {
                return _Status;
            }
            init
            {
                _Status = value;
            }
        }

        public string GatewayIp
        {
            get
            {
                return _GatewayIp;
            }
            init
            {
                _GatewayIp = value;
            }
        }

        public int[] MappedPorts
        {
            get
            {
                return _MappedPorts;
            }
            init
            {
                _MappedPorts = value;
            }
        }

        public string ExternalIp
        {
            get
            {
                return _ExternalIp;
            }
            init
            {
                _ExternalIp = value;
            }
        }

        public override string ToString()
        {
            global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder();
            stringBuilder.Append("UPnPMappingStatusEvent");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        protected override bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("Status = ");
            builder.Append(Status.ToString());
            builder.Append(", GatewayIp = ");
            builder.Append((object)GatewayIp);
            builder.Append(", MappedPorts = ");
            builder.Append((object)MappedPorts);
            builder.Append(", ExternalIp = ");
            builder.Append((object)ExternalIp);
            return true;
        }

        public override int GetHashCode()
        {
            return ((((((base.GetHashCode() * -1521134295) + global::System.Collections.Generic.EqualityComparer<global::BRINOTRO.TrayTool.TTNet.Events.UPnPMappingStatus>.Default.GetHashCode(_Status)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_GatewayIp)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<int[]>.Default.GetHashCode(_MappedPorts)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_ExternalIp);
        }

        public bool Equals(global::BRINOTRO.TrayTool.TTNet.Events.UPnPMappingStatusEvent other)
        {
            return ((object)this == (object)other) || (base.Equals((global::BRINOTRO.TrayTool.TTNet.Events.TTNetEvent)other) && global::System.Collections.Generic.EqualityComparer<global::BRINOTRO.TrayTool.TTNet.Events.UPnPMappingStatus>.Default.Equals(_Status, other._Status) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_GatewayIp, other._GatewayIp) && global::System.Collections.Generic.EqualityComparer<int[]>.Default.Equals(_MappedPorts, other._MappedPorts) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_ExternalIp, other._ExternalIp));
        }

        private UPnPMappingStatusEvent(global::BRINOTRO.TrayTool.TTNet.Events.UPnPMappingStatusEvent original) : base((TTNetEvent)original)
        {
            _Status = original._Status;
            _GatewayIp = original._GatewayIp;
            _MappedPorts = original._MappedPorts;
            _ExternalIp = original._ExternalIp;
        }

        public void Deconstruct(out global::BRINOTRO.TrayTool.TTNet.Events.UPnPMappingStatus Status, out string GatewayIp, out int[] MappedPorts, out string ExternalIp)
        {
            Status = this.Status;
            GatewayIp = this.GatewayIp;
            MappedPorts = this.MappedPorts;
            ExternalIp = this.ExternalIp;
        }
    }
}
