// Stand-in for LibreHardwareMonitorLib (not served here; its ring-0 sensor drivers are Windows-only).
// Only the members that ThermalController, UpdateVisitor and the two windows call. It finds no hardware,
// so the program shows "--" and ThermalController falls back to its sensor fail-safe.
using System.Collections.Generic;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel }

    public enum SensorType { Temperature }

    public interface IParameter { }

    public interface ISensor
    {
        SensorType SensorType { get; }
        float? Value { get; }
        string Name { get; }
    }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public interface IComputer
    {
        IList<IHardware> Hardware { get; }
        void Accept(IVisitor visitor);
        void Traverse(IVisitor visitor);
    }

    public class Computer : IComputer
    {
        private readonly List<IHardware> _hardware = new List<IHardware>();

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }

        public IList<IHardware> Hardware => _hardware;

        public void Open() { }

        public void Close() => _hardware.Clear();

        public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

        public void Traverse(IVisitor visitor)
        {
            foreach (var hardware in _hardware) hardware.Accept(visitor);
        }
    }
}
