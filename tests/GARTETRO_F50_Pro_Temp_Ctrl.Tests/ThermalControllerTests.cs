/*
 * xUnit tests that drive ThermalController.ComputePwm with CPU and GPU temperature pairs and check
 * the PWM it returns, its Last* diagnostics and the in-place normalization of PwmParameters.
 * Output depends on earlier calls through filtering, slew limits and latches, so each test builds
 * a new controller and feeds readings in sequence before asserting.
 */
using LibreHardwareMonitor.Hardware;
using PwmTempMonitor_USB;
using Xunit;

public class ThermalControllerTests
{
    /// <summary>
    /// Each call gives a new controller with CPU and GPU sensors enabled, so no filter or slew
    /// state carries between tests.
    /// </summary>
    private static ThermalController Build(PwmParameters p) =>
        new ThermalController(new Computer { IsCpuEnabled = true, IsGpuEnabled = true }, p);

    [Fact]
    public void UserControl_StaysAtMinWhenCool_ClimbsAndFallsWithinSlewSteps()
    {
        var p = PwmParameters.UserDefaults();
        var ctrl = Build(p);

        // Cool readings hold the output at PwmMin from the first call on.
        for (int i = 0; i < 5; i++) Assert.Equal(p.PwmMin, ctrl.ComputePwm(35, 30));

        int last = p.PwmMin;
        for (int i = 0; i < 40; i++)
        {
            int pwm = ctrl.ComputePwm(84, 79);
            // Each step may rise by at most SlewUp and never fall while the readings stay hot.
            Assert.InRange(pwm - last, 0, p.SlewUp);
            last = pwm;
        }
        Assert.True(last > 900, $"hot readings should drive the fan near PwmMax, got {last}");

        for (int i = 0; i < 100; i++)
        {
            int pwm = ctrl.ComputePwm(35, 30);
            // The descent is limited by SlewDown per call, and 100 calls are enough to come back
            // to PwmMin.
            Assert.InRange(last - pwm, 0, p.SlewDown);
            last = pwm;
        }
        Assert.Equal(p.PwmMin, last);
    }

    [Fact]
    public void UserControl_ForceFullLatchesUntilBelowRelease()
    {
        var p = PwmParameters.UserDefaults();
        var ctrl = Build(p);

        // One reading of 91 latches force-full at once: the target jumps to PwmMax, but the output
        // only moves SlewUpForce above PwmMin.
        int first = ctrl.ComputePwm(91, 50);
        Assert.True(ctrl.LastForceFull);
        Assert.Equal(p.PwmMax, ctrl.LastTargetPwm);
        Assert.Equal(p.PwmMin + p.SlewUpForce, first);

        ctrl.ComputePwm(86, 50);   // above ForceFullTemp - ForceFullRelease: still latched
        Assert.True(ctrl.LastForceFull);
        Assert.Equal(p.PwmMax, ctrl.LastTargetPwm);

        // At 84 the reading is below the release point, so the latch clears and the target drops
        // below PwmMax.
        ctrl.ComputePwm(84, 50);
        Assert.False(ctrl.LastForceFull);
        Assert.True(ctrl.LastTargetPwm < p.PwmMax);
    }

    [Fact]
    public void MissingReadings_HoldLastPwm_ThenGoToFailSafe()
    {
        var p = PwmParameters.UserDefaults();
        var ctrl = Build(p);
        // Six identical readings give a settled value to hold once readings go missing.
        for (int i = 0; i < 6; i++) ctrl.ComputePwm(70, 65);
        int held = ctrl.LastPwm;

        // The loop starts at 1, so up to SensorFailSafeAfter - 1 null calls repeat the held PWM
        // without entering fail-safe.
        for (int i = 1; i < ThermalController.SensorFailSafeAfter; i++)
        {
            Assert.Equal(held, ctrl.ComputePwm(null, null));
            Assert.False(ctrl.IsSensorFailSafe);
        }

        // Fail-safe sits 70% of the span above PwmMin; with 0..1000 that is 700. Twenty calls give
        // the slew room to reach it.
        int failSafe = p.PwmMin + (int)((p.PwmMax - p.PwmMin) * 0.70);
        int pwm = 0;
        for (int i = 0; i < 20; i++) pwm = ctrl.ComputePwm(null, null);
        Assert.True(ctrl.IsSensorFailSafe);
        Assert.Equal(failSafe, pwm);

        // One valid reading clears fail-safe.
        ctrl.ComputePwm(70, 65);
        Assert.False(ctrl.IsSensorFailSafe);
    }

    [Fact]
    public void EngineeringControl_MapsSettledTemperatureLinearly()
    {
        var p = PwmParameters.EngineeringDefaults();
        var ctrl = Build(p);

        int pwm = 0;
        // The expected result is the midpoint of PwmMin..PwmMax, using integer division.
        for (int i = 0; i < 20; i++) pwm = ctrl.ComputePwm(62.5f, 50);

        Assert.Equal(62.5f, ctrl.LastFinalTemp!.Value, 3);
        Assert.Equal(p.PwmMin + (p.PwmMax - p.PwmMin) / 2, pwm);
    }

    [Fact]
    public void FilterTuning_SmallerWindowAndInvertedRange_AreNormalized()
    {
        var p = PwmParameters.EngineeringDefaults();
        p.Alpha = 1;          // no EWMA smoothing: the trimmed window is visible directly
        p.ClampLimit = 100;
        var ctrl = Build(p);
        // Fills the whole original window with 40 before it is shrunk.
        for (int i = 0; i < p.WindowSize; i++) ctrl.ComputePwm(40, 30);

        p.WindowSize = 3;
        p.TempMin = 50;
        p.TempMax = 45;
        // UpdateParameters normalizes p in place; the inverted range is fixed by setting TempMax
        // to TempMin + 1.
        ctrl.UpdateParameters(p);
        Assert.Equal(51, p.TempMax);

        ctrl.ComputePwm(50.5f, 30);
        ctrl.ComputePwm(50.5f, 30);
        Assert.Equal(50.5f, ctrl.LastFinalTemp!.Value, 3);   // window of 3: 40, 50.5, 50.5 trimmed
        Assert.Equal(p.PwmMin + (p.PwmMax - p.PwmMin) / 2, ctrl.LastTargetPwm);   // 50..51 maps onto PwmMin..PwmMax
    }

    [Fact]
    public void Normalize_BringsParametersIntoRange()
    {
        var p = PwmParameters.UserDefaults();
        p.PwmMin = -5; p.PwmMax = 1500; p.WindowSize = 0; p.TrimCount = -2; p.Alpha = 0; p.ClampLimit = -1;
        p.SlewUp = 0; p.SlewDown = -3; p.SlewUpForce = 0; p.GpuWeight = 2; p.MaxHold = -1;
        // Building a controller is enough to normalize p, as the asserts below show.
        Build(p);

        Assert.Equal(0, p.PwmMin);
        Assert.Equal(1000, p.PwmMax);
        Assert.Equal(1, p.WindowSize);
        Assert.Equal(0, p.TrimCount);
        Assert.InRange(p.Alpha, 0.001f, 1f);
        Assert.True(p.ClampLimit > 0);
        Assert.Equal(1, p.SlewUp);
        Assert.Equal(1, p.SlewDown);
        Assert.Equal(1, p.SlewUpForce);
        Assert.Equal(1.0, p.GpuWeight);
        Assert.Equal(0.0, p.MaxHold);

        // An inverted PWM range is fixed by raising PwmMax to PwmMin.
        p.PwmMin = 600; p.PwmMax = 300;
        p.Normalize();
        Assert.Equal(600, p.PwmMax);
    }
}
