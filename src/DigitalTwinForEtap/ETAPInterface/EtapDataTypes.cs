using System;
using System.Collections.Generic;

namespace ETAPInterface {
    /// <summary>
    /// An element's database id in the ETAP project.
    /// </summary>
    public class Dbid {
        public int Id { get; set; }
    }

    /// <summary>
    /// One switching step of a FMSR (fault management and service restoration) plan.
    /// </summary>
    public class TriggerFMSRStep {
        public string Type { get; set; }
        public int Order { get; set; }
        public string ComponentID { get; set; }
        public string NewState { get; set; }
        public int Customers { get; set; }
        public double KW { get; set; }
        public string ActiveFeeder { get; set; }
        public double FeederCapacity { get; set; }
        public string AdditionalInformation { get; set; }
        public string AssociatedMM { get; set; }
    }

    /// <summary>
    /// A power source of the intelligent load shedding (ILS) system.
    /// </summary>
    public class ILSSource {
        public Dbid SourceDbid { get; set; }
        public string Name { get; set; }
        public Dbid MultiMeterDbid { get; set; }
        public string MultiMeterName { get; set; }
        public double RatingKW { get; set; }
        public double RatingKV { get; set; }
        public bool ReversePolarity { get; set; }
    }

    /// <summary>
    /// A trigger of the intelligent load shedding (ILS) system.
    /// </summary>
    public class ILSTrigger {
        public int TriggerNum { get; set; }
        public string TriggerName { get; set; }
        public double TriggerLevel { get; set; }
        public int InputType { get; set; }
        public int SignalType { get; set; }
        public string Description { get; set; }
        public Dbid LocationDbid { get; set; }
        public string LocationName { get; set; }
        public Dbid LocationMeterDbid { get; set; }
        public string LocationMeterName { get; set; }
        public bool ReverseMeterPolarity { get; set; }
        public string TriggerLogic { get; set; }
        public int DelayShed { get; set; }
        public int DelayRecovery { get; set; }
        public int DelayCondition { get; set; }
        public int DelayRestore { get; set; }
        public string DelayUnits { get; set; }
        public Dbid DbidInTagFile { get; set; }
        public List<string> Tags { get; set; }
        public bool NeedsToBeVerified { get; set; }
        public bool AlteredData { get; set; }
        public Dictionary<string, string> Extra { get; set; }
    }

    /// <summary>
    /// A request for the named properties of one component.
    /// </summary>
    public class ComponentInfoRequest {
        public string ComponentID { get; set; }
        public List<string> Properties { get; set; }
    }

    /// <summary>
    /// The requested properties of one component, by name.
    /// </summary>
    public class ComponentInfo {
        public string ComponentID { get; set; }
        public string Type { get; set; }
        public Dictionary<string, string> Properties { get; set; }
    }

    /// <summary>
    /// The settings of a transient stability (TS) study case.
    /// </summary>
    public class TSStudyCaseInfo {
        public string Name { get; set; }
        public string TriggerName { get; set; }
        public int TriggerTime { get; set; }
        public bool UseExistingTriggerAction { get; set; }
        public int TripDelay { get; set; }
        public int TotalSimulation { get; set; }
        public string Presentation { get; set; }
        public string Revision { get; set; }
        public string Configuration { get; set; }
        public string OutputReport { get; set; }
    }

    /// <summary>
    /// ILS study case options.
    /// </summary>
    public class IlsScOptions {
        public ushort CbCount { get; set; }
        public Dbid Id { get; set; }
        public bool IncludeCostFactors { get; set; }
        public string LogicName { get; set; }
        public uint Method { get; set; }
        public bool OnlineDataSource { get; set; }
        public DateTime ReqTime { get; set; }
        public string ScName { get; set; }
        public ushort SourceCount { get; set; }
        public float SpinResContingency { get; set; }
        public ushort TrigCount { get; set; }
        public bool UseServerEngine { get; set; }
        public byte[] WeightTransitions { get; set; }
    }

    /// <summary>
    /// ILS circuit breaker neural network weight factor.
    /// </summary>
    public class IlsCbNnwf {
        public byte Nnwf { get; set; }
        public ushort Order { get; set; }
        public ushort TrigGroup { get; set; }
    }

    /// <summary>
    /// ILS circuit breaker shedding priority.
    /// </summary>
    public class IlsCbPriority {
        public bool GenShed { get; set; }
        public Dbid Id { get; set; }
        public ushort Interlock { get; set; }
        public ushort Order { get; set; }
        public bool PlcActive { get; set; }
        public ushort Priority { get; set; }
        public bool ReversePolarity { get; set; }
        public float SheddableLoadMW { get; set; }
        public float StudyCaseLoadMW { get; set; }
        public float TagLoadMW { get; set; }
    }

    /// <summary>
    /// ILS source sensitivity factor for a trigger.
    /// </summary>
    public class IlsSrcSensitivity {
        public Dbid MmDbid { get; set; }
        public float PowerLimit { get; set; }
        public float SensitivityFactor { get; set; }
        public Dbid SourceDbid { get; set; }
        public ushort Trigger { get; set; }
    }
}
