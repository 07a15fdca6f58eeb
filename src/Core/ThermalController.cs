/*
 * Reads CPU and GPU temperatures through LibreHardwareMonitor and turns them into one fan PWM
 * value. ReadTemps refreshes all hardware through the visitor, groups CPU temperature sensors by
 * the core number in their names, averages those cores and combines the average with the first
 * valid GPU reading. ComputePwm takes a CPU and a GPU value under a lock it shares with
 * UpdateParameters. It updates the overheat latch from the raw values, passes each value through
 * its own TempFilterChannel, maps the result to a target with one of two strategies and finally
 * limits the step from the last sent value. The Last* properties expose the intermediate values of
 * the most recent ComputePwm call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PwmTempMonitor_USB
{
    /// <summary>
    /// 温控核心：温度传感器读取 + per-core 聚合 + 双区控制PWM计算 + Demand 滞回 + 降噪滤波。
    /// 纯计算与硬件交互，不依赖 UI，可单元测试。
    /// </summary>
    public sealed class ThermalController
    {
        /// <summary>
        /// Hardware tree supplied by the caller; ReadTemps refreshes it before scanning, and every
        /// Find method walks its Hardware list.
        /// </summary>
        private readonly LibreHardwareMonitor.Hardware.Computer _computer;
        private readonly UpdateVisitor _visitor = new UpdateVisitor();
        /// <summary>
        /// Guards _p, the filter channels, the latch and the slew state, so UpdateParameters cannot
        /// swap parameters in the middle of a ComputePwm call.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Current parameters, replaced as a whole by UpdateParameters and normalized before they
        /// are stored.
        /// </summary>
        private PwmParameters _p;

        private int _lastSentPwm;       // 上一次下发的目标 PWM，用于转速变化率限制
        /// <summary>
        /// Set at or above ForceFullTemp and cleared only below ForceFullTemp - ForceFullRelease;
        /// between those two temperatures it keeps its previous state.
        /// </summary>
        private bool _forceFull;        // 过热强制满速的滞回状态

        /// <summary>
        /// 传感器连续失效时的"安全地板"策略：CPU/GPU 温度读不到达到此次数后，
        /// 风扇给一个经验安全值(PwmMin + 70% 范围)而不是冻结在上一转速。
        /// </summary>
        public const int SensorFailSafeAfter = 10;

        /// <summary>
        /// Counts consecutive ComputePwm calls that had neither a CPU nor a GPU value; the first
        /// call with any value resets it to zero.
        /// </summary>
        private int _sensorFailCount;
        /// <summary>
        /// Makes LogTemperatureSources run on the first ReadTemps call only.
        /// </summary>
        private bool _tempSourceLogged;

        // 每路温度读取独立两道滤波，相互隔离避免状态串扰。
        private readonly TempFilterChannel _cpuChannel = new TempFilterChannel();
        private readonly TempFilterChannel _gpuChannel = new TempFilterChannel();
        /// <summary>
        /// Fed only by the MaxSourcePwm strategy, with the larger of the two raw values; the CPU
        /// and GPU channels run on every call regardless of strategy.
        /// </summary>
        private readonly TempFilterChannel _maxChannel = new TempFilterChannel();

        /// <summary>传感器失效时的目标值 = PwmMin + 70% 范围，并限制在 [PwmMin, PwmMax]。</summary>
        private static int SensorFailSafePwm(PwmParameters p)
        {
            // Example: PwmMin 20 and PwmMax 100 give 20 + (int)(80 * 0.70) = 76. The two clamps
            // only take effect when PwmMax is below PwmMin.
            int target = p.PwmMin + (int)((p.PwmMax - p.PwmMin) * 0.70);
            if (target < p.PwmMin) target = p.PwmMin;
            if (target > p.PwmMax) target = p.PwmMax;
            return target;
        }

        /// <summary>当前是否处于传感器失效安全模式（应用层可据此显示警告）。</summary>
        public bool IsSensorFailSafe => _sensorFailCount >= SensorFailSafeAfter;

        /// <summary>最近一轮滤波后的 CPU 温度。</summary>
        public float? LastCpuTemp { get; private set; }

        /// <summary>最近一轮滤波后的 GPU 温度。</summary>
        public float? LastGpuTemp { get; private set; }

        /// <summary>最近一轮最终判温。</summary>
        public float? LastFinalTemp { get; private set; }

        /// <summary>最近一轮需求 Demand (0~1)。</summary>
        public double? LastDemand { get; private set; }

        /// <summary>最近一轮是否处于过热满速。</summary>
        public bool LastForceFull { get; private set; }

        /// <summary>最近一轮变化率限制前的目标 PWM。</summary>
        public int LastTargetPwm { get; private set; }

        /// <summary>最近一轮实际下发的 PWM。</summary>
        public int LastPwm { get; private set; }

        /// <summary>
        /// Normalize runs on the caller's parameter object itself, and the slew state starts at
        /// PwmMin.
        /// </summary>
        public ThermalController(LibreHardwareMonitor.Hardware.Computer computer, PwmParameters parameters)
        {
            _computer = computer ?? throw new ArgumentNullException(nameof(computer));
            _p = parameters ?? throw new ArgumentNullException(nameof(parameters));
            _p.Normalize();
            // The first output is slew-limited relative to PwmMin, so a hot start may take several
            // calls to reach the target.
            _lastSentPwm = _p.PwmMin;
        }

        /// <summary>实时热插拔新参数（覆盖而非合并，避免旧参数残留）。</summary>
        public void UpdateParameters(PwmParameters p)
        {
            // A null argument is ignored and the current parameters stay in force.
            if (p == null) return;
            lock (_sync)
            {
                // Forces a span of at least one degree before Normalize runs, and these edits
                // change the caller's object. Example: TempMin 60 with TempMax 55 becomes TempMax
                // 61.
                if (p.TempMax - p.TempMin < 1) p.TempMax = p.TempMin + 1;
                if (p.PwmMax < p.PwmMin) p.PwmMax = p.PwmMin;

                p.Normalize();
                _p = p;

                // 参数滞回裁切：WindowSize 变更时立刻 TrimWindow 到不超过当前窗口大小。
                _cpuChannel.TrimWindow(_p.WindowSize);
                _gpuChannel.TrimWindow(_p.WindowSize);
                _maxChannel.TrimWindow(_p.WindowSize);
            }
        }


        /// <summary>
        /// 轮询一次传感器。返回同时保留 per-core 温度 / per-core 名称 / 聚合判温三种口径
        /// (供 ComputePwm 与 UI 曲线各取所需)。
        /// </summary>
        public (float? cpuAvg, float? gpuTemp, float? finalMax, float? cpuPackage,
                IReadOnlyList<float?> cpuCoreTemps, IReadOnlyList<string> cpuCoreNames) ReadTemps()
        {
            // Refreshes every hardware node so that the sensor Values read below are current.
            _computer.Accept(_visitor);

            var cpuCoreTemps = FindCpuCoreTemps(out var cpuCoreNames);   // 每个核心一个温度（同核多个传感器取最高）
            float? cpuAvgTemp = AverageTemp(cpuCoreTemps);                // 各核心平均温（风扇判温/折线用）
            float? gpuTemp = FindGpuTemp();
            float? cpuPackage = FindCpuPackageTemp(out var pkgSensorName);   // Tctl/Tdie(Package) 主温度卡

            // 诊断：记录本机实际存在的 CPU 温度类传感器名（就绪后仅记录一次）。
            if (!_tempSourceLogged)
            {
                // The flag is set before logging, so the listing is attempted only once even if it
                // fails.
                _tempSourceLogged = true;
                LogTemperatureSources(cpuCoreNames, pkgSensorName);
            }

            // Uses the unfiltered CPU average and GPU value: the hotter of the two, whichever one
            // exists, or null when neither was read.
            float? finalReadyTemp = null;
            if (cpuAvgTemp.HasValue && gpuTemp.HasValue) finalReadyTemp = Math.Max(cpuAvgTemp.Value, gpuTemp.Value);
            else if (cpuAvgTemp.HasValue) finalReadyTemp = cpuAvgTemp.Value;
            else if (gpuTemp.HasValue) finalReadyTemp = gpuTemp.Value;

            // cpuPackage is only returned here; this class does not use it when computing PWM.
            return (cpuAvgTemp, gpuTemp, finalReadyTemp, cpuPackage, cpuCoreTemps, cpuCoreNames);
        }

        /// <summary>
        /// 计算目标 PWM（已过热点滞回 + 转速变化率限制）。
        /// 支持两种策略：MaxSourcePwm（CPU/GPU 取 Max 单维）和 DualZoneDemand。
        /// </summary>
        /// <param name="cpuTemp">CPU 温度（null 表示本轮未读到）。</param>
        public int ComputePwm(float? cpuTemp, float? gpuTemp)
        {
            lock (_sync)
            {
                if (!cpuTemp.HasValue && !gpuTemp.HasValue)
                {
                    // 传感器读取失败：先冻结在上一档；连续失败达阈值后给一个安全默认地板，避免长时间断传感器时冻在满载/低转
                    _sensorFailCount++;
                    // Below the threshold the fan holds its last value. From the 10th consecutive
                    // failure onward, the target is the fail-safe value unless the last sent PWM
                    // is higher. Example: PwmMin 20, PwmMax 100 and last sent 40 give a target of
                    // 76, which is approached through ApplySlewRate steps.
                    int target = _sensorFailCount >= SensorFailSafeAfter
                        ? Math.Max(SensorFailSafePwm(_p), _lastSentPwm)
                        : _lastSentPwm;
                    // The filter channels are left untouched, so their state carries on once
                    // readings return.
                    LastCpuTemp = null; LastGpuTemp = null; LastFinalTemp = null;
                    LastDemand = null; LastForceFull = false;
                    LastTargetPwm = target;
                    LastPwm = ApplySlewRate(target);
                    return LastPwm;
                }

                // 传感器恢复后清零失效计数
                _sensorFailCount = 0;

                // The latch uses raw values, so a spike reaches full speed without waiting for the
                // filter lag.
                UpdateForceFullLatch(cpuTemp, gpuTemp);

                // 每路独立两道滤波(箝位/修剪平均/EWMA)，CPU 与 GPU 状态隔离。
                float? cpuTempF = cpuTemp.HasValue ? _cpuChannel.Filter(cpuTemp.Value, _p) : (float?)null;
                float? gpuTempF = gpuTemp.HasValue ? _gpuChannel.Filter(gpuTemp.Value, _p) : (float?)null;
                LastCpuTemp = cpuTempF;
                LastGpuTemp = gpuTempF;

                // MaxSource takes the raw values and filters their maximum separately, while
                // DualZone reads LastCpuTemp and LastGpuTemp. Those two must therefore be assigned
                // before this branch.
                bool maxSource = _p.Strategy == CoolingStrategy.MaxSourcePwm;
                return maxSource
                    ? ComputeByMaxSource(cpuTemp, gpuTemp)
                    : ComputeByDualZone();
            }
        }

        /// <summary>过热满速判断：以原始峰值判定进入与退出（退出需低于 ForceFullTemp - ForceFullRelease）。</summary>
        private void UpdateForceFullLatch(float? cpuTemp, float? gpuTemp)
        {
            // Example: ForceFullTemp 90 and ForceFullRelease 5 latch at 90, hold through 86 and
            // clear below 85. With no value at all, the latch clears.
            float? maxOriginal = MaxOf(cpuTemp, gpuTemp);
            if (!maxOriginal.HasValue) _forceFull = false;
            else if (maxOriginal.Value >= _p.ForceFullTemp) _forceFull = true;
            else if (maxOriginal.Value < _p.ForceFullTemp - _p.ForceFullRelease) _forceFull = false;
            LastForceFull = _forceFull;
        }

        /// <summary>策略 A：MaxSourcePwm —— CPU/GPU 原始温度取较大值，滤波后线性映射。</summary>
        private int ComputeByMaxSource(float? rawCpu, float? rawGpu)
        {
            float? maxRaw = MaxOf(rawCpu, rawGpu);

            // maxRaw is never null on this path, because ComputePwm returns earlier when both
            // readings are missing.
            float maxFinal = _maxChannel.Filter(maxRaw ?? 0, _p);
            LastFinalTemp = maxFinal;

            double span = (double)_p.TempMax - _p.TempMin;
            // In this strategy Demand is only reported; the PWM comes from CalculatePwm. Example:
            // TempMin 40, TempMax 80 and maxFinal 60 give 0.5.
            LastDemand = span > 0 ? Clamp01((maxFinal - _p.TempMin) / span) : 1.0;

            int targetPwm = _forceFull ? _p.PwmMax : CalculatePwm(maxFinal);
            LastTargetPwm = targetPwm;

            int next = ApplySlewRate(targetPwm);
            LastPwm = next;
            return next;
        }

        /// <summary>策略 B：DualZoneDemand —— 加权 Demand + MaxHold 保底公式。</summary>
        private int ComputeByDualZone()
        {
            // Here the final temperature is the larger filtered value, whereas MaxSource stores
            // the output of _maxChannel.
            LastFinalTemp = MaxOf(LastCpuTemp, LastGpuTemp);
            var demand = ComputeDemand(LastCpuTemp, LastGpuTemp);
            LastDemand = demand;

            int targetPwm;
            // Demand is null when the weights of the present sources sum to zero, for example when
            // only the GPU is read and GpuWeight is 0.
            if (!demand.HasValue)
            {
                targetPwm = _p.PwmMin;
            }
            else if (_forceFull)
            {
                targetPwm = _p.PwmMax;
            }
            else
            {
                var demandVal = demand.Value;
                if (double.IsNaN(demandVal) || double.IsInfinity(demandVal)) demandVal = 1.0;
                // Example: PwmMin 20, PwmMax 100 and demand 0.4 give 20 + round(32) = 52.
                targetPwm = _p.PwmMin + (int)Math.Round(demandVal * (_p.PwmMax - _p.PwmMin));
            }

            LastTargetPwm = targetPwm;

            int next = ApplySlewRate(targetPwm);
            LastPwm = next;
            return next;
        }

        /// <summary>按 CPU/GPU 各自起转/满速温度归一化，加权后与最大值按 MaxHold 混合得到需求 Demand。</summary>
        private double? ComputeDemand(float? cpuFinal, float? gpuFinal)
        {
            // Example: start 50, full 80 and temp 65 give 0.5. When full is not above start, the
            // result is a step: 1 at or above full, otherwise 0.
            static double Normalize(float temp, float start, float full)
            {
                if (full <= start) return temp >= full ? 1.0 : 0.0;
                return Clamp01((temp - start) / (full - start));
            }

            double? cpuNorm = cpuFinal.HasValue ? Normalize(cpuFinal.Value, _p.CpuStart, _p.CpuFull) : (double?)null;
            double? gpuNorm = gpuFinal.HasValue ? Normalize(gpuFinal.Value, _p.GpuStart, _p.GpuFull) : (double?)null;

            if (!cpuNorm.HasValue && !gpuNorm.HasValue) return null;

            double gw = _p.GpuWeight;
            double cw = 1.0 - gw;
            // The weights are renormalized over the sources that are present. With GpuWeight 0.4
            // and no GPU, weightSum is 0.6, and weighted equals cpuNorm.
            double weightSum = (cpuNorm.HasValue ? cw : 0) + (gpuNorm.HasValue ? gw : 0);
            if (weightSum <= 1e-9) return null;

            double weighted = ((cpuNorm ?? 0) * cw + (gpuNorm ?? 0) * gw) / weightSum;
            // Example: cpuNorm 0.8, gpuNorm 0.2, GpuWeight 0.5 and MaxHold 0.5 give weighted 0.5
            // and a result of 0.8*0.5 + 0.5*0.5 = 0.65.
            return Clamp01(Math.Max(cpuNorm ?? 0, gpuNorm ?? 0) * _p.MaxHold + weighted * (1.0 - _p.MaxHold));
        }

        /// <summary>
        /// NaN passes through unchanged because both comparisons are false; ComputeByDualZone
        /// handles that case.
        /// </summary>
        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        private static float? MaxOf(float? a, float? b)
        {
            if (a.HasValue && b.HasValue) return Math.Max(a.Value, b.Value);
            // Returns whichever value is present, or null when neither is.
            return a ?? b;
        }

        /// <summary>
        /// Linear map from temperature to PWM. Example: TempMin 40, TempMax 80, PwmMin 20, PwmMax
        /// 100 and temp 50 give 20 + 10*80/40 = 40.
        /// </summary>
        private int CalculatePwm(float temp)
        {
            if (temp <= _p.TempMin) return _p.PwmMin;
            if (temp >= _p.TempMax) return _p.PwmMax;

            double span = _p.TempMax - _p.TempMin;
            if (span <= 0) return _p.PwmMax;

            return (int)Math.Round(_p.PwmMin + (double)(temp - _p.TempMin) * (_p.PwmMax - _p.PwmMin) / span);
        }

        /// <summary>不对称调速：根据升/降方向限制单次最大转速步长。</summary>
        private int ApplySlewRate(int targetPwm)
        {
            // The only place _lastSentPwm changes. Example: last 40, target 100 and SlewUp 5 give
            // 45; a target of 42 is returned exactly. Decreases use SlewDown.
            int delta = targetPwm - _lastSentPwm;
            int limit;
            if (delta >= 0)
            {
                // 过热满速时升速步长取 SlewUp 与 SlewUpForce 的较大者；常态升速依旧 SlewUp；
                limit = _forceFull ? Math.Max(_p.SlewUp, _p.SlewUpForce) : _p.SlewUp;
            }
            else
            {
                limit = _p.SlewDown;
            }

            // Within the limit the output jumps exactly to the target, so it never overshoots.
            if (Math.Abs(delta) <= limit)
            {
                _lastSentPwm = targetPwm;
                return targetPwm;
            }

            int next = _lastSentPwm + Math.Sign(delta) * limit;
            _lastSentPwm = next;
            return next;
        }

        // ---------------- 传感器查找辅助方法 ----------------

        /// <summary>CPU 温度：CPU 硬件下第一个有效的温度传感器（每核温度拿不到时的兜底）。</summary>
        private float? FindCpuTemp()
        {
            // Takes the first valid temperature sensor in enumeration order, whatever its name.
            foreach (var hw in _computer.Hardware)
            {
                if (hw.HardwareType != LibreHardwareMonitor.Hardware.HardwareType.Cpu) continue;
                foreach (var sensor in AllSensors(hw))
                {
                    if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature) continue;
                    if (!IsValid(sensor.Value)) continue;
                    return (float)sensor.Value!;
                }
            }
            return null;
        }

        /// <summary>查找第一颗 GPU 的第一个有效温度读数。</summary>
        private float? FindGpuTemp()
        {
            foreach (var hw in _computer.Hardware)
            {
                // Only NVIDIA, AMD and Intel GPU hardware counts, and the first one in the
                // Hardware list wins.
                if (hw.HardwareType is not (LibreHardwareMonitor.Hardware.HardwareType.GpuNvidia
                    or LibreHardwareMonitor.Hardware.HardwareType.GpuAmd
                    or LibreHardwareMonitor.Hardware.HardwareType.GpuIntel)) continue;
                foreach (var s in AllSensors(hw))
                {
                    if (s.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature) continue;
                    if (!IsValid(s.Value)) continue;
                    return (float)s.Value!;
                }
            }
            return null;
        }

        /// <summary>枚举 CPU 的每核心温度 (Core #0 / Core #1 …)，按核心序号排列：per-core 渲染用。</summary>
        private List<float?> FindCpuCoreTemps(out List<string> names)
        {
            names = new List<string>();
            var temps = new List<float?>();
            // Keyed by the parsed core number, so sensors with the same number on any CPU hardware
            // or sub-hardware merge into one entry.
            var byCore = new Dictionary<int, (float Value, string Name)>();

            foreach (var hw in _computer.Hardware)
            {
                if (hw.HardwareType != LibreHardwareMonitor.Hardware.HardwareType.Cpu) continue;
                foreach (var sensor in AllSensors(hw))
                {
                    if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature) continue;
                    if (!IsValid(sensor.Value)) continue;
                    // Names such as "Core #2" or "Core 2" match; names without digits after "Core"
                    // give -1 and are skipped.
                    int idx = ParseCoreIndex(sensor.Name ?? "");
                    if (idx < 0) continue;

                    // 同一核心出现多个传感器时取最高值
                    if (byCore.TryGetValue(idx, out var existing) && !(sensor.Value!.Value > existing.Value)) continue;
                    byCore[idx] = (sensor.Value!.Value, sensor.Name?.Trim() ?? "Core");
                }
            }

            // Without per-core sensors, the list holds one entry with a fixed label, or stays
            // empty when no CPU temperature is valid at all.
            if (byCore.Count == 0)
            {
                var single = FindCpuTemp();
                if (single.HasValue)
                {
                    temps.Add(single.Value);
                    names.Add("单路 CPU 温度");
                }
                return temps;
            }

            // Sorted by core number so the output order does not depend on enumeration; gaps in
            // the numbering simply disappear.
            foreach (int idx in byCore.Keys.OrderBy(k => k))
            {
                temps.Add(byCore[idx].Value);
                names.Add(byCore[idx].Name);
            }
            return temps;
        }

        /// <summary>整路 CPU Package 温度 (Tctl/Tdie)。返回采用的传感器名（供 UI/诊断）。</summary>
        private float? FindCpuPackageTemp(out string sensorName)
        {
            // The priority loop is outermost, so a lower-priority name is used only if no CPU
            // sensor matches any higher one. Matching is by substring, so "CPU Package" matches
            // "Package".
            foreach (var name in PackageSensorNamePriorities)
            {
                foreach (var hw in _computer.Hardware)
                {
                    if (hw.HardwareType != LibreHardwareMonitor.Hardware.HardwareType.Cpu) continue;
                    foreach (var sensor in AllSensors(hw))
                    {
                        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature) continue;
                        if (!IsValid(sensor.Value)) continue;
                        if (ContainsIgnoreCase(sensor.Name ?? "", name))
                        {
                            sensorName = sensor.Name ?? name;
                            return (float)sensor.Value!;
                        }
                    }
                }
            }
            // An empty name tells LogTemperatureSources that no package sensor was found.
            sensorName = string.Empty;
            return null;
        }

        /// <summary>诊断：把 CPU 温度类传感器清单 + 实际判温口径写入诊断日志（就绪后仅记录一次，便于复盘）。</summary>
        private void LogTemperatureSources(IReadOnlyList<string> coreNames, string? packageSensor)
        {
            // An exception while listing is reported through the same diagnostic channel instead
            // of propagating out of ReadTemps.
            try
            {
                var list = new List<string>();
                int count = 0;
                foreach (var hw in _computer.Hardware)
                {
                    if (hw.HardwareType != LibreHardwareMonitor.Hardware.HardwareType.Cpu) continue;
                    foreach (var sensor in AllSensors(hw))
                    {
                        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature) continue;
                        count++;
                        // Lists every temperature sensor, including invalid ones shown as null,
                        // unlike the Find methods.
                        list.Add("'" + sensor.Name + "'=" + (IsValid(sensor.Value) ? sensor.Value!.Value.ToString("F1") : "null"));
                    }
                }

                string avgDesc = coreNames.Count > 0
                    ? $"{coreNames.Count} 路均值({string.Join("/", coreNames)})"
                    : "无 per-core 传感器 → 取单路 CPU 温度";

                string packageDesc = string.IsNullOrEmpty(packageSensor)
                    ? "无封装级传感器(显示 --)"
                    : $"'{packageSensor}'";

                App.WriteDiagnostic($"[温度源] CPU 温度传感器 {count} 路: " + (list.Count > 0 ? string.Join(" | ", list) : "(无)") + "；" +
                    $"Avg={avgDesc}；Package={packageDesc}");
            }
            catch (Exception ex)
            {
                App.WriteDiagnostic("[温度源] 清单输出失败: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static bool ContainsIgnoreCase(string text, string value)
        {
            return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Rejects missing, NaN and infinite values.
        /// </summary>
        private static bool IsValid(float? v) => v.HasValue && !float.IsNaN(v.Value) && !float.IsInfinity(v.Value);

        /// <summary>从传感器名解析核心序号（如 "Core #3" → 3），解析不到返回 -1。</summary>
        private static int ParseCoreIndex(string name)
        {
            var m = System.Text.RegularExpressions.Regex.Match(name, @"Core\s*#?\s*(\d+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? int.Parse(m.Groups[1].Value) : -1;
        }

        /// <summary>算识别到的 per-core 温度的均值（为 null 的传感器跳过）。</summary>
        private static float? AverageTemp(IReadOnlyList<float?> values)
        {
            // Values that are null, NaN or infinite are excluded from both the sum and the count;
            // an empty or all-invalid list yields null.
            float sum = 0; int count = 0;
            foreach (var v in values)
            {
                if (IsValid(v)) { sum += v!.Value; count++; }
            }
            return count > 0 ? sum / count : null;
        }

        /// <summary>
        /// Depth-first: the sensors of a node come first, then those of each sub-hardware in order.
        /// </summary>
        private static IEnumerable<LibreHardwareMonitor.Hardware.ISensor> AllSensors(
            LibreHardwareMonitor.Hardware.IHardware hardware)
        {
            foreach (var s in hardware.Sensors) yield return s;
            foreach (var sub in hardware.SubHardware)
                foreach (var s in AllSensors(sub)) yield return s;
        }

        /// <summary>
        /// Array order is search priority for FindCpuPackageTemp.
        /// </summary>
        private static readonly string[] PackageSensorNamePriorities = { "Package", "Tctl/Tdie", "Core (Tdie)", "Core (Tctl)", "CCD1", "Tdie", "Tctl" };
    }

    /// <summary>
    /// 单路温度降噪滤波信道：箝位(限制单次跳变) → 修剪平均 → EWMA。
    /// 每路(CPU/GPU)独立持有一份状态，互不串扰。
    /// </summary>
    internal sealed class TempFilterChannel
    {
        /// <summary>
        /// Holds clamped samples, oldest first; after each Filter call it has no more than
        /// WindowSize entries.
        /// </summary>
        private readonly Queue<float> _clampWindow = new Queue<float>();
        private float _lastClamped;  // 箝位参考值 = 最近一次箝位后的输出/推送值
        private float _ewmaValue;
        private bool _ewmaInitialized;

        /// <summary>
        /// 输入：该路原始温度(null/NaN/无穷表示本帧无效，返回上一次输出，不更新窗口与 EWMA)。
        /// 箝位：相对上一次箝位值的升/降跳变幅度都不超过 ClampLimit，再推入窗口。
        /// </summary>
        public float Filter(float? rawTemp, PwmParameters p)
        {
            // Invalid input returns the last EWMA output, which is 0 before the first valid
            // sample.
            if (!rawTemp.HasValue || float.IsNaN(rawTemp.Value) || float.IsInfinity(rawTemp.Value))
                return _ewmaValue;

            float clamped;
            // With an empty window there is no reference value, so the raw sample is taken as is.
            if (_clampWindow.Count == 0)
            {
                // 启动首样本无滞回值可对比，直接入窗，避免首帧误滤成 0
                clamped = rawTemp.Value;
            }
            else
            {
                // 跳变超限时温升/温降共用 ClampLimit。
                float delta = rawTemp.Value - _lastClamped;
                // Example: ClampLimit 3, last clamped value 50 and raw 60 give 53; a second raw 60
                // gives 56.
                if (delta > p.ClampLimit) delta = p.ClampLimit;
                else if (delta < -p.ClampLimit) delta = -p.ClampLimit;
                clamped = _lastClamped + delta;
            }
            _lastClamped = clamped;
            _clampWindow.Enqueue(clamped);

            // 参数滞回：_clampWindow 长度恒 ≤ 窗口大小
            while (_clampWindow.Count > p.WindowSize)
                _clampWindow.Dequeue();

            // 短窗口(< windowSize)用平均值，窗口填满后用修剪平均
            float filtered;
            if (_clampWindow.Count < p.WindowSize)
            {
                filtered = _clampWindow.Average();
            }
            else
            {
                // Example: window [50, 51, 52, 53, 70] with TrimCount 1 drops 50 and 70 and
                // averages to 52.
                var sorted = _clampWindow.OrderBy(x => x).ToArray();
                int n = sorted.Length;
                // 修剪次数预算：如 N=9, T=1 -> trimCount=1，确保 n - 2 * trimCount 大于 0
                int trimCount = Math.Min(p.TrimCount, (n - 1) / 2);
                double sum = 0;
                for (int i = trimCount; i < n - trimCount; i++) sum += sorted[i];
                filtered = (float)(sum / (n - 2 * trimCount));
            }

            // EWMA 平滑
            _ewmaValue = _ewmaInitialized ? p.Alpha * filtered + (1f - p.Alpha) * _ewmaValue : filtered;
            _ewmaInitialized = true;

            return _ewmaValue;
        }

        /// <summary>
        /// 参数滞回裁切：WindowSize 变更时立刻 TrimWindow 到不超过当前窗口大小。
        /// </summary>
        public void TrimWindow(int windowSize)
        {
            // Only the window shrinks; the clamp reference and the EWMA state are kept.
            while (_clampWindow.Count > windowSize)
            {
                _clampWindow.Dequeue();
            }
        }
    }
}
