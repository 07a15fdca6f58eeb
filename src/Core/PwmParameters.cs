/*
 * Holds the tuning values for the fan controller, with PWM in thousandths (0 to 1000) and
 * temperatures in °C. It also holds the choice between a linear map of the hotter source and a
 * per-zone demand blend. Both factory presets come from one shared builder and differ only in
 * Strategy. Normalize pulls edited or loaded values back into usable ranges, and each field is
 * repaired in isolation except that PwmMax depends on the already clamped PwmMin.
 */
using System;

namespace PwmTempMonitor_USB
{
    /// <summary>温控策略：MaxSourcePwm（CPU/GPU 取最大值线性映射）/ DualZoneDemand（双区控制）。</summary>
    public enum CoolingStrategy
    {
        MaxSourcePwm,
        DualZoneDemand,
    }

    /// <summary>
    /// ThermalController 的调速参数。PWM 为千分比(0~1000)，温度单位 °C。
    /// </summary>
    public sealed class PwmParameters
    {
        public int PwmMin { get; set; }
        public int PwmMax { get; set; }

        // MaxSourcePwm 线性映射区间
        public float TempMin { get; set; }
        public float TempMax { get; set; }

        // 过热满速：达到 ForceFullTemp 进入，低于 ForceFullTemp - ForceFullRelease 退出
        public float ForceFullTemp { get; set; }
        public float ForceFullRelease { get; set; }

        // 单次升/降速步长，过热满速时的升速步长
        public int SlewUp { get; set; }
        public int SlewDown { get; set; }
        public int SlewUpForce { get; set; }

        // 降噪滤波：箝位幅度、修剪平均窗口与修剪数、EWMA 系数
        public float ClampLimit { get; set; }
        public int WindowSize { get; set; }
        public int TrimCount { get; set; }
        public float Alpha { get; set; }

        public CoolingStrategy Strategy { get; set; }

        // DualZoneDemand：CPU/GPU 各自的起转/满速温度、GPU 权重、最大值保底比例
        public float CpuStart { get; set; }
        public float CpuFull { get; set; }
        public float GpuStart { get; set; }
        public float GpuFull { get; set; }
        public double GpuWeight { get; set; }
        public double MaxHold { get; set; }

        /// <summary>把参数收敛到 ThermalController 依赖的取值范围。</summary>
        public void Normalize()
        {
            // PwmMin is clamped first because it is PwmMax's floor. For example, PwmMin=-5 with
            // PwmMax=1200 becomes 0 and 1000, and PwmMax=100 with PwmMin=200 becomes 200.
            PwmMin = Math.Min(Math.Max(PwmMin, 0), 1000);
            PwmMax = Math.Min(Math.Max(PwmMax, PwmMin), 1000);
            // The negated comparison also catches NaN, and an empty or inverted range is widened
            // by one degree, so 40..40 becomes 40..41.
            if (!(TempMax > TempMin)) TempMax = TempMin + 1;
            WindowSize = Math.Max(WindowSize, 1);
            TrimCount = Math.Max(TrimCount, 0);
            // The same negated test turns zero, negatives and NaN into 0.01, and values above 1
            // are cut to 1, so Alpha ends in (0, 1].
            if (!(Alpha > 0)) Alpha = 0.01f;
            if (Alpha > 1) Alpha = 1;
            if (!(ClampLimit > 0)) ClampLimit = 0.1f;
            // Each slew step is forced to at least 1, so a step never has zero size.
            SlewUp = Math.Max(SlewUp, 1);
            SlewDown = Math.Max(SlewDown, 1);
            SlewUpForce = Math.Max(SlewUpForce, 1);
            GpuWeight = Clamp01(GpuWeight);
            MaxHold = Clamp01(MaxHold);
        }

        /// <summary>用户界面：双区控制。</summary>
        public static PwmParameters UserDefaults() => Defaults(CoolingStrategy.DualZoneDemand);

        /// <summary>工程界面：滤波后的最大温度线性映射。</summary>
        public static PwmParameters EngineeringDefaults() => Defaults(CoolingStrategy.MaxSourcePwm);

        /// <summary>
        /// Apart from Strategy, every value is shared by both presets. With ForceFullTemp 90 and
        /// ForceFullRelease 5, forced full speed starts at 90 and, per the field comment, ends
        /// below 85.
        /// </summary>
        private static PwmParameters Defaults(CoolingStrategy strategy) => new PwmParameters
        {
            PwmMin = 200,
            PwmMax = 1000,
            TempMin = 40,
            TempMax = 85,
            ForceFullTemp = 90,
            ForceFullRelease = 5,
            SlewUp = 50,
            SlewDown = 20,
            SlewUpForce = 200,
            ClampLimit = 3.0f,
            WindowSize = 9,
            TrimCount = 1,
            Alpha = 0.30f,
            Strategy = strategy,
            CpuStart = 45,
            CpuFull = 85,
            GpuStart = 40,
            GpuFull = 80,
            GpuWeight = 0.5,
            MaxHold = 0.6,
        };

        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
    }
}
