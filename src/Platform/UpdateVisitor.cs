/*
 * Calls Update on each hardware node and, recursively, on its sub-hardware when a computer accepts
 * it; sensors and parameters need no action.
 */
using LibreHardwareMonitor.Hardware;

namespace PwmTempMonitor_USB
{
    /// <summary>
    /// LibreHardwareMonitor IVisitor 实现：遍历硬件时刷新传感器数据。
    /// </summary>
    internal class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer) => computer.Traverse(this);

        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (var sub in hardware.SubHardware) sub.Accept(this);
        }

        public void VisitSensor(ISensor sensor) { }

        public void VisitParameter(IParameter parameter) { }
    }
}
