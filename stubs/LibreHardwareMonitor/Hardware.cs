// Stand-in for the hardware tree of the LibreHardwareMonitorLib package, which no registry here
// serves. It holds only the members this project calls. It stands for drivers and hardware that
// are not here: Computer.Open() finds no hardware, so the tree stays empty.
namespace LibreHardwareMonitor.Hardware;

public enum SensorType
{
    Voltage,
    Current,
    Power,
    Clock,
    Temperature,
    Load,
    Fan,
    Control,
    Factor,
    Data,
    SmallData,
    Throughput
}

public enum HardwareType
{
    Motherboard,
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Storage
}

/// <summary>The name of one node of the tree; no node is made here, as no hardware is found.</summary>
public sealed class Identifier
{
}

/// <summary>The writable side of a control sensor (a fan or pump channel).</summary>
public interface IControl
{
    void SetSoftware(float value);

    void SetDefault();
}

public interface IParameter
{
}

public interface ISensor
{
    string Name { get; }
    int Index { get; }
    Identifier Identifier { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    float? Min { get; }
    float? Max { get; }
    IControl? Control { get; }
}

public interface IHardware
{
    string Name { get; }
    Identifier Identifier { get; }
    HardwareType HardwareType { get; }
    IHardware[] SubHardware { get; }
    ISensor[] Sensors { get; }

    void Accept(IVisitor visitor);

    void Update();
}

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IComputer
{
    IList<IHardware> Hardware { get; }

    void Accept(IVisitor visitor);

    void Traverse(IVisitor visitor);
}

/// <summary>
/// The root of the tree. Open() would probe the enabled kinds of hardware through their drivers;
/// none is here, so it finds nothing and Hardware stays empty.
/// </summary>
public sealed class Computer : IComputer
{
    private readonly List<IHardware> _hardware = new();

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsPowerMonitorEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    public void Open() => _hardware.Clear();

    public void Close() => _hardware.Clear();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (IHardware hardware in _hardware)
            visitor.VisitHardware(hardware);
    }
}
